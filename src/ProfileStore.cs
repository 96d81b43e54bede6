/*
 * Persists profiles in profiles.ini, a relative path resolved against the process's current
 * directory. The default section holds the default profile, and each named section holds one
 * profile keyed by its section name. A section stores the authority URI as text, which carries
 * protocol, host, port, user and auth type. It also stores SSL usage, the login switches and the
 * timeout as text, each read back with a converter and a fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Smdn;
using Smdn.Formats.Ini;

namespace Smdn.Applications.MRAConnector {
  public static class ProfileStore {
    private static readonly string profileStoreFile = @"profiles.ini";

    private static Converter<string, Uri>        GetUriConverter()        { return ConvertUtils.ToUri; }
    private static Converter<string, SslUsage>   GetSslUsageConverter()   { return EnumUtils.ParseIgnoreCase<SslUsage>; }
    private static Converter<string, bool>       GetBooleanConverter()    { return System.Convert.ToBoolean; }
    private static Converter<string, int>        GetInt32Converter()      { return System.Convert.ToInt32; }

    public static IDictionary<string, Profile> LoadProfiles(out Profile defaultProfile)
    {
      defaultProfile = new Profile();

      var profiles = new Dictionary<string, Profile>();

      // With no file, the caller gets an empty dictionary and a fresh default Profile.
      if(!File.Exists(profileStoreFile))
        return profiles;

      var iniDoc = IniDocument.Load(profileStoreFile);

      foreach(var section in iniDoc.Sections) {
        // A section that fails to convert or to be added is written to standard error and skipped,
        // so the remaining sections still load. If the default section fails, defaultProfile stays
        // the fresh Profile created above.
        try {
          if (section.IsDefaultSection) {
            defaultProfile = GetProfileSection(section);
          }
          else {
            profiles.Add(section.Name, GetProfileSection(section));
          }
        }
        catch (Exception ex) {
          Console.Error.WriteLine(ex);
          continue;
        }
      }

      return profiles;
    }

    public static void SaveProfiles(Profile defaultProfile, IDictionary<string, Profile> profiles)
    {
      var iniDoc = new IniDocument();

      SetProfileSection(iniDoc.DefaultSection, defaultProfile);

      foreach (var profile in profiles) {
        SetProfileSection(iniDoc[profile.Key], profile.Value);
      }

      // The document is built from scratch, so only the profiles passed in appear in it.
      iniDoc.Save(profileStoreFile);
    }

    private static Profile GetProfileSection(IniSection section)
    {
      // The authority key is required and throws if absent. The other keys fall back to the same
      // defaults as Profile's fields. The object initializer runs after the URI constructor, so
      // these options apply on top of the URI-derived values.
      var profile = new Profile(section.GetThrowException("authority", GetUriConverter())) {
        SslUsage           = section.Get("sslUsage",           SslUsage.IfAvailable,         GetSslUsageConverter()),
        AllowInsecureLogin = section.Get("allowInsecureLogin", false,                        GetBooleanConverter()),
        AllowPopStandardLogin = section.Get("allowPopStandardLogin", true, GetBooleanConverter()),
        AllowApopLogin = section.Get("allowApopLogin", true, GetBooleanConverter()),
        Timeout            = section.Get("timeout",            -1,                           GetInt32Converter()),
      };

      return profile;
    }

    private static void SetProfileSection(IniSection section, Profile profile)
    {
      section["authority"] = profile.Authority.AbsoluteUri;

      // Values are written as plain text, for example "IfAvailable", "False" or "-1". SslUsage is
      // parsed back ignoring case.
      section["sslUsage"] = Convert.ToString(profile.SslUsage);
      section["allowInsecureLogin"] = Convert.ToString(profile.AllowInsecureLogin);
      section["allowPopStandardLogin"] = Convert.ToString(profile.AllowPopStandardLogin);
      section["allowApopLogin"] = Convert.ToString(profile.AllowApopLogin);
      section["timeout"] = Convert.ToString(profile.Timeout);
    }
  }
}
