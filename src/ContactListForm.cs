/*
 * Runs the main contact-list window: a header with nickname, UIN, status and status-message boxes,
 * a search bar, reconnect and update banners, an owner-drawn tree and a menu, all tied to
 * XmppClient events. Each client event is marshalled to the UI thread by SafeInvoke, then updates
 * tree rows, opens or reuses ChatForm and ChannelForm windows, plays presence sounds or flashes
 * the tray. _nodes holds both contact rows (tagged with ContactInfo) and channel rows (tagged with
 * the room JID string), while _chats and _channels track open windows by JID. Alert, block and
 * joined-channel lists are HashSets mirrored to one-entry-per-line files.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace ICQReborn;

public class ContactListForm : Form
{
    /// <summary>
    /// Shared connection. WireEvents and SetupTray both subscribe to its Connected, Disconnected
    /// and RosterReceived events, so each of those events reaches two handlers here, the WireEvents
    /// one added first.
    /// </summary>
    private readonly XmppClient _client;
    private readonly TreeView tvContacts;
    private readonly ComboBox cmbStatus, cmbStatusMsg;
    private readonly Label lblNickname, lblUIN;
    private readonly Panel pnlHeader;
    private readonly PictureBox _pbMyAvatar;
    private readonly Panel pnlBottom;
    private readonly NotifyIcon trayIcon;
    private readonly Panel pnlReconnect;
    private readonly Panel pnlUpdate;
    /// <summary>
    /// Set to true just before a deliberate Disconnect (sign out, exit, closing the window) so the
    /// Disconnected handler still marks contacts offline but skips the reconnect banner and the
    /// automatic reconnect.
    /// </summary>
    private bool _intentionalDisconnect;
    /// <summary>
    /// Filled by the constructor from .ico files beside the executable; any of them is null when
    /// its file is missing or unreadable, which is why every use goes through a ?? chain ending at
    /// SystemIcons.Application.
    /// </summary>
    private static Icon? _iconMain, _iconOnline, _iconOffline, _iconConnecting, _iconMessage;
    /// <summary>
    /// Resolves fileName against the application base directory; Path.Combine returns fileName
    /// unchanged when it is already rooted, so absolute paths work too. small picks the system
    /// small-icon size used by the tray instead of the large one. A missing file or any load
    /// exception gives null rather than throwing.
    /// </summary>
    private static Icon? LoadIcon(string fileName, bool small = true)
    {
        try
        {
            // Support both absolute paths and filenames relative to exe
            string fullPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            if (!System.IO.File.Exists(fullPath)) return null;
            var size = small ? SystemInformation.SmallIconSize : SystemInformation.IconSize;
            return new Icon(fullPath, size);
        }
        catch { return null; }
    }
    /// <summary>
    /// Toggles the tray icon every 600 ms while unread activity is pending; its Tick handler is
    /// attached in SetupTray. It is started by StartTrayFlash and by an incoming message for a
    /// contact with no chat window, and stopped by StopTrayFlash.
    /// </summary>
    private readonly System.Windows.Forms.Timer _trayFlashTimer = new() { Interval = 600 };
    /// <summary>
    /// Raised by StartTrayFlash and lowered, never below zero, by StopTrayFlash; only the first
    /// increment starts flashing and only a return to zero stops it, so several windows with unread
    /// activity share one flash.
    /// </summary>
    private int _unreadCount = 0; // number of unread messages
    /// <summary>
    /// The last icon chosen by SetTrayIcon, i.e. the connection-state icon; flashing alternates
    /// with it and StopTrayFlash restores it.
    /// </summary>
    private Icon? _currentStatusIcon;

    // P/Invoke for proper taskbar + title flash
    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO fi);

    /// <summary>
    /// Managed copy of the Win32 FLASHWINFO structure for FlashWindowEx: field order and sequential
    /// layout must match the native struct, and cbSize must hold its marshalled size before each
    /// call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }
    /// <summary>
    /// FLASHW_STOP ends flashing and restores the window; FLASHW_TRAY flashes the taskbar button;
    /// FLASHW_TIMERNOFG keeps flashing until the window comes to the foreground.
    /// </summary>
    private const uint FLASHW_STOP = 0;
    private const uint FLASHW_TRAY = 2;
    private const uint FLASHW_TIMERNOFG = 0x0000000C;
    private readonly ContextMenuStrip ctxContact;
    /// <summary>
    /// Open one-to-one chat windows keyed by bare JID (OpenChat strips any resource); an entry is
    /// removed when its window's FormClosed fires.
    /// </summary>
    private readonly Dictionary<string, ChatForm> _chats = new();
    /// <summary>
    /// Tree rows keyed by JID, for contacts and channels alike. Contact entries stay here even
    /// while the search filter has detached their node from the tree, which is how ApplyFilter can
    /// put them back.
    /// </summary>
    private readonly Dictionary<string, TreeNode> _nodes = new();
    /// <summary>
    /// Open channel windows keyed by room JID; an entry can refer to a disposed form, so lookups
    /// also check IsDisposed.
    /// </summary>
    private readonly Dictionary<string, ChannelForm> _channels = new();
    /// <summary>
    /// Sub-channel group nodes under Channels, keyed by the parent channel's local part (the text
    /// before "__"); the same key is stored as the node's Name so removal can find the entry.
    /// </summary>
    private readonly Dictionary<string, TreeNode> _channelSubGroups = new();
    /// <summary>
    /// Assigned in BuildUI; the null-forgiving initialiser only satisfies nullable analysis until
    /// then.
    /// </summary>
    private TreeNode _onlineGroup = null!, _offlineGroup = null!;
    private TreeNode _channelGroup = null!;
    /// <summary>
    /// Trimmed search text; empty means every contact is shown.
    /// </summary>
    private string _filterText = "";
    /// <summary>
    /// Status-message history, one message per line, newest first, kept to at most 10 lines.
    /// </summary>
    private static readonly string StatusHistoryPath = System.IO.Path.Combine(AppConfig.DataDir, "statushistory.txt");
    /// <summary>
    /// Gray hint text in the status-message box; CurrentStatusMsg and SaveStatusHistory treat it as
    /// no message at all.
    /// </summary>
    private const string Placeholder = "Set a status message...";
    private readonly Panel pnlSearch;
    /// <summary>
    /// The combo index is cast straight to PresenceStatus, so the order here must match that enum's
    /// values; the Send Feedback item also treats indexes 0 and 1 as online.
    /// </summary>
    private static readonly string[] StatusNames =
        ["Online", "Free For Chat", "Away", "Extended Away", "Do Not Disturb", "Offline (Invisible)"];

    /// <summary>
    /// Per-JID status as last seen by PlayPresenceSound, seeded from the roster on RosterReceived,
    /// so online/offline transitions can be detected.
    /// </summary>
    private readonly Dictionary<string, PresenceStatus> _lastStatus = new();
    /// <summary>
    /// False until the roster arrives and again after each disconnect; while false,
    /// PlayPresenceSound returns at once, so the burst of initial presences plays no sounds.
    /// </summary>
    private bool _rosterLoaded = false;
    /// <summary>
    /// Contacts announced with an extra balloon when they come online; loaded case-insensitively
    /// from AlertsPath.
    /// </summary>
    private readonly HashSet<string> _alertJIDs;
    /// <summary>
    /// Bare JIDs whose messages MessageReceived drops; ChannelForm checks channel nicks against the
    /// same set through its isSenderBlocked callback.
    /// </summary>
    private readonly HashSet<string> _blockedJIDs;
    private static readonly string AlertsPath  = System.IO.Path.Combine(AppConfig.DataDir, "alerts.txt");
    private static readonly string BlockedPath = System.IO.Path.Combine(AppConfig.DataDir, "blocked.txt");
    private static readonly string ChannelsPath = System.IO.Path.Combine(AppConfig.DataDir, "channels.txt");
    /// <summary>
    /// Room JIDs given a row and rejoined on each RosterReceived; written to ChannelsPath whenever
    /// an Add or Remove actually changes the set.
    /// </summary>
    private readonly HashSet<string> _joinedChannels;
    private readonly ToolStripMenuItem _mnuAlertItem, _mnuBlockItem;
    private readonly ToolStripMenuItem _mnuReportItem;
    private readonly ToolStripMenuItem _mnuExportLog;
    private readonly ToolStripMenuItem _mnuInviteToChannel;

    /// <summary>
    /// Returns the first 10 non-blank lines; a missing file or any read error gives an empty list,
    /// so callers never see an exception.
    /// </summary>
    private static List<string> LoadStatusHistory()
    {
        try
        {
            if (!System.IO.File.Exists(StatusHistoryPath)) return new();
            return System.IO.File.ReadAllLines(StatusHistoryPath)
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Take(10)
                .ToList();
        }
        catch { return new(); }
    }

    /// <summary>
    /// Moves message to the front of the history and caps it at 10. Example: stored ["lunch",
    /// "busy"] and message "busy" gives ["busy", "lunch"]; an eleventh distinct message pushes the
    /// oldest out. Duplicates are found by exact, case-sensitive string equality. Blank input and
    /// the placeholder are ignored, and write errors are swallowed.
    /// </summary>
    private static void SaveStatusHistory(string message)
    {
        if (string.IsNullOrWhiteSpace(message) || message == Placeholder) return;
        try
        {
            var list = LoadStatusHistory();
            list.Remove(message);                 // remove duplicate if already exists
            list.Insert(0, message);              // add to front
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StatusHistoryPath)!);
            System.IO.File.WriteAllLines(StatusHistoryPath, list.Take(10));
        }
        catch { }
    }

    /// <summary>Returns the actual message, or empty string if placeholder or blank.</summary>
    private string CurrentStatusMsg =>
        cmbStatusMsg.Text == Placeholder ? "" : cmbStatusMsg.Text.Trim();

    /// <summary>
    /// The readonly controls and menu items can only be assigned here, and BuildUI wires handlers
    /// to them, so they are all created first. LoadMyUIN runs early so UINFromClient can fall back
    /// to it while FullJID is still empty, and the icons must exist before SetupTray shows the
    /// connecting icon.
    /// </summary>
    public ContactListForm(XmppClient client)
    {
        _client = client;
        UINManager.LoadMyUIN();
        EmojiManager.Init();
        _iconMain      = LoadIcon("icq_online.ico", small: false);
        _iconOnline    = LoadIcon("icq_online.ico");
        _iconOffline   = LoadIcon("icq_offline.ico");
        _iconConnecting= LoadIcon("icq_connecting.ico");
        _iconMessage   = LoadIcon("icq_message.ico");
        if (_iconMain != null) Icon = _iconMain;
        SoundManager.Load();

        tvContacts = new TreeView(); cmbStatus = new(); cmbStatusMsg = new();
        lblNickname = new(); lblUIN = new(); pnlHeader = new();
        _pbMyAvatar = new PictureBox();
        pnlBottom = new(); trayIcon = new(); ctxContact = new();
        pnlReconnect = new Panel();
        pnlUpdate = new Panel();
        pnlSearch = new Panel();

        _mnuAlertItem = new ToolStripMenuItem();
        _mnuBlockItem = new ToolStripMenuItem();
        _alertJIDs = LoadSet(AlertsPath);
        _blockedJIDs = LoadSet(BlockedPath);
        _joinedChannels = LoadSet(ChannelsPath);
        _mnuReportItem = new ToolStripMenuItem { Text = "Report User" };
        _mnuExportLog  = new ToolStripMenuItem { Text = "Export Chat Log..." };
        _mnuInviteToChannel = new ToolStripMenuItem { Text = "Invite to Channel..." };

        // Order matters: BuildUI creates the controls the event handlers touch, and SetupTray adds
        // its Connected, Disconnected and RosterReceived handlers after those of WireEvents, so
        // for the same event the tree is updated before the tray icon.
        BuildUI();
        WireEvents();
        SetupTray();
        TopMost = SettingsManager.ContactListAlwaysOnTop;
    }

    // =======================================================================
    //  UI
    // =======================================================================
    private void BuildUI()
    {
        // Sets the window title and the header avatar; the nickname label is filled again a few
        // lines below.
        RefreshHeader();

        Size = new(240, 580); MinimumSize = new(200, 420);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(235, 235, 240);
        Font = new Font("Tahoma", 8.25f);

        // --- Header ---
        pnlHeader.Dock = DockStyle.Top; pnlHeader.Height = 96;
        pnlHeader.Paint += Header_Paint;
        // Gives the labels and combos the header width minus 62 px (at least 60) and places the
        // avatar 54 px from the right edge. Example: a client width of 224 gives 162 px fields and
        // the avatar at x = 170.
        pnlHeader.Resize += (_, _) => { int hw = Math.Max(60, pnlHeader.ClientSize.Width - 62); lblNickname.Width = lblUIN.Width = cmbStatus.Width = cmbStatusMsg.Width = hw; _pbMyAvatar.Left = pnlHeader.ClientSize.Width - 54; };
        // Set correct widths once the form is fully laid out
        this.Load += (_, _) => { int hw = Math.Max(60, pnlHeader.ClientSize.Width - 62); lblNickname.Width = lblUIN.Width = cmbStatus.Width = cmbStatusMsg.Width = hw; _pbMyAvatar.Left = pnlHeader.ClientSize.Width - 54; };

        // Check for updates in background after form is shown
        Load += (_, _) => CheckForUpdateAsync();
        // Both checks are fire-and-forget: the returned tasks are discarded, and each method
        // catches its own exceptions so a network failure never reaches the UI.
        Load += (_, _) => CheckForBroadcastAsync();

        // Shows the saved nickname, or the application name when none has been set.
        string nick = EditProfileForm.LoadNickname();
        lblNickname.Text = nick.Length > 0 ? nick : "ICQ Reborn";
        lblNickname.Font = new Font("Tahoma", 8f, FontStyle.Bold);
        lblNickname.ForeColor = Color.FromArgb(200, 230, 255);
        lblNickname.Location = new(9, 8); lblNickname.Size = new(218, 14);
        lblNickname.BackColor = Color.Transparent;

        lblUIN.Text = UINFromClient();
        lblUIN.Font = new Font("Tahoma", 9f, FontStyle.Bold);
        lblUIN.ForeColor = Color.FromArgb(255, 220, 100);
        lblUIN.Location = new(9, 24); lblUIN.Size = new(218, 18);
        lblUIN.BackColor = Color.Transparent;

        // Full width for both combos — size set on Load/Resize
        cmbStatus.Items.AddRange(StatusNames);
        // The index is set before SelectedIndexChanged is hooked below, so building the form sends
        // no presence.
        cmbStatus.SelectedIndex = 0;
        cmbStatus.Location = new(8, 46); cmbStatus.Size = new(218, 22);
        cmbStatus.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbStatus.Font = new Font("Tahoma", 7.5f);
        // Any status change resends presence together with the current message, which is empty
        // while the placeholder shows.
        cmbStatus.SelectedIndexChanged += (_, _) =>
            _client.SetPresence((PresenceStatus)cmbStatus.SelectedIndex, CurrentStatusMsg);

        cmbStatusMsg.Location = new(8, 72); cmbStatusMsg.Size = new(218, 20);
        cmbStatusMsg.Font = new Font("Tahoma", 7.5f);
        cmbStatusMsg.DropDownStyle = ComboBoxStyle.DropDown;
        cmbStatusMsg.ForeColor = Color.Gray;
        cmbStatusMsg.Text = Placeholder;
        foreach (var h in LoadStatusHistory()) cmbStatusMsg.Items.Add(h);

        // GotFocus and LostFocus emulate a placeholder: the hint text is cleared on entry and put
        // back, in gray, when the box is left empty.
        cmbStatusMsg.GotFocus += (_, _) =>
        {
            if (cmbStatusMsg.Text == Placeholder)
            {
                cmbStatusMsg.Text = "";
                cmbStatusMsg.ForeColor = SystemColors.WindowText;
            }
        };
        cmbStatusMsg.LostFocus += (_, _) =>
        {
            if (string.IsNullOrEmpty(cmbStatusMsg.Text))
            {
                cmbStatusMsg.Text = Placeholder;
                cmbStatusMsg.ForeColor = Color.Gray;
            }
        };
        // Enter commits the message: a non-empty one is saved to history and the dropdown is
        // rebuilt from the file, then presence is sent even for an empty message, which clears it.
        // SuppressKeyPress keeps the key from reaching the control.
        cmbStatusMsg.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            var msg = CurrentStatusMsg;
            if (!string.IsNullOrEmpty(msg))
            {
                SaveStatusHistory(msg);
                // Refresh history dropdown
                cmbStatusMsg.Items.Clear();
                foreach (var h in LoadStatusHistory()) cmbStatusMsg.Items.Add(h);
            }
            _client.SetPresence((PresenceStatus)cmbStatus.SelectedIndex, msg);
            e.Handled = true;
            e.SuppressKeyPress = true;
        };
        // SelectionChangeCommitted fires only for a user's pick from the list, not for
        // programmatic changes, so choosing a history entry sends presence at once without
        // pressing Enter.
        cmbStatusMsg.SelectionChangeCommitted += (_, _) =>
        {
            // User picked from history dropdown — apply immediately
            if (cmbStatusMsg.SelectedItem is string sel && sel != Placeholder)
            {
                cmbStatusMsg.ForeColor = SystemColors.WindowText;
                _client.SetPresence((PresenceStatus)cmbStatus.SelectedIndex, sel.Trim());
            }
        };

        // Avatar box in header, anchored to the top-right corner
        _pbMyAvatar.Size = new(54, 54);
        _pbMyAvatar.SizeMode = PictureBoxSizeMode.Zoom;
        _pbMyAvatar.BackColor = System.Drawing.Color.Transparent;
        // The header has no final width yet; the Resize and Load handlers above correct this
        // position.
        _pbMyAvatar.Location = new System.Drawing.Point(pnlHeader.Width - 54, 0);
        _pbMyAvatar.Anchor   = AnchorStyles.Top | AnchorStyles.Right;
        LoadMyHeaderAvatar();

        pnlHeader.Controls.AddRange(new Control[] { lblNickname, lblUIN, cmbStatus, cmbStatusMsg, _pbMyAvatar });

        // --- Update banner ---
        pnlUpdate.Dock = DockStyle.Top; pnlUpdate.Height = 20;
        pnlUpdate.BackColor = Color.FromArgb(255, 210, 0);
        // Stays hidden until CheckForUpdateAsync finds a newer version.
        pnlUpdate.Visible = false;
        pnlUpdate.Cursor = Cursors.Hand;
        var lblUpdate = new Label
        {
            Text = "⬆  Update Available — Click to download",
            Font = new Font("Tahoma", 7.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(60, 40, 0),
            BackColor = Color.Transparent,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
        };
        // The label fills the banner and would take its clicks, so both the panel and the label
        // open the download page.
        pnlUpdate.Click += (_, _) => Program.OpenLink("https://messenger.example/api/download");
        lblUpdate.Click += (_, _) => Program.OpenLink("https://messenger.example/api/download");
        pnlUpdate.Controls.Add(lblUpdate);

        // --- Tree ---
        // Styled contact list
        tvContacts.Dock = DockStyle.Fill;
        tvContacts.BorderStyle = BorderStyle.None;
        tvContacts.BackColor = Color.FromArgb(248, 248, 250);
        tvContacts.Font = new Font("Tahoma", 8.25f);
        tvContacts.ShowLines = false;
        tvContacts.ShowRootLines = false;
        tvContacts.FullRowSelect = true;
        tvContacts.HotTracking = true;
        tvContacts.ItemHeight = 32;
        // With OwnerDrawAll, DrawNode paints every row, including the group expand markers, and
        // ItemHeight 32 leaves room for the two text lines of a contact row.
        tvContacts.DrawMode = TreeViewDrawMode.OwnerDrawAll;
        tvContacts.DrawNode += DrawNode;
        // Contact rows open a chat and room rows (string tags containing "@conference.") open the
        // channel window; group rows, tagged "group" or "group_channels", match neither and do
        // nothing.
        tvContacts.NodeMouseDoubleClick += (_, e) =>
        {
            if (e.Node?.Tag is ContactInfo c) OpenChat(c.BareJID, false);
            else if (e.Node?.Tag is string roomJid && roomJid.Contains("@conference."))
                OpenChannel(roomJid);
        };
        // A right-click first selects the clicked node so Selected() in the menu handlers refers
        // to it; contacts get the shared ctxContact menu, rooms a menu built on the spot.
        tvContacts.NodeMouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            tvContacts.SelectedNode = e.Node;
            if (e.Node?.Tag is ContactInfo)
                ctxContact.Show(tvContacts, e.Location);
            else if (e.Node?.Tag is string roomJid && roomJid.Contains("@conference."))
                ShowChannelContextMenu(roomJid, tvContacts.PointToScreen(e.Location));
        };

        // These tag strings mark group rows: DrawNode draws any non-room string tag as a group,
        // and CountChannels counts a "group_channels" node by its children.
        _onlineGroup  = new TreeNode("Online (0)")  { Tag = "group" };
        _offlineGroup = new TreeNode("Offline (0)") { Tag = "group" };
        _channelGroup = new TreeNode("Channels (0)") { Tag = "group_channels" };
        tvContacts.Nodes.Add(_onlineGroup);
        tvContacts.Nodes.Add(_offlineGroup);
        tvContacts.Nodes.Add(_channelGroup);
        _onlineGroup.Expand();

        // Adds each item to ctxContact as it is created, so the menu order follows the call order
        // below.
        ToolStripMenuItem NewMenuItem(string text, Action action)
        {
            var item = new ToolStripMenuItem(text);
            item.Click += (_, _) => action();
            ctxContact.Items.Add(item);
            return item;
        }
        NewMenuItem("Send Message",       () => { if (Selected() is { } c) OpenChat(c.BareJID, false); });
        NewMenuItem("Send to Multiple...", () => new MultiSendForm(_client).Show(this));
        NewMenuItem("Send File...",        () => SendFile());

        ctxContact.Items.Add(new ToolStripSeparator());
        NewMenuItem("View History",        () => { if (Selected() is { } c) new HistoryViewForm(_client.FullJID, c).Show(this); });
        NewMenuItem("Rename Contact",      () => RenameContactDialog());
        NewMenuItem("Remove Contact",      RemoveContact);
        ctxContact.Items.Add(new ToolStripSeparator());
        NewMenuItem("Contact Notes...",    () => { if (Selected() is { } c) new ContactNotesForm(c.BareJID, c.Nickname).Show(this); });

        ctxContact.Items.Add(_mnuAlertItem);
        ctxContact.Items.Add(_mnuBlockItem);
        ctxContact.Items.Add(_mnuReportItem);
        ctxContact.Items.Add(_mnuExportLog);
        ctxContact.Items.Add(new ToolStripSeparator());
        ctxContact.Items.Add(_mnuInviteToChannel);
        // Labels and the invite submenu are rebuilt every time the menu opens, so they follow the
        // current alert and block state and the set of open channel windows. Each submenu item
        // captures its own roomJid and jid copies. Example: an open window for a room whose local
        // part is lobby gives the item "#lobby"; with no open windows the whole item is disabled.
        ctxContact.Opening += (_, _) =>
        {
            if (Selected() is { } c)
            {
                _mnuAlertItem.Text = _alertJIDs.Contains(c.BareJID)
                    ? "Cancel Alert When Online"
                    : "Alert Me When Online";
                _mnuBlockItem.Text = _blockedJIDs.Contains(c.BareJID)
                    ? "Unblock Contact"
                    : "Block Contact";

                // Populate "Invite to Channel" submenu with open channels
                _mnuInviteToChannel.DropDownItems.Clear();
                var openChannels = _channels.Where(kv => !kv.Value.IsDisposed).ToList();
                _mnuInviteToChannel.Enabled = openChannels.Count > 0;
                foreach (var kv in openChannels)
                {
                    string chanName = kv.Key.Contains('@') ? kv.Key.Split('@')[0] : kv.Key;
                    string roomJid = kv.Key;
                    string jid = c.BareJID;
                    var item = new ToolStripMenuItem("#" + chanName);
                    item.Click += (_, _) => _client.InviteToRoom(roomJid, jid);
                    _mnuInviteToChannel.DropDownItems.Add(item);
                }
            }
        };

        _mnuAlertItem.Click += (_, _) => { if (Selected() is { } c) ToggleAlert(c.BareJID); };
        _mnuBlockItem.Click += (_, _) => { if (Selected() is { } c) ToggleBlock(c); };
        _mnuReportItem.Click += (_, _) =>
        {
            if (Selected() is { } c) ShowModal(new ReportForm(_client, c));
        };
        _mnuExportLog.Click += (_, _) =>
        {
            // Nothing happens without a selected contact.
            if (Selected() is not { } contact) return;

            // Show save dialog on a temporary STA thread to avoid COM conflicts on form handle
            string? savePath = null;
            var dialogThread = new Thread(() =>
            {
                using var dlg = new SaveFileDialog
                {
                    Title = "Export Chat Log",
                    FileName = "chat_" + contact.BareJID.Split('@')[0],
                    Filter = "Text file (*.txt)|*.txt|HTML file (*.html)|*.html",
                };
                if (dlg.ShowDialog() == DialogResult.OK) savePath = dlg.FileName;
            });
            dialogThread.SetApartmentState(ApartmentState.STA);
            dialogThread.Start();
            // Join blocks the UI thread until the dialog closes; savePath is only read after that,
            // so the two threads never touch it at once.
            dialogThread.Join();

            if (savePath is null) return;

            // int.MaxValue asks for the whole history; an empty result stops before any file is
            // written.
            var msgs = HistoryManager.LoadHistory(_client.FullJID, contact.BareJID, int.MaxValue);
            if (msgs.Count == 0)
            {
                MessageBox.Show("No chat history found for this contact.", "Export Chat Log",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // The typed extension, not the filter index, decides the format: anything not
                // ending in .html (any case) is written as plain text.
                if (savePath.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                    ExportChatHtml(savePath, contact, msgs);
                else
                    ExportChatTxt(savePath, contact, msgs);

                MessageBox.Show($"Exported {msgs.Count} messages to:\n{savePath}", "Export Complete",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Export failed: " + ex.Message, "Export Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };

        // Channel context menu is built dynamically in ShowChannelContextMenu

        // --- Bottom bar ---
        pnlBottom.Dock = DockStyle.Bottom; pnlBottom.Height = 58;
        pnlBottom.BackColor = Color.FromArgb(220, 220, 228);
        pnlBottom.Paint += (_, e) =>
        {
            using var grad = new LinearGradientBrush(pnlBottom.ClientRectangle,
                Color.FromArgb(215, 218, 230), Color.FromArgb(195, 198, 215),
                LinearGradientMode.Vertical);
            e.Graphics.FillRectangle(grad, pnlBottom.ClientRectangle);
        };

        // Add spans the first row; Multi-Send and Settings share the second, as laid out by
        // LayoutBottomButtons.
        var btnAdd   = MakeBottomBtn("+ Add Contact", Color.FromArgb(0, 130, 70), Color.White);
        var btnMulti = MakeBottomBtn("Multi-Send");
        var btnOpts  = MakeBottomBtn("Settings");

        btnAdd.Click   += (_, _) => ShowModal(new AddContactForm(_client));
        btnMulti.Click += (_, _) => new MultiSendForm(_client).Show(this);
        // After Settings closes, the title, avatar and always-on-top flag are re-read, since the
        // dialog may have changed them.
        btnOpts.Click  += (_, _) => { ShowModal(new SettingsForm(_client)); RefreshHeader(); TopMost = SettingsManager.ContactListAlwaysOnTop; };

        // Splits the second row into two halves with three 8 px gaps. Example: width 240 gives
        // half = (240 - 24) / 2 = 108, Add at (8, 7) and 224 wide, Multi-Send at x = 8 and
        // Settings at x = 124, both 108 wide.
        void LayoutBottomButtons()
        {
            int w = pnlBottom.ClientSize.Width;
            const int pad = 8;
            int half = (w - pad * 3) / 2;
            btnAdd.SetBounds(pad, 7, w - pad * 2, 22);
            btnMulti.SetBounds(pad, 33, half, 22);
            btnOpts.SetBounds(pad + half + pad, 33, half, 22);
        }
        pnlBottom.Resize += (_, _) => LayoutBottomButtons();
        // Also lay out after Load so sizes are correct on first show
        Load += (_, _) => LayoutBottomButtons();

        pnlBottom.Controls.AddRange(new Control[] { btnAdd, btnMulti, btnOpts });

        // --- Reconnect banner ---
        pnlReconnect.Dock = DockStyle.Top; pnlReconnect.Height = 28;
        // Hidden until an unplanned disconnect; the Connected and Disconnected handlers in
        // WireEvents show and hide it and change its label and button.
        pnlReconnect.BackColor = Color.FromArgb(190, 50, 30);
        pnlReconnect.Visible = false;

        var lblReconn = new Label
        {
            Text = "⚠ Connection lost", ForeColor = Color.White, Font = new Font("Tahoma", 7.5f),
            AutoSize = false, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 0, 0)
        };
        var btnReconn = new Button
        {
            Text = "Reconnect", Dock = DockStyle.Right, Width = 82,
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(140, 35, 20),
            ForeColor = Color.White, Font = new Font("Tahoma", 7.5f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        btnReconn.FlatAppearance.BorderSize = 0;
        // The button stays disabled and relabelled until the Connected handler restores it.
        btnReconn.Click += (_, _) => { btnReconn.Enabled = false; btnReconn.Text = "Connecting..."; _client.Reconnect(); };
        pnlReconnect.Controls.AddRange(new Control[] { lblReconn, btnReconn });

        // --- Search bar ---
        pnlSearch.Dock = DockStyle.Top; pnlSearch.Height = 28;
        pnlSearch.BackColor = Color.FromArgb(230, 232, 242);
        pnlSearch.Paint += (_, e) =>
        {
            using var grad = new LinearGradientBrush(pnlSearch.ClientRectangle,
                Color.FromArgb(225, 228, 240), Color.FromArgb(210, 214, 230), LinearGradientMode.Vertical);
            e.Graphics.FillRectangle(grad, pnlSearch.ClientRectangle);
        };

        // Uses its own placeholder text; TextChanged maps that text to an empty filter, so showing
        // or clearing the hint never filters the list.
        var txtSearch = new TextBox
        {
            Font = new Font("Tahoma", 8f),
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(245, 246, 252),
            ForeColor = Color.FromArgb(80, 80, 110),
            Text = "Search contacts...",
            Dock = DockStyle.None,
        };
        txtSearch.GotFocus += (_, _) =>
        {
            if (txtSearch.Text == "Search contacts...")
            {
                txtSearch.Text = "";
                txtSearch.ForeColor = Color.FromArgb(30, 30, 60);
            }
        };
        txtSearch.LostFocus += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(txtSearch.Text))
            {
                txtSearch.Text = "Search contacts...";
                txtSearch.ForeColor = Color.FromArgb(80, 80, 110);
            }
        };
        txtSearch.TextChanged += (_, _) =>
        {
            var text = txtSearch.Text == "Search contacts..."
                ? "" : txtSearch.Text;
            ApplyFilter(text);
        };
        // Escape clears the text (TextChanged refilters too), then moving focus to the tree lets
        // LostFocus put the hint back.
        txtSearch.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                txtSearch.Text = "";
                ApplyFilter("");
                tvContacts.Focus();
            }
        };
        void LayoutSearchBox()
        {
            int pad = 6;
            txtSearch.SetBounds(pad, 5, pnlSearch.ClientSize.Width - pad * 2, 18);
        }
        pnlSearch.Resize += (_, _) => LayoutSearchBox();
        Load += (_, _) => LayoutSearchBox();
        pnlSearch.Controls.Add(txtSearch);

        // WinForms docks controls in reverse of their order here: the bottom bar is placed first,
        // the top panels stack header, update banner, reconnect banner and search bar from the top
        // down, and the Fill tree, added first, takes what is left. The menu, added later, docks
        // above them all.
        Controls.AddRange(new Control[] { tvContacts, pnlSearch, pnlReconnect, pnlUpdate, pnlHeader, pnlBottom });

        // --- Menu ---
        var menu = new MenuStrip
        {
            Font = new Font("Tahoma", 8.25f),
            Items =
            {
                new ToolStripMenuItem("Channels",
                    null,
                    new ToolStripMenuItem("Create Channel...", null, (_, _) =>
                    {
                        // A failure creating or showing the dialog is reported with its type and
                        // stack trace instead of escaping the menu handler.
                        try
                        {
                            var dlg = new CreateChannelForm(_client);
                            // A newly created channel gets its tree row at once, on the UI thread.
                            dlg.ChannelCreated += (_, roomJid) =>
                                SafeInvoke(() => AddChannelNode(roomJid));
                            ShowModal(dlg);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Could not open Create Channel dialog:\n{ex.GetType().Name}: {ex.Message}\n\n{ex.StackTrace}",
                                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    })
                ),
                new ToolStripMenuItem("Help",
                    null,
                    new ToolStripMenuItem("Send Feedback...", null, (_, _) =>
                    {
                        // Indexes 0 and 1 are Online and Free For Chat.
                        bool isOnline = cmbStatus.SelectedIndex <= 1;
                        // Uses the local part of the account JID, or the stored UIN while no JID
                        // is known.
                        string fromUIN = _client.FullJID.Contains('@') ? _client.FullJID.Split('@')[0] : (UINManager.MyUIN ?? "");
                        ShowModal(new FeedbackForm(fromUIN, isOnline, ""));
                    }),
                    new ToolStripSeparator(),
                    new ToolStripMenuItem("Change Password...", null, (_, _) =>
                    {
                        const string url = "https://messenger.example/portal/";
                        var dlg = new TaskDialogPage
                        {
                            Caption = "Change Password — ICQ Reborn",
                            Heading = "Change your password online",
                            Text    =
                                "Sign in to the ICQ Reborn web portal at messenger.example/portal/\n\n" +
                                "Once signed in, click the 🔑 key icon in the top-right corner\n" +
                                "(next to the sign-out button), enter your current password,\n" +
                                "choose a new one, and click \"Change Password\".\n\n" +
                                "Your new password takes effect immediately.",
                            Icon    = TaskDialogIcon.Information,
                            Buttons = { new TaskDialogButton("Go to Web Portal", true, true), TaskDialogButton.Cancel }
                        };
                        var result = TaskDialog.ShowDialog(this, dlg, TaskDialogStartupLocation.CenterOwner);
                        // dlg.Buttons[0] is the "Go to Web Portal" button added above.
                        if (result == dlg.Buttons[0])
                            Program.OpenLink(url);
                    }),
                    new ToolStripSeparator(),
                    new ToolStripMenuItem("Support ICQ Reborn ♥", null, (_, _) =>
                        ShowModal(new DonateForm())),
                    new ToolStripSeparator(),
                    new ToolStripMenuItem("What's New...", null, (_, _) =>
                        ShowModal(new ChangelogForm())),
                    new ToolStripSeparator(),
                    new ToolStripMenuItem("About ICQ Reborn", null, (_, _) =>
                        MessageBox.Show(
                            "ICQ Reborn v1.5.1\n\nA retro-style XMPP instant messenger.\n\nmessenger.example\n\nHelp → Send Feedback to report bugs or suggestions.",
                            "About ICQ Reborn", MessageBoxButtons.OK, MessageBoxIcon.Information)),
                    new ToolStripMenuItem("Debug Log", null, (_, _) => DebugLogForm.ShowOrActivate(this)),
                    new ToolStripSeparator(),
                    new ToolStripMenuItem("Sign Out", null, (_, _) =>
                    {
                        // Setting the flag before Disconnect keeps the Disconnected handler from
                        // starting a reconnect; hiding the tray icon before Restart keeps it from
                        // lingering once the process ends.
                        _intentionalDisconnect = true;
                        _client.Disconnect();
                        trayIcon.Visible = false;
                        Application.Restart();
                    }),
                    new ToolStripMenuItem("Exit", null, (_, _) =>
                    {
                        _intentionalDisconnect = true;
                        _client.Disconnect();
                        trayIcon.Visible = false;
                        Application.Exit();
                    }))
            }
        };
        // Channels menu is hidden
        menu.Items[0].Visible = false;
        MainMenuStrip = menu; Controls.Add(menu);

        // Show the changelog once after an update
        Load += (_, _) => BeginInvoke(new Action(() => ChangelogForm.ShowIfNew(this)));

        // Only a user close is intercepted. With CloseToTray the close is cancelled and the window
        // hidden with a balloon; otherwise the client disconnects as a deliberate sign-off. Closes
        // for other reasons, such as Application.Exit, pass straight through.
        FormClosing += (_, e) =>
        {
            if (e.CloseReason != CloseReason.UserClosing) return;
            if (SettingsManager.CloseToTray)
            {
                e.Cancel = true;
                Hide();
                trayIcon.ShowBalloonTip(2000, "ICQ Reborn", "Still running in the tray.", ToolTipIcon.Info);
                return;
            }
            _intentionalDisconnect = true;
            _client.Disconnect();
            trayIcon.Visible = false;
        };
    }

    /// <summary>
    /// Builds the prefixed UIN label from the local part of FullJID, e.g. "12345@host/res" gives
    /// "12345"; with no JID it falls back to the stored UIN, and returns an empty string when
    /// neither exists.
    /// </summary>
    private string UINFromClient()
    {
        if (!string.IsNullOrEmpty(_client.FullJID))
            return "ICQ: " + _client.FullJID.Split('@')[0];
        if (!string.IsNullOrEmpty(UINManager.MyUIN))
            return "ICQ: " + UINManager.MyUIN;
        return "";
    }

    /// <summary>
    /// Null unless the selected node is a contact row; group and channel rows have string tags.
    /// </summary>
    private ContactInfo? Selected() => tvContacts.SelectedNode?.Tag as ContactInfo;

    /// <summary>
    /// Reuses a live window when there is one; otherwise creates a ChannelForm, registers it in
    /// _channels and shows it owned by this form.
    /// </summary>
    private void OpenChannel(string roomJid)
    {
        if (_channels.TryGetValue(roomJid, out var existing) && !existing.IsDisposed)
        {
            // A window left open after a kick or ban is out of the room: opening it joins again.
            if (!_client.RoomParticipants.TryGetValue(roomJid, out var nicks) ||
                !nicks.Contains(_client.EffectiveMucNick, StringComparer.OrdinalIgnoreCase))
                _client.JoinRoom(roomJid);
            existing.Show(); existing.BringToFront();
            existing.WindowState = FormWindowState.Normal; return;
        }
        // Derive server domain from the own JID
        string serverDomain = _client.FullJID.Contains('@')
            ? _client.FullJID.Split('@')[1].Split('/')[0]
            : _client.Server;
        // serverDomain is the account JID's domain without resource, e.g. "u@host/res" gives
        // "host"; isSenderBlocked rebuilds nick@host and looks it up in _blockedJIDs. Each
        // callback goes through SafeInvoke before touching this form, and openSubChannel adds the
        // row before opening so the new window always has one.
        var form = new ChannelForm(_client, roomJid,
            onActivity:           () => SafeInvoke(StartTrayFlash),
            onStopActivity:       () => SafeInvoke(StopTrayFlash),
            isSenderBlocked:      nick => _blockedJIDs.Contains(nick + "@" + serverDomain),
            openSubChannel:       jid =>
                SafeInvoke(() => { AddChannelNode(jid); OpenChannel(jid); }));
        _channels[roomJid] = form;
        // Closing a window that joined successfully remembers its room; HashSet.Add returns false
        // for a room already saved, so the file is only rewritten when the set changes.
        form.FormClosed += (_, _) =>
        {
            _channels.Remove(roomJid);
            // Persist this channel so it reopens on next login
            if (form.JoinedSuccessfully && _joinedChannels.Add(roomJid))
                SaveSet(_joinedChannels, ChannelsPath);
        };
        form.Show(this);
    }

    /// <summary>
    /// Each line of TimedKicksPath is user, room and unban time in Unix seconds, separated by tabs.
    /// Expired entries are unbanned now and dropped; future ones are rescheduled and kept. Example:
    /// now = 1000, a line ending 900 is unbanned and removed, one ending 1500 is scheduled and
    /// written back. Lines with fewer than three fields or an unparsable time are dropped. An
    /// exception before WriteAllLines leaves the file as it was. Runs on every RosterReceived.
    /// </summary>
    private void RestoreTimedKicks()
    {
        var path = ChannelForm.TimedKicksPath;
        if (!System.IO.File.Exists(path)) return;
        try
        {
            var lines  = System.IO.File.ReadAllLines(path);
            var remaining = new List<string>();
            long now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var parts = line.Split('\t');
                if (parts.Length < 3) continue;
                if (!long.TryParse(parts[2], out long unbanUnix)) continue;

                string userJid = parts[0], roomJid = parts[1];

                if (unbanUnix <= now)
                {
                    // Expired while we were away — unban now
                    _client.UnbanUser(roomJid, userJid);
                }
                else
                {
                    // Still pending — keep in file and schedule the unban
                    remaining.Add(line);
                    var unbanAt = System.DateTimeOffset.FromUnixTimeSeconds(unbanUnix);
                    ChannelForm.ScheduleUnban(_client, userJid, roomJid, unbanAt);
                }
            }

            System.IO.File.WriteAllLines(path, remaining);
        }
        catch { }
    }

    /// <summary>
    /// Builds a new menu on every right-click so its labels follow the room's current state. The
    /// name shown is the server display name when known, else the JID's local part.
    /// </summary>
    private void ShowChannelContextMenu(string roomJid, System.Drawing.Point screenPt)
    {
        // Resolve display name and open state
        string roomName = _client.RoomDisplayNames.TryGetValue(roomJid, out var dn) && !string.IsNullOrEmpty(dn)
            ? dn : (roomJid.Contains('@') ? roomJid.Split('@')[0] : roomJid);

        bool isOpen = _channels.TryGetValue(roomJid, out var chan) && !chan.IsDisposed;

        var ctx = new System.Windows.Forms.ContextMenuStrip();

        // — Open / Bring to Front —
        var openItem = new ToolStripMenuItem(isOpen ? "Bring to Front" : "Open");
        openItem.Font = new System.Drawing.Font(openItem.Font, System.Drawing.FontStyle.Bold);
        openItem.Click += (_, _) => OpenChannel(roomJid);
        ctx.Items.Add(openItem);

        ctx.Items.Add(new System.Windows.Forms.ToolStripSeparator());

        // Delete is only offered when the client reports the own MUC nick as a moderator of this
        // room.
        bool isOwnerOrMod = _client.IsModerator(roomJid, _client.EffectiveMucNick);

        // Sub-channels have a double underscore in their local part
        string roomLocalPart = roomJid.Contains('@') ? roomJid.Split('@')[0] : roomJid;
        // A local part containing "__" marks a sub-channel (parent__child), the same rule
        // AddChannelNode uses to group it.
        bool isSubChan = roomLocalPart.Contains("__", StringComparison.Ordinal);
        string leaveLabel = isSubChan ? "Remove Sub-channel" : "Leave Channel";
        string leavePrompt = isSubChan
            ? $"Remove #{roomName} from your list?" +
              "\n\nThe sub-channel will still exist. You can re-open it from the parent channel window."
            : $"Leave #{roomName}?" +
              "\n\nYou will stop receiving messages and the channel will be removed from your list." +
              " You can only re-join if someone invites you again.";

        // — Leave / Remove (everyone) —
        var leaveItem = new System.Windows.Forms.ToolStripMenuItem(leaveLabel);
        leaveItem.ForeColor = System.Drawing.Color.DarkRed;
        // Confirmation defaults to No. Leaving tells the server first, then drops the window, row
        // and saved entry locally.
        leaveItem.Click += (_, _) =>
        {
            if (MessageBox.Show(leavePrompt, leaveLabel, MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            _client.LeaveRoom(roomJid);
            RemoveChannelLocally(roomJid);
        };
        ctx.Items.Add(leaveItem);

        // — Delete Channel (owner/mod only) —
        if (isOwnerOrMod)
        {
            string deleteLabel  = isSubChan ? "Delete Sub-channel" : "Delete Channel";
            string deletePrompt = isSubChan
                ? $"Permanently delete sub-channel #{roomName}?" +
                  "\n\nThis destroys it for all members and cannot be undone."
                : $"Permanently delete #{roomName}?" +
                  "\n\nThis destroys the channel for everyone and cannot be undone.";
            var deleteItem = new System.Windows.Forms.ToolStripMenuItem(deleteLabel);
            deleteItem.ForeColor = System.Drawing.Color.DarkRed;
            deleteItem.Click += (_, _) =>
            {
                if (MessageBox.Show(deletePrompt, deleteLabel, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                // A sub-channel is destroyed on its own; a main channel goes through
                // DestroyChannelTree so its sub-channels go with it.
                if (isSubChan)
                {
                    _client.DestroyRoom(roomJid, "Sub-channel deleted by owner.");
                    RemoveChannelLocally(roomJid);
                }
                else
                {
                    DestroyChannelTree(roomJid);
                }
            };
            ctx.Items.Add(deleteItem);
        }

        // Once closed, the menu and its bold font go: later, as a clicked item's handler may run after Closed.
        ctx.Closed += (_, _) => BeginInvoke(new Action(() => { ctx.Dispose(); openItem.Font.Dispose(); }));
        ctx.Show(screenPt);
    }

    /// <summary>
    /// Destroys a main channel and all of its sub-channels.
    /// Uses the current room list to find children, then sends one destroy
    /// IQ per room, so sub-channels are never left orphaned.
    /// </summary>
    private void DestroyChannelTree(string parentJid)
    {
        // Children are rooms whose local part starts with the parent's local part plus "__",
        // compared case-insensitively; e.g. parent local part "lobby" matches "lobby__dev".
        // Domains are not compared.
        string localPart = parentJid.Contains('@') ? parentJid.Split('@')[0] : parentJid;
        string subPrefix = localPart + "__";

        // Closure-captured destroy set so each room is only sent once
        var alreadyDestroyed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1. Destroy known sub-channels immediately from current knowledge
        var fromNames = _client.RoomDisplayNames.Keys.ToList();
        // Keys are copied to lists because RemoveChannelLocally changes _nodes during the loop.
        // _nodes also holds contact JIDs, which pass through the same prefix test.
        // alreadyDestroyed is shared with the room-list pass below, so a sub-channel seen in both
        // is destroyed once.
        var fromNodes = _nodes.Keys.ToList();
        foreach (var jid in fromNames.Concat(fromNodes))
        {
            string local = jid.Contains('@') ? jid.Split('@')[0] : jid;
            if (!local.StartsWith(subPrefix, StringComparison.OrdinalIgnoreCase)) continue;
            if (!alreadyDestroyed.Add(jid)) continue;
            _client.DestroyRoom(jid, "Parent channel deleted.");
            RemoveChannelLocally(jid);
        }

        // 2. Request a fresh room list so we catch any sub-channels the server
        //    knows about that we haven't joined yet (e.g. after a reconnect).
        bool parentDestroyed = false;
        // parentDestroyed is read and set only inside SafeInvoke on the UI thread, so whichever of
        // the room-list handler and the 5 s timeout runs first destroys the parent and the other
        // does nothing. handler is declared before it is assigned so the lambda can unsubscribe
        // itself.
        Action<List<(string Jid, string Name)>>? handler = null;
        handler = rooms =>
        {
            _client.RoomListReceived -= handler; // one-shot
            SafeInvoke(() =>
            {
                // Destroy any sub-channels from the fresh list not yet handled
                foreach (var (jid, _) in rooms)
                {
                    string local = jid.Contains('@') ? jid.Split('@')[0] : jid;
                    if (!local.StartsWith(subPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!alreadyDestroyed.Add(jid)) continue;
                    _client.DestroyRoom(jid, "Parent channel deleted.");
                    RemoveChannelLocally(jid);
                }

                // Sub-channels from the fresh list are destroyed before the parent.
                if (!parentDestroyed)
                {
                    parentDestroyed = true;
                    _client.DestroyRoom(parentJid, "Channel deleted by owner.");
                    RemoveChannelLocally(parentJid);
                }
            });
        };
        // Subscribing before RequestRoomList means a fast reply cannot be missed. The permanent
        // RoomListReceived handler in WireEvents receives the same list.
        _client.RoomListReceived += handler;
        _client.RequestRoomList();

        // Safety timeout: if no room list arrives in 5s destroy the parent anyway
        Task.Delay(5000).ContinueWith(_ =>
        {
            // The Delay continuation runs on a pool thread, hence SafeInvoke; unsubscribing here
            // also covers a list that never arrives.
            _client.RoomListReceived -= handler;
            SafeInvoke(() =>
            {
                if (!parentDestroyed)
                {
                    parentDestroyed = true;
                    _client.DestroyRoom(parentJid, "Channel deleted by owner.");
                    RemoveChannelLocally(parentJid);
                }
            });
        });
    }

    private void RemoveChannelLocally(string roomJid)
    {
        // Mono ignores Close while a modal box is up (the active form, or the one that disabled the
        // window); Dispose closes it whatever box is up, and without FormClosed, so nothing adds the
        // room back to _joinedChannels.
        if (_channels.TryGetValue(roomJid, out var form) && !form.IsDisposed) form.Dispose();
        _channels.Remove(roomJid);
        // The room's row is detached; if that leaves a sub-channel group empty, the group node and
        // its _channelSubGroups entry go too, and the Channels count is recomputed.
        if (_nodes.TryGetValue(roomJid, out var node))
        {
            var parent = node.Parent;
            node.Remove();
            _nodes.Remove(roomJid);
            // Remove empty sub-group too
            if (parent != null && parent != _channelGroup && parent.Nodes.Count == 0)
            {
                parent.Remove();
                if (parent.Name is not null) _channelSubGroups.Remove(parent.Name);
            }
            _channelGroup.Text = $"Channels ({CountChannels()})";
        }
        // Update persisted channel set
        if (_joinedChannels.Remove(roomJid))
            SaveSet(_joinedChannels, ChannelsPath);
    }

    /// <summary>
    /// Adds a row for a room unless one already exists, so it can be called on every group message
    /// or presence. Main channels go straight under Channels; sub-channels go under a per-parent
    /// group node created on first use.
    /// </summary>
    private void AddChannelNode(string roomJid)
    {
        // Uses the server display name when known; otherwise title-cases the local part with '-'
        // and '_' turned into spaces, e.g. "game-night" gives "Game Night" and "lobby__dev" gives
        // "Lobby  Dev".
        string FriendlyName(string jid)
        {
            if (_client.RoomDisplayNames.TryGetValue(jid, out var n) && !string.IsNullOrEmpty(n))
                return n;
            var local = jid.Contains('@') ? jid.Split('@')[0] : jid;
            return System.Globalization.CultureInfo.CurrentCulture.TextInfo
                .ToTitleCase(local.Replace('-', ' ').Replace('_', ' '));
        }

        if (_nodes.ContainsKey(roomJid)) return;
        string roomLocalPart = roomJid.Contains('@') ? roomJid.Split('@')[0] : roomJid;

        TreeNode parentNode;
        string nodeName;

        if (roomLocalPart.Contains("__"))
        {
            // Sub-channel: parentLocal__subLocal → group under parent
            string parentLocal = roomLocalPart.Split(new[] { "__" }, 2, StringSplitOptions.None)[0];
            // Only the first "__" splits: "lobby__dev@h" gives parentLocal "lobby" and parentJid
            // "lobby@h", which is used only for the group's label.
            string parentJid   = parentLocal + "@" + (roomJid.Contains('@') ? roomJid.Split('@')[1] : "");
            string parentName  = FriendlyName(parentJid);
            string subName     = FriendlyName(roomJid);

            nodeName = "#" + subName;

            // A parent's own channel row and its sub-channel group are separate nodes under
            // Channels; the group is found by parentLocal alone.
            if (!_channelSubGroups.TryGetValue(parentLocal, out parentNode!))
            {
                // Create a group node for the parent (under Channels)
                parentNode = new TreeNode(parentName) { Tag = "group_channels", Name = parentLocal };
                _channelGroup.Nodes.Add(parentNode);
                _channelSubGroups[parentLocal] = parentNode;
                parentNode.Expand();
            }
            else
            {
                // Update group label in case display name just arrived
                parentNode.Text = parentName;
            }
        }
        else
        {
            // Main channel — directly under Channels
            parentNode = _channelGroup;
            nodeName   = "#" + FriendlyName(roomJid);
        }

        // The room JID string in Tag is what marks this row as a channel for clicks, menus and
        // drawing.
        var node = new TreeNode(nodeName) { Tag = roomJid };
        parentNode.Nodes.Add(node);
        _nodes[roomJid] = node;

        _channelGroup.Text = $"Channels ({CountChannels()})";
        _channelGroup.Expand();
    }

    /// <summary>
    /// Sub-channel group nodes count as their child rows and every other row as one. Example:
    /// "#lobby" plus a Lobby group holding two sub-channels gives 3.
    /// </summary>
    private int CountChannels() =>
        _channelGroup.Nodes.Cast<TreeNode>().Sum(n =>
            (n.Tag as string) == "group_channels" ? n.Nodes.Count : 1);

    // --- File export helpers ---
    private void ExportChatTxt(string path, ContactInfo contact, List<ChatMessage> msgs)
    {
        // Own lines are labelled with the local part of the account JID; incoming ones with the
        // contact's nickname.
        string myLocal = _client.FullJID.Split('@')[0];
        var sb = new StringBuilder();
        sb.AppendLine($"ICQ Reborn — Chat with {contact.Nickname} ({contact.BareJID.Split('@')[0]})");
        sb.AppendLine(new string('─', 60));
        sb.AppendLine($"Exported: {DateTime.Now:yyyy-MM-dd HH:mm}  |  {msgs.Count} messages");
        sb.AppendLine(new string('─', 60));
        sb.AppendLine();
        foreach (var m in msgs)
        {
            string sender = m.IsIncoming ? contact.Nickname : "Me (" + myLocal + ")";
            // Each message starts one line with a minute-precision timestamp; a body with line
            // breaks spans several lines.
            sb.AppendLine($"[{m.Timestamp:yyyy-MM-dd HH:mm}] {sender}: {m.Body}");
        }
        System.IO.File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Escapes &amp; first so the ampersands of entities added by later replacements are not
    /// escaped again; e.g. "a&lt;b &amp; c" gives "a&amp;lt;b &amp;amp; c".
    /// </summary>
    private static string HtmlEncode(string s) => s
        .Replace("&", "&amp;")
        .Replace("<", "&lt;")
        .Replace(">", "&gt;")
        .Replace("\"", "&quot;");

    private void ExportChatHtml(string path, ContactInfo contact, List<ChatMessage> msgs)
    {
        string myLocal = _client.FullJID.Split('@')[0];
        var sb = new StringBuilder();
        // A verbatim interpolated string: CSS braces are doubled to stay literal, and attribute
        // values use single quotes so the double quotes need no escaping. Only encoded text,
        // counts and class names are interpolated.
        sb.Append($@"<!DOCTYPE html>
<html lang='en'>
<head>
<meta charset='UTF-8'/>
<title>Chat with {HtmlEncode(contact.Nickname)}</title>
<style>
*{{box-sizing:border-box;margin:0;padding:0}}
body{{font-family:Tahoma,Arial,sans-serif;font-size:13px;background:#0d1b2e;color:#d4e4f4;padding:24px}}
.header{{margin-bottom:20px}}
.header h1{{color:#7ec8ff;font-size:1.1rem;margin-bottom:4px}}
.header .sub{{color:#5a8aaa;font-size:.8rem}}
.msg{{padding:3px 0;border-bottom:1px solid #1e2e42;font-size:.87rem}}
.ts{{color:#3d6a88;margin-right:6px;font-size:.78rem}}
.nick-in{{color:#4d96e8;font-weight:bold;margin-right:4px}}
.nick-out{{color:#44bb77;font-weight:bold;margin-right:4px}}
.body{{color:#c8ddf0}}
</style>
</head>
<body>
<div class='header'>
  <h1>Chat with {HtmlEncode(contact.Nickname)} ({HtmlEncode(contact.BareJID.Split('@')[0])})</h1>
  <div class='sub'>Exported {DateTime.Now:yyyy-MM-dd HH:mm} &mdash; {msgs.Count} messages</div>
</div>
");
        foreach (var m in msgs)
        {
            // Incoming and own lines get different CSS classes for colour; the HTML timestamps
            // omit the year, unlike the text export.
            string nickClass = m.IsIncoming ? "nick-in" : "nick-out";
            string nickLabel = m.IsIncoming ? HtmlEncode(contact.Nickname) : "Me (" + HtmlEncode(myLocal) + ")";
            sb.Append($"<div class='msg'><span class='ts'>[{m.Timestamp:MM/dd HH:mm}]</span>" +
                      $"<span class='{nickClass}'>{nickLabel}:</span>" +
                      $"<span class='body'>{HtmlEncode(m.Body)}</span></div>\n");
        }
        sb.Append("</body></html>");
        System.IO.File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Entries are trimmed and compared case-insensitively, and blank lines are skipped. A missing
    /// or unreadable file gives an empty set.
    /// </summary>
    private static HashSet<string> LoadSet(string path)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (System.IO.File.Exists(path))
                foreach (var line in System.IO.File.ReadAllLines(path))
                    if (!string.IsNullOrWhiteSpace(line)) set.Add(line.Trim());
        }
        catch { }
        return set;
    }

    /// <summary>
    /// Rewrites the whole file from the set, creating the data directory if needed; HashSet order
    /// is unspecified, so line order may change between saves. Write errors are swallowed and the
    /// change stays in memory only.
    /// </summary>
    private static void SaveSet(HashSet<string> set, string path)
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            System.IO.File.WriteAllLines(path, set);
        }
        catch { }
    }

    // =======================================================================
    //  Events
    // =======================================================================
    private void WireEvents()
    {
        // The sound check runs before RefreshNode because it updates _lastStatus and may seed
        // LastSeenUtc, which the redrawn row displays.
        _client.ContactUpdated += (_, c) => SafeInvoke(() =>
        {
            PlayPresenceSound(c);
            RefreshNode(c);
        });
        // Runs on every roster delivery, including after a reconnect.
        _client.RosterReceived += (_, _) => SafeInvoke(() =>
        {
            // Re-read nickname in case it was changed while logged in
            string nick = EditProfileForm.LoadNickname();
            lblNickname.Text = nick.Length > 0 ? nick : "ICQ Reborn";
            // Default MUC nick = account nickname
            if (nick.Length > 0) _client.MucNick = nick;
            lblUIN.Text = UINFromClient();
            // Snapshot current statuses so we can detect presence changes going forward
            _lastStatus.Clear();
            foreach (var kv in _client.Roster) _lastStatus[kv.Key] = kv.Value.Status;
            // _rosterLoaded turns true only after the snapshot, so the first presence updates
            // compare against roster state instead of all counting as logins.
            _rosterLoaded = true;
            RestoreTimedKicks();
            // Re-join any channels that were open before reconnect
            foreach (var kv in _channels.Where(kv => !kv.Value.IsDisposed).ToList())
                _client.JoinRoom(kv.Key);

            // Restore persisted channels on startup
            foreach (var jid in _joinedChannels)
            {
                // AddChannelNode ignores rooms already shown; JoinRoom is skipped for rooms with a
                // window, since the loop above has already rejoined those.
                AddChannelNode(jid);
                if (!_channels.ContainsKey(jid))
                    _client.JoinRoom(jid); // rejoin if not already open
            }
        });
        _client.MessageReceived += (_, msg) => SafeInvoke(() =>
        {
            // The sender is cut to its bare JID at the first '/'; blocking is checked against both
            // forms, and blocked messages are neither saved nor shown.
            string bare = msg.From.Contains('/') ? msg.From[..msg.From.IndexOf('/')] : msg.From;
            if (_blockedJIDs.Contains(msg.From) || _blockedJIDs.Contains(bare)) return;
            // Flashing starts here only when no chat window exists yet for the sender; an open
            // window reports its own activity through its callbacks.
            if (!_chats.ContainsKey(bare))
            {
                trayIcon.Icon = _iconMessage ?? _currentStatusIcon ?? SystemIcons.Application;
                if (!_trayFlashTimer.Enabled) _trayFlashTimer.Start();
            }
            // The message is saved to history whether or not a window is already open.
            HistoryManager.SaveMessage(msg);
            OpenChat(msg.From, true, msg);
        });
        _client.FileReceived += (_, info) => SafeInvoke(() => HandleIncomingFile(info));
        _client.SubscribeRequested += (_, jid) => SafeInvoke(() =>
        {
            string local = jid.Contains('@') ? jid.Split('@')[0] : jid;
            // The request is answered synchronously with a modal box; Yes accepts, any other
            // answer declines.
            var result = MessageBox.Show(
                $"UIN {local} wants to add you as a contact.\n\nDo you want to add them back?",
                "Contact Request — ICQ Reborn",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result == DialogResult.Yes) _client.AcceptSubscribe(jid);
            else _client.DeclineSubscribe(jid);
        });
        // A successful connect hides the banner and resets the manual button to its idle state.
        _client.Connected += (_, _) => SafeInvoke(() =>
        {
            pnlReconnect.Visible = false;
            // Re-enable reconnect button if it was disabled
            foreach (Control c in pnlReconnect.Controls)
                if (c is Button btn) { btn.Enabled = true; btn.Text = "Reconnect"; }
        });
        _client.Disconnected += (_, _) => SafeInvoke(() =>
        {
            // _rosterLoaded is cleared so the next roster's presences play no sounds, then every
            // roster contact is marked offline and moved to the Offline group.
            _rosterLoaded = false;
            foreach (var c in _client.Roster.Values.ToList()) { c.Status = PresenceStatus.Offline; RefreshNode(c); }
            // A deliberate disconnect ends here, with no banner or retry.
            if (_intentionalDisconnect) return;
            var btn = pnlReconnect.Controls.OfType<Button>().FirstOrDefault();
            var lbl = pnlReconnect.Controls.OfType<Label>().FirstOrDefault();
            if (btn != null) btn.Visible = false;
            if (lbl != null) lbl.Text = "Reconnecting...";
            pnlReconnect.Visible = true;
            // Autoreconnect: wait 5s, attempt reconnect; if it fails after 20s, show button
            Task.Run(async () =>
            {
                // Auto-reconnect: one attempt after 5 s; if the banner is still showing 15 s later
                // (Connected hides it), the label reads "Disconnected" and the manual button
                // appears. Task.Run keeps the waits off the UI thread, and each UI step goes
                // through SafeInvoke.
                await Task.Delay(5000);
                SafeInvoke(() => _client.Reconnect());
                await Task.Delay(15000);
                SafeInvoke(() =>
                {
                    if (pnlReconnect.Visible)
                    {
                        // Still not connected — show manual reconnect button
                        if (lbl != null) lbl.Text = "Disconnected";
                        if (btn != null) btn.Visible = true;
                    }
                });
            });
        });

        // Dynamic rooms
        _client.RoomCreated += (_, roomJid) => SafeInvoke(() =>
        {
            // A room created by this client gets a row and an open window.
            AddChannelNode(roomJid);
            OpenChannel(roomJid);
        });
        _client.RoomListReceived += rooms => SafeInvoke(() =>
        {
            // Update display names on nodes that were added before names arrived
            foreach (var (jid, name) in rooms)
            {
                // Renames existing main-channel rows once display names arrive; entries with no
                // name, or a name containing "__", are left alone.
                if (string.IsNullOrEmpty(name) || name.Contains("__")) continue; // skip sub-channels
                if (_nodes.TryGetValue(jid, out var node))
                {
                    string display = "#" + name;
                    if (node.Text != display) node.Text = display;
                }
            }
        });
        // Mirrors RemoveChannelLocally for a room the server destroyed, then tells the user.
        _client.RoomDestroyed += (string roomJid) => SafeInvoke(() =>
        {
            // Close the window if it is open
            if (_channels.TryGetValue(roomJid, out var form) && !form.IsDisposed)
                form.Dispose(); // not Close, as in RemoveChannelLocally
            _channels.Remove(roomJid);
            if (_nodes.TryGetValue(roomJid, out var node))
            {
                var parent = node.Parent;
                node.Remove();
                _nodes.Remove(roomJid);
                if (parent != null && parent != _channelGroup && parent.Nodes.Count == 0)
                {
                    parent.Remove();
                    // As in RemoveChannelLocally: a later sub-channel of this parent gets a new group.
                    if (parent.Name is not null) _channelSubGroups.Remove(parent.Name);
                }
                _channelGroup.Text = $"Channels ({CountChannels()})";
            }
            // Remove from persisted set
            if (_joinedChannels.Remove(roomJid))
                SaveSet(_joinedChannels, ChannelsPath);
            // Notify the user
            string roomName = _client.RoomDisplayNames.TryGetValue(roomJid, out var dName)
                && !string.IsNullOrEmpty(dName) ? dName
                : roomJid.Contains('@') ? roomJid.Split('@')[0] : roomJid;
            // The display name is used when known, else the local part of the room JID.
            MessageBox.Show(
                $"#{roomName} has been deleted.",
                "Channel Deleted", MessageBoxButtons.OK, MessageBoxIcon.Information);
        });

        _client.RoomInviteReceived += (_, fromJid, roomJid, reason) => SafeInvoke(() =>
        {
            // Only local parts are shown for sender and room.
            string roomLocal = roomJid.Contains('@') ? roomJid.Split('@')[0] : roomJid;
            string senderLocal = fromJid.Contains('@') ? fromJid.Split('@')[0] : fromJid;
            string msg = $"{senderLocal} has invited you to join #{roomLocal}.";
            if (!string.IsNullOrEmpty(reason)) msg += $"\n\nReason: {reason}";
            msg += "\n\nDo you want to join this channel?";

            var res = MessageBox.Show(
                msg,
                "Channel Invitation",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (res == DialogResult.Yes)
            {
                // Accepting joins, adds the row, opens the window and saves the room so it is
                // rejoined at the next login.
                _client.JoinRoom(roomJid);
                AddChannelNode(roomJid);
                OpenChannel(roomJid);
                if (_joinedChannels.Add(roomJid))
                    SaveSet(_joinedChannels, ChannelsPath);
            }
        });

        _client.LocalUserRemovedFromRoom += (string roomJid, string reason, string removalType) => SafeInvoke(() =>
        {
            string roomName = _client.RoomDisplayNames.TryGetValue(roomJid, out var dName)
                && !string.IsNullOrEmpty(dName) ? dName
                : roomJid.Contains('@') ? roomJid.Split('@')[0] : roomJid;

            // Any removalType other than "ban" is reported as a kick. Only the user is told here;
            // the row and any open window stay, and OpenChannel rejoins when a window left open is
            // opened again.
            string action = removalType == "ban" ? "banned from" : "kicked from";
            string message = $"You have been {action} #{roomName}.";
            if (!string.IsNullOrEmpty(reason)) message += $"\n\nReason: {reason}";

            string title = removalType == "ban" ? "Banned from Channel" : "Kicked from Channel";
            MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        });

        // Message in a channel → add its node and show a tray balloon
        _client.GroupMessageReceived += (_, roomJid, nick, body) => SafeInvoke(() =>
        {
            // The row is added on every message, a no-op once present, so a room appears as soon
            // as anyone speaks in it.
            AddChannelNode(roomJid);
            // If the channel window is open and focused, no notification needed
            if (_channels.TryGetValue(roomJid, out var ch) && !ch.IsDisposed && ch.ContainsFocus) return;
            string roomLocal = roomJid.Contains('@') ? roomJid.Split('@')[0] : roomJid;
            // Bodies over 60 characters are cut to the first 60 plus an ellipsis; e.g. a
            // 75-character body shows 60 and "…".
            string preview = body.Length > 60 ? body[..60] + "…" : body;
            trayIcon.ShowBalloonTip(2500, "#" + roomLocal, nick + ": " + preview, ToolTipIcon.Info);
        });

        // Room member presence — add node when they join even if we never got a group message
        _client.RoomPresenceChanged += (_, roomJid, nick, joined) => SafeInvoke(() =>
        {
            // Only joins add a row; leaves change nothing here.
            if (joined) AddChannelNode(roomJid);
        });
    }

    /// <summary>
    /// Detects transitions against _lastStatus: offline to any online status plays the online sound
    /// and balloon, plus the alert balloon for flagged contacts; any online status to offline plays
    /// the offline sound and saves last-seen. Changes between online statuses, e.g. Away to Online,
    /// are silent. Example: previous Away, now Offline takes the second branch.
    /// </summary>
    private void PlayPresenceSound(ContactInfo c)
    {
        // Don't play sounds during initial roster load (all contacts start as offline)
        if (!_rosterLoaded) return;

        // A JID missing from the snapshot (added since) was not seen before: it counts as offline.
        if (!_lastStatus.TryGetValue(c.BareJID, out var prev)) prev = PresenceStatus.Offline;
        bool wasOffline = prev == PresenceStatus.Offline;
        bool nowOnline  = c.Status != PresenceStatus.Offline;

        if (wasOffline && nowOnline)
        {
            SoundManager.PlayContactOnline();
            trayIcon.ShowBalloonTip(6000, "ICQ Reborn",
                c.Nickname + " is now online.", ToolTipIcon.Info);
            // Alert flag: show an extra balloon
            if (_alertJIDs.Contains(c.BareJID))
            {
                trayIcon.ShowBalloonTip(6000, "⭐  Alert: contact online",
                    c.Nickname + " just came online!", ToolTipIcon.Warning);
            }
        }
        else if (!wasOffline && !nowOnline)
        {
            SoundManager.PlayContactOffline();
            // Persist last-seen time
            if (c.LastSeenUtc.HasValue)
                SettingsManager.SetContactLastSeen(c.BareJID, c.LastSeenUtc.Value);
        }

        // Seed last-seen from settings if contact arrived offline with no LastSeenUtc
        if (c.Status == PresenceStatus.Offline && !c.LastSeenUtc.HasValue)
            c.LastSeenUtc = SettingsManager.GetContactLastSeen(c.BareJID);

        // The snapshot is updated last, so the next call compares against this status.
        _lastStatus[c.BareJID] = c.Status;
    }

    /// <summary>
    /// Buckets the age of a UTC time: under 60 s "just now", under an hour whole minutes, under a
    /// day whole hours, under a week whole days, else local month and day. Example: 90 minutes ago
    /// gives TotalMinutes 90, then TotalHours 1.5, so "1 hr ago". A time in the future gives "just
    /// now".
    /// </summary>
    private static string FormatLastSeen(DateTime utc)
    {
        var diff = DateTime.UtcNow - utc;
        if (diff.TotalSeconds < 60)  return "just now";
        if (diff.TotalMinutes < 60)  return $"{(int)diff.TotalMinutes} min ago";
        if (diff.TotalHours < 24)    return $"{(int)diff.TotalHours} hr ago";
        if (diff.TotalDays < 7)      return $"{(int)diff.TotalDays}d ago";
        return utc.ToLocalTime().ToString("MMM d");
    }
    /// <summary>
    /// Records the state icon so flashing can return to it; a null icon falls back to the main
    /// icon, then the system application icon.
    /// </summary>
    private void SetTrayIcon(Icon? icon, string tooltip)
    {
        _currentStatusIcon = icon ?? _iconMain ?? SystemIcons.Application;
        trayIcon.Icon = _currentStatusIcon;
        trayIcon.Text = tooltip;
    }

    /// <summary>
    /// Called through the chat and channel windows' onActivity callbacks. Only the first pending
    /// item switches the tray icon, starts the timer and asks Windows to flash the taskbar button;
    /// uCount uint.MaxValue with FLASHW_TIMERNOFG keeps that going until the window comes forward,
    /// and dwTimeout 0 uses the default rate.
    /// </summary>
    public void StartTrayFlash()
    {
        _unreadCount++;
        if (_unreadCount > 1) return; // already flashing for an earlier message

        trayIcon.Icon = _iconMessage ?? _currentStatusIcon ?? SystemIcons.Application;
        _trayFlashTimer.Start();
        var fi = new FLASHWINFO
        {
            cbSize    = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd      = Handle,
            dwFlags   = FLASHW_TIMERNOFG | FLASHW_TRAY,
            uCount    = uint.MaxValue,
            dwTimeout = 0
        };
        FlashWindowEx(ref fi);
    }

    /// <summary>
    /// Mirrors StartTrayFlash: each call removes one pending item, and only when none remain does
    /// it stop the timer, restore the state icon and stop the taskbar flash. Example: two chats
    /// flashing give a count of 2; the first stop leaves 1 and flashing continues.
    /// </summary>
    public void StopTrayFlash()
    {
        _unreadCount = Math.Max(0, _unreadCount - 1);
        if (_unreadCount > 0) return; // other unread chats still pending

        _trayFlashTimer.Stop();
        trayIcon.Icon = _currentStatusIcon ?? _iconMain ?? SystemIcons.Application;
        var fi = new FLASHWINFO
        {
            cbSize    = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd      = Handle,
            dwFlags   = FLASHW_STOP,
            uCount    = 0,
            dwTimeout = 0
        };
        FlashWindowEx(ref fi);
    }

    private void SetupTray()
    {
        trayIcon.Visible = true;
        // The tray icon appears at once in the connecting state; the handlers below switch it on
        // connect, disconnect and roster arrival.
        SetTrayIcon(_iconConnecting, "ICQ Reborn — Connecting...");

        // While any chat window is active, each tick calls StopTrayFlash once, so a count of 2
        // takes two ticks to clear. Otherwise the icon alternates between the message icon and the
        // state icon.
        _trayFlashTimer.Tick += (_, _) =>
        {
            // Stop flashing if user is viewing a chat window
            if (_chats.Values.Any(f => Form.ActiveForm == f))
            {
                StopTrayFlash();
                return;
            }
            trayIcon.Icon = trayIcon.Icon != _iconMessage
                ? (_iconMessage ?? _iconOffline ?? SystemIcons.Application)
                : (_currentStatusIcon ?? _iconMain ?? SystemIcons.Application);
        };

        _client.Connected    += (_, _) => SafeInvoke(() =>
            SetTrayIcon(_iconOnline, "ICQ Reborn — Online"));
        _client.Disconnected += (_, _) => SafeInvoke(() =>
            SetTrayIcon(_iconOffline, "ICQ Reborn — Offline"));
        // A roster arrival also sets the online icon, e.g. after a reconnect.
        _client.RosterReceived += (_, _) => SafeInvoke(() =>
            SetTrayIcon(_iconOnline, "ICQ Reborn — Online"));

        var trayCtx = new ContextMenuStrip();
        // Show alone would leave a minimised window minimised, so the state is reset to Normal.
        trayCtx.Items.Add("Show",       null, (_, _) => { Show(); WindowState = FormWindowState.Normal; });
        trayCtx.Items.Add("Reconnect",  null, (_, _) => _client.Reconnect());
        trayCtx.Items.Add(new ToolStripSeparator());
        trayCtx.Items.Add("Sign Out",   null, (_, _) =>
        {
            _intentionalDisconnect = true;
            _client.Disconnect();
            trayIcon.Visible = false;
            System.Windows.Forms.Application.Restart();
        });
        trayCtx.Items.Add("Exit",       null, (_, _) =>
        {
            trayIcon.Visible = false;
            Application.Exit();
        });
        trayIcon.ContextMenuStrip = trayCtx;
        trayIcon.DoubleClick += (_, _) => { Show(); WindowState = FormWindowState.Normal; };
        // Single left-click also brings the window to the front
        trayIcon.MouseClick += (_, e) =>
        {
            // Right clicks are left to the context menu.
            if (e.Button != MouseButtons.Left) return;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        };
    }

    // =======================================================================
    //  Tree helpers
    // =======================================================================
    private void RefreshNode(ContactInfo contact)
    {
        // Register UIN mapping so avatars work for contacts
        var uin = UINManager.GetUINFromJID(contact.BareJID);
        // The UIN mapping is registered on every refresh so avatar lookups find this contact.
        if (uin != null) UINManager.RegisterContactUIN(uin, contact.BareJID);
        var correctGroup = contact.Status != PresenceStatus.Offline ? _onlineGroup : _offlineGroup;

        // An existing row gets the latest ContactInfo as Tag (drawing reads Tag, not Text) and
        // moves only when its online/offline group changes; a moved row that fails the filter
        // stays detached but remains in _nodes for ApplyFilter. Invalidate redraws even when
        // nothing moved.
        if (_nodes.TryGetValue(contact.BareJID, out var node))
        {
            node.Tag = contact;
            if (node.Parent != correctGroup)
            {
                node.Remove();
                if (ContactMatchesFilter(contact)) correctGroup.Nodes.Add(node);
            }
            tvContacts.Invalidate(); // redraw custom nodes
        }
        else
        {
            // New rows are always recorded in _nodes, but added to the tree only if they pass the
            // current filter.
            node = new TreeNode(contact.Nickname) { Tag = contact };
            _nodes[contact.BareJID] = node;
            if (ContactMatchesFilter(contact)) correctGroup.Nodes.Add(node);
        }
        // Counts are recomputed from the visible rows.
        correctGroup.Expand();
        UpdateGroupCounts();
    }

    /// <summary>
    /// Matches the nickname case-insensitively or the UIN as a plain substring. Example: filter
    /// "12" matches UIN "41235"; an empty filter matches everyone.
    /// </summary>
    private bool ContactMatchesFilter(ContactInfo contact)
    {
        if (string.IsNullOrEmpty(_filterText)) return true;
        if (contact.Nickname.Contains(_filterText, StringComparison.OrdinalIgnoreCase)) return true;
        var uin = UINManager.GetUINFromJID(contact.BareJID);
        if (uin != null && uin.Contains(_filterText)) return true;
        return false;
    }

    /// <summary>
    /// Rebuilds both contact groups from _nodes in dictionary order; channel rows have string tags,
    /// are skipped, and stay under Channels untouched. BeginUpdate and EndUpdate avoid a repaint
    /// per added node.
    /// </summary>
    private void ApplyFilter(string text)
    {
        _filterText = text.Trim();
        tvContacts.BeginUpdate();

        _onlineGroup.Nodes.Clear();
        _offlineGroup.Nodes.Clear();

        foreach (var kv in _nodes)
        {
            if (kv.Value.Tag is not ContactInfo c) continue;
            if (!ContactMatchesFilter(c)) continue;
            var group = c.Status != PresenceStatus.Offline ? _onlineGroup : _offlineGroup;
            group.Nodes.Add(kv.Value);
        }

        _onlineGroup.Expand();
        _offlineGroup.Expand();
        UpdateGroupCounts();
        tvContacts.EndUpdate();
    }

    /// <summary>
    /// Counts only visible rows, so a filter shrinks the totals. Example: 3 online and 5 offline
    /// give "Online (3/8)" and "Offline (5/8)".
    /// </summary>
    private void UpdateGroupCounts()
    {
        int onlineCount  = _onlineGroup.Nodes.Count;
        int offlineCount = _offlineGroup.Nodes.Count;
        int total        = onlineCount + offlineCount;
        _onlineGroup.Text  = $"Online ({onlineCount}/{total})";
        _offlineGroup.Text = $"Offline ({offlineCount}/{total})";
    }

    /// <summary>
    /// Paints every row itself: background, a separator line, then content chosen by the Tag type:
    /// ContactInfo, room JID string, or group string.
    /// </summary>
    private void DrawNode(object? sender, DrawTreeNodeEventArgs e)
    {
        var g = e.Graphics;
        var r = e.Bounds;
        if (r.Height <= 0) return;

        bool selected = (e.State & TreeNodeStates.Selected) != 0;
        bool hot      = (e.State & TreeNodeStates.Hot) != 0;

        // Background
        bool isChannel = e.Node?.Tag is string channelTag && channelTag.Contains("@conference.");
        bool isGroup = e.Node?.Tag is string groupTag && !groupTag.Contains("@conference.");
        // Background precedence: selected, then hot, then group, then channel, then normal.
        var bg = selected
            ? Color.FromArgb(180, 210, 240)   // selection: soft blue
            : hot
            ? Color.FromArgb(220, 230, 245)   // hot: very light blue
            : isGroup
            ? Color.FromArgb(210, 215, 230)   // group rows: muted blue-gray
            : isChannel
            ? Color.FromArgb(238, 242, 255)   // channel rows: very faint blue-white
            : Color.FromArgb(248, 248, 252);  // normal: near-white

        using (var bgBrush = new SolidBrush(bg)) g.FillRectangle(bgBrush, r);

        // Subtle separator line below each node
        using (var linePen = new Pen(Color.FromArgb(220, 220, 228)))
            g.DrawLine(linePen, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);

        // Draw status dot + contact info
        if (e.Node?.Tag is ContactInfo c)
        {
            // Status dot colour by presence; Offline and any other value share the gray default.
            var dot = c.Status switch
            {
                PresenceStatus.Online      => Color.FromArgb(0, 180, 50),
                PresenceStatus.FreeForChat => Color.FromArgb(0, 210, 120),
                PresenceStatus.Away        => Color.FromArgb(255, 160, 0),
                PresenceStatus.ExtendedAway=> Color.FromArgb(200, 100, 0),
                PresenceStatus.DoNotDisturb=> Color.FromArgb(200, 30, 30),
                _                          => Color.FromArgb(160, 160, 175),
            };

            // Status dot - centered on top half
            using (var dotBrush = new SolidBrush(dot)) g.FillEllipse(dotBrush, r.Left + 6, r.Top + 10, 10, 10);

            bool offline = c.Status == PresenceStatus.Offline;
            using var nickFont = new Font("Tahoma", 8.25f, FontStyle.Bold);
            using var nickBrush = new SolidBrush(offline ? Color.FromArgb(140, 140, 160) : Color.FromArgb(30, 30, 60));
            g.DrawString(c.Nickname, nickFont, nickBrush, r.Left + 22, r.Top + 2);

            var uin = UINManager.GetUINFromJID(c.BareJID);
            string sub;
            // Second line: an offline contact with a known last-seen time shows that time,
            // prefixed by the UIN if known; otherwise UIN and status message combine as available,
            // falling back to the bare JID when neither exists.
            if (offline && c.LastSeenUtc.HasValue)
            {
                var lastSeenStr = FormatLastSeen(c.LastSeenUtc.Value);
                sub = (uin != null ? "#" + uin + " — " : "") + "Last seen " + lastSeenStr;
            }
            else
            {
                sub = uin != null
                    ? string.IsNullOrEmpty(c.StatusMessage) ? "ICQ# " + uin : "#" + uin + " — " + c.StatusMessage
                    : string.IsNullOrEmpty(c.StatusMessage) ? c.BareJID : c.StatusMessage;
            }
            using var subFont = new Font("Tahoma", 7f);
            using var subBrush = new SolidBrush(Color.FromArgb(110, 110, 148));
            g.DrawString(sub, subFont, subBrush, r.Left + 22, r.Top + 17);
        }
        else if (e.Node?.Tag is string roomJid && roomJid.Contains("@conference.") && e.Node is not null)
        {
            // Channel rows: blue tint, # prefix already in node text
            using var chanFont = new Font("Tahoma", 8.25f, FontStyle.Bold);
            using var chanBrush = new SolidBrush(Color.FromArgb(50, 80, 160));
            g.DrawString(e.Node.Text, chanFont, chanBrush, r.Left + 14, r.Top + 9);
        }
        else if (e.Node?.Tag is string tag && !tag.Contains("@conference.") && e.Node is not null)
        {
            // Group rows: bold label with expand marker
            using var grpFont = new Font("Tahoma", 8f, FontStyle.Bold);
            // The expand marker is drawn by hand, since lines and root lines are off and the row
            // is owner-drawn.
            string prefix = e.Node.IsExpanded ? "▾ " : "▸ ";
            using var grpBrush = new SolidBrush(Color.FromArgb(60, 60, 100));
            g.DrawString(prefix + e.Node.Text, grpFont, grpBrush, r.Left + 6, r.Top + 8);
        }
    }

    private void Header_Paint(object? sender, PaintEventArgs e)
    {
        using var grad = new LinearGradientBrush(pnlHeader.ClientRectangle,
            Color.FromArgb(0, 100, 200), Color.FromArgb(0, 60, 140),
            LinearGradientMode.Vertical);
        e.Graphics.FillRectangle(grad, pnlHeader.ClientRectangle);
    }

    // =======================================================================
    //  File I/O
    // =======================================================================
    private void HandleIncomingFile(FileReceiveInfo info)
    {
        // The dialog is modal and disposed by ShowModal once closed.
        ShowModal(new IncomingFileForm(info.Nickname, info.FileName, info.FileSize, info.Url));
    }

    /// <summary>
    /// Picks the file on the UI thread, then uploads on a pool thread. The slot reply arrives
    /// through a callback that stores the PUT and GET URLs and signals the event; with no reply in
    /// 15 s a TimeoutException ends the attempt. The file is PUT to the slot URL, then the GET URL
    /// is sent to the contact. Success and failure are both reported through SafeInvoke.
    /// </summary>
    private void SendFile()
    {
        var c = Selected(); if (c == null) return;
        string? chosenPath = null;
        using (var ofd = new OpenFileDialog { Title = "Choose a file to send", Filter = "All Files|*.*" })
        {
            if (ofd.ShowDialog() != DialogResult.OK) return;
            chosenPath = ofd.FileName;
        }

        if (chosenPath == null) return;

        // FileInfo supplies the name and length sent with the slot request and the file message.
        var fi = new System.IO.FileInfo(chosenPath);

        // Run upload on a background task so the UI stays responsive
        Task.Run(() =>
        {
            string? putUrl = null, getUrl = null;
            using var replied = new System.Threading.ManualResetEventSlim(false);
            try
            {
                _client.RequestUploadSlot(fi.Name, fi.Length, (pu, gu) =>
                {
                    putUrl = pu; getUrl = gu; replied.Set();
                });
                if (!replied.Wait(15_000)) throw new TimeoutException("Upload server did not respond.");
                using var wc = new System.Net.WebClient();
                wc.UploadFile(putUrl!, "PUT", chosenPath);
                _client.SendFileMessage(c.BareJID, fi.Name, fi.Length, getUrl!);
                SafeInvoke(() => MessageBox.Show(fi.Name + " sent.",
                    "File Sent — ICQ Reborn", MessageBoxButtons.OK, MessageBoxIcon.Information));
            }
            catch (Exception ex)
            {
                SafeInvoke(() => MessageBox.Show("File send failed: " + ex.Message,
                    "Error — ICQ Reborn", MessageBoxButtons.OK, MessageBoxIcon.Error));
            }
        });
    }

    // =======================================================================
    //  Contact commands
    // =======================================================================
    private void RenameContactDialog()
    {
        // A dialog built on the spot; OK with blank text changes nothing, and the new name is
        // trimmed and limited to 40 characters.
        var c = Selected(); if (c == null) return;
        var f = new Form
        {
            Text = "Rename Contact", Size = new(290, 140),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false, MinimizeBox = false,
            Font = new Font("Tahoma", 8.25f)
        };
        var lbl = new Label { Text = "New display name for " + c.Nickname + ":", Location = new(10, 14), AutoSize = true };
        var txt = new TextBox { Location = new(10, 34), Size = new(256, 22), Text = c.Nickname, MaxLength = 40 };
        txt.SelectAll();
        var btnOk = new Button { Text = "Rename", Location = new(10, 68), Size = new(80, 26), DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0, 90, 180), ForeColor = Color.White };
        btnOk.FlatAppearance.BorderSize = 0;
        var btnCan = new Button { Text = "Cancel", Location = new(98, 68), Size = new(70, 26), DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat };
        f.Controls.AddRange(new Control[] { lbl, txt, btnOk, btnCan });
        f.AcceptButton = btnOk; f.CancelButton = btnCan;
        if (f.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(txt.Text))
            _client.RenameContact(c.BareJID, txt.Text.Trim());
    }

    private void RemoveContact()
    {
        // After confirmation the contact is removed on the server and its row and _nodes entry are
        // dropped at once, without waiting for a roster update.
        if (Selected() is not { } c) return;
        if (MessageBox.Show($"Remove {c.Nickname}?", "ICQ Reborn", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        _client.RemoveContact(c.BareJID);
        if (_nodes.TryGetValue(c.BareJID, out var node)) { node.Remove(); _nodes.Remove(c.BareJID); UpdateGroupCounts(); }
    }

    private void ToggleAlert(string jid)
    {
        // Every toggle rewrites the alerts file.
        if (_alertJIDs.Contains(jid)) _alertJIDs.Remove(jid);
        else                          _alertJIDs.Add(jid);
        SaveSet(_alertJIDs, AlertsPath);
    }

    private void ToggleBlock(ContactInfo c)
    {
        // Unblocking only removes the entry. Blocking also closes any open chat with the contact;
        // from then on MessageReceived drops their messages.
        if (_blockedJIDs.Contains(c.BareJID))
        {
            _blockedJIDs.Remove(c.BareJID);
            MessageBox.Show($"{c.Nickname} has been unblocked.", "ICQ Reborn",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            _blockedJIDs.Add(c.BareJID);
            // Close any open chat window without saying goodbye
            if (_chats.TryGetValue(c.BareJID, out var open)) open.Close();
            MessageBox.Show($"{c.Nickname} has been blocked.\nMessages from them will be silently ignored.",
                "ICQ Reborn", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        SaveSet(_blockedJIDs, BlockedPath);
    }

    // =======================================================================
    //  Chat windows
    // =======================================================================
    private void OpenChat(string jid, bool incoming, ChatMessage? firstMsg = null)
    {
        // Strip resource so we always key on bare JID — prevents duplicate chat
        // windows when a contact is connected from multiple devices
        int slash = jid.IndexOf('/');
        // Example: "u@host/phone" becomes "u@host".
        if (slash >= 0) jid = jid[..slash];
        if (_chats.TryGetValue(jid, out var existing))
        {
            // For an existing window, an incoming message is handed over; only an explicit open
            // brings it forward.
            if (incoming && firstMsg != null) existing.ReceiveMessage(firstMsg);
            if (!incoming)
            {
                // User explicitly opened/requested the chat — bring it forward
                existing.BringToFront();
                existing.Focus();
            }
            // Incoming messages to an already-open window stay silent
            return;
        }
        // A sender not in the roster gets a ContactInfo built from the JID, with its local part as
        // nickname and "Unknown" as the third argument.
        if (!_client.Roster.TryGetValue(jid, out var contact))
        {
            var local = jid.Split('@')[0];
            contact = new ContactInfo(jid, local, "Unknown");
        }
        var chatForm = new ChatForm(_client, contact,
            onActivity:     () => SafeInvoke(StartTrayFlash),
            onStopActivity: () => SafeInvoke(StopTrayFlash));
        // FormClosed frees the key so the next message or open creates a new window.
        chatForm.FormClosed += (_, _) => _chats.Remove(jid);
        _chats[jid] = chatForm;
        // Show first — registers with WinForms Owned collection
        chatForm.SuppressActivation = true;
        // SuppressActivation is set only around Show, and for incoming messages the contact list
        // takes focus back, so a new chat window does not take focus from what the user is doing.
        chatForm.Show(this);
        chatForm.SuppressActivation = false;
        // Then restore focus to contact list for incoming messages
        if (incoming) Activate();
    }

    // =======================================================================
    //  Helpers
    // =======================================================================
    private void RefreshHeader()
    {
        // Show nickname in the window title and taskbar, default to "ICQ Reborn"
        var nick = EditProfileForm.LoadNickname();
        // The title is the nickname followed by the application name when a nickname is set, else
        // the application name alone.
        Text = nick.Length > 0 ? nick + " - ICQ Reborn" : "ICQ Reborn";
        if (lblNickname.IsHandleCreated || !lblNickname.IsDisposed)
            lblNickname.Text = nick.Length > 0 ? nick : "ICQ Reborn";
        LoadMyHeaderAvatar();
    }

    /// <summary>
    /// The previous image is disposed only after the new one is assigned, so the PictureBox never
    /// holds a disposed image. If the saved avatar is missing or fails to load, a 72 px placeholder
    /// is shown, scaled down by Zoom.
    /// </summary>
    private void LoadMyHeaderAvatar()
    {
        // Load the profile picture from the data directory
        var path = System.IO.Path.Combine(AppConfig.DataDir, "my_avatar.jpg");
        var old = _pbMyAvatar.Image;
        if (System.IO.File.Exists(path))
        {
            try
            {
                using var fs = System.IO.File.OpenRead(path);
                _pbMyAvatar.Image = Image.FromStream(fs);
                old?.Dispose();
                return;
            }
            catch { }
        }
        // No photo — show blue placeholder person
        _pbMyAvatar.Image = CreateAvatarPlaceholder(72);
        old?.Dispose();
    }

    private static Bitmap CreateAvatarPlaceholder(int size)
    {
        // The body ellipse runs past the bottom edge, so only its upper half shows as shoulders;
        // at 72 px it ends at y = 82.
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Blue background
        using var bg = new SolidBrush(Color.FromArgb(0, 80, 160));
        g.FillRectangle(bg, 0, 0, size, size);
        // White person icon — filled circle head + shoulders arc
        using var fg = new SolidBrush(Color.FromArgb(200, 220, 240));
        // For size 72: headSize = 29, headX = 21, headY = 12. The body is 61 x 37 at (5, 45).
        int headSize = size * 22 / 54; // a 22 px head at 54 px, scaled to size
        int headX = (size - headSize) / 2;
        int headY = size * 9 / 54;
        g.FillEllipse(fg, headX, headY, headSize, headSize);
        // Body — rounded bottom half
        int bodyW = size * 46 / 54;
        int bodyH = size * 28 / 54;
        int bodyX = (size - bodyW) / 2;
        int bodyY = size * 34 / 54;
        using var path = new GraphicsPath();
        path.AddRectangle(new Rectangle(0, 0, size, size));
        g.SetClip(path);
        g.FillEllipse(fg, bodyX, bodyY, bodyW, bodyH);
        return bmp;
    }

    /// <summary>Marshal UI work onto the form's thread.</summary>
    private void SafeInvoke(Action a)
    {
        // Returns without running the action once the form is disposed; otherwise the action runs
        // synchronously, through Invoke from a non-UI thread, so the caller waits for it.
        if (IsDisposed) return;
        if (InvokeRequired) Invoke(a); else a();
    }

    // Show a modal child form: TopMost is dropped while the dialog is open
    // and restored afterwards; the form is disposed once closed.
    private DialogResult ShowModal(Form form)
    {
        // try/finally restores TopMost and disposes the dialog even when ShowDialog throws.
        bool wasTopMost = TopMost;
        if (wasTopMost) TopMost = false;
        try   { return form.ShowDialog(this); }
        finally { if (wasTopMost) TopMost = true; form.Dispose(); }
    }

    /// <summary>
    /// One shared client for both startup checks, with an 8 s timeout.
    /// </summary>
    private static readonly System.Net.Http.HttpClient _http =
        new() { Timeout = TimeSpan.FromSeconds(8) };

    private async Task CheckForBroadcastAsync()
    {
        try
        {
            // The reply is read with two regexes instead of a JSON parser: a numeric id and a
            // quoted message whose escapes are kept, then expanded by Regex.Unescape. If either
            // match fails, nothing is shown.
            string json = await _http.GetStringAsync("https://messenger.example/api/broadcast");
            var idMatch  = System.Text.RegularExpressions.Regex.Match(json, @"""id""\s*:\s*(\d+)");
            var msgMatch = System.Text.RegularExpressions.Regex.Match(json, @"""message""\s*:\s*""((?:[^""\\]|\\.)*)""");
            if (!idMatch.Success || !msgMatch.Success) return;
            int    id      = int.Parse(idMatch.Groups[1].Value);
            string message = System.Text.RegularExpressions.Regex.Unescape(msgMatch.Groups[1].Value);
            // The id is stored before showing, so each broadcast appears once. Example: stored 4,
            // server 5: 5 is saved and shown; on the next start 5 ≤ 5 and nothing shows.
            if (id <= SettingsManager.LastSeenBroadcastId) return;
            SettingsManager.LastSeenBroadcastId = id;
            if (!IsDisposed) Invoke(() =>
                MessageBox.Show(message, "Message from ICQ Reborn Admin",
                    MessageBoxButtons.OK, MessageBoxIcon.Information));
        }
        catch { }
    }

    private async Task CheckForUpdateAsync()
    {
        try
        {
            string json = await _http.GetStringAsync("https://messenger.example/api/latest-version");
            // Pulls the version string out of the reply; the comparison below uses System.Version.
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"version\"\\s*:\\s*\"([^\"]+)\"");
            if (!m.Success) return;
            string latest  = m.Groups[1].Value.Trim();
            string current = "1.5.1";
            // Version.TryParse needs at least major.minor, so a bare "2" becomes "2.0". The banner
            // shows only when the server version is strictly greater and the form still exists.
            if (!latest.Contains('.'))  latest  += ".0";
            if (!current.Contains('.')) current += ".0";
            if (System.Version.TryParse(latest, out var lv) &&
                System.Version.TryParse(current, out var cv) &&
                lv > cv && !IsDisposed)
                Invoke(() => pnlUpdate.Visible = true);
        }
        catch { }
    }

    private static Button MakeBottomBtn(string text, Color? bg = null, Color? fg = null)
    {
        // Defaults give a light flat button with black text; the Add button passes its own
        // colours.
        var b = new Button
        {
            Text = text, FlatStyle = FlatStyle.Flat,
            Font = new Font("Tahoma", 7f),
            Cursor = Cursors.Hand,
            BackColor = bg ?? Color.FromArgb(235, 235, 248),
            ForeColor = fg ?? Color.Black,
        };
        b.FlatAppearance.BorderColor = Color.FromArgb(170, 170, 190);
        return b;
    }
}
