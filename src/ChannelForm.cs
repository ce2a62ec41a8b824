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
    private readonly Action<string>? _onSubChannelCreated;
    private bool _hasUnread;

    private readonly RichTextBox rtbHistory = new() { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.White, BorderStyle = BorderStyle.None, Font = new Font("Tahoma", 9f) };
    private readonly ListBox lstParticipants = new() { Dock = DockStyle.Right, Width = 140, IntegralHeight = false, Font = new Font("Tahoma", 8.25f) };
    private readonly TextBox txtInput = new() { Dock = DockStyle.Fill, Multiline = true, Font = new Font("Tahoma", 9f) };
    private readonly Label lblStatus = new() { Dock = DockStyle.Top, Height = 20, Visible = false, ForeColor = Color.White, BackColor = Color.FromArgb(190, 50, 50), TextAlign = ContentAlignment.MiddleLeft };

    /// <summary>True once the server has echoed our own presence in the room.</summary>
    public bool JoinedSuccessfully { get; private set; }

    /// <summary>Pending timed kicks: "userJid&lt;TAB&gt;roomJid&lt;TAB&gt;unbanUnixSeconds" lines.</summary>
    public static string TimedKicksPath => Path.Combine(AppConfig.DataDir, "timedkicks.txt");

    private static readonly List<System.Threading.Timer> UnbanTimers = new();

    public ChannelForm(XmppClient client, string roomJid, Action onActivity, Action onStopActivity,
        Func<string, bool> isSenderBlocked, Action<string> onSubChannelCreated)
    {
        _client = client;
        _roomJid = roomJid;
        _onActivity = onActivity;
        _onStopActivity = onStopActivity;
        _isSenderBlocked = isSenderBlocked;
        _onSubChannelCreated = onSubChannelCreated;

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
            if (e.KeyCode == Keys.Enter && !e.Shift) { e.SuppressKeyPress = true; SendInput(); }
        };
        Controls.AddRange(new Control[] { rtbHistory, lstParticipants, lblStatus, pnlInput });

        _client.GroupMessageReceived += OnGroupMessage;
        _client.RoomPresenceChanged += OnRoomPresence;
        _client.RoomJoinError += OnJoinError;
        FormClosed += (_, _) =>
        {
            _client.GroupMessageReceived -= OnGroupMessage;
            _client.RoomPresenceChanged -= OnRoomPresence;
            _client.RoomJoinError -= OnJoinError;
        };
        Load += (_, _) => { RefreshParticipants(); _client.RequestOccupantPresences(_roomJid); };
        Shown += (_, _) => txtInput.Focus();
    }

    private bool IsThisRoom(string roomJid) => string.Equals(roomJid, _roomJid, StringComparison.OrdinalIgnoreCase);

    private void OnUi(Action action)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(action); } catch (InvalidOperationException) { }
    }

    private void OnGroupMessage(object sender, string roomJid, string senderNick, string body)
    {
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

    private void RefreshParticipants()
    {
        lstParticipants.BeginUpdate();
        lstParticipants.Items.Clear();
        if (_client.RoomParticipants.TryGetValue(_roomJid, out var nicks))
            foreach (var nick in nicks.OrderBy(n => !_client.IsModerator(_roomJid, n)).ThenBy(n => n, StringComparer.OrdinalIgnoreCase))
                lstParticipants.Items.Add((_client.IsModerator(_roomJid, nick) ? "@" : "") + nick);
        lstParticipants.EndUpdate();
    }

    private void AppendLine(string nick, string body)
    {
        rtbHistory.SelectionColor = Color.FromArgb(150, 150, 175);
        rtbHistory.SelectionFont = new Font("Tahoma", 7f);
        rtbHistory.AppendText("[" + DateTime.Now.ToString("HH:mm") + "] ");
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
        if (text.Length == 0) return;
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
        var delay = unbanAt - DateTimeOffset.UtcNow;
        if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
        System.Threading.Timer? timer = null;
        timer = new System.Threading.Timer(_ =>
        {
            lock (UnbanTimers) UnbanTimers.Remove(timer!);
            timer!.Dispose();
            client.UnbanUser(roomJid, userJid);
            lock (UnbanTimers)
            {
                try
                {
                    if (!File.Exists(TimedKicksPath)) return;
                    string prefix = userJid + "\t" + roomJid + "\t";
                    File.WriteAllLines(TimedKicksPath, File.ReadAllLines(TimedKicksPath)
                        .Where(l => !l.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)));
                }
                catch (IOException) { }
            }
        }, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        lock (UnbanTimers) UnbanTimers.Add(timer);
        timer.Change(delay, System.Threading.Timeout.InfiniteTimeSpan);
    }
}
