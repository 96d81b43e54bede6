/*
 * Builds a window whose controls edit one mutable Profile, keeps a set of named saved profiles and
 * tests a connection on a background worker. Each control's change handler writes straight into
 * whatever the profile field refers to at that moment. SetProfile swaps that field, pushes the new
 * profile's values into the controls and moves the AuthorityChanged subscription, which refreshes
 * the effective-port label and the authority box. Saved entries are held as clones, so editing
 * changes a stored entry only when Save is pressed. Connect packs the profile, a credential and
 * the checked mechanisms into the worker's argument, and the worker's completion re-enables
 * Connect and reports the outcome.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Smdn.Net.MessageAccessProtocols.Diagnostics;

namespace Smdn.Applications.MRAConnector {
  /// <summary>
  /// The main window: edits one profile, keeps the saved ones and tests a connection with it.
  /// </summary>
  public class MainDialog: Form {
    public MainDialog()
    {
      Text = "MRAConnector";
      Size = new Size(960, 640);

      // The text box already exists here because field initializers run before the constructor
      // body. The listener joins the static trace source shared by all clients, so it must be
      // taken off again in OnFormClosed.
      traceListener = new TextBoxTraceListener("MainDialog", traceTextBox);
      TraceProtocolLogger.TraceSource.Listeners.Add(traceListener);

      // The trace box is added before the table, so the left-docked table takes its width first
      // and the fill-docked trace box gets the rest of the form.
      Controls.Add(traceTextBox);
      Controls.Add(table);

      // Rows appear top to bottom in call order, with the label in column 0 and the controls from
      // column 1.
      AddRow("Profile", profileComboBox, saveButton);
      AddRow("Protocol", protocolComboBox);
      AddRow("Host", hostTextBox);
      AddRow("Port", portUpDown, portLabel);
      AddRow("SSL", sslUsageComboBox);
      AddRow("User", userNameTextBox);
      AddRow("Password", passwordTextBox);
      AddRow("Auth type", authTypeComboBox);
      AddRow("", allowInsecureLoginCheckBox);
      AddRow("", allowPopStandardLoginCheckBox);
      AddRow("", allowApopLoginCheckBox);
      AddRow("Timeout (ms)", timeoutUpDown);
      AddRow("SASL", mechanismsListBox);
      AddRow("Authority", authorityTextBox);
      AddRow("", connectButton, cancelButton);
      AddRow("", progressBar);
      AddRow("", statusLabel);

      // A clone is loaded so that edits stay off the stored entry until SaveProfile stores a fresh
      // clone under a name.
      profileComboBox.SelectedIndexChanged += (sender, e) => SetProfile(profiles[(string)profileComboBox.SelectedItem].Clone());
      saveButton.Click += (sender, e) => SaveProfile();
      // These lambdas read the profile field each time they run rather than capturing one object,
      // so after SetProfile they edit the newly set profile.
      protocolComboBox.SelectedIndexChanged += (sender, e) => profile.ProtocolType = (ProtocolType)protocolComboBox.SelectedItem;
      hostTextBox.TextChanged += (sender, e) => profile.Host = hostTextBox.Text;
      portUpDown.ValueChanged += (sender, e) => profile.Port = (int)portUpDown.Value;
      sslUsageComboBox.SelectedIndexChanged += (sender, e) => profile.SslUsage = (SslUsage)sslUsageComboBox.SelectedItem;
      userNameTextBox.TextChanged += (sender, e) => profile.UserName = userNameTextBox.Text;
      // An empty auth type means none.
      authTypeComboBox.TextChanged += (sender, e) => profile.AuthType = (authTypeComboBox.Text.Length == 0) ? null : authTypeComboBox.Text;
      allowInsecureLoginCheckBox.CheckedChanged += (sender, e) => profile.AllowInsecureLogin = allowInsecureLoginCheckBox.Checked;
      allowPopStandardLoginCheckBox.CheckedChanged += (sender, e) => profile.AllowPopStandardLogin = allowPopStandardLoginCheckBox.Checked;
      allowApopLoginCheckBox.CheckedChanged += (sender, e) => profile.AllowApopLogin = allowApopLoginCheckBox.Checked;
      timeoutUpDown.ValueChanged += (sender, e) => profile.Timeout = (int)timeoutUpDown.Value;
      connectButton.Click += (sender, e) => Connect();
      cancelButton.Click += (sender, e) => worker.CancelAsync();
      // Progress and completion are raised through the worker's events, which the rest of this
      // window relies on to touch its controls.
      worker.ProgressChanged += (sender, e) => progressBar.Value = e.ProgressPercentage;
      worker.RunWorkerCompleted += (sender, e) => {
        connectButton.Enabled = true;
        // Cancellation is checked first, then a failure's message, and only otherwise is success
        // reported.
        statusLabel.Text = e.Cancelled ? "Cancelled." : (e.Error != null) ? e.Error.Message : "Connected and logged in.";
      };

      Profile defaultProfile;
      // Profiles are loaded only after every handler is wired and before the combo box is filled
      // from their names.
      profiles = ProfileStore.LoadProfiles(out defaultProfile);
      profileComboBox.Items.AddRange(profiles.Keys.ToArray());
      // Every mechanism starts checked, so by default Connect passes all seven.
      foreach (var mechanism in mechanisms)
        mechanismsListBox.Items.Add(mechanism, true);
      // This runs last so that profile is non-null for the handlers that fire as SetProfile fills
      // the controls.
      SetProfile(defaultProfile);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
      // This detaches the form's text box from the process-wide trace source before the form's
      // controls go away.
      TraceProtocolLogger.TraceSource.Listeners.Remove(traceListener);
      // The profile being edited is written as the default, together with every saved entry,
      // whether or not it was saved under a name.
      ProfileStore.SaveProfiles(profile, profiles);
      base.OnFormClosed(e);
    }

    private void AddRow(string label, params Control[] controls)
    {
      // RowCount++ yields the old count, which is the new row's index: Profile is row 0, Protocol
      // row 1, Host row 2 and Port row 3.
      var row = table.RowCount++;
      table.Controls.Add(new Label {Text = label, AutoSize = true, Anchor = AnchorStyles.Left}, 0, row);
      // Only the first control stretches across its cell. With ColumnCount 3 a row holds the label
      // and at most two controls, such as portUpDown in column 1 and portLabel in column 2.
      controls[0].Dock = DockStyle.Fill;
      for (var column = 0; column < controls.Length; column++)
        table.Controls.Add(controls[column], column + 1, row);
    }

    private void SetProfile(Profile newProfile)
    {
      // This unhooks the outgoing profile so it no longer updates this window's labels, since the
      // handler always reads the profile field.
      if (profile != null)
        profile.AuthorityChanged -= ProfileAuthorityChanged;
      // Each control writes its value back to the new profile, which leaves it as it is.
      profile = newProfile;
      protocolComboBox.SelectedItem = profile.ProtocolType;
      hostTextBox.Text = profile.Host;
      // Port -1 stands for the protocol's default port, which is why portUpDown allows -1.
      portUpDown.Value = profile.Port;
      sslUsageComboBox.SelectedItem = profile.SslUsage;
      userNameTextBox.Text = profile.UserName;
      authTypeComboBox.Text = profile.AuthType;
      allowInsecureLoginCheckBox.Checked = profile.AllowInsecureLogin;
      allowPopStandardLoginCheckBox.Checked = profile.AllowPopStandardLogin;
      allowApopLoginCheckBox.Checked = profile.AllowApopLogin;
      timeoutUpDown.Value = profile.Timeout;
      // The subscription is attached only after the controls are filled.
      profile.AuthorityChanged += ProfileAuthorityChanged;
      // An explicit call is needed because refilling equal values raises no AuthorityChanged.
      // Without it the labels would keep showing the previous profile.
      ProfileAuthorityChanged(profile, EventArgs.Empty);
    }

    private void ProfileAuthorityChanged(object sender, EventArgs e)
    {
      // The label shows the port actually used. For example, IMAP with SslUsage.Always and Port -1
      // gives "(993)".
      portLabel.Text = string.Format("({0})", profile.GetPort());
      try {
        // This uses the field, not sender, since both refer to the current profile.
        authorityTextBox.Text = profile.Authority.ToString();
      }
      catch (UriFormatException ex) {
        // A host being typed may not make a URL yet.
        authorityTextBox.Text = ex.Message;
      }
    }

    private void SaveProfile()
    {
      // The typed text, trimmed, is the name. A blank name saves nothing.
      var name = profileComboBox.Text.Trim();
      if (name.Length == 0)
        return;
      // A name is added to the list only once. Saving under an existing name replaces that entry
      // without a second list item.
      if (!profiles.ContainsKey(name))
        profileComboBox.Items.Add(name);
      // Stores a clone so that later edits to the current profile leave the saved entry unchanged.
      profiles[name] = profile.Clone();
    }

    private void Connect()
    {
      // Only this connection's trace is shown. Connect stays disabled until RunWorkerCompleted
      // turns it back on, which prevents a second run on the same worker.
      traceListener.Clear();
      connectButton.Enabled = false;
      statusLabel.Text = "Connecting...";

      // The password comes only from the password box and is never stored in the profile.
      var credential = new NetworkCredential(profile.UserName, passwordTextBox.Text);
      var mechanisms = mechanismsListBox.CheckedItems.Cast<string>().ToArray();

      // The cast to object lets the conditional operator choose between two different Tuple types.
      // Each tuple carries the client profile, the credential and the checked mechanism names.
      worker.RunWorkerAsync(profile.IsImap
                            ? (object)Tuple.Create(profile.GetImapProfile(), credential, mechanisms)
                            : Tuple.Create(profile.GetPopProfile(), credential, mechanisms));
    }

    private static ComboBox CreateChoice(ComboBoxStyle style, params object[] items)
    {
      // DropDownList allows only the listed items, while DropDown also accepts free text, as the
      // profile names and auth types need.
      var comboBox = new ComboBox {DropDownStyle = style};
      comboBox.Items.AddRange(items);
      return comboBox;
    }

    /// <summary>
    /// Used twice: as the checkable SASL list and as the tail of the auth-type choices.
    /// </summary>
    private static readonly string[] mechanisms = {"PLAIN", "LOGIN", "CRAM-MD5", "DIGEST-MD5", "SCRAM-SHA-1", "SCRAM-SHA-256", "NTLM"};

    private Profile profile;
    /// <summary>
    /// Keys are profile names and values are private copies, filled by ProfileStore.LoadProfiles.
    /// </summary>
    private IDictionary<string, Profile> profiles;
    private TextBoxTraceListener traceListener;
    private ConnectBackgroundWorker worker = new ConnectBackgroundWorker();

    private TableLayoutPanel table = new TableLayoutPanel {Dock = DockStyle.Left, AutoSize = true, ColumnCount = 3, Padding = new Padding(4)};
    private ComboBox profileComboBox = CreateChoice(ComboBoxStyle.DropDown);
    private Button saveButton = new Button {Text = "Save"};
    private ComboBox protocolComboBox = CreateChoice(ComboBoxStyle.DropDownList, ProtocolType.Imap, ProtocolType.Pop);
    private TextBox hostTextBox = new TextBox();
    private NumericUpDown portUpDown = new NumericUpDown {Minimum = -1, Maximum = 65535};
    private Label portLabel = new Label {AutoSize = true, Anchor = AnchorStyles.Left};
    private ComboBox sslUsageComboBox = CreateChoice(ComboBoxStyle.DropDownList, SslUsage.Always, SslUsage.IfAvailable, SslUsage.Never);
    private TextBox userNameTextBox = new TextBox();
    private TextBox passwordTextBox = new TextBox {UseSystemPasswordChar = true};
    /// <summary>
    /// The auth-type choices are "" (stored as null), "*", "+APOP", then each mechanism in order.
    /// </summary>
    private ComboBox authTypeComboBox = CreateChoice(ComboBoxStyle.DropDown, new[] {"", "*", "+APOP"}.Concat(mechanisms).ToArray());
    private CheckBox allowInsecureLoginCheckBox = new CheckBox {Text = "Allow insecure login", AutoSize = true};
    private CheckBox allowPopStandardLoginCheckBox = new CheckBox {Text = "Allow POP standard login (USER/PASS)", AutoSize = true};
    private CheckBox allowApopLoginCheckBox = new CheckBox {Text = "Allow APOP login", AutoSize = true};
    /// <summary>
    /// The minimum is -1 so that the timeout can be set to -1.
    /// </summary>
    private NumericUpDown timeoutUpDown = new NumericUpDown {Minimum = -1, Maximum = int.MaxValue};
    private CheckedListBox mechanismsListBox = new CheckedListBox {Height = 110, CheckOnClick = true};
    private TextBox authorityTextBox = new TextBox {ReadOnly = true};
    private Button connectButton = new Button {Text = "Connect"};
    private Button cancelButton = new Button {Text = "Cancel"};
    private ProgressBar progressBar = new ProgressBar();
    /// <summary>
    /// A height of 0 leaves the height unbounded, so long error messages wrap at 320 pixels and
    /// grow downward.
    /// </summary>
    private Label statusLabel = new Label {AutoSize = true, MaximumSize = new Size(320, 0)};
    /// <summary>
    /// A monospace font without wrapping keeps protocol lines aligned, with scrollbars in both
    /// directions for long lines.
    /// </summary>
    private TextBox traceTextBox = new TextBox {
      Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
      Font = new Font(FontFamily.GenericMonospace, 9),
    };
  }
}
