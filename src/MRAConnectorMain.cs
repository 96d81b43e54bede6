/*
 * Starts the Windows Forms application on a single-threaded apartment thread, with visual styles
 * and GDI-based text rendering, and runs MainDialog until it closes.
 */
#region Using Directives

using System;
using System.Windows.Forms;

#endregion

namespace Smdn.Applications.MRAConnector {
  public static class MRAConnectorMain {
    [STAThread]
    public static void Main(string[] args)
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new MainDialog());
    }
  }
}
