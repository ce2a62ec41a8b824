/*
 * Shows one chat window for a single contact. It builds a read-only rich-text history, an input
 * box with bold, italic and size controls, and a clickable contact header. Outgoing text goes from
 * the input through SendMessage to the XmppClient, plain or as XHTML. It is then saved through
 * HistoryManager and rendered locally, while incoming messages arrive through ReceiveMessage.
 * Client events for presence, typing, delivery receipts and inline images are attached in
 * WireEvents and moved to the UI thread by SafeInvoke. Typing state follows XEP-0085 using two
 * timers, a debounce timer drives spell-check colouring, and image pastes and file sends run on
 * pool threads that report back as greyed notices.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace ICQReborn
{
    public partial class ChatForm : Form
    {
        /// <summary>
        /// Carries every send; WireEvents attaches four handlers to its events and the FormClosed
        /// handler detaches them, so events stop reaching a closed window.
        /// </summary>
        private readonly XmppClient _client;
        /// <summary>
        /// Not readonly because OnContactUpdated swaps in the newest ContactInfo for the same bare
        /// JID; the title, header labels, avatar painting and typing label all read it when they
        /// run.
        /// </summary>
        private ContactInfo _contact;

        // ── Controls ──────────────────────────────────────────────────────────
        private readonly RichTextBox rtbHistory = new RichTextBox();
        private readonly RichTextBox rtbInput = new RichTextBox();
        /// <summary>
        /// Besides hosting the input box, its Top and Left are used to place the emoji popup
        /// directly above it.
        /// </summary>
        private readonly Panel pnlInput = new Panel();
        // Spell checking (text-changed guard + debounce)
        private bool _applyingSpell;
        /// <summary>
        /// Null when no checker could be created for the locale; ApplySpellCheck then returns at
        /// once, so spell colouring is simply off.
        /// </summary>
        private readonly SpellCheckerService? _spell = SpellCheckerService.TryCreate("en-US");
        /// <summary>
        /// Every text change stops and restarts this timer, so a spell pass runs only after typing
        /// has paused for 550 ms.
        /// </summary>
        private readonly System.Windows.Forms.Timer _spellTimer = new() { Interval = 550 };

        // ── Style state ───────────────────────────────────────────────────────
        private bool _boldActive = false;
        private bool _italicActive = false;
        /// <summary>
        /// Overwritten in the constructor by LoadFontSize before BuildUI reads it for both rich
        /// text boxes.
        /// </summary>
        private float _fontSize = 10f;

        // Header
        private readonly Panel _pnlContactHeader = new Panel();
        private readonly PictureBox _pbAvatar = new PictureBox();
        private readonly Label _lblContactName = new Label();
        private readonly Label _lblContactStatus = new Label();
        /// <summary>
        /// Shows "&lt;nick&gt; is typing..." while the contact composes; cleared by any other chat
        /// state or by _contactTypingTimer.
        /// </summary>
        private readonly Label _lblTyping = new Label();

        // ── State ─────────────────────────────────────────────────────────────
        private readonly List<ChatMessage> _messages = new List<ChatMessage>();

        // Unread notification callbacks
        private readonly Action? _onUnread;
        /// <summary>
        /// Called only when _hasUnread goes from true back to false in OnActivated, pairing each
        /// earlier call of _onUnread.
        /// </summary>
        private readonly Action? _onFocused;
        /// <summary>
        /// Ensures _onUnread fires once per run of unread messages instead of once per message.
        /// </summary>
        private bool _hasUnread;
        /// <summary>
        /// When set, OnActivated skips clearing the unread state, restoring the title and focusing
        /// the input.
        /// </summary>
        internal bool SuppressActivation;

        // Per-contact font size persistence
        private static readonly string FontPrefsDir = Path.Combine(AppConfig.DataDir, "fontprefs");

        /// <summary>
        /// Reads "&lt;jid&gt;.fnt" holding an invariant-culture float and accepts it only in 6 to
        /// 36 inclusive. For example "12.5" gives 12.5, while "40", unreadable text, a missing file
        /// or any IO exception falls back to SettingsManager.DefaultFontSize.
        /// </summary>
        private float LoadFontSize()
        {
            try
            {
                // Requires _contact to be set, which is why the constructor assigns it before
                // calling this.
                var p = Path.Combine(FontPrefsDir, SafeFileName(_contact.BareJID) + ".fnt");
                if (File.Exists(p) && float.TryParse(File.ReadAllText(p).Trim(),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                    && v >= 6f && v <= 36f) return v;
            }
            catch { }
            return SettingsManager.DefaultFontSize;
        }
        /// <summary>
        /// Creates the folder when needed and writes the size in invariant culture, e.g. 14 becomes
        /// "14", so LoadFontSize parses it back on any locale. Failures are swallowed and only cost
        /// the remembered size.
        /// </summary>
        private void SaveFontSize(float size)
        {
            try
            {
                Directory.CreateDirectory(FontPrefsDir);
                File.WriteAllText(Path.Combine(FontPrefsDir, SafeFileName(_contact.BareJID) + ".fnt"),
                    size.ToString(CultureInfo.InvariantCulture));
            }
            catch { }
        }
        /// <summary>
        /// Replaces each character that the current platform forbids in file names with '_'; the
        /// set comes from Path.GetInvalidFileNameChars, so on Windows a ':' becomes '_' while
        /// letters, '@' and '.' pass through.
        /// </summary>
        private static string SafeFileName(string s)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            return new string(s.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
        }
        /// <summary>
        /// After the last keystroke plus 4.5 s without typing, its tick sends "paused" if a
        /// "composing" is still outstanding.
        /// </summary>
        private readonly System.Windows.Forms.Timer _typingTimer = new System.Windows.Forms.Timer { Interval = 4500 };  // our "composing" window
        /// <summary>
        /// Restarted by every "composing" from the contact, so the label vanishes 8 s after the
        /// last one if no other state arrives.
        /// </summary>
        private readonly System.Windows.Forms.Timer _contactTypingTimer = new System.Windows.Forms.Timer { Interval = 8000 }; // auto-hide their indicator
        /// <summary>
        /// Id returned for the most recent send; empty means none is awaiting a receipt. Each new
        /// send overwrites it, so only the latest message can get a check mark.
        /// </summary>
        private string _lastSentMsgId = "";
        /// <summary>
        /// True between sending "composing" and the next "paused", "active" or "gone", so
        /// "composing" goes out once per burst of typing rather than on every keystroke.
        /// </summary>
        private bool _composingSent = false;
        /// <summary>
        /// OnContactUpdated re-arms this whenever the contact reports any non-offline status.
        /// </summary>
        private bool _offlineNoticeSent = false;  // only warn once per chat session
        /// <summary>
        /// Assigned in BuildUI rather than at declaration.
        /// </summary>
        private BevelButton _btnFile;

        /// <summary>
        /// Matches the Win32 RECT layout, four sequential ints, so it can be passed by reference as
        /// the LPARAM of EM_SETRECT.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct NativeRect { public int Left, Top, Right, Bottom; }
        /// <summary>
        /// Two native overloads share the name of the chat-sending SendMessage method; the compiler
        /// picks among them by argument count and types. This one takes a RECT pointer, the next
        /// plain integer wParam/lParam for WM_SETREDRAW.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern nint SendMessage(nint hWnd, int msg, nint wp, ref NativeRect lp);
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern nint SendMessage(nint hWnd, int msg, nint wp, nint lp);

        // Sets the history's formatting rectangle via EM_SETRECT: a 5px left inset,
        // the rest of the client area.
        private void TrimHistoryMargin()
        {
            // Right and Bottom come from the current client size, so the rectangle must be rebuilt
            // after each resize; callers check IsHandleCreated because reading Handle would
            // otherwise create it.
            var rect = new NativeRect
            {
                Left = 5,
                Top = 0,
                Right = rtbHistory.ClientSize.Width,
                Bottom = rtbHistory.ClientSize.Height,
            };
            SendMessage(rtbHistory.Handle, /*EM_SETRECT*/0xB3, IntPtr.Zero, ref rect);
        }

        /// <summary>
        /// onActivity becomes the unread callback and onStopActivity the focus callback. The order
        /// matters: _contact must be set before LoadFontSize builds the file name, and _fontSize
        /// before BuildUI creates fonts from it.
        /// </summary>
        public ChatForm(XmppClient client, ContactInfo contact, Action? onActivity = null, Action? onStopActivity = null)
        {
            _client = client;
            _contact = contact;
            _onUnread = onActivity;
            _onFocused = onStopActivity;
            _fontSize = LoadFontSize();
            BuildUI();
            WireEvents();
        }

        /// <summary>
        /// Callable from any thread: off the UI thread it re-enters itself synchronously through
        /// Invoke. Sound, the "(!) " title marker and the unread callback are handled inside
        /// AppendMessage.
        /// </summary>
        public void ReceiveMessage(ChatMessage msg)
        {
            if (InvokeRequired) { Invoke(new MethodInvoker(() => ReceiveMessage(msg))); return; }
            AppendMessage(msg);
            // Restore from minimized / hidden.
            if (WindowState == FormWindowState.Minimized || !Visible)
            {
                // Normal state is set before Show so a minimized window comes back restored rather
                // than shown still minimized.
                WindowState = FormWindowState.Normal;
                Show();
                BringToFront();
            }
        }

        /// <summary>
        /// Creates and docks every control, wires the input and timer handlers, then loads history.
        /// It runs once from the constructor before WireEvents.
        /// </summary>
        private void BuildUI()
        {
            Text = TitleText();
            Size = new Size(460, 560);
            MinimumSize = new Size(340, 380);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Tahoma", 8.25f);
            BackColor = Color.White;

            try
            {
                // The icon is looked for next to the executable; a missing or unreadable file
                // leaves the default form icon.
                string icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icq_main.ico");
                if (File.Exists(icoPath)) Icon = new System.Drawing.Icon(icoPath);
            }
            catch { }

            // ── RTB History ───────────────────────────────────────────────────
            rtbHistory.Dock = DockStyle.Fill;
            rtbHistory.ReadOnly = true;
            rtbHistory.BackColor = Color.White;
            rtbHistory.BorderStyle = BorderStyle.None;
            rtbHistory.Font = new Font(SettingsManager.DefaultFontFace, _fontSize);
            rtbHistory.ScrollBars = RichTextBoxScrollBars.Vertical;
            // Both hooks reapply the inset, since the rectangle is built from the current client
            // size.
            rtbHistory.HandleCreated += (_, _) => TrimHistoryMargin();
            rtbHistory.Resize += (_, _) => { if (rtbHistory.IsHandleCreated) TrimHistoryMargin(); };
            rtbHistory.DetectUrls = true;
            // Only absolute http or https links are opened; other schemes, unparsable text and any
            // exception from opening are ignored.
            rtbHistory.LinkClicked += (_, e) =>
            {
                try
                {
                    if (Uri.TryCreate(e.LinkText, UriKind.Absolute, out Uri? link)
                        && (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps))
                        Program.OpenLink(link.AbsoluteUri);
                }
                catch { }
            };
            // Ctrl + mouse wheel = text zoom (persists via SettingsManager)
            rtbHistory.MouseWheel += (_, e) =>
            {
                // Without Ctrl the wheel scrolls normally and nothing is stored.
                if ((ModifierKeys & Keys.Control) == 0) return;
                // Posted so it runs after the wheel message is handled, by which point the rich
                // edit has applied its own zoom step that is then clamped and stored.
                BeginInvoke(new Action(() =>
                {
                    float z = Math.Clamp(rtbHistory.ZoomFactor, 0.5f, 2.0f);
                    // Writes back only when clamping actually changed the value; the 0.001
                    // tolerance avoids reassigning on float noise.
                    if (Math.Abs(rtbHistory.ZoomFactor - z) > 0.001f) rtbHistory.ZoomFactor = z;
                    // Stored as a whole percentage, e.g. a factor of 1.25 becomes 125, which the
                    // Load handler divides back by 100.
                    SettingsManager.ChatZoomPercent = (int)Math.Round(rtbHistory.ZoomFactor * 100f);
                }));
            };

            // ── Input panel ───────────────────────────────────────────────────
            pnlInput.Dock = DockStyle.Bottom;
            pnlInput.Height = 100;
            pnlInput.BackColor = Color.FromArgb(240, 240, 248);
            pnlInput.Padding = new Padding(4);

            rtbInput.Dock = DockStyle.Fill;
            rtbInput.BackColor = Color.White;
            rtbInput.BorderStyle = BorderStyle.FixedSingle;
            rtbInput.Font = new Font(SettingsManager.DefaultFontFace, _fontSize);
            rtbInput.KeyDown += RtbInput_KeyDown;
            rtbInput.KeyPress += RtbInput_KeyPress;
            // Stopping first makes the timer one-shot: each pause in typing yields a single spell
            // pass.
            _spellTimer.Tick += (_, _) => { _spellTimer.Stop(); ApplySpellCheck(); };
            _typingTimer.Tick += (_, _) =>
            {
                _typingTimer.Stop();
                // Does nothing if the input was emptied or the message sent meanwhile, as both
                // clear _composingSent.
                if (_composingSent) { _composingSent = false; try { _client.SendTypingState(_contact.BareJID, "paused"); } catch { } }
            };
            // Runs on the UI thread already; SafeInvoke only adds the disposed check.
            _contactTypingTimer.Tick += (_, _) => { _contactTypingTimer.Stop(); SafeInvoke(() => _lblTyping.Text = ""); };
            rtbInput.TextChanged += (_, _) =>
            {
                // ApplySpellCheck colours text while this flag is set. Without the guard those
                // colour changes would restart the spell timer and resend typing states, looping
                // after each pass.
                if (_applyingSpell) return;  // our own red re-colouring

                // Spell-check (debounced re-colour of the text behind the caret)
                _spellTimer.Stop();
                _spellTimer.Start();

                // Emit <composing> on first keystroke; reset 4.5s debounce on every keystroke
                if (rtbInput.TextLength == 0)
                {
                    // Clearing the whole input while composing sends "active" to withdraw the
                    // indicator; after SendMessage clears the box, _composingSent is already
                    // false, so nothing extra goes out.
                    if (_composingSent)
                    {
                        _composingSent = false;
                        _typingTimer.Stop();
                        try { _client.SendTypingState(_contact.BareJID, "active"); } catch { }
                    }
                }
                else if (!_composingSent)
                {
                    // Sent once on the first keystroke of a burst; further keystrokes only restart
                    // the timer below.
                    _composingSent = true;
                    try { _client.SendTypingState(_contact.BareJID, "composing"); } catch { }
                }
                // Restarted even for empty text; the tick then finds _composingSent false and does
                // nothing.
                _typingTimer.Stop();
                _typingTimer.Start();
            };

            // Toolbar row (same height as B/I row): Send on the right
            var pnlToolbar = new Panel { Dock = DockStyle.Bottom, Height = 28, BackColor = Color.FromArgb(228, 228, 242) };
            // Anchored right, with its position recomputed on resize; 78 is the 70 px width plus
            // an 8 px gap from the right edge.
            var btnSend = new BevelButton { Text = "Send", Size = new Size(70, 22), Font = new Font("Tahoma", 8f, FontStyle.Bold), Anchor = AnchorStyles.Right | AnchorStyles.Top };
            // At this point the panel still has its default width, so the Resize handler below
            // sets the real position once docking sizes it.
            btnSend.Location = new Point(pnlToolbar.Width - 78, 3);
            btnSend.Click += (_, _) => SendMessage();
            pnlToolbar.Resize += (_, _) => btnSend.Location = new Point(pnlToolbar.Width - 78, 3);

            var btnSmiley = new BevelButton { Text = "☺", Size = new Size(28, 22), Location = new Point(0, 3), Font = new Font("Segoe UI", 10f) };
            btnSmiley.Click += ShowEmojiPicker;

            // Placed at x 30, just right of the 28 px smiley button.
            _btnFile = new BevelButton { Text = "⬆ File", Size = new Size(56, 22), Location = new Point(30, 3), Font = new Font("Tahoma", 7.5f) };
            new ToolTip().SetToolTip(_btnFile, "Send a file to this contact");
            _btnFile.Click += SendFile;

            pnlToolbar.Controls.AddRange(new Control[] { btnSmiley, _btnFile, btnSend });

            pnlInput.Controls.Add(rtbInput);
            pnlInput.Controls.Add(pnlToolbar);

            // Formatting toolbar (B / I buttons — ICQ 5.1 style)
            var pnlFormat = new Panel { Dock = DockStyle.Bottom, Height = 26, BackColor = Color.FromArgb(220, 222, 238) };

            var btnBold = new BevelButton { Text = "B", Size = new Size(26, 20), Location = new Point(8, 3), Font = new Font("Tahoma", 9f, FontStyle.Bold), Cursor = Cursors.Hand };
            var tip = new ToolTip();
            tip.SetToolTip(btnBold, "Bold");
            var btnItalic = new BevelButton { Text = "I", Size = new Size(26, 20), Location = new Point(36, 3), Font = new Font("Tahoma", 9f, FontStyle.Italic), Cursor = Cursors.Hand };
            tip.SetToolTip(btnItalic, "Italic");

            // Each toggle flips the flag, shows it as a latched button and applies the font at the
            // caret so new typing uses it. Focus goes back to the input so typing can continue at
            // once.
            btnBold.Click += (_, _) =>
            {
                _boldActive = !_boldActive;
                btnBold.Latched = _boldActive;
                ApplyFormatToInput();
                rtbInput.Focus();
            };
            btnItalic.Click += (_, _) =>
            {
                _italicActive = !_italicActive;
                btnItalic.Latched = _italicActive;
                ApplyFormatToInput();
                rtbInput.Focus();
            };

            // Font size dropdown — persisted per contact
            var cmbSize = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Size = new Size(52, 20),
                Location = new Point(66, 3),
                Font = new Font("Tahoma", 7.5f)
            };
            // Items are written in invariant culture so the handler below can parse them back the
            // same way.
            foreach (float s in new float[] { 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20 })
                cmbSize.Items.Add(s.ToString(CultureInfo.InvariantCulture));
            // Set before the handler is attached, so showing the loaded size does not save it
            // again or redraw history.
            cmbSize.Text = _fontSize.ToString(CultureInfo.InvariantCulture);
            new ToolTip().SetToolTip(cmbSize, "Font size (saved per contact)");
            // A new size is saved for this contact, and the whole history is re-rendered in it.
            // The caret font in the input is updated too.
            cmbSize.SelectedIndexChanged += (_, _) =>
            {
                if (float.TryParse(cmbSize.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                {
                    _fontSize = v;
                    SaveFontSize(v);
                    RefreshHistory();
                    ApplyFormatToInput();
                    rtbInput.Focus();
                }
            };

            pnlFormat.Controls.AddRange(new Control[] { btnBold, btnItalic, cmbSize });

            // Divider
            var panelLine = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Color.FromArgb(180, 180, 210) };

            // "X is typing…" indicator row — thin, sits above the input panel
            _lblTyping.Dock = DockStyle.Bottom;
            _lblTyping.Height = 16;
            _lblTyping.ForeColor = Color.FromArgb(100, 100, 145);
            _lblTyping.Font = new Font("Tahoma", 7.5f, FontStyle.Italic);
            _lblTyping.Padding = new Padding(6, 0, 0, 0);
            _lblTyping.BackColor = Color.FromArgb(243, 243, 252);

            // ── Contact header (avatar + name + status, clickable → profile) ─────
            _pnlContactHeader.Dock = DockStyle.Top;
            _pnlContactHeader.Height = 46;
            _pnlContactHeader.BackColor = Color.FromArgb(18, 54, 118);
            _pnlContactHeader.Cursor = Cursors.Hand;

            _pbAvatar.Size = new Size(36, 36);
            _pbAvatar.Location = new Point(5, 5);
            _pbAvatar.BackColor = Color.FromArgb(18, 54, 118);
            _pbAvatar.Cursor = Cursors.Hand;
            _pbAvatar.Paint += AvatarPaint;

            // Header labels are filled from the contact once here; OnContactUpdated refreshes them
            // later.
            _lblContactName.Text = _contact.Nickname;
            _lblContactName.Location = new Point(47, 5);
            _lblContactName.AutoSize = false;
            _lblContactName.Size = new Size(350, 16);
            _lblContactName.Font = new Font("Tahoma", 9f, FontStyle.Bold);
            _lblContactName.ForeColor = Color.White;
            _lblContactName.BackColor = Color.Transparent;
            _lblContactName.Cursor = Cursors.Hand;

            _lblContactStatus.Text = StatusText(_contact.Status);
            _lblContactStatus.Location = new Point(47, 24);
            _lblContactStatus.AutoSize = false;
            _lblContactStatus.Size = new Size(350, 14);
            _lblContactStatus.Font = new Font("Tahoma", 7.5f);
            _lblContactStatus.ForeColor = Color.FromArgb(160, 200, 255);
            _lblContactStatus.BackColor = Color.Transparent;
            _lblContactStatus.Cursor = Cursors.Hand;

            // All four open the profile
            _pnlContactHeader.Click += (s, e) => ShowModal(new ContactProfileForm(_contact));
            // The panel, avatar and both labels open the same modal profile through ShowModal,
            // which honours the always-on-top setting.
            _pbAvatar.Click += (s, e) => ShowModal(new ContactProfileForm(_contact));
            _lblContactName.Click += (s, e) => ShowModal(new ContactProfileForm(_contact));
            _lblContactStatus.Click += (s, e) => ShowModal(new ContactProfileForm(_contact));

            _pnlContactHeader.Controls.AddRange(new Control[] {
                _pbAvatar, _lblContactName, _lblContactStatus });

            // Docking follows reverse order of this list: the header docks top first, then
            // pnlInput, panelLine, pnlFormat and _lblTyping stack upward from the bottom, and
            // rtbHistory, first in the list, fills what remains.
            Controls.AddRange(new Control[] { rtbHistory, _lblTyping, pnlFormat, panelLine, pnlInput, _pnlContactHeader });

            // Reading Handle creates the handle now, which also raises HandleCreated and applies
            // the margin before LoadHistory writes any text.
            _ = rtbHistory.Handle;  // Mono drops the formatting of text added before the box has a handle
            // Must follow the Controls setup, since AppendMessage checks ActiveForm and formats
            // through the existing handle.
            LoadHistory();
            // Re-apply the history margin and the saved zoom once the form loads
            Load += (_, _) => { if (rtbHistory.IsHandleCreated) TrimHistoryMargin(); rtbHistory.ZoomFactor = SettingsManager.ChatZoomPercent / 100f; };
            // Shown fires once, when the form is first displayed, putting the caret in the input.
            Shown += (_, _) => rtbInput.Focus();
        }

        // ── Formatting helpers ────────────────────────────────────────────────

        /// <summary>Applies current B/I/size settings to the input box selection/caret.</summary>
        private void ApplyFormatToInput()
        {
            // Builds the style from both flags each time, so turning one off also clears that
            // style; it affects only the current selection or the caret position.
            FontStyle style = FontStyle.Regular;
            if (_boldActive) style |= FontStyle.Bold;
            if (_italicActive) style |= FontStyle.Italic;
            rtbInput.SelectionFont = new Font(SettingsManager.DefaultFontFace, _fontSize, style);
        }

        // ── Title ─────────────────────────────────────────────────────────────

        private void UpdateTitleBar()
        {
            // Rebuilding from TitleText also drops any "(!) " unread prefix.
            Text = TitleText();
        }

        /// <summary>
        /// Any status not listed, including Offline itself, maps to "Offline".
        /// </summary>
        private static string StatusText(PresenceStatus s) => s switch
        {
            PresenceStatus.Online => "Online",
            PresenceStatus.FreeForChat => "Free For Chat",
            PresenceStatus.Away => "Away",
            PresenceStatus.ExtendedAway => "Extended Away",
            PresenceStatus.DoNotDisturb => "Do Not Disturb",
            _ => "Offline"
        };

        private string TitleText()
        {
            // Also the base that AppendMessage prefixes with "(!) " and OnActivated restores.
            return $"{_contact.Nickname} — {StatusText(_contact.Status)}";
        }

        // ── History ───────────────────────────────────────────────────────────

        private void LoadHistory()
        {
            // Loads up to 50 stored messages for this account and contact; they go through
            // AppendMessage without sound and are tracked in _messages, so RefreshHistory can
            // redraw them later.
            var history = HistoryManager.LoadHistory(_client.FullJID, _contact.BareJID, 50);
            foreach (var msg in history)
                AppendMessage(msg, playSound: false);
        }

        /// <summary>Re-renders all stored messages using the current _fontSize (used after font size change).</summary>
        private void RefreshHistory()
        {
            // track:false stops the messages being added to _messages a second time. Anything not
            // in _messages, such as system notices, delivery check marks and inline images, is
            // gone after the redraw.
            rtbHistory.SuspendLayout();
            // Clearing and re-appending is the only way the new _fontSize reaches text already in
            // the box, since each run carries its own font.
            rtbHistory.Clear();
            foreach (var msg in _messages)
                AppendMessage(msg, playSound: false, track: false);
            rtbHistory.ResumeLayout();
            if (rtbHistory.IsHandleCreated) TrimHistoryMargin();
        }

        /// <summary>
        /// Appends one line: an optional grey timestamp, a bold coloured "&lt;nick&gt;: " or "Me:
        /// ", and the body as XHTML or plain text. track controls whether the message is kept for
        /// RefreshHistory, and playSound only the arrival sound.
        /// </summary>
        public void AppendMessage(ChatMessage msg, bool playSound = true, bool track = true)
        {
            if (track) _messages.Add(msg);

            bool incoming = msg.IsIncoming;

            rtbHistory.SuspendLayout();
            // The styles below apply at the caret, so it goes to the end first: a selection or a
            // caret put back elsewhere would take the new line's styles instead.
            rtbHistory.Select(rtbHistory.TextLength, 0);
            if (SettingsManager.ShowTimestamps)
            {
                // A message from an earlier day shows month/day before hour and minute; one from
                // today shows only hour and minute.
                string ts = msg.Timestamp.Date < DateTime.Today
                    ? msg.Timestamp.ToString("MM/dd HH:mm")
                    : msg.Timestamp.ToString("HH:mm");
                rtbHistory.SelectionColor = Color.FromArgb(150, 150, 175);
                rtbHistory.SelectionFont = new Font("Tahoma", 7.0f);
                rtbHistory.AppendText($"[{ts}] ");
            }

            if (incoming)
            {
                rtbHistory.SelectionColor = Color.FromArgb(0, 90, 200);
                rtbHistory.SelectionFont = new Font(SettingsManager.DefaultFontFace, _fontSize, FontStyle.Bold);
                rtbHistory.AppendText($"{_contact.Nickname}: ");
            }
            else
            {
                rtbHistory.SelectionColor = Color.FromArgb(0, 130, 60);
                rtbHistory.SelectionFont = new Font(SettingsManager.DefaultFontFace, _fontSize, FontStyle.Bold);
                rtbHistory.AppendText("Me: ");
            }

            // An XHTML body takes precedence; the plain body is used only when HtmlBody is null or
            // empty.
            if (!string.IsNullOrEmpty(msg.HtmlBody))
            {
                // Render XHTML per-node; unparseable markup falls back to plain text
                AppendHtmlBody(msg.HtmlBody);
                rtbHistory.AppendText("\n");
            }
            else
            {
                rtbHistory.SelectionColor = Color.FromArgb(20, 20, 40);
                rtbHistory.SelectionFont = new Font(SettingsManager.DefaultFontFace, _fontSize);
                // Text codes like ":-)" are turned into emoji before display, so the stored Body
                // keeps the original text.
                string body = SubstituteSmileys(msg.Body);
                rtbHistory.AppendText(body + "\n");
            }

            rtbHistory.ResumeLayout();

            // AppendText leaves the caret at the end, so this scrolls the newest line into view.
            rtbHistory.ScrollToCaret();

            if (incoming)
            {
                // Notify when this window isn't the active one
                if (ActiveForm != this)
                {
                    if (playSound) SoundManager.PlayMessageReceived();
                    // The prefix is added only once, however many messages arrive while inactive.
                    if (!Text.StartsWith("(!) ")) Text = "(!) " + TitleText();
                    // The callback fires on the first unread message only; OnActivated clears the
                    // flag and calls _onFocused.
                    if (!_hasUnread)
                    {
                        _hasUnread = true;
                        _onUnread?.Invoke();
                    }
                }
            }
        }

        /// <summary>
        /// Activation undoes the unread state: _onFocused is called if anything was unread, the
        /// title loses its "(!) " prefix and the input gets focus. SuppressActivation skips all of
        /// this.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            if (SuppressActivation) return;
            if (_hasUnread)
            {
                _hasUnread = false;
                _onFocused?.Invoke();
            }
            if (Text.StartsWith("(!) ")) Text = TitleText();
            rtbInput.Focus();
        }

        // ── XHTML rendering ───────────────────────────────────────────────────

        private void AppendHtmlBody(string innerXml)
        {
            // Wrapping the fragment in a root element with the XHTML default namespace lets
            // several top-level nodes and unprefixed tags parse as one document.
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml($"<r xmlns='http://www.w3.org/1999/xhtml'>{innerXml}</r>");
                RenderXhtmlNode(doc.DocumentElement!);
            }
            catch
            {
                // XML unparseable — show the raw text
                rtbHistory.SelectionColor = Color.FromArgb(20, 20, 40);
                rtbHistory.SelectionFont = new Font(SettingsManager.DefaultFontFace, _fontSize);
                // A text node's Value is the string it was created from, so the raw markup, tags
                // included, is shown literally. Since any exception lands here, output already
                // appended before a failure is followed by this raw copy.
                rtbHistory.AppendText(new XmlDocument().CreateTextNode(innerXml).Value ?? innerXml);
            }
        }

        /// <summary>
        /// Walks only the direct children of the root. Text and CDATA nodes are drawn in the base
        /// font, and each element is drawn as a whole from its InnerText with its own style. Nested
        /// elements therefore lose their separate styling: &lt;b&gt;hi
        /// &lt;i&gt;x&lt;/i&gt;&lt;/b&gt; renders "hi x" all bold, none italic. Comments and other
        /// node types are skipped.
        /// </summary>
        private void RenderXhtmlNode(XmlNode parent)
        {
            // Never changed below, so colour styles in the markup are ignored and all text uses
            // this colour.
            Color fg = Color.FromArgb(20, 20, 40); // inherited foreground

            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node.NodeType is XmlNodeType.Text or XmlNodeType.CDATA)
                {
                    rtbHistory.SelectionFont = new Font(SettingsManager.DefaultFontFace, _fontSize);
                    rtbHistory.SelectionColor = fg;
                    rtbHistory.AppendText(SubstituteSmileys(node.Value ?? ""));
                }
                else if (node.NodeType == XmlNodeType.Element)
                {
                    // Matching is plain substring search on the exact spelling without spaces, so
                    // "font-weight:bold" is recognised but "font-weight: bold" is not.
                    // BuildXhtmlBody writes the spaceless form.
                    string style = node.Attributes?["style"]?.Value ?? "";
                    string local = node.LocalName;

                    // Either the style attribute or the tag name can turn the style on; "strong"
                    // and "em" count like "b" and "i".
                    bool bold = style.Contains("font-weight:bold") || local is "b" or "strong";
                    bool italic = style.Contains("font-style:italic") || local is "i" or "em";

                    float size = _fontSize;
                    // Only pt sizes are read: "font-size:14pt" gives 14, while "14px" leaves the
                    // current _fontSize. A match like ".." fails TryParse, which sets size to 0,
                    // and the next line restores the default.
                    var szMatch = System.Text.RegularExpressions.Regex.Match(style, @"font-size:([\d.]+)pt");
                    if (szMatch.Success)
                        float.TryParse(szMatch.Groups[1].Value,
                            NumberStyles.Float, CultureInfo.InvariantCulture, out size);
                    if (size <= 0) size = _fontSize;   // unparsable or zero: Font refuses it

                    FontStyle fs = FontStyle.Regular;
                    if (bold) fs |= FontStyle.Bold;
                    if (italic) fs |= FontStyle.Italic;

                    rtbHistory.SelectionFont = new Font(SettingsManager.DefaultFontFace, size, fs);
                    rtbHistory.SelectionColor = fg;
                    rtbHistory.AppendText(SubstituteSmileys(node.InnerText));
                }
            }
        }

        // ── Spell check ─────────────────────────────────────────────────────

        /// <summary>
        /// Re-colours misspelled words in the input red.
        /// Only the part already terminated by whitespace is examined.
        /// Selection and caret are restored around the marker pass.
        /// </summary>
        private void ApplySpellCheck() {
            // Runs from the spell timer on the UI thread. Misspellings found in the finished part
            // of the text are coloured red, and everything else returns to the normal colour,
            // without the user seeing the selection move.
            if (_spell == null) return;
            string t = rtbInput.Text;
            if (string.IsNullOrWhiteSpace(t)) return;

            // Only text up to and including the last whitespace is checked, so the word being
            // typed is not flagged. For "helo wor" the cut is after index 4, so "helo " is checked
            // and "wor" is not.
            int upTo = t.Length;
            // Indexing from the end cannot fail here because whitespace-only and empty text
            // returned above.
            if (!char.IsWhiteSpace(t[^1]))
            {
                int last = t.LastIndexOfAny(new[] { ' ', '\n', '\r', '\t' });
                // With no whitespace at all upTo becomes 0 and nothing is checked, so a single
                // unfinished word is never coloured.
                upTo = last < 0 ? 0 : last + 1;
            }
            if (upTo <= 0) return;

            // The checked prefix starts at index 0, so the returned (start, length) pairs can be
            // used directly as positions in the input box.
            var errors = _spell.FindErrors(t.Substring(0, upTo));

            int origSel = rtbInput.SelectionStart;
            int origLen = rtbInput.SelectionLength;

            // Set before the first Select so the colour changes below are ignored by the
            // TextChanged handler.
            _applyingSpell = true;
            // Turning redraw off hides the selection jumping across words; the finally block turns
            // it back on and invalidates to repaint once.
            SendMessage(rtbInput.Handle, /*WM_SETREDRAW*/0xB, 0, 0);
            try
            {
                // reset everything to the regular text colour first
                rtbInput.Select(0, t.Length);
                // Resetting the whole text first removes red from words corrected since the last
                // pass, including the unchecked tail.
                rtbInput.SelectionColor = rtbInput.ForeColor;

                foreach ((int start, int length) in errors)
                {
                    rtbInput.Select(start, length);
                    rtbInput.SelectionColor = Color.FromArgb(220, 30, 30);
                }
            }
            finally
            {
                // Text is not edited during the pass, so the saved start and length still point at
                // the same characters.
                rtbInput.Select(origSel, origLen);
                SendMessage(rtbInput.Handle, /*WM_SETREDRAW*/0xB, 1, 0);
                rtbInput.Invalidate();
                _applyingSpell = false;
            }
        }

        // ── System notice (greyed-out inline in chat history) ────────────────────

        private void AppendSystemNotice(string text)
        {
            // Notices are appended with the caret moved to the end, like messages, but are neither
            // stored in _messages nor saved to history, so a font-size redraw removes them.
            rtbHistory.Select(rtbHistory.TextLength, 0);
            rtbHistory.SelectionColor = Color.FromArgb(180, 110, 40);
            rtbHistory.SelectionFont = new Font("Tahoma", 7.5f, FontStyle.Italic);
            rtbHistory.AppendText("  ⚠ " + text + "\n");
            rtbHistory.ScrollToCaret();
        }

        // ── Send ──────────────────────────────────────────────────────────────

        private void SendMessage()
        {
            // Sends the trimmed input, or nothing if it is empty. The order matters: the XHTML
            // body is built from the box before it is cleared. The message is saved and rendered
            // only after the client returned an id.
            string text = rtbInput.Text.Trim();
            if (text.Length == 0) return;

            // The offline notice appears once per offline period; OnContactUpdated re-arms it when
            // the contact comes back.
            if (_contact.Status == PresenceStatus.Offline && !_offlineNoticeSent)
            {
                _offlineNoticeSent = true;
                AppendSystemNotice("This contact is currently offline. Your message will be delivered when they come online.");
            }

            // Null means no active formatting, in which case the plain send is used.
            string? xhtml = BuildXhtmlBody();
            _lastSentMsgId = xhtml != null
                ? _client.SendMessageFormatted(_contact.BareJID, text, xhtml)
                : _client.SendMessage(_contact.BareJID, text);
            // Returning here skips clearing, so the user can retry with the same text once
            // connected.
            if (_lastSentMsgId.Length == 0)
            {
                // Not signed in (connection lost): nothing went out, so the text stays in the input.
                AppendSystemNotice("✗ Message not sent: not connected.");
                return;
            }
            // Sound, typing reset, saving and rendering all happen only for a message the client
            // accepted.
            SoundManager.PlayMessageSent();

            // XEP-0085: we were sending "composing" (no timeout) -- tell them we stopped
            if (_composingSent)
            {
                try { _client.SendTypingState(_contact.BareJID, "active"); } catch { }
            }
            // Cleared even when no "composing" was outstanding, and the timer stopped so a late
            // tick cannot send "paused" after the message.
            _composingSent = false;
            _typingTimer.Stop();

            // The XHTML body is kept with the message so both the immediate render and later
            // history reloads show the same styling.
            var msg = new ChatMessage(_client.FullJID, _contact.BareJID, text, false) { HtmlBody = xhtml };
            HistoryManager.SaveMessage(msg);
            AppendMessage(msg, playSound: false);

            // After Clear the caret font resets, so the active bold, italic and size are applied
            // again for the next message.
            rtbInput.Clear();
            ApplyFormatToInput();
        }

        /// <summary>
        /// XHTML-IM inner markup for the input when bold, italic or a non-default size is active;
        /// null for plain text.
        /// </summary>
        internal string? BuildXhtmlBody()
        {
            // Emits one span around the whole trimmed text, using the flags and size current at
            // send time, so formatting applies to the entire message. With bold on and size 12
            // against another default, the result is <span
            // style='font-weight:bold;font-size:12pt'>text</span>.
            bool sized = _fontSize != SettingsManager.DefaultFontSize;
            if (!_boldActive && !_italicActive && !sized) return null;
            var style = new List<string>();
            if (_boldActive) style.Add("font-weight:bold");
            if (_italicActive) style.Add("font-style:italic");
            if (sized) style.Add("font-size:" + _fontSize.ToString(CultureInfo.InvariantCulture) + "pt");
            // SecurityElement.Escape turns <, >, &, quotes and apostrophes into entities, keeping
            // the text from breaking the span or its single-quoted attribute.
            return "<span style='" + string.Join(";", style) + "'>"
                + System.Security.SecurityElement.Escape(rtbInput.Text.Trim()) + "</span>";
        }

        // ── Input key handling ────────────────────────────────────────────────

        private void RtbInput_KeyDown(object? sender, KeyEventArgs e)
        {
            // Enter sends; Shift+Enter falls through and inserts a line break as usual.
            if (e.KeyCode == Keys.Enter && !e.Shift)
            {
                // Stops the KeyPress that would otherwise insert a newline into the box about to
                // be cleared.
                e.SuppressKeyPress = true;
                SendMessage();
            }
        }

        /// <summary>
        /// With nothing selected, reapplies the active font at the caret on each typed character,
        /// keeping new text in the chosen style after the caret moves over differently formatted
        /// text.
        /// </summary>
        private void RtbInput_KeyPress(object? sender, KeyPressEventArgs e)
        {
            // After typing a character, maintain the active bold/italic format
            if (rtbInput.SelectionLength == 0)
                ApplyFormatToInput();
        }

        // ── Emoji picker (opens upward from the input area) ──

        private const int EmojiCols = 6;
        private const int EmojiBtnSize = 36;   // clickable cell
        private const int EmojiImgSize = 22;   // drawn image
        private void ShowEmojiPicker(object? sender, EventArgs e)
        {
            var entries = EmojiManager.Entries;
            bool hasEmojiEntries = entries.Count > 0;
            // The grid is 6 cells wide; without loaded entries the 12 fallback symbols are
            // assumed. For example 20 entries give 4 rows, 0 entries give 2.
            int rows = (int)Math.Ceiling((hasEmojiEntries ? entries.Count : 12) / (double)EmojiCols);
            // Height is rows × 36 + 10, capped at 180: 4 rows give 154, while 7 rows would give
            // 262 and are capped, turning on scrolling below. Width is 6 × 36 + 8 = 224.
            int popupHeight = Math.Min(rows * EmojiBtnSize + 10, 180);
            int popupWidth = EmojiCols * EmojiBtnSize + 8;

            Form popup = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                Size = new Size(popupWidth, popupHeight),
                BackColor = Color.FromArgb(245, 245, 255),
                ShowInTaskbar = false,
                TopMost = true,
                AutoScroll = false
            };
            // pnlInput's position is relative to this form, so converting it to screen coordinates
            // puts the popup's bottom edge on the top of the input panel.
            popup.Location = PointToScreen(new Point(pnlInput.Left, pnlInput.Top - popupHeight));

            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(2),
                AutoScroll = rows * EmojiBtnSize > popupHeight
            };

            if (hasEmojiEntries)
            {
                foreach (EmojiEntry entry in entries)
                {
                    // The text code is inserted rather than the Unicode character, so
                    // SubstituteSmileys turns it into emoji when shown; entries without codes
                    // insert the Unicode directly.
                    string code = entry.Codes.Length > 0 ? entry.Codes[0] : entry.Unicode;
                    // With no image the button shows the Unicode character in an emoji font
                    // instead.
                    Image? art = EmojiManager.GetImage(entry.File);

                    Button btn = new Button
                    {
                        Size = new Size(EmojiBtnSize, EmojiBtnSize),
                        FlatStyle = FlatStyle.Flat,
                        BackColor = Color.FromArgb(245, 245, 255),
                        Margin = new Padding(1)
                    };
                    btn.FlatAppearance.BorderSize = 0;
                    if (art != null)
                    {
                        // Scale down to drawn size
                        btn.Image = new Bitmap(art, new Size(EmojiImgSize, EmojiImgSize));
                    }
                    else
                    {
                        btn.Text = entry.Unicode;
                        btn.Font = new Font("Segoe UI Emoji", 11f);
                    }
                    new ToolTip().SetToolTip(btn, code);

                    btn.Click += (_, _) =>
                    {
                        // Appended at the end of the input with a trailing space, not at the
                        // caret, and the popup closes after one pick.
                        rtbInput.AppendText(code + " ");
                        rtbInput.Focus();
                        popup.Close();
                    };
                    flow.Controls.Add(btn);
                }
            }
            else
            {
                // Fallback: classic Unicode set when no emoji assets are loaded
                string[] fallback = { "😊", "😢", "😉", "😁", "😮", "😛", "😐", "😎", "😘", "😠", "😭", "❤\uFE0F" };
                foreach (string em in fallback)
                {
                    Button btn = new Button
                    {
                        Text = em,
                        Size = new Size(EmojiBtnSize, EmojiBtnSize),
                        FlatStyle = FlatStyle.Flat,
                        Font = new Font("Segoe UI Emoji", 12f),
                        BackColor = Color.FromArgb(245, 245, 255),
                        Margin = new Padding(1)
                    };
                    btn.FlatAppearance.BorderSize = 0;
                    // Unlike the entry buttons, these insert the character itself with no trailing
                    // space.
                    btn.Click += (_, _) =>
                    {
                        rtbInput.AppendText(em);
                        rtbInput.Focus();
                        popup.Close();
                    };
                    flow.Controls.Add(btn);
                }
            }

            popup.Controls.Add(flow);
            // Clicking anywhere outside the popup deactivates and closes it, so it acts as a
            // dismissable dropdown.
            popup.Deactivate += (_, _) => popup.Close();
            // A button does not dispose its image; the scaled copies go with the popup.
            popup.FormClosed += (_, _) => { foreach (Button b in flow.Controls) b.Image?.Dispose(); };
            // Owned by the chat window, so it stays above it and goes away with it.
            popup.Show(this);
        }

        // ── Clipboard image paste → inline image ───────────────────────────────
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Only an image-only clipboard with the input focused is intercepted; text, or text
            // plus an image, goes through the normal paste.
            if (keyData == (Keys.Control | Keys.V) && rtbInput.Focused
                && Clipboard.ContainsImage() && !Clipboard.ContainsText())
            {
                // The key is consumed at once and the upload runs on a pool thread so the window
                // stays responsive.
                _ = Task.Run(PasteImageFromClipboard);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Runs on a pool thread. The clipboard image is saved as a temporary PNG, and an upload
        /// slot is requested from the client and awaited for up to 15 s. The file is PUT to the
        /// slot URL and the GET URL is sent to the contact. The image is then shown locally. Any
        /// failure becomes a notice, and the temporary file is deleted in every case.
        /// </summary>
        private void PasteImageFromClipboard()
        {
            Image? img = null;
            string? tmp = null;
            try
            {
                if (IsDisposed) return;
                // The clipboard is read on the UI thread through a synchronous Invoke, so img is
                // set before the next check.
                Invoke(new MethodInvoker(() => { try { img = Clipboard.GetImage(); } catch { } }));
                if (img == null) return;

                // A new GUID in "N" form gives a unique temp name, so concurrent pastes do not
                // share a file.
                tmp = Path.Combine(Path.GetTempPath(), $"icqr_{Guid.NewGuid():N}.png");
                img.Save(tmp, System.Drawing.Imaging.ImageFormat.Png);
                var fi = new FileInfo(tmp);
                string fileName = $"image_{DateTime.Now:yyyyMMdd_HHmmss}.png";

                SafeInvoke(() => AppendSystemNotice($"Uploading image ({FormatFileSize(fi.Length)})..."));
                string? putUrl = null, getUrl = null;
                using var ready = new ManualResetEventSlim(false);
                // The callback may run on another thread; the event blocks this worker until it
                // supplies both URLs or the wait runs out.
                _client.RequestUploadSlot(fileName, fi.Length, (pu, gu) => { putUrl = pu; getUrl = gu; ready.Set(); });
                if (!ready.Wait(TimeSpan.FromSeconds(15))) throw new TimeoutException("Upload server did not respond.");

                using (var wc = new System.Net.WebClient()) wc.UploadFile(putUrl!, "PUT", tmp);

                // The contact receives only the download URL; the file itself went to the upload
                // server.
                _client.SendInlineImageMessage(_contact.BareJID, getUrl!);

                // Both notice and image are queued to the UI thread; the clipboard image is
                // displayed but not disposed here.
                SafeInvoke(() =>
                {
                    AppendSystemNotice("✓ Image sent.");
                    AppendInlineImage(incoming: false, img);
                });
            }
            catch (Exception ex)
            {
                SafeInvoke(() => AppendSystemNotice("✗ Image send failed: " + ex.Message));
            }
            finally
            {
                if (tmp != null) try { File.Delete(tmp); } catch { }
            }
        }

        /// <summary>Inline image inserted via the clipboard-paste path.
        /// Clipboard contents are saved before and restored after.</summary>
        private void AppendInlineImage(bool incoming, Image img)
        {
            Image display = img;
            if (img.Width > 320 || img.Height > 240)
            {
                // Shrinks to fit 320×240 while keeping the aspect ratio, using the smaller ratio.
                // 640×480 gives 0.5 and becomes 320×240, and 1000×200 gives 0.32 and becomes
                // 320×64; images already within both limits are used as is.
                double scale = Math.Min(320.0 / img.Width, 240.0 / img.Height);
                display = new Bitmap(img, new Size((int)(img.Width * scale), (int)(img.Height * scale)));
            }

            rtbHistory.SuspendLayout();
            IDataObject? savedClipboard = null;
            // The user's clipboard is saved first because inserting the picture goes through the
            // clipboard.
            try { savedClipboard = Clipboard.GetDataObject(); } catch { }
            try
            {
                // The picture is placed on the clipboard and pasted at the end of the history, the
                // only insertion path this method uses.
                Clipboard.SetImage(display);
                rtbHistory.SelectionStart = rtbHistory.TextLength;
                rtbHistory.ReadOnly = false;   // a read-only rich edit refuses Paste
                rtbHistory.Paste();
            }
            finally
            {
                rtbHistory.ReadOnly = true;
                // ReadOnly and the saved clipboard are restored even if the paste throws; a failed
                // restore is ignored.
                try { if (savedClipboard != null) Clipboard.SetDataObject(savedClipboard); } catch { }
            }
            rtbHistory.AppendText("\n");
            rtbHistory.ResumeLayout();
            rtbHistory.ScrollToCaret();

            // Only the scaled copy made here is disposed; the caller's image stays alive.
            if (!ReferenceEquals(display, img)) display.Dispose();
        }

        /// <summary>Downloads an inline image URL and inserts it into chat history.</summary>
        public void ShowIncomingImage(string url)
        {
            // Must be called on the UI thread since it writes the notice directly;
            // OnInlineImageReceivedHandler marshals it there. The download then runs on a pool
            // thread.
            AppendSystemNotice("📷 Receiving image...");
            _ = Task.Run(() =>
            {
                try
                {
                    using var wc = new System.Net.WebClient();
                    byte[] bytes = wc.DownloadData(url);
                    // Not disposed: GDI+ reads the image from its stream for as long as the image lives.
                    var ms = new MemoryStream(bytes);
                    var img = Image.FromStream(ms);
                    // The disposed check runs before queueing the UI update; SafeInvoke checks
                    // again when it runs.
                    if (!IsDisposed) SafeInvoke(() => AppendInlineImage(incoming: true, img));
                }
                catch
                {
                    if (!IsDisposed) SafeInvoke(() => AppendSystemNotice("[image — could not load]"));
                }
            });
        }

        private void OnInlineImageReceivedHandler(object? sender, InlineImageInfo info)
        {
            // Images from other contacts are ignored; the JID comparison ignores case.
            if (!string.Equals(info.From, _contact.BareJID, StringComparison.OrdinalIgnoreCase)) return;
            SafeInvoke(() => ShowIncomingImage(info.Url));
        }

        // ── File sharing ──────────────────────────────────────────────────────

        private void SendFile(object? sender, EventArgs e)
        {
            // Temporarily drops TopMost so the file dialog is not hidden behind this window, and
            // restores it as soon as the dialog closes.
            bool wasTopMost = TopMost;
            if (wasTopMost) TopMost = false;  // let the dialog render on top
            string? chosenPath;
            using (var ofd = new OpenFileDialog { Title = "Choose a file to send", Filter = "All Files|*.*" })
            {
                chosenPath = ofd.ShowDialog(this) == DialogResult.OK ? ofd.FileName : null;
                if (wasTopMost) TopMost = true;
            }
            // Cancelling the dialog ends here with no notice.
            if (chosenPath == null) return;
            var fi = new FileInfo(chosenPath);
            AppendSystemNotice($"Uploading {fi.Name} ({FormatFileSize(fi.Length)})...");
            // Upload and send run on a pool thread; success and failure are reported back through
            // SafeInvoke.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Any exception from the upload, including HTTP errors and a bad response,
                    // skips the send and ends in the failure notice.
                    string url = await UploadFileToApi(chosenPath, fi.Name);
                    _client.SendFileMessage(_contact.BareJID, fi.Name, fi.Length, url);
                    SafeInvoke(() => AppendSystemNotice($"✓ {fi.Name} sent."));
                }
                catch (Exception ex)
                {
                    SafeInvoke(() => AppendSystemNotice("✗ File send failed: " + ex.Message));
                }
            });
        }

        /// <summary>
        /// POSTs the file as an octet-stream body with the name URL-escaped into the query string,
        /// allowing 120 s. A non-success status throws. The JSON reply must carry a string "url"; a
        /// missing property makes GetProperty throw, and a null value raises the
        /// InvalidOperationException below.
        /// </summary>
        private static async Task<string> UploadFileToApi(string filePath, string fileName)
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(120) };
            using var fs = File.OpenRead(filePath);
            using var content = new System.Net.Http.StreamContent(fs);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            string escapedName = Uri.EscapeDataString(fileName);
            var response = await http.PostAsync($"https://chat-service.example/api/file-upload?filename={escapedName}", content);
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync();
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(json);
            var url = doc.RootElement.GetProperty("url").GetString();
            return url ?? throw new InvalidOperationException("API returned no URL");
        }

        /// <summary>
        /// Bytes below 1024, whole kilobytes by integer division below 1 MiB, then one decimal of
        /// MiB: 512 gives "512 B", 1536 gives "1 KB", 5,242,880 gives "5.0 MB".
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            if (bytes < 1024L) return $"{bytes} B";
            if (bytes < 1024L * 1024L) return $"{bytes / 1024} KB";
            return $"{bytes / (1024.0 * 1024.0):0.0} MB";
        }

        /// <summary>
        /// Safe to call from any thread. Each call opens its own non-modal IncomingFileForm and
        /// brings it forward.
        /// </summary>
        public void ShowIncomingFile(string fromNick, string fileName, long fileSize, string url)
        {
            SafeInvoke(() =>
            {
                var dlg = new IncomingFileForm(fromNick, fileName, fileSize, url);
                dlg.Show();
                dlg.Activate();
            });
        }

        // ── XEP-0085 typing + delivery + contact updates ─────────────────
        // ── Events ────────────────────────────────────────────────────────────

        private void WireEvents()
        {
            // Handlers receive events for every contact and each filters on this window's JID.
            _client.ContactUpdated += OnContactUpdated;
            _client.TypingReceived += OnTypingReceivedHandler;
            _client.MessageDelivered += OnMessageDeliveredHandler;
            _client.InlineImageReceived += OnInlineImageReceivedHandler;

            // On close the handlers are detached first so no event touches a disposed form. "gone"
            // is sent if "composing" was still outstanding, and the three timers are disposed.
            FormClosed += (_, _) =>
            {
                _client.ContactUpdated -= OnContactUpdated;
                _client.TypingReceived -= OnTypingReceivedHandler;
                _client.MessageDelivered -= OnMessageDeliveredHandler;
                _client.InlineImageReceived -= OnInlineImageReceivedHandler;

                if (_composingSent) { try { _client.SendTypingState(_contact.BareJID, "gone"); } catch { } }
                _typingTimer.Dispose();
                _contactTypingTimer.Dispose();
                _spellTimer.Dispose();
            };
        }

        /// <summary>
        /// May run on the client's thread: _contact and the offline-notice flag change immediately,
        /// while the control updates are queued to the UI thread.
        /// </summary>
        private void OnContactUpdated(object? sender, ContactInfo c)
        {
            // Exact, case-sensitive comparison, unlike the typing and image handlers, which ignore
            // case.
            if (c.BareJID != _contact.BareJID) return;
            _contact = c;
            if (c.Status != PresenceStatus.Offline) _offlineNoticeSent = false;
            SafeInvoke(() =>
            {
                UpdateTitleBar();
                _lblContactName.Text = c.Nickname;
                _lblContactStatus.Text = StatusText(c.Status);
                _pbAvatar.Invalidate();  // redraw avatar in case Avatar was loaded via vCard
            });
        }

        /// <summary>
        /// Paints the avatar as a circle: drawing is clipped to an ellipse and the contact's image
        /// is stretched to the whole box. Without an image a blue disc shows the upper-cased first
        /// letter of the nickname, or "?" for an empty one. An outline is drawn last.
        /// </summary>
        private void AvatarPaint(object? sender, PaintEventArgs e)
        {
            if (sender is not PictureBox pb)
                return;

            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

            // One pixel smaller than the box so the ellipse and its outline stay inside the
            // visible area.
            Rectangle rect = new Rectangle(0, 0, pb.Width - 1, pb.Height - 1);

            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddEllipse(rect);
                g.SetClip(path);

                if (_contact.Avatar != null)
                {
                    g.DrawImage(_contact.Avatar,
                        new Rectangle(0, 0, pb.Width, pb.Height));
                }
                else
                {
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(55, 105, 195)))
                    {
                        g.FillEllipse(brush, rect);
                        string initial = _contact.Nickname.Length > 0
                            ? _contact.Nickname[0].ToString().ToUpper()
                            : "?";
                        using (StringFormat sf = new StringFormat
                        {
                            Alignment = StringAlignment.Center,
                            LineAlignment = StringAlignment.Center
                        })
                        using (Font initialFont = new Font("Tahoma", 14f, FontStyle.Bold))
                        {
                            // The text box is widened back by one pixel so the letter centres on
                            // the full control rather than the shrunken ellipse.
                            g.DrawString(initial,
                                initialFont,
                                Brushes.White,
                                new RectangleF(rect.X, rect.Y, rect.Width + 1, rect.Height + 1),
                                sf);
                        }
                    }
                }

                // Clipping is removed before the outline so its stroke is not cut off at the
                // ellipse edge.
                g.ResetClip();

                using (Pen outline = new Pen(Color.FromArgb(100, 160, 240), 1.5f))
                {
                    g.DrawEllipse(outline, rect);
                }
            }
        }

        private void OnTypingReceivedHandler(object? sender, string jid, string state)
        {
            // Only this contact's chat states count, compared ignoring case.
            if (!string.Equals(jid, _contact.BareJID, StringComparison.OrdinalIgnoreCase)) return;
            SafeInvoke(() =>
            {
                // "composing" shows the label and restarts the 8 s auto-hide timer; every other
                // state, such as "paused", "active" or "gone", hides it at once.
                if (state == "composing") { _lblTyping.Text = _contact.Nickname + " is typing..."; _contactTypingTimer.Stop(); _contactTypingTimer.Start(); }
                else { _lblTyping.Text = ""; _contactTypingTimer.Stop(); }
            });
        }

        private void OnMessageDeliveredHandler(object? sender, string messageId)
        {
            // Only a receipt for the latest sent message counts; receipts for earlier messages
            // find a different id and are ignored.
            if (messageId != _lastSentMsgId || string.IsNullOrEmpty(_lastSentMsgId)) return;
            _lastSentMsgId = "";  // clear after first ack -- don't double-mark
            SafeInvoke(() =>
            {
                // The caret is saved, moved to the end to append the mark in small green type,
                // then put back.
                int savedStart = rtbHistory.SelectionStart;
                rtbHistory.SelectionStart = rtbHistory.TextLength;
                rtbHistory.SelectionLength = 0;
                rtbHistory.SelectionColor = Color.FromArgb(60, 160, 60);
                rtbHistory.SelectionFont = new Font("Tahoma", 7f);
                // The message line already ends in a newline, so the mark lands on its own line
                // after whatever was last appended.
                rtbHistory.AppendText(" ✓\n");
                // ScrollToCaret then scrolls to the restored caret position, not necessarily to
                // the new mark.
                rtbHistory.SelectionStart = savedStart;
                rtbHistory.ScrollToCaret();
            });
        }

        // ── Smiley replacement ────────────────────────────────────────────────

        private static readonly (string pattern, string emoji)[] _smileys =
        {
            (">:-)", "😈"), (">:)", "😈"),
            ("O:-)", "😇"), ("O:)", "😇"),
            (":'(", "😭"),
            (":-)", "😊"), (":)", "😊"),
            (":-(", "😢"), (":(", "😢"),
            (":-D", "😁"), (":D", "😁"),
            (";-)", "😉"), (";)", "😉"),
            (":-P", "😛"), (":P", "😛"),
            (":-O", "😮"), (":O", "😮"),
            (":-|", "😐"), (":|", "😐"),
            (":-*", "😘"), (":*", "😘"),
            ("B-)", "😎"), ("B)", "😎"),
            ("<3", "❤\uFE0F"),
            ("XD", "😆"),
        };

        /// <summary>
        /// Returns the text with codes replaced by emoji through plain ordinal substring
        /// replacement. "Hi :-)" becomes "Hi 😊".
        /// </summary>
        private static string SubstituteSmileys(string text)
        {
            // Replace every emoji code with its Unicode character, entries with the
            // longest first code first; then the classic text smileys.
            var entries = EmojiManager.Entries;
            if (entries.Count > 0)
            {
                // Longer first codes go first so a longer code is replaced before a shorter code
                // that it contains.
                foreach (var e in entries.OrderByDescending(e => e.Codes.Length > 0 ? e.Codes[0].Length : 0))
                    foreach (string code in e.Codes)
                        if (code.Length > 0) text = text.Replace(code, e.Unicode);
            }

            // The classic list is ordered for the same reason: ">:-)" must be handled before
            // ":-)", otherwise it would end up as ">😊".
            foreach (var (pattern, emoji) in _smileys)
                text = text.Replace(pattern, emoji);
            return text;
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private void SafeInvoke(Action a)
        {
            // Actions for a disposed form are dropped. Off the UI thread the action is only
            // queued, so the caller continues before it runs.
            if (IsDisposed) return;
            if (InvokeRequired) BeginInvoke(a);
            else a();
        }

        private DialogResult ShowModal(Form form)
        {
            // With the contact list kept on top, the profile is made topmost too so it is not
            // hidden behind it; the dialog is modal to this window.
            if (SettingsManager.ContactListAlwaysOnTop) form.TopMost = true;
            return form.ShowDialog(this);
        }
    }
}
