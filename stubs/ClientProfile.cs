// Stand-in for the mail library's IMAP and POP URLs and client profiles.
using System;

namespace Smdn.Net {
  /// <summary>
  /// The user-info of an IMAP or POP URL: "user;AUTH=mechanism" (RFC 5092, RFC 2384).
  /// </summary>
  public abstract class MailStyleUriParser {
    public static string GetUser(Uri uri)
    {
      var user = uri.UserInfo.Split(';')[0];
      return (user.Length == 0) ? null : Uri.UnescapeDataString(user);
    }

    public static UriAuthType GetAuthType(Uri uri)
    {
      var index = uri.UserInfo.IndexOf(";AUTH=", StringComparison.OrdinalIgnoreCase);
      return (index < 0) ? null : new UriAuthType(Uri.UnescapeDataString(uri.UserInfo.Substring(index + 6)));
    }
  }

  public class UriAuthType {
    public UriAuthType(string val)
    {
      Value = val;
    }

    public string Value { get; private set; }
  }

  public abstract class ClientProfile<TProfile> where TProfile: ClientProfile<TProfile> {
    protected ClientProfile(string scheme)
    {
      this.scheme = scheme;
    }

    public string Host { get; set; }
    public int Port { get; set; } = -1;
    public bool SecurePort { get; set; }
    public bool UseTlsIfAvailable { get; set; } = true;
    public string UserName { get; set; }
    public string AuthType { get; set; }
    public bool AllowInsecureLogin { get; set; }
    public int Timeout { get; set; } = -1;
    public string[] UsingSaslMechanisms { get; set; } = new string[0];

    public Uri Authority {
      get
      {
        var userInfo = (UserName == null) ? "" : Uri.EscapeDataString(UserName);
        if (AuthType != null)
          userInfo += ";AUTH=" + AuthType;
        return new Uri(string.Format("{0}{1}://{2}{3}{4}{5}/", scheme, SecurePort ? "s" : "", userInfo,
                                     (userInfo.Length == 0) ? "" : "@", Host, (Port == -1) ? "" : ":" + Port));
      }
    }

    public TProfile Clone()
    {
      var clone = (TProfile)MemberwiseClone();
      if (UsingSaslMechanisms != null)
        clone.UsingSaslMechanisms = (string[])UsingSaslMechanisms.Clone();
      return clone;
    }

    private string scheme;
  }
}

namespace Smdn.Net.Imap4 {
  public static class ImapUri {
    public static bool IsImap(Uri uri)
    {
      return uri.Scheme == "imap" || uri.Scheme == "imaps";
    }
  }

  public class ImapStyleUriParser: MailStyleUriParser {
  }
}

namespace Smdn.Net.Imap4.Client {
  public class ImapClientProfile: ClientProfile<ImapClientProfile> {
    public ImapClientProfile(): base("imap")
    {
    }
  }
}

namespace Smdn.Net.Pop3 {
  public static class PopUri {
    public static bool IsPop(Uri uri)
    {
      return uri.Scheme == "pop" || uri.Scheme == "pops";
    }
  }

  public class PopStyleUriParser: MailStyleUriParser {
  }
}

namespace Smdn.Net.Pop3.Client {
  public class PopClientProfile: ClientProfile<PopClientProfile> {
    public PopClientProfile(): base("pop")
    {
    }

    public bool AllowStandardLogin { get; set; } = true;
    public bool AllowApopLogin { get; set; } = true;
  }
}
