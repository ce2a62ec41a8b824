/*
 * Runs one multi-user room. It subscribes to the client's group message, room presence and join
 * error events, keeps only those for its own room JID, and applies them on the UI thread through
 * OnUi. The participant list is rebuilt from the client's RoomParticipants on each presence, with
 * moderators first and marked '@'. Unread state is a single flag: the first message while the
 * window is inactive calls the activity callback, and activating the window calls the stop
 * callback. Timed kicks are bans recorded in a shared file and undone by static timers that
 * outlive the window.
 */
namespace ICQReborn;

/// <summary>
/// The channel window: group messages, the participant list with moderators marked, and the
/// input. Events from the client arrive on its reader thread and are marshalled to the UI.
/// </summary>
public class ChannelForm : Form
{
    private readonly XmppClient _client;
    private readonly string _roomJid;
    private readonly Action? _onActivity;
    private readonly Action? _onStopActivity;
    private readonly Func<string, bool>? _isSenderBlocked;
    private readonly Action<string>? _openSubChannel;
    /// <summary>
    /// Set by the first message that arrives while another window is active, so _onActivity fires
    /// once per unread spell. OnActivated clears it and calls _onStopActivity.
    /// </summary>
    private bool _hasUnread;

    private readonly RichTextBox rtbHistory = new() { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.White, BorderStyle = BorderStyle.None, Font = new Font("Tahoma", 9f) };
    private readonly ListBox lstParticipants = new() { Dock = DockStyle.Right, Width = 140, IntegralHeight = false, Font = new Font("Tahoma", 8.25f) };
    private readonly TextBox txtInput = new() { Dock = DockStyle.Fill, Multiline = true, Font = new Font("Tahoma", 9f) };
    private readonly Label lblStatus = new() { Dock = DockStyle.Top, Height = 20, Visible = false, ForeColor = Color.White, BackColor = Color.FromArgb(190, 50, 50), TextAlign = ContentAlignment.MiddleLeft };
    private readonly ContextMenuStrip ctxParticipants = new();
    private readonly ToolStripMenuItem mnuSubChannels = new("Sub-channels");

    /// <summary>True once the server has echoed our own presence in the room.</summary>
    public bool JoinedSuccessfully { get; private set; }

    /// <summary>Pending timed kicks: "userJid&lt;TAB&gt;roomJid&lt;TAB&gt;unbanUnixSeconds" lines.</summary>
    public static string TimedKicksPath => Path.Combine(AppConfig.DataDir, "timedkicks.txt");

    /// <summary>
    /// Static so that pending unbans keep running after the window that scheduled them closes. The
    /// list holds a reference to each live timer, and its lock also serialises every read and write
    /// of TimedKicksPath.
    /// </summary>
    private static readonly List<System.Threading.Timer> UnbanTimers = new();

    public ChannelForm(XmppClient client, string roomJid, Action onActivity, Action onStopActivity,
        Func<string, bool> isSenderBlocked, Action<string> openSubChannel)
    {
        _client = client;
        _roomJid = roomJid;
        _onActivity = onActivity;
        _onStopActivity = onStopActivity;
        _isSenderBlocked = isSenderBlocked;
        _openSubChannel = openSubChannel;

        // Falls back to the room JID's local part when there is no display name, so lobby@muc
        // shows as #lobby.
        string name = client.RoomDisplayNames.TryGetValue(roomJid, out var dn) && !string.IsNullOrEmpty(dn)
            ? dn : roomJid.Split('@')[0];
        Text = "#" + name;
        Size = new Size(560, 440);
        MinimumSize = new Size(380, 300);
        Font = new Font("Tahoma", 8.25f);

        var btnSend = new Button { Text = "Send", Dock = DockStyle.Right, Width = 70 };
        btnSend.Click += (_, _) => SendInput();
        var pnlInput = new Panel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(4) };
        pnlInput.Controls.AddRange(new Control[] { txtInput, btnSend });
        txtInput.KeyDown += (_, e) =>
        {
            // Enter sends, while Shift+Enter keeps the default newline in the multiline box.
            if (e.KeyCode == Keys.Enter && !e.Shift) { e.SuppressKeyPress = true; SendInput(); }
        };
        // WinForms docks the first-added control last. So the list, status strip and input panel
        // claim their edges before the Fill history box takes the rest.
        Controls.AddRange(new Control[] { rtbHistory, lstParticipants, lblStatus, pnlInput });
        BuildModerationMenu();

        // Sub-channels are "parent__sub" rooms; only a main channel's window lists and creates them.
        string local = roomJid.Split('@')[0];
        if (!local.Contains("__"))
        {
            mnuSubChannels.DropDownItems.Add("New Sub-channel...", null, (_, _) =>
            {
                string? sub = Prompt("New Sub-channel", "Sub-channel name:", "");
                // SanitizeRoomName only rejects a name that would sanitise to nothing. The raw
                // name goes to CreateRoom, and the string it returns is what gets opened.
                if (!string.IsNullOrEmpty(sub) && XmppClient.SanitizeRoomName(sub).Length > 0)
                    _openSubChannel?.Invoke(_client.CreateRoom(local + "__" + sub, Array.Empty<string>()));
            });
            mnuSubChannels.DropDownItems.Add(new ToolStripSeparator());
            // The list is re-requested each time the menu drops down, so new sub-channels appear.
            // OnRoomList fills the menu when the reply arrives.
            mnuSubChannels.DropDownOpening += (_, _) => _client.RequestRoomList();
            Controls.Add(new MenuStrip { Items = { mnuSubChannels } });
            _client.RoomListReceived += OnRoomList;
            // Unsubscribed on dispose, since the client lives on after the window and would
            // otherwise keep calling into it.
            Disposed += (_, _) => _client.RoomListReceived -= OnRoomList;
            Load += (_, _) => _client.RequestRoomList();
        }

        _client.GroupMessageReceived += OnGroupMessage;
        _client.RoomPresenceChanged += OnRoomPresence;
        _client.RoomJoinError += OnJoinError;
        Disposed += (_, _) =>
        {
            _client.GroupMessageReceived -= OnGroupMessage;
            _client.RoomPresenceChanged -= OnRoomPresence;
            _client.RoomJoinError -= OnJoinError;
        };
        // Shows the participants the client already knows, then asks the room for current
        // presences, which arrive through OnRoomPresence.
        Load += (_, _) => { RefreshParticipants(); _client.RequestOccupantPresences(_roomJid); };
        Shown += (_, _) => txtInput.Focus();
    }

    private bool IsThisRoom(string roomJid) => string.Equals(roomJid, _roomJid, StringComparison.OrdinalIgnoreCase);

    private void OnUi(Action action)
    {
        // Events come from the client's reader thread, and BeginInvoke needs a handle. So events
        // before the handle exists or after disposal are dropped, and a handle torn down in
        // between is swallowed.
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(action); } catch (InvalidOperationException) { }
    }

    private void OnGroupMessage(object sender, string roomJid, string senderNick, string body)
    {
        // Blocked senders are matched by nick and filtered out before anything is queued to the UI
        // thread.
        if (!IsThisRoom(roomJid) || (_isSenderBlocked?.Invoke(senderNick) ?? false)) return;
        OnUi(() =>
        {
            AppendLine(senderNick, body);
            if (ActiveForm != this && !_hasUnread)
            {
                _hasUnread = true;
                _onActivity?.Invoke();
            }
        });
    }

    private void OnRoomPresence(object sender, string roomJid, string nick, bool joined)
    {
        if (!IsThisRoom(roomJid)) return;
        OnUi(() =>
        {
            // Seeing our own nick join is the only sign of success, so it also hides any earlier
            // join error strip.
            if (joined && string.Equals(nick, _client.EffectiveMucNick, StringComparison.OrdinalIgnoreCase))
            {
                JoinedSuccessfully = true;
                lblStatus.Visible = false;
            }
            RefreshParticipants();
        });
    }

    private void OnJoinError(string roomJid, string reason)
    {
        if (!IsThisRoom(roomJid)) return;
        OnUi(() =>
        {
            lblStatus.Text = "  Could not join the channel: " + reason;
            lblStatus.Visible = true;
        });
    }

    /// <summary>Lists this channel's sub-channels below "New Sub-channel..." and its separator.</summary>
    private void OnRoomList(List<(string jid, string name)> rooms)
    {
        // For room lobby@muc the prefix is 'lobby__'. So lobby__games is listed as #games when its
        // name starts with the prefix, and under its own name otherwise.
        string prefix = _roomJid.Split('@')[0] + "__";
        OnUi(() =>
        {
            while (mnuSubChannels.DropDownItems.Count > 2) mnuSubChannels.DropDownItems.RemoveAt(2);
            // Matching is case-insensitive on the start of the JID. Other channels' rooms and
            // their sub-channels are skipped.
            foreach (var (jid, name) in rooms.Where(r => r.jid.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                string text = name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? name.Substring(prefix.Length) : name;
                mnuSubChannels.DropDownItems.Add("#" + text, null, (_, _) => _openSubChannel?.Invoke(jid));
            }
        });
    }

    /// <summary>
    /// The participant list's menu, offered only while our own nick is a moderator: kick, ban and
    /// timed kick (by real JID), moderator role, the ban list and the topic.
    /// </summary>
    private void BuildModerationMenu()
    {
        // Strips the '@' moderator mark that RefreshParticipants adds, so commands get the bare
        // nick. The result is null when nothing is selected.
        string? Selected() => lstParticipants.SelectedItem is string s ? (s.StartsWith("@") ? s.Substring(1) : s) : null;
        var mnuModerator = new ToolStripMenuItem("Make Moderator");
        var forNick = new ToolStripItem[]
        {
            new ToolStripMenuItem("Kick...", null, (_, _) =>
            {
                string? reason = Prompt("Kick " + Selected(), "Reason (optional):", "");
                // An empty reason still kicks; only Cancel (null) aborts.
                if (reason != null) _client.KickMember(_roomJid, Selected()!, reason);
            }),
            new ToolStripMenuItem("Ban", null, (_, _) =>
            {
                if (RealJid(Selected()!) is { } jid) _client.BanUser(_roomJid, jid);
            }),
            new ToolStripMenuItem("Timed Kick...", null, (_, _) =>
            {
                string nick = Selected()!;
                // A non-number, zero, negative or cancelled entry aborts before any ban. Prompt's
                // null simply fails TryParse.
                if (!int.TryParse(Prompt("Timed Kick " + nick, "Minutes:", "10"), out int minutes) || minutes <= 0) return;
                if (RealJid(nick) is not { } jid) return;
                _client.BanUser(_roomJid, jid, $"Timed kick: {minutes} min");
                var unbanAt = DateTimeOffset.UtcNow.AddMinutes(minutes);
                // The line is appended under the same lock the timer callback takes to rewrite the
                // file, so an append and a removal cannot interleave.
                lock (UnbanTimers)
                {
                    Directory.CreateDirectory(AppConfig.DataDir);
                    File.AppendAllText(TimedKicksPath, jid + "\t" + _roomJid + "\t" + unbanAt.ToUnixTimeSeconds() + Environment.NewLine);
                }
                // For example, 10 minutes ordered at Unix time 1000000 stores 1000600, the same
                // moment this timer fires.
                ScheduleUnban(_client, jid, _roomJid, unbanAt);
            }),
            mnuModerator,
        };
        mnuModerator.Click += (_, _) =>
        {
            // Toggles the role according to the client's current view, matching the label the
            // Opening handler set.
            if (_client.IsModerator(_roomJid, Selected()!)) _client.RevokeModerator(_roomJid, Selected()!);
            else _client.GrantModerator(_roomJid, Selected()!);
        };
        ctxParticipants.Items.AddRange(forNick);
        ctxParticipants.Items.Add(new ToolStripSeparator());
        ctxParticipants.Items.Add("Ban List...", null, (_, _) => ShowBanList());
        ctxParticipants.Items.Add("Set Topic...", null, (_, _) =>
        {
            string? topic = Prompt("Set Topic", "Topic:", "");
            if (topic != null) _client.SetRoomSubject(_roomJid, topic);
        });
        ctxParticipants.Opening += (_, e) =>
        {
            // The whole menu is cancelled unless our own nick is a moderator. The per-nick items
            // are disabled when nothing, or our own nick, is selected.
            e.Cancel = !_client.IsModerator(_roomJid, _client.EffectiveMucNick);
            string? nick = Selected();
            bool other = nick != null && !string.Equals(nick, _client.EffectiveMucNick, StringComparison.OrdinalIgnoreCase);
            foreach (var item in forNick) item.Enabled = other;
            mnuModerator.Text = other && _client.IsModerator(_roomJid, nick!) ? "Remove Moderator" : "Make Moderator";
        };
        // A right click selects the participant under the mouse before the menu opens.
        lstParticipants.MouseDown += (_, e) =>
        {
            // Over empty space IndexFromPoint gives -1, which clears the selection and so disables
            // the per-nick items.
            if (e.Button == MouseButtons.Right) lstParticipants.SelectedIndex = lstParticipants.IndexFromPoint(e.Location);
        };
        lstParticipants.ContextMenuStrip = ctxParticipants;
    }

    /// <summary>The participant's real bare JID, which bans need; null (and said so) when the room has not told us.</summary>
    private string? RealJid(string nick)
    {
        // A null result shows the warning here, so each ban path only needs to test for null and
        // stop.
        string jid = _client.GetParticipantJid(_roomJid, nick);
        if (jid == null)
            MessageBox.Show(this, "The channel has not shown " + nick + "'s address, so they cannot be banned.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return jid;
    }

    /// <summary>The room's banned JIDs (RequestBanList), each of which can be unbanned.</summary>
    private void ShowBanList()
    {
        using var f = new Form
        {
            Text = "Ban List — " + Text, Size = new(320, 260), FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, Font = Font
        };
        var lst = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        var btnUnban = new Button { Text = "Unban", Dock = DockStyle.Bottom, Height = 28 };
        btnUnban.Click += (_, _) =>
        {
            if (lst.SelectedItem is not string jid) return;
            _client.UnbanUser(_roomJid, jid);
            // The entry is removed at once, without waiting for the server to confirm.
            lst.Items.Remove(jid);
        };
        f.Controls.AddRange(new Control[] { lst, btnUnban });
        // Replies arrive off the UI thread and may be for other rooms. Each reply replaces the
        // whole list, and the reasons are discarded.
        Action<string, List<(string jid, string reason)>> onList = (roomJid, banned) =>
        {
            if (!IsThisRoom(roomJid) || !f.IsHandleCreated) return;
            f.BeginInvoke(new Action(() =>
            {
                lst.Items.Clear();
                foreach (var (jid, _) in banned) lst.Items.Add(jid);
            }));
        };
        // Subscribed only for the dialog's lifetime: ShowDialog blocks until the dialog closes,
        // and then the handler is removed.
        _client.BanListReceived += onList;
        // Requested only once the dialog is shown, so its handle exists when the reply is
        // marshalled. A reply before that would be dropped by the IsHandleCreated check.
        f.Shown += (_, _) => _client.RequestBanList(_roomJid);
        f.ShowDialog(this);
        _client.BanListReceived -= onList;
    }

    /// <summary>Asks for one line of text; null when cancelled.</summary>
    private string? Prompt(string title, string label, string text)
    {
        using var f = new Form
        {
            Text = title, Size = new(290, 140), FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, Font = Font
        };
        var txt = new TextBox { Location = new(10, 34), Size = new(256, 22), Text = text };
        var btnOk = new Button { Text = "OK", Location = new(10, 68), Size = new(80, 26), DialogResult = DialogResult.OK };
        var btnCan = new Button { Text = "Cancel", Location = new(98, 68), Size = new(70, 26), DialogResult = DialogResult.Cancel };
        f.Controls.AddRange(new Control[] { new Label { Text = label, Location = new(10, 14), AutoSize = true }, txt, btnOk, btnCan });
        f.AcceptButton = btnOk; f.CancelButton = btnCan;
        // OK on blank input gives an empty string, not null, so callers tell cancel from empty.
        return f.ShowDialog(this) == DialogResult.OK ? txt.Text.Trim() : null;
    }

    private void RefreshParticipants()
    {
        lstParticipants.BeginUpdate();
        lstParticipants.Items.Clear();
        // Moderators come first (false sorts before true), then nicks ignoring case. For example,
        // bob, Ann (moderator) and carl are listed as @Ann, bob, carl.
        if (_client.RoomParticipants.TryGetValue(_roomJid, out var nicks))
            foreach (var nick in nicks.OrderBy(n => !_client.IsModerator(_roomJid, n)).ThenBy(n => n, StringComparer.OrdinalIgnoreCase))
                lstParticipants.Items.Add((_client.IsModerator(_roomJid, nick) ? "@" : "") + nick);
        lstParticipants.EndUpdate();
    }

    private void AppendLine(string nick, string body)
    {
        // The styles below apply at the caret, so it goes to the end first, as in ChatForm.
        rtbHistory.Select(rtbHistory.TextLength, 0);
        rtbHistory.SelectionColor = Color.FromArgb(150, 150, 175);
        rtbHistory.SelectionFont = new Font("Tahoma", 7f);
        rtbHistory.AppendText("[" + DateTime.Now.ToString("HH:mm") + "] ");
        // Our own lines are green and others blue, found by comparing the nick with the client's
        // effective room nick.
        bool mine = string.Equals(nick, _client.EffectiveMucNick, StringComparison.OrdinalIgnoreCase);
        rtbHistory.SelectionColor = mine ? Color.FromArgb(0, 130, 60) : Color.FromArgb(0, 90, 200);
        rtbHistory.SelectionFont = new Font("Tahoma", 9f, FontStyle.Bold);
        rtbHistory.AppendText(nick + ": ");
        rtbHistory.SelectionColor = Color.FromArgb(20, 20, 40);
        rtbHistory.SelectionFont = new Font("Tahoma", 9f);
        rtbHistory.AppendText(body + "\n");
        rtbHistory.ScrollToCaret();
    }

    private void SendInput()
    {
        string text = txtInput.Text.Trim();
        // Whitespace-only input is neither sent nor cleared.
        if (text.Length == 0) return;
        // Nothing is appended here. Our own text appears only if the room sends it back through
        // GroupMessageReceived, where AppendLine colours it as ours.
        _client.SendGroupMessage(_roomJid, text);
        txtInput.Clear();
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        if (!_hasUnread) return;
        _hasUnread = false;
        _onStopActivity?.Invoke();
    }

    /// <summary>
    /// Unbans userJid from roomJid at unbanAt (at once when that time has passed) and drops its
    /// line from TimedKicksPath.
    /// </summary>
    public static void ScheduleUnban(XmppClient client, string userJid, string roomJid, DateTimeOffset unbanAt)
    {
        // A time already past gives a zero delay, so an overdue unban fires at once.
        var delay = unbanAt - DateTimeOffset.UtcNow;
        if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
        System.Threading.Timer? timer = null;
        // Created stopped (Infinite due time) and started only after it is in UnbanTimers. So the
        // callback never runs before timer is assigned, and its Remove finds the entry.
        timer = new System.Threading.Timer(_ =>
        {
            // One-shot: the callback drops and disposes its own timer before unbanning.
            lock (UnbanTimers) UnbanTimers.Remove(timer!);
            timer!.Dispose();
            client.UnbanUser(roomJid, userJid);
            lock (UnbanTimers)
            {
                try
                {
                    if (!File.Exists(TimedKicksPath)) return;
                    // Lines are matched on the user and room fields alone, ignoring case and the
                    // time field.
                    string prefix = userJid + "\t" + roomJid + "\t";
                    File.WriteAllLines(TimedKicksPath, File.ReadAllLines(TimedKicksPath)
                        .Where(l => !l.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)));
                }
                catch (IOException) { }
            }
        }, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        lock (UnbanTimers) UnbanTimers.Add(timer);
        // An infinite period makes the timer fire exactly once.
        timer.Change(delay, System.Threading.Timeout.InfiniteTimeSpan);
    }
}
