/*
 * Runs ConnectBackgroundWorker against local test servers on fixed ports. Each run pumps Windows
 * Forms messages until the worker completes, records every progress percentage, and captures the
 * protocol trace written by a TextBoxTraceListener. The tests check which commands appear in the
 * trace, the progress sequence and how failure or cancellation is reported. Two further tests
 * check the listener's text format and that closing MainDialog writes profiles.ini.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Smdn.Net.MessageAccessProtocols.Diagnostics;
using Xunit;

namespace Smdn.Applications.MRAConnector.Tests {
  // Runs against the test server that tests/run starts.
  public class ConnectTests {
    [Fact]
    public void ImapWithStartTlsAndSasl()
    {
      // Only port and mechanism are set; the "Begin TLS" reply checked below shows the client
      // upgraded with STARTTLS before authenticating.
      var result = Run(new Profile {Port = 10143, AuthType = "SCRAM-SHA-256"}, "secret");
      Assert.Null(result.Error);
      // A successful run reports 0, 10, 90 and 100, in that order.
      Assert.Equal(new[] {0, 10, 90, 100}, progress);
      Assert.Matches(@"S:\t\w+ OK Begin TLS", trace);
      Assert.Matches(@"C:\t\w+ AUTHENTICATE SCRAM-SHA-256 ", trace);
      Assert.Matches(@"C:\t\w+ LOGOUT", trace);
    }

    [Fact]
    public void PopWithApop()
    {
      // No auth type is set, so an APOP login is expected from the server's offer and the
      // profile's defaults.
      var result = Run(new Profile {ProtocolType = ProtocolType.Pop, Port = 10110}, "secret");
      Assert.Null(result.Error);
      Assert.Equal(new[] {0, 10, 90, 100}, progress);
      Assert.Contains("C:\tAPOP user ", trace);
      Assert.Contains("C:\tQUIT", trace);
    }

    [Fact]
    public void WrongPasswordIsTheWorkersError()
    {
      // The connection is encrypted from the start, so LOGIN is sent, and the run stops after
      // reporting 10 with the failure in Error.
      var result = Run(new Profile {Host = "localhost", Port = 10993, SslUsage = SslUsage.Always}, "wrong");
      Assert.NotNull(result.Error);
      Assert.Contains(" LOGIN ", trace);
      Assert.Equal(new[] {0, 10}, progress);
    }

    [Fact]
    public void PlainLoginOverPlainConnectionIsRefused()
    {
      // With no encryption and no auth type, the plain-text LOGIN is expected to be refused before
      // it is sent.
      var result = Run(new Profile {Port = 10143, SslUsage = SslUsage.Never}, "secret");
      // Error is read without a null check, so a run that wrongly succeeds fails here with an
      // exception.
      Assert.Contains("insecure", result.Error.Message);
      Assert.DoesNotContain(" LOGIN user", trace);
    }

    [Fact]
    public void CancelWhileConnecting()
    {
      // A server that accepts and never greets keeps the client connecting.
      var silent = new TcpListener(IPAddress.Loopback, 0);
      silent.Start();
      try {
        var profile = new Profile {Host = "127.0.0.1", Port = ((IPEndPoint)silent.LocalEndpoint).Port, SslUsage = SslUsage.Never};
        var result = Run(profile, "secret", worker => {
          // Cancellation is requested only once progress has reached 10 and the client's
          // connection is waiting, unaccepted, on the listener. This callback runs on every loop
          // turn, so CancelAsync may be requested more than once.
          if (progress.Contains(10) && silent.Pending())
            worker.CancelAsync();
        });
        Assert.True(result.Cancelled);
        // The run is expected to end cancelled with progress stuck at 10.
        Assert.Equal(new[] {0, 10}, progress);
      }
      finally {
        silent.Stop();
      }
    }

    [Fact]
    public void TraceShowsSentAndReceivedLines()
    {
      var textBox = CreateTextBox();
      var listener = new TextBoxTraceListener("test", textBox);
      // These 11 bytes hold two lines. The received piece is all 11 bytes, and the sent piece
      // starts at offset 5 with count 6, which is "USER\r\n".
      var bytes = System.Text.Encoding.ASCII.GetBytes("+OK\r\nUSER\r\n");
      listener.TraceData(null, "test", TraceEventType.Verbose, 0, new ReceiveTraceData(bytes, 0, 11));
      listener.TraceData(null, "test", TraceEventType.Verbose, 0, new SendTraceData(bytes, 5, 6));
      listener.TraceData(null, "test", TraceEventType.Verbose, 0, "other data");
      // A received piece is prefixed "S:\t" and a sent piece "C:\t". Its inner line break is
      // followed by a tab, and its final line break becomes one NewLine. The string entry adds
      // nothing.
      Assert.Equal("S:\t+OK\r\n\tUSER" + Environment.NewLine + "C:\tUSER" + Environment.NewLine, textBox.Text);
    }

    [Fact]
    public void WindowSavesProfilesOnClosing()
    {
      // The dialog reads and writes profiles.ini in the current directory, so the test runs in a
      // throwaway folder.
      ProfileTests.InTemporaryFolder(() => {
        using (var dialog = new MainDialog()) {
          // Showing the dialog and pumping once creates the window, and Close then runs
          // OnFormClosed, which saves.
          dialog.Show();
          Application.DoEvents();
          dialog.Close();
        }
        // With no file to load, the default profile saved on closing is expected to give this
        // authority.
        Assert.Contains("authority = imap://user@localhost/", File.ReadAllText("profiles.ini"));
      });
    }

    private RunWorkerCompletedEventArgs Run(Profile profile, string password, Action<ConnectBackgroundWorker> whileRunning = null)
    {
      // The worker is started under this context, so its progress and completion events are posted
      // to this thread and delivered by DoEvents below.
      SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
      var textBox = CreateTextBox();
      var listener = new TextBoxTraceListener("test", textBox);
      // The trace source is static, so the listener is removed in finally to keep later tests from
      // writing into this text box.
      TraceProtocolLogger.TraceSource.Listeners.Add(listener);
      try {
        RunWorkerCompletedEventArgs result = null;
        var worker = new ConnectBackgroundWorker();
        worker.ProgressChanged += (sender, e) => progress.Add(e.ProgressPercentage);
        worker.RunWorkerCompleted += (sender, e) => result = e;
        var credential = new NetworkCredential(profile.UserName, password);
        var mechanisms = new[] {"PLAIN", "SCRAM-SHA-256"};
        worker.RunWorkerAsync(profile.IsImap
                              ? (object)Tuple.Create(profile.GetImapProfile(), credential, mechanisms)
                              : Tuple.Create(profile.GetPopProfile(), credential, mechanisms));
        // The loop waits at most 30 seconds, in 10 ms steps. On timeout, result stays null.
        for (var start = DateTime.Now; result == null && DateTime.Now - start < TimeSpan.FromSeconds(30); Thread.Sleep(10)) {
          // The listener hands its text to the text box's thread, and the worker its events.
          Application.DoEvents();
          if (whileRunning != null)
            whileRunning(worker);
        }
        // The trace is read after the loop, once completion has been delivered.
        trace = textBox.Text;
        return result;
      }
      finally {
        TraceProtocolLogger.TraceSource.Listeners.Remove(listener);
      }
    }

    private static TextBox CreateTextBox()
    {
      var textBox = new TextBox {Multiline = true};
      // This creates the window handle, which the text box needs for text to be handed to its
      // thread.
      textBox.CreateControl();
      return textBox;
    }

    /// <summary>
    /// A fresh list for each test, since xUnit builds a new instance of the class for each test.
    /// </summary>
    private List<int> progress = new List<int>();
    private string trace;
  }
}
