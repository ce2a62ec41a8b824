/*
 * A modal settings dialog that edits the user's nickname, profile photo, chat font and window
 * options, and sound toggles. The constructor builds three tabs and then fills every control from
 * SettingsManager, EditProfileForm and the avatar file in AppConfig.DataDir. Choosing a photo only
 * keeps re-encoded JPEG bytes in memory and shows a preview. Save then writes the nickname, the
 * avatar file and every setting, and hands the nickname and any new photo to the XmppClient on a
 * background task. Cancel, Escape or closing the window discards everything.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ICQReborn
{
    public class SettingsForm : Form
    {
        /// <summary>
        /// Used only by BtnSave_Click, which passes it the nickname and any new photo bytes.
        /// </summary>
        private readonly XmppClient _client;

        // Profile tab
        private readonly TextBox txtNickname = new TextBox();
        private readonly PictureBox _pbAvatar = new PictureBox();
        /// <summary>
        /// Null means no new photo was chosen while this dialog was open. BtnSetPhoto_Click fills
        /// it with JPEG bytes, and BtnSave_Click writes them out.
        /// </summary>
        private byte[]? _pendingAvatarBytes;

        // Chat tab
        private readonly ComboBox cmbFontSize = new ComboBox();
        private readonly ComboBox cmbFontFace = new ComboBox();
        private readonly RichTextBox rtbPreview = new RichTextBox();
        private readonly CheckBox chkShowTimestamps = new CheckBox();
        private readonly CheckBox chkAlwaysOnTop = new CheckBox();
        private readonly CheckBox chkCloseToTray = new CheckBox();

        // Sounds tab
        private readonly CheckBox chkMsgReceived = new CheckBox();
        private readonly CheckBox chkMsgSent     = new CheckBox();
        private readonly CheckBox chkContactOn   = new CheckBox();
        private readonly CheckBox chkContactOff  = new CheckBox();

        public SettingsForm(XmppClient client)
        {
            // BuildUI must run before LoadValues because LoadValues writes into controls that
            // BuildUI configures. Setting the combo indexes also fires the preview handlers wired
            // in BuildChatTab.
            _client = client;
            BuildUI();
            LoadValues();
        }

        // ── Build ─────────────────────────────────────────────────────────────

        private void BuildUI()
        {
            Text            = "Settings — ICQ Reborn";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            StartPosition   = FormStartPosition.CenterParent;
            Font            = new Font("Tahoma", 8.25f);
            BackColor       = Color.FromArgb(240, 242, 248);
            ClientSize      = new Size(370, 450);

            // A missing or unloadable icon file is ignored, and the form keeps its default icon.
            try
            {
                string icoPath = System.IO.Path.Combine(AppContext.BaseDirectory, "icq_main.ico");
                if (System.IO.File.Exists(icoPath)) Icon = new Icon(icoPath);
            }
            catch { }

            // ── Header ──
            var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 56 };
            // Paints a vertical gradient from the lighter top colour to the darker bottom colour,
            // then draws the title and subtitle over it.
            pnlHeader.Paint += (_, e) =>
            {
                using var gb = new System.Drawing.Drawing2D.LinearGradientBrush(
                    pnlHeader.ClientRectangle,
                    Color.FromArgb(60, 50, 150), Color.FromArgb(30, 25, 90),
                    System.Drawing.Drawing2D.LinearGradientMode.Vertical);
                e.Graphics.FillRectangle(gb, pnlHeader.ClientRectangle);
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using var fTitle = new Font("Tahoma", 13, FontStyle.Bold);
                using var fSub   = new Font("Tahoma", 7.5f, FontStyle.Italic);
                e.Graphics.DrawString("Settings", fTitle, Brushes.White, 12, 8);
                using var subBrush = new SolidBrush(Color.FromArgb(200, 190, 240));
                e.Graphics.DrawString("Manage your profile, chat appearance, and sounds", fSub,
                    subBrush, 14, 34);
            };

            // ── Tabs ──
            var tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Tahoma", 8.25f) };

            tabs.TabPages.Add(BuildProfileTab());
            tabs.TabPages.Add(BuildChatTab());
            tabs.TabPages.Add(BuildSoundsTab());

            // ── Bottom buttons ──
            var pnlBottom = new Panel
            {
                Dock = DockStyle.Bottom, Height = 48,
                BackColor = Color.FromArgb(225, 225, 242)
            };
            // Draws a one-pixel separator along the top edge of the button strip.
            pnlBottom.Paint += (_, e) =>
            {
                using var pen = new Pen(Color.FromArgb(190, 190, 210));
                e.Graphics.DrawLine(pen, 0, 0, pnlBottom.Width, 0);
            };

            var btnSave = new BevelButton { Text = "Save", Size = new Size(90, 28), Font = new Font("Tahoma", 8.25f, FontStyle.Bold), Cursor = Cursors.Hand };
            var btnClose = new BevelButton { Text = "Cancel", Size = new Size(80, 28), Font = new Font("Tahoma", 8.25f), Cursor = Cursors.Hand };

            // Keeps both buttons anchored to the right edge. At the initial width of 370, Save
            // spans 188–278 and Cancel spans 282–362, leaving a 4 px gap and an 8 px right margin.
            void PosButtons() { btnSave.Location = new Point(pnlBottom.Width - 182, 10); btnClose.Location = new Point(pnlBottom.Width - 88, 10); }
            // Called once directly so the buttons are placed before the first resize event.
            pnlBottom.Resize += (_, _) => PosButtons(); PosButtons();

            btnSave.Click  += BtnSave_Click;
            btnClose.Click += (_, _) => Close();

            pnlBottom.Controls.AddRange(new Control[] { btnSave, btnClose });
            // Enter triggers Save and Escape triggers Cancel, which closes the form without
            // saving.
            AcceptButton = btnSave;
            CancelButton = btnClose;

            // The Fill control is added first so that, under WinForms docking order, the header
            // and bottom panels claim their edges and the tabs take only the space left between
            // them.
            Controls.AddRange(new Control[] { tabs, pnlBottom, pnlHeader });
        }

        private TabPage BuildProfileTab()
        {
            var tab = new TabPage("Profile") { BackColor = Color.FromArgb(240, 242, 248) };

            // ICQ UIN display
            var pnlUIN = new Panel { BackColor = Color.FromArgb(225, 225, 245), Location = new Point(10, 14), Size = new Size(330, 26) };
            // Draws a one-pixel border inside the panel; width and height minus one keep the right
            // and bottom lines visible.
            pnlUIN.Paint += (_, e) => { using var pen = new Pen(Color.FromArgb(180, 175, 220)); e.Graphics.DrawRectangle(pen, 0, 0, pnlUIN.Width - 1, pnlUIN.Height - 1); };
            // Shows "(unknown)" when UINManager.MyUIN is null.
            var lblUIN = new Label { Text = $"Your ICQ Number:  {UINManager.MyUIN ?? "(unknown)"}", Font = new Font("Tahoma", 8), ForeColor = Color.FromArgb(50, 30, 110), BackColor = Color.Transparent, Location = new Point(8, 4), AutoSize = true };
            pnlUIN.Controls.Add(lblUIN);

            // Nickname
            var lblNick = new Label { Text = "Display Nickname:", Location = new Point(10, 52), AutoSize = true };
            txtNickname.Location = new Point(10, 68); txtNickname.Size = new Size(330, 22);
            // Limits typed input to 40 characters; BtnSave_Click trims it and rejects it if empty.
            txtNickname.Font = new Font("Tahoma", 8.25f); txtNickname.MaxLength = 40;

            var lblNickHint = new Label { Text = "This name is visible to your contacts when they fetch your vCard.", Location = new Point(10, 96), Size = new Size(330, 26), Font = new Font("Tahoma", 7f), ForeColor = Color.FromArgb(110, 110, 140) };

            // Photo
            var lblPhoto = new Label { Text = "Profile Photo", Location = new Point(10, 134), AutoSize = true, Font = new Font("Tahoma", 8f, FontStyle.Bold), ForeColor = Color.FromArgb(50, 30, 110) };
            _pbAvatar.Location = new Point(135, 154); _pbAvatar.Size = new Size(80, 80);
            _pbAvatar.SizeMode = PictureBoxSizeMode.Zoom; _pbAvatar.BackColor = Color.FromArgb(210, 210, 230);
            // Clicking the preview picture runs the same handler as the Set Photo button.
            _pbAvatar.Cursor = Cursors.Hand; _pbAvatar.Click += BtnSetPhoto_Click;
            var btnSetPhoto = new BevelButton { Text = "Set Photo...", Location = new Point(120, 242), Size = new Size(110, 26), Cursor = Cursors.Hand };
            btnSetPhoto.Click += BtnSetPhoto_Click;
            var lblPhotoHint = new Label { Text = "Click the photo or the button to change. Saved to your vCard.", Location = new Point(10, 276), Size = new Size(330, 26), Font = new Font("Tahoma", 7f), ForeColor = Color.FromArgb(110, 110, 140) };

            tab.Controls.AddRange(new Control[] { pnlUIN, lblNick, txtNickname, lblNickHint, lblPhoto, _pbAvatar, btnSetPhoto, lblPhotoHint });
            return tab;
        }

        /// <summary>
        /// The file dialog and the image work run on a new thread, and the form waits for it while
        /// the dialog is open. Only the preview assignment is sent back to the UI thread.
        /// </summary>
        private void BtnSetPhoto_Click(object? sender, EventArgs e)
        {
            // Open file dialog on an STA thread to avoid COM apartment assertion
            var t = new Thread(() =>
            {
                using var dlg = new OpenFileDialog
                {
                    Title   = "Choose a profile photo",
                    Filter  = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif|All files|*.*"
                };
                // Cancelling the dialog returns before anything changes, so an earlier pending
                // photo and its preview are kept.
                if (dlg.ShowDialog() != DialogResult.OK) return;

                try
                {
                    // A file that cannot be read as an image fails here, before
                    // _pendingAvatarBytes is assigned, so an earlier choice survives.
                    using var img = Image.FromFile(dlg.FileName);

                    // Resize to 256×256 max
                    int w = img.Width, h = img.Height;
                    // Shrinks proportionally so the longer side becomes 256. For example, 1024×512
                    // gives scale min(0.25, 0.5) = 0.25, so 256×128; 300×100 gives 0.853, so
                    // 256×85 after truncation. Smaller images keep their size but are still
                    // re-encoded below.
                    if (w > 256 || h > 256)
                    {
                        float scale = Math.Min(256f / w, 256f / h);
                        w = (int)(w * scale); h = (int)(h * scale);
                    }
                    using var resized = new Bitmap(w, h);
                    using (var g = Graphics.FromImage(resized))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(img, 0, 0, w, h);
                    }

                    using var ms = new System.IO.MemoryStream();
                    // Whatever the source format, the stored bytes are always JPEG, matching the
                    // my_avatar.jpg file name used when saving.
                    resized.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    _pendingAvatarBytes = ms.ToArray();

                    // The preview's stream is not disposed: Image.FromStream reads from it for as
                    // long as the image lives.
                    var previewMs = new System.IO.MemoryStream(_pendingAvatarBytes!);
                    var previewImg = Image.FromStream(previewMs);
                    // The PictureBox belongs to the UI thread, so the worker thread must go
                    // through BeginInvoke (the UI thread waits in Join until this thread ends).
                    _pbAvatar.BeginInvoke(new Action(() => _pbAvatar.Image = previewImg));
                }
                catch (Exception ex)
                {
                    // Runs on the worker thread, so the message box is shown from there while the
                    // UI thread is still blocked in Join.
                    MessageBox.Show($"Could not load image: {ex.Message}", "ICQ Reborn", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            });
            // OpenFileDialog needs a single-threaded apartment, which a new Thread does not have
            // by default.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();  // as the other dialogs do: two threads drawing at once crash Mono's X11 driver
        }

        /// <summary>
        /// Lays out the font size and face pickers, a live preview box and three behaviour
        /// checkboxes.
        /// </summary>
        private TabPage BuildChatTab()
        {
            var tab = new TabPage("Chat") { BackColor = Color.FromArgb(240, 242, 248) };

            var lblSize = new Label { Text = "Default font size:", Location = new Point(10, 16), AutoSize = true };
            cmbFontSize.Location = new Point(10, 34); cmbFontSize.Size = new Size(70, 22);
            cmbFontSize.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbFontSize.Font = new Font("Tahoma", 8.25f);
            // Items are stored as invariant-culture strings, for example "6" or "20", so
            // LoadValues and the parsers must use the same culture to match and read them.
            foreach (var s in new float[] { 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20 })
                cmbFontSize.Items.Add(s.ToString(System.Globalization.CultureInfo.InvariantCulture));

            var lblSizeHint = new Label { Text = "Used for new chat windows. Per-contact overrides are remembered separately.", Location = new Point(10, 62), Size = new Size(330, 28), Font = new Font("Tahoma", 7f), ForeColor = Color.FromArgb(110, 110, 140) };

            var lblFace = new Label { Text = "Font face:", Location = new Point(10, 102), AutoSize = true };
            cmbFontFace.Location = new Point(10, 120); cmbFontFace.Size = new Size(200, 22);
            cmbFontFace.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbFontFace.Font = new Font("Tahoma", 8.25f);
            foreach (var f in new[] { "Tahoma", "Segoe UI", "Arial", "Verdana", "Courier New", "Times New Roman" })
                cmbFontFace.Items.Add(f);

            var lblPreview = new Label { Text = "Preview:", Location = new Point(10, 154), AutoSize = true };
            rtbPreview.Location = new Point(10, 172); rtbPreview.Size = new Size(330, 64);
            rtbPreview.ReadOnly = true; rtbPreview.BackColor = Color.White;
            rtbPreview.BorderStyle = BorderStyle.FixedSingle;
            rtbPreview.Text = "Hello! This is what your chat text will look like.";

            // Either combo changing rebuilds the preview font through UpdatePreview, including the
            // changes LoadValues makes while filling the form.
            cmbFontSize.SelectedIndexChanged += (_, _) => UpdatePreview();
            cmbFontFace.SelectedIndexChanged += (_, _) => UpdatePreview();

            chkShowTimestamps.Text = "Show timestamps in chat messages";
            chkShowTimestamps.Location = new Point(10, 246); chkShowTimestamps.Size = new Size(280, 20);
            chkShowTimestamps.Font = new Font("Tahoma", 8.25f);

            chkAlwaysOnTop.Text = "Keep contact list always on top";
            chkAlwaysOnTop.Location = new Point(10, 270); chkAlwaysOnTop.Size = new Size(280, 20);
            chkAlwaysOnTop.Font = new Font("Tahoma", 8.25f);

            chkCloseToTray.Text = "Minimize to tray when closing the main window";
            chkCloseToTray.Location = new Point(10, 294); chkCloseToTray.Size = new Size(310, 20);
            chkCloseToTray.Font = new Font("Tahoma", 8.25f);

            tab.Controls.AddRange(new Control[]
            {
                lblSize, cmbFontSize, lblSizeHint,
                lblFace, cmbFontFace,
                lblPreview, rtbPreview,
                chkShowTimestamps, chkAlwaysOnTop, chkCloseToTray
            });
            return tab;
        }

        /// <summary>
        /// Creates four sound checkboxes stacked 26 px apart, plus a note about the sound files.
        /// </summary>
        private TabPage BuildSoundsTab()
        {
            var tab = new TabPage("Sounds") { BackColor = Color.FromArgb(240, 242, 248) };

            var lbl = new Label { Text = "Choose which events play a sound:", Location = new Point(10, 14), AutoSize = true, Font = new Font("Tahoma", 8f, FontStyle.Bold), ForeColor = Color.FromArgb(50, 50, 100) };

            // Shared setup for the four checkboxes; only the text and the vertical position
            // differ.
            void SetupCheck(CheckBox cb, string label, int y)
            {
                cb.Text = label; cb.Location = new Point(14, y); cb.AutoSize = true;
                cb.Font = new Font("Tahoma", 8.25f);
            }

            SetupCheck(chkMsgReceived, "Incoming message  (\"Uh Oh\")", 44);
            SetupCheck(chkMsgSent, "Outgoing message sent", 70);
            SetupCheck(chkContactOn, "Contact comes online", 96);
            SetupCheck(chkContactOff, "Contact goes offline", 122);

            var lblNote = new Label { Text = "Sound files are loaded from the app folder (icq_uhoh.wav, etc.).", Location = new Point(10, 158), Size = new Size(330, 28), Font = new Font("Tahoma", 7f), ForeColor = Color.FromArgb(130, 130, 155) };

            tab.Controls.AddRange(new Control[] { lbl, chkMsgReceived, chkMsgSent, chkContactOn, chkContactOff, lblNote });
            return tab;
        }

        // ── Load values ──────────────────────────────────────────────────────

        private void LoadValues()
        {
            // Reads the nickname through EditProfileForm.LoadNickname; BtnSave_Click writes it
            // back through EditProfileForm.SaveNickname.
            txtNickname.Text = EditProfileForm.LoadNickname();

            // Load current avatar into preview
            string avatarPath = System.IO.Path.Combine(AppConfig.DataDir, "my_avatar.jpg");
            // With no avatar file, or one that fails to load, the picture box stays empty and
            // shows only its background colour.
            if (System.IO.File.Exists(avatarPath))
            {
                try
                {
                    var bytes = System.IO.File.ReadAllBytes(avatarPath);
                    // Not disposed: the image reads from its stream for as long as it lives.
                    var ms = new System.IO.MemoryStream(bytes);
                    _pbAvatar.Image = Image.FromStream(ms);
                }
                catch { }
            }

            // Formatted with the invariant culture, the same way the list items were, so a stored
            // 12 becomes "12" and IndexOf finds the matching item.
            string curSize = SettingsManager.DefaultFontSize
                                .ToString(System.Globalization.CultureInfo.InvariantCulture);
            cmbFontSize.SelectedIndex = cmbFontSize.Items.IndexOf(curSize);
            // A size that is not in the list, such as 13, gives index -1, and the code then
            // assigns the text directly. If the combo text stays empty, BtnSave_Click's parse
            // fails and the stored size is left as it was.
            if (cmbFontSize.SelectedIndex < 0) cmbFontSize.Text = curSize;

            string curFace = SettingsManager.DefaultFontFace;
            cmbFontFace.SelectedIndex = cmbFontFace.Items.IndexOf(curFace);
            // An unknown stored face falls back to the first item, Tahoma.
            if (cmbFontFace.SelectedIndex < 0) cmbFontFace.SelectedIndex = 0;

            // Sets the preview from the stored values after the combo changes have already
            // triggered UpdatePreview. Any font construction error leaves the previous preview
            // font.
            try { rtbPreview.Font = new Font(curFace, SettingsManager.DefaultFontSize); } catch { }

            chkShowTimestamps.Checked = SettingsManager.ShowTimestamps;
            chkAlwaysOnTop.Checked    = SettingsManager.ContactListAlwaysOnTop;
            chkCloseToTray.Checked    = SettingsManager.CloseToTray;
            chkMsgReceived.Checked    = SettingsManager.SoundMessageReceived;
            chkMsgSent.Checked        = SettingsManager.SoundMessageSent;
            chkContactOn.Checked      = SettingsManager.SoundContactOnline;
            chkContactOff.Checked     = SettingsManager.SoundContactOffline;
        }

        // ── Save ─────────────────────────────────────────────────────────────

        private void BtnSave_Click(object? sender, EventArgs e)
        {
            // Trimmed first, so a nickname made only of spaces counts as empty.
            string nick = txtNickname.Text.Trim();
            // An empty nickname aborts the whole save, so font, sound and photo changes are not
            // written either.
            if (string.IsNullOrEmpty(nick))
            {
                MessageBox.Show("Please enter a nickname.", "ICQ Reborn",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtNickname.Focus();
                return;
            }
            EditProfileForm.SaveNickname(nick);

            // Save avatar if changed
            if (_pendingAvatarBytes != null)
            {
                // Clears the preview and disposes its image before the avatar file is overwritten.
                if (_pbAvatar.Image is Image old) { _pbAvatar.Image = null; old.Dispose(); }
                string avatarPath = System.IO.Path.Combine(AppConfig.DataDir, "my_avatar.jpg");
                System.IO.File.WriteAllBytes(avatarPath, _pendingAvatarBytes);
            }

            // Publish updated vCard (nickname + photo) — fire-and-forget on background thread
            var pendingBytes = _pendingAvatarBytes;
            // Not awaited, so the dialog closes without waiting for the call, and any failure in
            // it is not reported here.
            System.Threading.Tasks.Task.Run(() => _client.PublishVCard(nick, pendingBytes));

            // Uses the same invariant culture the items were written in; if parsing fails, the
            // stored size stays unchanged.
            if (float.TryParse(cmbFontSize.Text,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float sz))
                SettingsManager.DefaultFontSize = sz;

            // For a drop-down list the text is the selected item, or empty when nothing is
            // selected; an empty face is never stored.
            if (cmbFontFace.Text.Length > 0) SettingsManager.DefaultFontFace = cmbFontFace.Text;
            SettingsManager.ShowTimestamps         = chkShowTimestamps.Checked;
            SettingsManager.ContactListAlwaysOnTop = chkAlwaysOnTop.Checked;
            SettingsManager.CloseToTray            = chkCloseToTray.Checked;
            SettingsManager.SoundMessageReceived   = chkMsgReceived.Checked;
            SettingsManager.SoundMessageSent       = chkMsgSent.Checked;
            SettingsManager.SoundContactOnline     = chkContactOn.Checked;
            SettingsManager.SoundContactOffline    = chkContactOff.Checked;

            // Shown only after every value has been written, then the dialog closes.
            MessageBox.Show("Settings saved.", "ICQ Reborn",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }

        /// <summary>
        /// Rebuilds the preview font from the current combo text. If the size text does not parse,
        /// it falls back to 10, and an empty face falls back to Tahoma. For example, size text "14"
        /// with face "Arial" gives Arial 14.
        /// </summary>
        private void UpdatePreview()
        {
            float sz = float.TryParse(cmbFontSize.Text,
                               System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out float s) ? s : 10f;
            string face = cmbFontFace.Text.Length > 0 ? cmbFontFace.Text : "Tahoma";
            // If creating the font throws, the preview keeps its previous font.
            try { rtbPreview.Font = new Font(face, sz); } catch { }
        }
    }
}
