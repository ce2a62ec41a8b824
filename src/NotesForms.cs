/*
 * Three contact dialogs. The notes editor loads a contact's note file into a rich text box when it
 * opens and writes it back when the form closes, deleting the file if the text is blank. The
 * profile card reads a ContactInfo once to build a header with a round avatar, the ICQ number or
 * JID, and a coloured status or "last seen" line, then lists only the profile fields that have
 * text. The channel dialog fills a checked list with the roster on Load and keeps a parallel list
 * of JIDs by item index. On Create it validates the name, passes the checked JIDs to CreateRoom,
 * raises ChannelCreated with the returned room JID and closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.IO;

namespace ICQReborn
{
    // ── Contact Notes: per-contact private notes, saved to notes\<jid>.txt ──
    public class ContactNotesForm : Form
    {
        /// <summary>
        /// Resolved once, when the class is first used. LoadNotes works even if the folder does not
        /// exist, because File.Exists is simply false; SaveNotes creates the folder before writing.
        /// </summary>
        private static readonly string NotesDir =
            Path.Combine(AppConfig.DataDir, "notes");

        private readonly string _jid;
        private readonly RichTextBox _rtb = new RichTextBox();

        public ContactNotesForm(string jid, string nickname)
        {
            _jid = jid;
            Text            = "Notes — " + nickname;
            Size            = new Size(380, 340);
            MinimumSize     = new Size(280, 240);
            StartPosition   = FormStartPosition.CenterParent;
            Font            = new Font("Tahoma", 8.25f);
            BackColor       = Color.White;

            // Form icon — use the app's main icon in the title bar / taskbar.
            try
            {
                // The icon is looked up next to the executable; if it is missing, the form keeps
                // the default window icon.
                string ico = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icq_main.ico");
                if (File.Exists(ico)) Icon = new Icon(ico);
            }
            catch { /* icon is cosmetic — fall back to the default window icon */ }

            // Header with a gradient background + title.
            Panel pnlHeader = new Panel { Dock = DockStyle.Top, Height = 40 };
            // The gradient is repainted on every Paint and fills the header's full client area,
            // and each brush is disposed after use.
            pnlHeader.Paint += (_, e) =>
            {
                using (var b = new LinearGradientBrush(pnlHeader.ClientRectangle,
                       Color.FromArgb(60, 100, 170), Color.FromArgb(30, 60, 120), LinearGradientMode.Vertical))
                    e.Graphics.FillRectangle(b, pnlHeader.ClientRectangle);
            };
            var lblTitle = new Label
            {
                Text      = "\U0001F4DD  Notes for " + nickname,
                Dock      = DockStyle.Fill,
                ForeColor = Color.White,
                Font      = new Font("Tahoma", 9f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding   = new Padding(10, 0, 0, 0)
            };
            pnlHeader.Controls.Add(lblTitle);

            // Note editor
            _rtb.Dock        = DockStyle.Fill;
            _rtb.BorderStyle = BorderStyle.None;
            _rtb.BackColor   = Color.White;
            _rtb.Font        = new Font("Tahoma", 9.5f);
            _rtb.ScrollBars  = RichTextBoxScrollBars.Vertical;
            _rtb.Padding     = new Padding(6);

            // Footer
            Panel pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = 34, BackColor = Color.FromArgb(235, 236, 245) };
            var lblHint = new Label
            {
                Text      = "Notes are saved automatically when you close this window.",
                Dock      = DockStyle.Fill,
                ForeColor = Color.FromArgb(100, 100, 120),
                Font      = new Font("Tahoma", 7.5f),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding   = new Padding(8, 0, 0, 0)
            };
            var btnClose = new BevelButton { Text = "Close", Size = new Size(70, 22), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            // At this point the panel has not been docked yet, so this first position uses its
            // initial width. The Resize handler re-places the button once the real width is known.
            // For example, a width of 364 gives x = 286, which leaves an 8 px right margin (78 -
            // 70).
            btnClose.Location = new Point(pnlBottom.Width - 78, 6);
            pnlBottom.Resize += (_, _) => btnClose.Location = new Point(pnlBottom.Width - 78, 6);
            btnClose.Click += (_, _) => Close();
            pnlBottom.Controls.AddRange(new Control[] { lblHint, btnClose });

            // WinForms docks children from the last in the collection to the first. The footer and
            // header therefore claim their edges first, and the Fill-docked editor at index 0 gets
            // the space left between them.
            Controls.AddRange(new Control[] { _rtb, pnlHeader, pnlBottom });

            // Load existing notes and save on close
            _rtb.Text = LoadNotes(jid);
            // This runs on every kind of close, whether the Close button or the title bar. It
            // saves whatever the box holds at that moment, even if nothing was edited.
            FormClosed += (_, _) => SaveNotes(jid, _rtb.Text);

            // The caret is placed at the end of the loaded text so new typing is appended after
            // the existing note.
            _rtb.SelectionStart = _rtb.TextLength;
            _rtb.Focus();
        }

        /// <summary>
        /// Every character in Path.GetInvalidFileNameChars becomes '_'. For example, a jid
        /// containing '/' such as "alice/home" maps to "alice_home.txt" under NotesDir.
        /// </summary>
        private static string NoteFile(string jid)
        {
            // jid can contain characters that aren't valid in filenames — strip them.
            char[] invalid = Path.GetInvalidFileNameChars();
            string safe = new string(jid.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
            return Path.Combine(NotesDir, safe + ".txt");
        }

        /// <summary>
        /// Returns "" when there is no note file or when reading throws, so callers never get null.
        /// </summary>
        public static string LoadNotes(string jid)
        {
            try
            {
                string f = NoteFile(jid);
                return File.Exists(f) ? File.ReadAllText(f) : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// A null, empty or whitespace-only note deletes the file instead of writing it, and
        /// File.Delete does not throw when the file is absent. Every other exception is swallowed
        /// so a failed save cannot break closing the window.
        /// </summary>
        private static void SaveNotes(string jid, string text)
        {
            try
            {
                Directory.CreateDirectory(NotesDir);
                string f = NoteFile(jid);
                if (string.IsNullOrWhiteSpace(text))
                {
                    // Remove the note file entirely if the contact's note is empty.
                    File.Delete(f);
                }
                else
                {
                    File.WriteAllText(f, text);
                }
            }
            catch { /* never fails the UI */ }
        }
    }

    // ── Contact Profile: read-only info card for a contact ──
    public class ContactProfileForm : Form
    {
        /// <summary>
        /// Most values are copied into labels once, here. The avatar Paint handler is the
        /// exception: it reads contact.Avatar and contact.Nickname again on every repaint.
        /// </summary>
        public ContactProfileForm(ContactInfo contact)
        {
            Text            = "Profile";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            StartPosition   = FormStartPosition.CenterParent;
            Size            = new Size(320, 420);
            BackColor       = Color.FromArgb(240, 241, 248);
            Font            = new Font("Tahoma", 8.25f);

            // ── Header panel with avatar ──
            Panel pnlHead = new Panel { Dock = DockStyle.Top, Height = 110, BackColor = Color.FromArgb(18, 54, 118) };

            var pb = new PictureBox
            {
                Size     = new Size(80, 80),
                Location = new Point(16, 15),
                BackColor = Color.FromArgb(18, 54, 118)
            };
            // Clipping to an ellipse makes a square avatar image draw as a circle. The rectangle
            // ends at Width-1 and Height-1 (0..79 in an 80 px box) so the circle stays inside the
            // control.
            pb.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var rect = new Rectangle(0, 0, pb.Width - 1, pb.Height - 1);
                using (var path = new GraphicsPath())
                {
                    path.AddEllipse(rect);
                    g.SetClip(path);
                    if (contact.Avatar != null)
                        g.DrawImage(contact.Avatar, rect);
                    else
                    {
                        using (var brush = new LinearGradientBrush(rect,
                               Color.FromArgb(0, 100, 200), Color.FromArgb(0, 60, 140), LinearGradientMode.Vertical))
                        {
                            g.FillEllipse(brush, rect);
                            // The initial is the first character of the nickname in upper case, or
                            // "?" when the nickname is empty. For example, "bob" gives "B".
                            string initial = contact.Nickname.Length > 0 ? contact.Nickname[0].ToString().ToUpperInvariant() : "?";
                            using var fnt = new Font("Tahoma", 28f, FontStyle.Bold);
                            var initSz = g.MeasureString(initial, fnt);
                            g.ResetClip();
                            g.SetClip(path);
                            // The letter is centred from its measured size. A measured width w in
                            // the 80 px box gives x = (80 - w) / 2.
                            g.DrawString(initial, fnt, Brushes.White,
                                (pb.Width - initSz.Width) / 2, (pb.Height - initSz.Height) / 2);
                        }
                    }
                    // The clip is cleared before the border is drawn so the 2.5 px pen is not cut
                    // off. The border is inset by 1 px and shrunk by 3 px so the stroke stays
                    // within the picture box.
                    g.ResetClip();
                    using (var border = new Pen(Color.FromArgb(80, 160, 255), 2.5f))
                        g.DrawEllipse(border, 1, 1, pb.Width - 3, pb.Height - 3);
                }
            };

            // When no ICQ number is found (null), the JID label falls back to showing the bare
            // JID.
            string uin = UINManager.GetUINFromJID(contact.BareJID);

            var lblName = new Label
            {
                Text      = contact.Nickname,
                Font      = new Font("Tahoma", 11f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                AutoSize  = false,
                Size      = new Size(190, 20),
                Location  = new Point(106, 18)
            };

            var lblJid = new Label
            {
                Text      = uin != null ? "ICQ# " + uin : contact.BareJID,
                Font      = new Font("Tahoma", 8f),
                ForeColor = Color.FromArgb(160, 200, 255),
                BackColor = Color.Transparent,
                AutoSize  = false,
                Size      = new Size(190, 14),
                Location  = new Point(106, 42)
            };

            // Invisible, Offline and any other status fall through to the grey default colour.
            Color stColor;
            switch (contact.Status)
            {
                case PresenceStatus.Online:      stColor = Color.FromArgb( 80, 220, 120); break;
                case PresenceStatus.FreeForChat: stColor = Color.FromArgb(  0, 240, 140); break;
                case PresenceStatus.Away:        stColor = Color.FromArgb(255, 180,  60); break;
                case PresenceStatus.ExtendedAway:stColor = Color.FromArgb(220, 120,  40); break;
                case PresenceStatus.DoNotDisturb:stColor = Color.FromArgb(220,  60,  60); break;
                default:                         stColor = Color.FromArgb(160, 170, 200); break;
            }

            // Any status not listed here, including Offline, reads "Offline" unless the block
            // below replaces it.
            string statusText = contact.Status switch
            {
                PresenceStatus.Online       => "Online",
                PresenceStatus.FreeForChat  => "Free For Chat",
                PresenceStatus.Away         => "Away",
                PresenceStatus.ExtendedAway => "Extended Away",
                PresenceStatus.DoNotDisturb => "Do Not Disturb",
                PresenceStatus.Invisible    => "Invisible",
                _                           => "Offline"
            };

            // Only Offline contacts with a known last-seen time get this text. The casts truncate:
            // 90 s gives "1 min ago", and 30 h fails the under-24-hours check, so TotalDays 1.25
            // gives "1d ago". From 7 days on, the local date is shown as a month abbreviation and
            // day.
            if (contact.Status == PresenceStatus.Offline && contact.LastSeenUtc.HasValue)
            {
                var ago = DateTime.UtcNow - contact.LastSeenUtc.Value;
                string when = ago.TotalSeconds < 60       ? "just now"
                            : ago.TotalMinutes < 60       ? $"{(int)ago.TotalMinutes} min ago"
                            : ago.TotalHours   < 24       ? $"{(int)ago.TotalHours} hr ago"
                            : ago.TotalDays    < 7        ? $"{(int)ago.TotalDays}d ago"
                            : contact.LastSeenUtc.Value.ToLocalTime().ToString("MMM d");
                statusText = "Last seen " + when;
            }

            var lblStatus = new Label
            {
                Text      = statusText,
                Font      = new Font("Tahoma", 8f),
                ForeColor = stColor,
                BackColor = Color.Transparent,
                AutoSize  = false,
                Size      = new Size(190, 14),
                Location  = new Point(106, 60)
            };

            pnlHead.Controls.AddRange(new Control[] { pb, lblName, lblJid, lblStatus });

            // ── Details panel ──
            var pnlDetails = new Panel
            {
                Dock      = DockStyle.Fill,
                BackColor = Color.FromArgb(240, 241, 248),
                Padding   = new Padding(16, 12, 16, 8)
            };

            // y is a running vertical cursor that the local AddRow captures. Each row uses 16 + 22
            // + 10 = 48 px: the first label is at 12, its value at 28, its separator at 50, and
            // the next row starts at 60.
            int y = 12;
            void AddRow(string label, string value, bool isLink = false)
            {
                // A blank value adds no controls and leaves y unchanged, so skipped fields leave
                // no gaps.
                if (string.IsNullOrWhiteSpace(value)) return;

                var lbl = new Label
                {
                    Text      = label,
                    Font      = new Font("Tahoma", 7.5f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(100, 100, 140),
                    AutoSize  = false,
                    Size      = new Size(260, 14),
                    Location  = new Point(16, y),
                    BackColor = Color.Transparent
                };
                y += 16;

                Control valCtrl;
                if (isLink)
                {
                    var ll = new LinkLabel
                    {
                        Text      = value,
                        Font      = new Font("Tahoma", 8.25f),
                        AutoSize  = false,
                        Size      = new Size(260, 16),
                        Location  = new Point(16, y),
                        BackColor = Color.Transparent
                    };
                    ll.LinkClicked += (_, _) =>
                    {
                        try
                        {
                            string url = value.Trim();
                            if (!url.Contains("://")) url = "http://" + url;
                            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                                Program.OpenLink(uri.AbsoluteUri);
                        }
                        catch { }
                    };
                    valCtrl = ll;
                }
                else
                {
                    valCtrl = new Label
                    {
                        Text      = value,
                        Font      = new Font("Tahoma", 8.25f),
                        ForeColor = Color.FromArgb(30, 30, 60),
                        AutoSize  = false,
                        Size      = new Size(260, 16),
                        Location  = new Point(16, y),
                        BackColor = Color.Transparent
                    };
                }
                y += 22;

                var sep = new Panel
                {
                    Location  = new Point(16, y),
                    Size      = new Size(260, 1),
                    BackColor = Color.FromArgb(210, 212, 228)
                };
                y += 10;

                pnlDetails.Controls.AddRange(new Control[] { lbl, valCtrl, sep });
            }

            if (!string.IsNullOrWhiteSpace(contact.StatusMessage))
                AddRow("Status message", contact.StatusMessage);
            // The calls run in display order, top to bottom.
            AddRow("Email",     contact.Email);
            AddRow("City",      contact.City);
            AddRow("Homepage",  contact.Homepage, isLink: true);
            AddRow("About",     contact.About);

            // The placeholder appears only when all five fields are blank. In that case no row was
            // added, so the fixed y of 20 cannot overlap anything.
            if (string.IsNullOrWhiteSpace(contact.Email) &&
                string.IsNullOrWhiteSpace(contact.City) &&
                string.IsNullOrWhiteSpace(contact.Homepage) &&
                string.IsNullOrWhiteSpace(contact.About) &&
                string.IsNullOrWhiteSpace(contact.StatusMessage))
            {
                pnlDetails.Controls.Add(new Label
                {
                    Text      = "This contact hasn't filled in a profile yet.",
                    Font      = new Font("Tahoma", 8f, FontStyle.Italic),
                    ForeColor = Color.FromArgb(140, 140, 170),
                    AutoSize  = false,
                    Size      = new Size(260, 40),
                    Location  = new Point(16, 20),
                    BackColor = Color.Transparent
                });
            }

            // ── Footer ──
            var pnlFoot = new Panel
            {
                Dock      = DockStyle.Bottom,
                Height    = 44,
                BackColor = Color.FromArgb(225, 226, 238)
            };
            var btnClose = new Button
            {
                Text      = "Close",
                FlatStyle = FlatStyle.Flat,
                Font      = new Font("Tahoma", 8f),
                Size      = new Size(80, 26),
                BackColor = Color.FromArgb(0, 100, 200),
                ForeColor = Color.White,
                Cursor    = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (_, _) => Close();
            pnlFoot.Controls.Add(btnClose);
            // The button is centred on Resize and again on Load, after docking has set the
            // footer's real width. A 304 px footer gives x = (304 - 80) / 2 = 112.
            pnlFoot.Resize += (_, _) => btnClose.Location =
                new Point((pnlFoot.Width - btnClose.Width) / 2, 9);
            Load += (_, _) => btnClose.Location =
                new Point((pnlFoot.Width - btnClose.Width) / 2, 9);

            // Docking runs from the last control to the first, so the header takes the top, the
            // footer the bottom, and the details panel fills what remains.
            Controls.AddRange(new Control[] { pnlDetails, pnlFoot, pnlHead });
        }
    }

    // ── Create Channel dialog ──
    public class CreateChannelForm : Form
    {
        private readonly XmppClient _client;
        /// <summary>
        /// Raised only after CreateRoom returns without throwing, with the room JID it returned,
        /// just before the dialog closes.
        /// </summary>
        public event EventHandler<string>? ChannelCreated;

        private readonly TextBox         txtName    = new TextBox();
        private readonly CheckedListBox  clbInvite  = new CheckedListBox();
        private readonly Button          btnCreate  = new Button();
        private readonly Button          btnCancel  = new Button();

        // Each listed contact's JID, by the item's index (built at load time): nicknames may repeat.
        private readonly List<string> _jidOfItem = new();

        /// <summary>
        /// The roster is read on Load rather than here. If that fails, the error is shown as a
        /// warning and the dialog stays usable with an empty invite list.
        /// </summary>
        public CreateChannelForm(XmppClient client)
        {
            _client = client;
            BuildUI();
            // Populate contacts when the form loads.
            Load += (_, _) =>
            {
                try { PopulateContacts(); }
                catch (Exception ex) { MessageBox.Show("Could not load contacts:\n" + ex.Message, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
        }

        private void BuildUI()
        {
            Text            = "Create Channel";
            Size            = new Size(304, 400);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            StartPosition   = FormStartPosition.CenterParent;
            Font            = new Font("Tahoma", 8.25f);
            BackColor       = Color.FromArgb(235, 235, 240);

            // Name label
            Controls.Add(new Label { Text = "Channel name:", Location = new Point(12, 14), AutoSize = true });
            txtName.Location    = new Point(12, 32);
            txtName.Size        = new Size(264, 22);
            txtName.MaxLength   = 40;
            txtName.PlaceholderText = "e.g. Gaming Room";
            Controls.Add(txtName);

            // Contacts to invite label
            Controls.Add(new Label { Text = "Invite contacts (optional):", Location = new Point(12, 64), AutoSize = true });
            clbInvite.Location   = new Point(12, 82);
            clbInvite.Size       = new Size(264, 218);
            clbInvite.CheckOnClick = true;
            clbInvite.BorderStyle = BorderStyle.FixedSingle;
            clbInvite.BackColor  = Color.White;
            // Enter inside the list creates the channel directly. SuppressKeyPress stops the key
            // from being processed further. The handler ignores its sender, so passing null is
            // harmless.
            clbInvite.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    BtnCreate_Click(null!, EventArgs.Empty);
                }
            };
            Controls.Add(clbInvite);

            // Hint
            Controls.Add(new Label
            {
                Text      = "Contacts already in your list will be invited.",
                Location  = new Point(12, 306),
                Size      = new Size(264, 16),
                ForeColor = Color.Gray,
                Font      = new Font("Tahoma", 7.5f, FontStyle.Italic)
            });

            // Buttons
            btnCreate.Text      = "Create Channel";
            btnCreate.Location  = new Point(12, 328);
            btnCreate.Size      = new Size(128, 28);
            btnCreate.BackColor = Color.FromArgb(100, 130, 200);
            btnCreate.ForeColor = Color.White;
            btnCreate.FlatStyle = FlatStyle.Flat;
            btnCreate.FlatAppearance.BorderSize = 0;
            btnCreate.Font      = new Font("Tahoma", 8.25f, FontStyle.Bold);
            btnCreate.Cursor    = Cursors.Hand;
            btnCreate.Click    += BtnCreate_Click;
            Controls.Add(btnCreate);

            btnCancel.Text      = "Cancel";
            btnCancel.Location  = new Point(150, 328);
            btnCancel.Size      = new Size(126, 28);
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.Click    += (_, _) => Close();
            Controls.Add(btnCancel);

            // Enter in the name box triggers Create, and Esc triggers Cancel, which closes the
            // form.
            AcceptButton = btnCreate;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// Contacts are sorted by nickname, ignoring case, and each JID is appended in the same
        /// order as its list item. This keeps index i in _jidOfItem and clbInvite.Items pointing at
        /// the same contact, which BtnCreate_Click relies on.
        /// </summary>
        private void PopulateContacts()
        {
            var contacts = _client.Roster.Values
                .OrderBy(c => c.Nickname, StringComparer.OrdinalIgnoreCase);
            foreach (var c in contacts)
            {
                _jidOfItem.Add(c.JID);
                clbInvite.Items.Add(c.Nickname, false);
            }
        }

        /// <summary>
        /// Validation happens in two steps. A name that is empty after trimming prompts for input,
        /// and a name that SanitizeRoomName reduces to empty is rejected. Both keep the dialog open
        /// and focus the name box.
        /// </summary>
        private void BtnCreate_Click(object sender, EventArgs e)
        {
            try
            {
                string roomName = txtName.Text.Trim();
                if (string.IsNullOrEmpty(roomName))
                {
                    MessageBox.Show("Please enter a channel name.", "Create Channel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtName.Focus();
                    return;
                }
                if (string.IsNullOrEmpty(XmppClient.SanitizeRoomName(roomName)))
                {
                    MessageBox.Show("The channel name must contain at least one letter or number.", "Invalid Name", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtName.Focus();
                    return;
                }

                // Each checked item's JID, found by its index, so two contacts that share a
                // nickname stay apart.
                var inviteJids = clbInvite.CheckedIndices
                    .Cast<int>()
                    .Select(i => _jidOfItem[i])
                    .ToList();

                // The trimmed name, not the sanitized one, is passed on together with the invite
                // list. If this throws, the catch below shows the error and leaves the dialog open
                // so the user can retry.
                string roomJid = _client.CreateRoom(roomName, inviteJids);
                ChannelCreated?.Invoke(this, roomJid);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to create channel:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
