/*
 * Tests a mail-server login on a background thread. The argument is either an IMAP or a POP tuple
 * holding a client profile, a credential and a SASL mechanism list. The worker connects, logs out
 * and reports progress at 0, 10, 90 and 100. It checks for cancellation between steps and every
 * 250 ms while the connect is pending, and a cancelled run returns before reaching 100.
 */
using System;
using System.ComponentModel;
using System.Net;
using Smdn.Net.Imap4.Client;
using Smdn.Net.Pop3.Client;

namespace Smdn.Applications.MRAConnector {
  public class ConnectBackgroundWorker: BackgroundWorker {
    public ConnectBackgroundWorker(): base()
    {
      WorkerReportsProgress      = true;
      WorkerSupportsCancellation = true;
    }

    protected override void OnDoWork(DoWorkEventArgs e)
    {
      base.OnDoWork(e);

      // Only one cast can succeed: the IMAP tuple is tested first, and every other argument goes
      // to the POP branch below.
      var imapArg = e.Argument as Tuple<ImapClientProfile, NetworkCredential, string[]>;
      var popArg  = e.Argument as Tuple<PopClientProfile,  NetworkCredential, string[]>;

      ReportProgress(0);

      if(imapArg != null) {
        using (var client = new ImapClient(imapArg.Item1)) {
          client.Profile.UsingSaslMechanisms = imapArg.Item3;

          ReportProgress(10);
          if(CancellationPending) {
            e.Cancel = true;
            return;
          }

          // The wait uses 250 ms slices rather than calling EndConnect at once, so a cancel
          // request ends the wait within about a quarter second. Returning leaves the using block,
          // which disposes the client.
          var asyncResult = client.BeginConnect(imapArg.Item2);
          while(true) {
            if (asyncResult.AsyncWaitHandle.WaitOne(250))
              break;
            if (CancellationPending) {
              e.Cancel = true;
              return;
            }
          }
          // Any exception thrown here escapes OnDoWork, and BackgroundWorker passes it to
          // completion handlers as RunWorkerCompletedEventArgs.Error.
          client.EndConnect(asyncResult);

          ReportProgress(90);
          if(CancellationPending) {
            e.Cancel = true;
            return;
          }

          client.Logout();
        }
      }
      else {
        using (var client = new PopClient(popArg.Item1)) {
          client.Profile.UsingSaslMechanisms = popArg.Item3;

          ReportProgress(10);
          if(CancellationPending) {
            e.Cancel = true;
            return;
          }

          var asyncResult = client.BeginConnect(popArg.Item2);
          while(true) {
            if (asyncResult.AsyncWaitHandle.WaitOne(250))
              break;
            if (CancellationPending) {
              e.Cancel = true;
              return;
            }
          }
          client.EndConnect(asyncResult);

          ReportProgress(90);
          if(CancellationPending) {
            e.Cancel = true;
            return;
          }

          client.Logout();
        }
      }

      // This line is reached only when neither branch was cancelled or threw.
      ReportProgress(100);
    }

    protected override void OnProgressChanged(ProgressChangedEventArgs e)
    {
      base.OnProgressChanged(e);
    }

    protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs e)
    {
      base.OnRunWorkerCompleted(e);
    }
  }
}
