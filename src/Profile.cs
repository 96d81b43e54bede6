/*
 * Holds one mail-server connection setting for IMAP or POP. Each shared value is pushed into two
 * library profiles, one IMAP and one POP, so switching ProtocolType needs no copying. Setters for
 * protocol, host, port, SSL usage, user name and auth type skip equal values and raise
 * AuthorityChanged. The login, APOP and timeout setters push their value without raising it.
 * Authority reads from the inner profile matching the protocol, the Get…Profile methods hand out
 * clones, and Clone duplicates both inner profiles.
 */
using System;
using Smdn.Net;
using Smdn.Net.Imap4;
using Smdn.Net.Imap4.Client;
using Smdn.Net.Pop3;
using Smdn.Net.Pop3.Client;

namespace Smdn.Applications.MRAConnector {
  public enum ProtocolType {
    Imap,
    Pop,
  }

  public enum SslUsage {
    Always,
    IfAvailable,
    Never,
  }

  public class Profile: ICloneable {
    /// <summary>
    /// 指定したURIを基に<see cref="Profile"/>クラスの新しいインスタンスを初期化します。
    /// </summary>
    /// <param name="authority">IMAPURLもしくはPOP URL</param>
    public Profile(Uri authority)
    {
      // Field initializers have already created both inner profiles, so the setters called here
      // can push values into them. The constructor's setters raise AuthorityChanged too, but no
      // handler can be attached yet.
      if (ImapUri.IsImap(authority)) {
        ProtocolType = ProtocolType.Imap;
        UserName = ImapStyleUriParser.GetUser(authority);
        var authType = ImapStyleUriParser.GetAuthType(authority);
        // A missing auth type stays null; otherwise its Value string is stored and pushed to both
        // inner profiles.
        AuthType = (authType == null) ? null : authType.Value;
      }
      else if (PopUri.IsPop(authority)) {
        ProtocolType = ProtocolType.Pop;
        UserName = PopStyleUriParser.GetUser(authority);
        var authType = PopStyleUriParser.GetAuthType(authority);
        AuthType = (authType == null) ? null : authType.Value;
      }
      else {
        // Any other scheme throws here, before Host and Port are read from the URI.
        throw new ArgumentException("uri is not IMAP URL or POP URL", "authority");
      }

      Host = authority.Host;
      Port = authority.Port;
    }

    public event EventHandler AuthorityChanged;

    public bool IsImap {
      get { return protocolType == ProtocolType.Imap; }
    }

    /// <summary>
    /// The URI is built by the inner profile for the current protocol, so it reflects the host,
    /// port, user and auth type pushed through the setters below.
    /// </summary>
    public Uri Authority {
      get
      {
        if (IsImap)
          return imapProfile.Authority;
        else
          return popProfile.Authority;
      }
    }

    public ProtocolType ProtocolType {
      get { return protocolType; }
      set
      {
        // The equality checks in this setter and the next ones keep AuthorityChanged from firing
        // on an assignment that changes nothing.
        if (protocolType == value)
          return;

        protocolType = value;
        OnAuthorityChanged();
      }
    }

    public string Host {
      get { return host; }
      set
      {
        if (String.Equals(host, value))
          return;

        host = value;
        imapProfile.Host = host;
        popProfile.Host = host;
        OnAuthorityChanged();
      }
    }

    public int Port {
      get { return port; }
      set
      {
        if (port == value)
          return;

        port = value;
        imapProfile.Port = port;
        popProfile.Port = port;
        OnAuthorityChanged();
      }
    }

    public SslUsage SslUsage {
      get { return sslUsage; }
      set
      {
        if (sslUsage == value)
          return;

        sslUsage = value;
        // Always turns on SecurePort and leaves UseTlsIfAvailable at its previous value.
        // IfAvailable and Never set both flags explicitly.
        switch (sslUsage) {
          case SslUsage.Always:
            imapProfile.SecurePort = true;
            popProfile.SecurePort = true;
            break;
          case SslUsage.IfAvailable:
            imapProfile.SecurePort = false;
            imapProfile.UseTlsIfAvailable = true;
            popProfile.SecurePort = false;
            popProfile.UseTlsIfAvailable = true;
            break;
          case SslUsage.Never:
            imapProfile.SecurePort = false;
            imapProfile.UseTlsIfAvailable = false;
            popProfile.SecurePort = false;
            popProfile.UseTlsIfAvailable = false;
            break;
        }

        OnAuthorityChanged();
      }
    }

    public string UserName {
      get { return userName; }
      set
      {
        if (String.Equals(userName, value))
          return;

        userName = value;
        imapProfile.UserName = userName;
        popProfile.UserName = userName;
        OnAuthorityChanged();
      }
    }

    public string AuthType {
      get { return authType; }
      set
      {
        if (String.Equals(authType, value))
          return;

        authType = value;
        imapProfile.AuthType = authType;
        popProfile.AuthType = authType;
        OnAuthorityChanged();
      }
    }

    /// <summary>
    /// Unlike the setters above, these setters have no equality check and raise no AuthorityChanged
    /// event.
    /// </summary>
    public bool AllowInsecureLogin {
      get { return allowInsecureLogin; }
      set
      {
        allowInsecureLogin = value;
        imapProfile.AllowInsecureLogin = allowInsecureLogin;
        popProfile.AllowInsecureLogin = allowInsecureLogin;
      }
    }

    /// <summary>
    /// This option exists only for POP, so the IMAP profile is not touched.
    /// </summary>
    public bool AllowPopStandardLogin {
      get { return allowPopStandardLogin; }
      set
      {
        allowPopStandardLogin = value;
        popProfile.AllowStandardLogin = allowPopStandardLogin;
      }
    }

    public bool AllowApopLogin {
      get { return allowApopLogin; }
      set
      {
        allowApopLogin = value;
        popProfile.AllowApopLogin = allowApopLogin;
      }
    }

    public int Timeout {
      get { return timeout; }
      set
      {
        timeout = value;
        imapProfile.Timeout = timeout;
        popProfile.Timeout = timeout;
      }
    }

    /// <summary>
    /// 規定値で<see cref="Profile"/>クラスの新しいインスタンスを初期化します。
    /// </summary>
    public Profile()
    {
      // Each assignment runs through its setter, so both inner profiles receive it. Port -1 means
      // "pick by protocol and SSL", which GetPort resolves. Because the authType field already
      // starts null, the AuthType assignment returns early and pushes nothing.
      Host     = "localhost";
      Port     = -1;
      UserName = "user";
      AuthType = null;
    }

    /// <summary>
    /// ポート番号を取得を取得します。
    /// </summary>
    /// <returns>
    /// 設定したポート番号<see cref="Port"/>、もしくは、
    /// セキュアポートの使用の有無・プロトコルの種類に適したポートの番号。
    /// </returns>
    public int GetPort()
    {
      // Worked examples: with port -1, an IMAP profile using SslUsage.Always gets 993, and a POP
      // profile using IfAvailable or Never gets 110. Any explicitly set port is returned
      // unchanged.
      if (port == -1) {
        if (SslUsage == Smdn.Applications.MRAConnector.SslUsage.Always) {
          if (IsImap)
            return 993;
          else
            return 995;
        }
        else {
          if (IsImap)
            return 143;
          else
            return 110;
        }
      }
      else {
        return port;
      }
    }

    /// <summary>
    /// IMAPクライアントプロファイルを取得します。
    /// </summary>
    public ImapClientProfile GetImapProfile()
    {
      // The caller receives the result of Clone rather than the held instance, so changes such as
      // setting UsingSaslMechanisms do not touch this object's inner profile.
      return imapProfile.Clone();
    }

    /// <summary>
    /// POPクライアントプロファイルを取得します。
    /// </summary>
    public PopClientProfile GetPopProfile()
    {
      return popProfile.Clone();
    }

    public Profile Clone()
    {
      // MemberwiseClone copies the event delegate and the inner-profile references. Clearing the
      // event keeps the copy from notifying the original's subscribers, and recloning the inner
      // profiles stops setters on one object from changing the other.
      var clone = (Profile)this.MemberwiseClone();

      clone.AuthorityChanged = null;

      clone.imapProfile = imapProfile.Clone();
      clone.popProfile = popProfile.Clone();

      return clone;
    }

    object ICloneable.Clone()
    {
      return this.Clone();
    }

    private void OnAuthorityChanged()
    {
      // Copying the delegate to a local first means an unsubscribe between the null check and the
      // call cannot leave a null to invoke.
      var changed = AuthorityChanged;

      if (changed != null)
        changed(this, EventArgs.Empty);
    }

    private ProtocolType protocolType = ProtocolType.Imap;
    private string host;
    private int port;
    private SslUsage sslUsage = SslUsage.IfAvailable;
    private string userName;
    private string authType;
    private bool allowInsecureLogin   = false;
    private bool allowPopStandardLogin = true;
    private bool allowApopLogin        = true;
    private int timeout                = -1;

    /// <summary>
    /// Both inner profiles live for the whole life of the object, and each setter writes to them,
    /// so they are never null.
    /// </summary>
    private ImapClientProfile imapProfile = new ImapClientProfile();
    private PopClientProfile  popProfile  = new PopClientProfile();
  }
}
