// Stand-in for the utility library's INI document; reading and writing are handed to ini-parser.
using System;
using System.Collections.Generic;
using IniParser;
using IniParser.Model;

namespace Smdn.Formats.Ini {
  public class IniDocument {
    public static IniDocument Load(string path)
    {
      return new IniDocument(new FileIniDataParser().ReadFile(path));
    }

    public IniDocument(): this(new IniData())
    {
    }

    private IniDocument(IniData data)
    {
      this.data = data;
    }

    public IniSection DefaultSection {
      get { return new IniSection(null, data.Global); }
    }

    /// <summary>The default section comes first, and only when it has keys.</summary>
    public IEnumerable<IniSection> Sections {
      get
      {
        if (data.Global.Count > 0)
          yield return DefaultSection;
        foreach (var section in data.Sections)
          yield return new IniSection(section.SectionName, section.Keys);
      }
    }

    public IniSection this[string name] {
      get
      {
        data.Sections.AddSection(name);
        return new IniSection(name, data.Sections[name]);
      }
    }

    public void Save(string path)
    {
      new FileIniDataParser().WriteFile(path, data);
    }

    private IniData data;
  }

  public class IniSection {
    internal IniSection(string name, KeyDataCollection keys)
    {
      Name = name;
      this.keys = keys;
    }

    public string Name { get; private set; }

    public bool IsDefaultSection {
      get { return Name == null; }
    }

    public string this[string key] {
      set { keys[key] = value; }
    }

    public T Get<T>(string key, T defaultValue, Converter<string, T> converter)
    {
      return keys.ContainsKey(key) ? converter(keys[key]) : defaultValue;
    }

    public T GetThrowException<T>(string key, Converter<string, T> converter)
    {
      if (!keys.ContainsKey(key))
        throw new KeyNotFoundException(string.Format("key '{0}' not found in section '{1}'", key, Name));
      return converter(keys[key]);
    }

    private KeyDataCollection keys;
  }
}
