// Stand-in for the mail library's IMAP and POP clients and their protocol trace; the protocol work
// is handed to MailKit.
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Pop3;
using MailKit.Security;
using Smdn.Net.MessageAccessProtocols.Diagnostics;

namespace Smdn.Net {
  public abstract class MailClient<TProfile>: IDisposable where TProfile: ClientProfile<TProfile> {
    protected MailClient(TProfile profile, MailService service, int port, int securePort)
    {
      Profile = profile;
      this.service = service;
      this.port = port;
      this.securePort = securePort;
    }

    public TProfile Profile { get; private set; }

    /// <summary>Connects and logs in; the result's wait handle is signalled when both have ended.</summary>
    public IAsyncResult BeginConnect(NetworkCredential credential)
    {
      return Task.Run(() => Connect(credential));
    }

    public void EndConnect(IAsyncResult asyncResult)
    {
      // GetResult rethrows the failure itself, not wrapped in an AggregateException.
      ((Task)asyncResult).GetAwaiter().GetResult();
    }

    public void Logout()
    {
      service.Disconnect(true, cancel.Token);
    }

    public void Dispose()
    {
      // Also ends a connect that is still under way.
      cancel.Cancel();
      service.Dispose();
    }

    protected abstract void Login(NetworkCredential credential);

    /// <summary>Logs in without SASL: IMAP LOGIN, POP APOP or USER/PASS.</summary>
    protected void Authenticate(ICredentials credentials, bool sendsPlainPassword)
    {
      RefuseInsecureLogin(sendsPlainPassword);
      service.AuthenticationMechanisms.Clear();
      service.Authenticate(credentials, cancel.Token);
    }

    /// <summary>"*" takes the first of UsingSaslMechanisms that the server offers.</summary>
    protected void AuthenticateSasl(NetworkCredential credential)
    {
      var candidates = (Profile.AuthType == "*") ? Profile.UsingSaslMechanisms ?? new string[0] : new[] {Profile.AuthType};
      var mechanism = candidates.FirstOrDefault(service.AuthenticationMechanisms.Contains);
      if (mechanism == null)
        throw new AuthenticationException("mechanism not offered by the server: " + string.Join(", ", candidates));
      RefuseInsecureLogin(mechanism == "PLAIN" || mechanism == "LOGIN");
      service.Authenticate(SaslMechanism.Create(mechanism, credential), cancel.Token);
    }

    private void RefuseInsecureLogin(bool sendsPlainPassword)
    {
      if (sendsPlainPassword && !service.IsEncrypted && !Profile.AllowInsecureLogin)
        throw new AuthenticationException("insecure login refused: the password would be sent in plain over a connection that is not encrypted");
    }

    private void Connect(NetworkCredential credential)
    {
      var options = Profile.SecurePort ? SecureSocketOptions.SslOnConnect
                  : Profile.UseTlsIfAvailable ? SecureSocketOptions.StartTlsWhenAvailable
                  : SecureSocketOptions.None;
      service.Timeout = Profile.Timeout;
      service.Connect(Profile.Host, (Profile.Port != -1) ? Profile.Port : Profile.SecurePort ? securePort : port, options, cancel.Token);
      Login(credential);
    }

    private MailService service;
    private int port;
    private int securePort;
    private CancellationTokenSource cancel = new CancellationTokenSource();
  }
}

namespace Smdn.Net.Imap4.Client {
  public class ImapClient: MailClient<ImapClientProfile> {
    public ImapClient(ImapClientProfile profile)
      : base(profile, new MailKit.Net.Imap.ImapClient(new TraceProtocolLogger()), 143, 993)
    {
    }

    protected override void Login(NetworkCredential credential)
    {
      if (Profile.AuthType == null)
        Authenticate(credential, true);
      else
        AuthenticateSasl(credential);
    }
  }
}

namespace Smdn.Net.Pop3.Client {
  public class PopClient: MailClient<PopClientProfile> {
    public PopClient(PopClientProfile profile): this(profile, new Pop3Client(new TraceProtocolLogger()))
    {
    }

    private PopClient(PopClientProfile profile, Pop3Client client): base(profile, client, 110, 995)
    {
      this.client = client;
    }

    protected override void Login(NetworkCredential credential)
    {
      var apopOnly = string.Equals(Profile.AuthType, "+APOP", StringComparison.OrdinalIgnoreCase);
      if (Profile.AuthType != null && !apopOnly) {
        AuthenticateSasl(credential);
        return;
      }

      // The greeting offers APOP with its timestamp.
      var apopOffered = (client.Capabilities & Pop3Capabilities.Apop) != 0;
      if (apopOnly && !apopOffered)
        throw new AuthenticationException("APOP not offered by the server");
      if (apopOffered && (apopOnly || Profile.AllowApopLogin)) {
        Authenticate(new ApopCredentials(credential), false);
        return;
      }
      if (!Profile.AllowStandardLogin)
        throw new AuthenticationException("no allowed login offered: APOP is not offered or not allowed, and USER/PASS is not allowed");
      client.Capabilities &= ~Pop3Capabilities.Apop;
      Authenticate(credential, true);
    }

    /// <summary>Answers for APOP alone, so that a failed APOP does not fall back to USER/PASS.</summary>
    private class ApopCredentials: ICredentials {
      public ApopCredentials(NetworkCredential credential)
      {
        this.credential = credential;
      }

      public NetworkCredential GetCredential(Uri uri, string authType)
      {
        if (authType != "APOP")
          throw new AuthenticationException("APOP login failed");
        return credential;
      }

      private NetworkCredential credential;
    }

    private Pop3Client client;
  }
}

namespace Smdn.Net.MessageAccessProtocols.Diagnostics {
  public abstract class TransferTraceData {
    protected TransferTraceData(byte[] buffer, int offset, int count)
    {
      // The buffer is reused by the client, so the bytes are copied.
      Data = new ArraySegment<byte>(buffer.Skip(offset).Take(count).ToArray());
    }

    public ArraySegment<byte> Data { get; private set; }
  }

  public class SendTraceData: TransferTraceData {
    public SendTraceData(byte[] buffer, int offset, int count): base(buffer, offset, count)
    {
    }
  }

  public class ReceiveTraceData: TransferTraceData {
    public ReceiveTraceData(byte[] buffer, int offset, int count): base(buffer, offset, count)
    {
    }
  }

  /// <summary>
  /// Hands every piece of bytes that the clients send or receive to one trace source.
  /// </summary>
  public class TraceProtocolLogger: IProtocolLogger {
    public static readonly TraceSource TraceSource = new TraceSource("Smdn.Net.MessageAccessProtocols", SourceLevels.All);

    public IAuthenticationSecretDetector AuthenticationSecretDetector { get; set; }

    public void LogConnect(Uri uri)
    {
    }

    public void LogClient(byte[] buffer, int offset, int count)
    {
      TraceSource.TraceData(TraceEventType.Verbose, 0, new SendTraceData(buffer, offset, count));
    }

    public void LogServer(byte[] buffer, int offset, int count)
    {
      TraceSource.TraceData(TraceEventType.Verbose, 0, new ReceiveTraceData(buffer, offset, count));
    }

    public void Dispose()
    {
    }
  }
}
