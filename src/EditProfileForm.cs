/*
 * A dialog where the user picks a profile photo and nickname, which are stored under
 * AppConfig.DataDir and published through the XmppClient. BuildUI places every control at fixed
 * pixel positions and wires the handlers. BtnSetPhoto_Click shows a file picker on a separate STA
 * thread, shrinks the chosen image to JPEG bytes and keeps them in _pendingAvatarBytes for the
 * preview. BtnSave_Click requires a non-blank nickname, writes the avatar file and nickname.txt,
 * then calls PublishVCard. The static SaveNickname and LoadNickname helpers read and write
 * nickname.txt and swallow file errors.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ICQReborn
{
    public class EditProfileForm : Form
    {
        /// <summary>
        /// Limited to 40 typed characters; the text is trimmed before it is saved.
        /// </summary>
        private readonly TextBox txtNickname = new();
        private readonly Button btnSave = new();
        private readonly Button btnCancel = new();
        private readonly PictureBox _pbAvatar = new();
        /// <summary>
        /// Used only when Save is clicked, to publish the nickname and avatar.
        /// </summary>
        private readonly XmppClient _client;

        // Holds raw JPEG bytes of the newly chosen avatar, or null if unchanged.
        private byte[]? _pendingAvatarBytes;

        /// <summary>
        /// The client is stored before BuildUI runs, so the Save handler that BuildUI wires always
        /// has it.
        /// </summary>
        public EditProfileForm(XmppClient client)
        {
            _client = client;
            BuildUI();
        }

        private void BuildUI()
        {
            Text = "Edit Profile";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Tahoma", 8.25f);
            BackColor = Color.FromArgb(240, 242, 248);

            // ===== HEADER PANEL =====
            var pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 60
            };
            // The gradient is redrawn on every repaint and the brush is disposed each time; the
            // labels' transparent backgrounds let it show through.
            pnlHeader.Paint += (_, e) =>
            {
                using var brush = new LinearGradientBrush(
                    pnlHeader.ClientRectangle,
                    Color.FromArgb(80, 50, 160),
                    Color.FromArgb(50, 30, 110),
                    LinearGradientMode.Vertical);
                e.Graphics.FillRectangle(brush, pnlHeader.ClientRectangle);
            };

            var lblTitle = new Label
            {
                Text = "Edit My Profile",
                Font = new Font("Tahoma", 13, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Location = new Point(12, 8),
                AutoSize = true
            };

            var lblSubtitle = new Label
            {
                Text = "Set your profile photo and display name",
                Font = new Font("Tahoma", 7.5f, FontStyle.Italic),
                ForeColor = Color.FromArgb(200, 190, 240),
                BackColor = Color.Transparent,
                Location = new Point(13, 36),
                AutoSize = true
            };

            pnlHeader.Controls.AddRange(new Control[] { lblTitle, lblSubtitle });

            // ===== AVATAR PREVIEW =====
            _pbAvatar.Size = new Size(80, 80);
            // x = 102 centres the 80-pixel box in the 284-pixel client width: (284 - 80) / 2 =
            // 102.
            _pbAvatar.Location = new Point(102, 72);
            // Zoom fits any aspect ratio inside the 80x80 box without distortion.
            _pbAvatar.SizeMode = PictureBoxSizeMode.Zoom;
            _pbAvatar.BorderStyle = BorderStyle.FixedSingle;
            _pbAvatar.BackColor = Color.FromArgb(210, 210, 228);
            _pbAvatar.Cursor = Cursors.Hand;

            // Show existing local avatar as preview if we have one.
            try
            {
                // The bytes are copied into a MemoryStream instead of using Image.FromFile, so
                // my_avatar.jpg is not held open and Save can overwrite it later. A missing or
                // unreadable file leaves the preview empty.
                string localPath = Path.Combine(AppConfig.DataDir, "my_avatar.jpg");
                if (File.Exists(localPath))
                    _pbAvatar.Image = System.Drawing.Image.FromStream(new MemoryStream(File.ReadAllBytes(localPath)));
            }
            catch { }

            var lblPhotoHint = new Label
            {
                Text = "Profile Photo",
                Font = new Font("Tahoma", 7f),
                ForeColor = Color.FromArgb(110, 110, 140),
                Location = new Point(102, 155),
                Size = new Size(80, 14),
                TextAlign = ContentAlignment.MiddleCenter
            };

            var btnSetPhoto = new BevelButton
            {
                Text = "Set Photo...",
                Size = new Size(80, 22),
                Location = new Point(102, 172),
                Font = new Font("Tahoma", 7.5f),
                Cursor = Cursors.Hand
            };
            btnSetPhoto.Click += BtnSetPhoto_Click;
            // Clicking the preview opens the same picker as the button.
            _pbAvatar.Click += BtnSetPhoto_Click;

            // ===== UIN DISPLAY (read-only) =====
            var pnlUIN = new Panel
            {
                BackColor = Color.FromArgb(225, 225, 245),
                Location = new Point(10, 204),
                Size = new Size(264, 24)
            };
            // Width - 1 and Height - 1 keep the right and bottom border lines inside the panel.
            pnlUIN.Paint += (_, e) =>
            {
                using var pen = new Pen(Color.FromArgb(180, 175, 220));
                e.Graphics.DrawRectangle(pen, 0, 0, pnlUIN.Width - 1, pnlUIN.Height - 1);
            };

            // Shows "(unknown)" when UINManager.MyUIN is null.
            var lblUIN = new Label
            {
                Text = $"Your ICQ Number:  {UINManager.MyUIN ?? "(unknown)"}",
                Font = new Font("Tahoma", 8f),
                ForeColor = Color.FromArgb(50, 30, 110),
                BackColor = Color.Transparent,
                Location = new Point(8, 4),
                AutoSize = true
            };
            pnlUIN.Controls.Add(lblUIN);

            // ===== NICKNAME =====
            var lblNick = new Label
            {
                Text = "Display Nickname:",
                Location = new Point(10, 242),
                AutoSize = true
            };
            txtNickname.Location = new Point(10, 258);
            txtNickname.Size = new Size(264, 22);
            txtNickname.Font = new Font("Tahoma", 8.25f);
            txtNickname.MaxLength = 40;

            var lblHint = new Label
            {
                Text = "This is the name your contacts will see when they fetch your vCard.",
                Location = new Point(10, 284),
                Size = new Size(264, 26),
                Font = new Font("Tahoma", 7f),
                ForeColor = Color.FromArgb(110, 110, 140)
            };

            // ===== BUTTONS =====
            btnSave.Text = "Save";
            btnSave.Location = new Point(10, 322);
            btnSave.Size = new Size(90, 28);
            btnSave.FlatStyle = FlatStyle.Flat;
            btnSave.Font = new Font("Tahoma", 8.25f, FontStyle.Bold);
            btnSave.BackColor = Color.FromArgb(80, 50, 160);
            btnSave.ForeColor = Color.White;
            btnSave.FlatAppearance.BorderColor = Color.FromArgb(60, 35, 120);
            btnSave.Cursor = Cursors.Hand;
            btnSave.Click += BtnSave_Click;

            btnCancel.Text = "Cancel";
            btnCancel.Location = new Point(108, 322);
            btnCancel.Size = new Size(80, 28);
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.Font = new Font("Tahoma", 8.25f);
            btnCancel.BackColor = Color.FromArgb(210, 210, 222);
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(160, 160, 185);
            btnCancel.Cursor = Cursors.Hand;
            btnCancel.Click += (_, _) => Close();

            // The buttons at y = 322 with height 28 end at 350, which leaves a 14-pixel margin
            // inside the 364-pixel height.
            ClientSize = new Size(284, 364);
            // Enter triggers Save and Esc triggers the Cancel button, which closes the form.
            AcceptButton = btnSave;
            CancelButton = btnCancel;

            Controls.AddRange(new Control[]
                { pnlHeader, _pbAvatar, lblPhotoHint, btnSetPhoto, pnlUIN, lblNick, txtNickname, lblHint, btnSave, btnCancel });
        }

        // Opens a file picker, resizes the chosen image to at most 256x256 JPEG, and
        // shows it as a live preview. The pending bytes are saved/published on Save.
        private void BtnSetPhoto_Click(object? sender, EventArgs e)
        {
            // Written by the picker thread and read only after Join, so the value is complete
            // before it is checked.
            string? chosenPath = null;
            // OpenFileDialog needs an STA thread, so it runs on its own thread. Join blocks the
            // form's thread until the dialog closes.
            var t = new Thread(() =>
            {
                using var dlg = new OpenFileDialog
                {
                    Title = "Choose a profile photo",
                    Filter = "Image Files|*.jpg;*.jpeg;*.png;*.bmp;*.gif|All Files|*.*"
                };
                if (dlg.ShowDialog() == DialogResult.OK)
                    chosenPath = dlg.FileName;
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();

            // Cancelling the picker leaves both the pending bytes and the preview unchanged.
            if (chosenPath == null) return;

            try
            {
                using var original = System.Drawing.Image.FromFile(chosenPath);
                // Resize to max 256x256 while preserving aspect ratio.
                int maxSide = Math.Max(original.Width, original.Height);
                // The scale never enlarges an image. For 1024x512, maxSide = 1024 and scale =
                // 256/1024 = 0.25, giving 256x128. For 100x50, scale = 100/100 = 1 and the size is
                // unchanged.
                float scale = (float)Math.Min(maxSide, 256) / maxSide;
                // Math.Max(1, …) stops a very thin image from reaching zero. For 3000x2, 2 *
                // 256/3000 ≈ 0.17 truncates to 0 and becomes 1.
                int newW = Math.Max(1, (int)(original.Width * scale));
                int newH = Math.Max(1, (int)(original.Height * scale));

                using var bmp = new Bitmap(newW, newH);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(original, 0, 0, newW, newH);
                }

                using var ms = new MemoryStream();
                // The result is always re-encoded as JPEG, whatever the source format.
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                _pendingAvatarBytes = ms.ToArray();

                // Show preview.
                _pbAvatar.Image = System.Drawing.Image.FromStream(new MemoryStream(_pendingAvatarBytes));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Couldn't load that image: {ex.Message}", "ICQ Reborn",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void BtnSave_Click(object? sender, EventArgs e)
        {
            // Trimming first means a nickname made only of spaces counts as empty and is rejected.
            string nick = txtNickname.Text.Trim();
            if (string.IsNullOrEmpty(nick))
            {
                MessageBox.Show("Please enter a nickname.", "ICQ Reborn",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtNickname.Focus();
                return;
            }

            byte[]? avatarToSend = null;
            // The avatar is only stored and sent if one was picked while this dialog was open.
            // Otherwise PublishVCard receives null.
            if (_pendingAvatarBytes != null)
            {
                // Persist locally so it survives restarts.
                try
                {
                    // Write failures are ignored and the avatar is still published.
                    Directory.CreateDirectory(AppConfig.DataDir);
                    File.WriteAllBytes(Path.Combine(AppConfig.DataDir, "my_avatar.jpg"), _pendingAvatarBytes);
                }
                catch { }
                avatarToSend = _pendingAvatarBytes;
            }

            // The nickname is written locally before publishing, and SaveNickname swallows its own
            // errors, so publishing happens even if the write fails.
            SaveNickname(nick);
            _client.PublishVCard(nick, avatarToSend);

            MessageBox.Show("Profile saved! Contacts will see your new photo and name when they next fetch your vCard.",
                "ICQ Reborn", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }

        /// <summary>
        /// Overwrites nickname.txt, creating the data directory if needed. Any IO error is
        /// swallowed, so callers cannot tell whether the write succeeded.
        /// </summary>
        internal static void SaveNickname(string nick)
        {
            try
            {
                string dir = AppConfig.DataDir;
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "nickname.txt"), nick);
            }
            catch { }
        }

        /// <summary>
        /// Returns the trimmed file content, or an empty string if the file is missing or cannot be
        /// read.
        /// </summary>
        internal static string LoadNickname()
        {
            try
            {
                string path = Path.Combine(AppConfig.DataDir, "nickname.txt");
                if (File.Exists(path))
                    return File.ReadAllText(path).Trim();
            }
            catch { }
            return "";
        }
    }
}
