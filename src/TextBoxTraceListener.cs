/*
 * Displays protocol traffic in a TextBox. TraceData accepts only received or sent byte segments.
 * It decodes each one to text, prefixes it with "S:" or "C:", and appends it to a StringBuilder.
 * Flush then replaces the whole TextBox text with the buffer, marshalling onto the control's UI
 * thread when called from another thread. The buffer keeps growing until Clear empties it.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using Smdn.Net;
using Smdn.Net.MessageAccessProtocols.Diagnostics;

namespace Smdn.Applications.MRAConnector {
  /// <summary>
  /// 指定したテキストボックスにトレースの書き込みを行えるトレースリスナです。
  /// </summary>
  public class TextBoxTraceListener: TraceListener {
    /// <summary>
    /// 指定したテキストボックスにトレースの書き込みを行える<see cref="TextBoxTraceListener"/>クラスの新しいインスタンスを初期化します。
    /// </summary>
    /// <param name="name">インスタンスに記述された名前。</param>
    /// <param name="outputTextBox">トレース出力に使用される<see cref="TextBox"/>オブジェクト。</param>
    public TextBoxTraceListener(string name, TextBox outputTextBox): base(name)
    {
      this.outputTextBox = outputTextBox;
      Clear();
    }

    /// <summary>
    /// トレース出力を消去します。
    /// </summary>
    public void Clear()
    {
      builder.Length = 0;
      outputTextBox.Clear();
    }

    /// <summary>
    /// <see cref="TraceData"/>メソッドにより書き込まれたトレースデータ情報を、適切な形式に整形して出力します。
    /// </summary>
    public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
    {
      if (data is ReceiveTraceData) {
        var e = data as ReceiveTraceData;
        // Only the segment's Count bytes starting at Offset are decoded, not the whole backing
        // array.
        var msg = NetworkTransferEncoding.Transfer8Bit.GetString(e.Data.Array, e.Data.Offset, e.Data.Count);

        Write("S:\t");
        // TrimEnd drops the trailing line break so WriteLine adds exactly one, and inner CRLFs
        // gain a tab. For example, "a\r\nb\r\n" becomes "S:\ta", then a line break, then "\tb".
        WriteLine(msg.TrimEnd().Replace("\r\n", "\r\n\t"));
        Flush();
      }
      else if (data is SendTraceData) {
        var e = data as SendTraceData;
        var msg = NetworkTransferEncoding.Transfer8Bit.GetString(e.Data.Array, e.Data.Offset, e.Data.Count);

        Write("C:\t");
        WriteLine(msg.TrimEnd().Replace("\r\n", "\r\n\t"));
        Flush();
      }
      else {
        return;
      }
    }

    public override void Write(string message)
    {
      builder.Append(message);
    }

    public override void WriteLine(string message)
    {
      builder.AppendLine(message);
    }

    public override void Flush()
    {
      // Invoke blocks the calling thread, for example the background worker, until the UI thread
      // has run UpdateText.
      if (outputTextBox.InvokeRequired)
        outputTextBox.Invoke(new MethodInvoker(UpdateText));
      else
        UpdateText();
    }

    private void UpdateText()
    {
      outputTextBox.Text = builder.ToString();
      outputTextBox.Refresh();
      // Placing the caret at the end of the text and scrolling to it keeps the newest line in
      // view.
      outputTextBox.Select(builder.Length, 0);
      outputTextBox.ScrollToCaret();
    }

    private TextBox outputTextBox;
    /// <summary>
    /// The 10 * 1024 figure is only the initial character capacity; the builder grows past it as
    /// needed.
    /// </summary>
    private StringBuilder builder = new StringBuilder(10 * 1024);
  }
}
