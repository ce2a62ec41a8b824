using System;
using System.Drawing;
using System.Windows.Forms;

namespace ICQReborn
{
    /// <summary>
    /// Live event log window for debugging P2P file send sessions.
    /// Shows a timestamped scrollable list of all significant events:
    ///   TCP connect/disconnect, file transfer requests sent/received,
    ///   chat messages, peer online/offline, errors, etc.
    ///
    /// History strategy:
    ///   DebugLogger keeps the last MaxEntries entries so context is preserved
    ///   across window close/reopen cycles.  When the window opens (first time or
    ///   after being closed), it replays all stored history into the box, then
    ///   subscribes to new entries.  Closing the window unsubscribes the live
    ///   handler; reopening replays the buffered history again.
    /// </summary>
    public class DebugLogForm : Form
    {
        // ── Singleton ─────────────────────────────────────────────────────────
        private static DebugLogForm _instance;

        /// <summary>
        /// Only one log window exists at a time. Because it is shown owned by owner, it stays above
        /// the owner window and minimises with it.
        /// </summary>
        public static void ShowOrActivate(Form owner)
        {
            // A form closed by the user is disposed but the field still points to it, so a
            // disposed instance is treated as absent and replaced by a new one.
            if (_instance == null || _instance.IsDisposed)
            {
                _instance = new DebugLogForm();
                _instance.Show(owner);
            }
            else
            {
                _instance.BringToFront();
                _instance.Activate();
            }
        }

        // ── UI ────────────────────────────────────────────────────────────────
        private readonly RichTextBox rtb   = new RichTextBox();
        private readonly Button btnCopy    = new Button();
        private readonly Button btnClear   = new Button();
        private readonly CheckBox chkOnTop = new CheckBox();

        // ── Constructor ───────────────────────────────────────────────────────
        private DebugLogForm()
        {
            Text            = "Debug Event Log";
            Size            = new Size(680, 420);
            MinimumSize     = new Size(420, 260);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            // Manual is required, or Windows ignores the Location set below.
            StartPosition   = FormStartPosition.Manual;
            Font            = new Font("Tahoma", 8.25f);
            BackColor       = Color.FromArgb(30, 30, 36);

            // Position near top-right of the primary screen
            var screen = Screen.PrimaryScreen?.WorkingArea
                         ?? new Rectangle(0, 0, 1280, 720);
            // Width is already 680 here because Size was assigned above, so the window's right
            // edge sits 12 px inside the working area.
            Location = new Point(screen.Right - Width - 12,
                                  screen.Top   + 12);

            BuildUI();

            // Replay all buffered history so reopening shows the full stream
            ReplayHistory();

            // Subscribe AFTER replay so we don't get double entries
            DebugLogger.EntryAdded += OnEntryAdded;

            // Unsubscribe when the window is closed
            FormClosed += (_, __) =>
            {
                // The event is static, so without this the logger would keep the closed form
                // reachable and keep calling into it.
                DebugLogger.EntryAdded -= OnEntryAdded;
            };
        }

        private void BuildUI()
        {
            // ── Toolbar ───────────────────────────────────────────────────────
            var toolbar = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 34,
                BackColor = Color.FromArgb(42, 42, 50)
            };

            btnCopy.Text      = "Copy All";
            btnCopy.FlatStyle = FlatStyle.Flat;
            btnCopy.BackColor = Color.FromArgb(70, 130, 200);
            btnCopy.ForeColor = Color.White;
            btnCopy.Cursor    = Cursors.Hand;
            btnCopy.Size      = new Size(78, 24);
            btnCopy.Location  = new Point(6, 5);
            btnCopy.FlatAppearance.BorderSize = 0;
            btnCopy.Click += (_, __) =>
            {
                // Clipboard.SetText throws on an empty string, so an empty log copies nothing.
                string txt = rtb.Text;
                if (!string.IsNullOrEmpty(txt))
                    Clipboard.SetText(txt);
            };

            btnClear.Text      = "Clear";
            btnClear.FlatStyle = FlatStyle.Flat;
            btnClear.BackColor = Color.FromArgb(80, 80, 92);
            btnClear.ForeColor = Color.White;
            btnClear.Cursor    = Cursors.Hand;
            btnClear.Size      = new Size(54, 24);
            btnClear.Location  = new Point(90, 5);
            btnClear.FlatAppearance.BorderSize = 0;
            btnClear.Click += (_, __) =>
            {
                // The shared buffer is emptied too, otherwise reopening would replay the cleared
                // lines.
                DebugLogger.Clear();
                rtb.Clear();
            };

            chkOnTop.Text      = "Always on top";
            chkOnTop.ForeColor = Color.FromArgb(180, 180, 200);
            chkOnTop.AutoSize  = true;
            chkOnTop.Location  = new Point(154, 9);
            chkOnTop.Cursor    = Cursors.Hand;
            chkOnTop.CheckedChanged += (_, __) => TopMost = chkOnTop.Checked;

            toolbar.Controls.AddRange(new Control[] { btnCopy, btnClear, chkOnTop });

            // ── Log box ───────────────────────────────────────────────────────
            rtb.Dock        = DockStyle.Fill;
            rtb.ReadOnly    = true;
            rtb.BackColor   = Color.FromArgb(18, 18, 24);
            rtb.ForeColor   = Color.FromArgb(210, 215, 230);
            rtb.Font        = new Font("Consolas", 8.5f);
            rtb.BorderStyle = BorderStyle.None;
            rtb.ScrollBars  = RichTextBoxScrollBars.Vertical;
            rtb.WordWrap    = false;

            // Docking runs from the last-added control backwards, so the toolbar claims the top
            // strip before the log box fills the rest.
            Controls.AddRange(new Control[] { rtb, toolbar });
        }

        private void ReplayHistory()
        {
            var history = DebugLogger.GetHistory();
            foreach (var line in history)
                AppendLine(line);
        }

        // ── Called (possibly from background thread) when a new entry arrives ─
        private void OnEntryAdded(string line)
        {
            // A background Log can fire just after the window closed. Posting to a disposed form
            // would throw, so the entry is dropped instead.
            if (IsDisposed) return;

            if (InvokeRequired)
            {
                // BeginInvoke lets the logging thread continue without waiting on the UI. The
                // re-entered call repeats the disposal check on the UI thread.
                BeginInvoke(new Action(() => OnEntryAdded(line)));
                return;
            }

            AppendLine(line);
        }

        private void AppendLine(string line)
        {
            // Colour rules — keyword match on the whole line
            Color col;
            // The first match wins and matching is case-sensitive, so a line with both ERROR and
            // SEND is red, and "Warn" stays uncoloured.
            if (line.Contains("ERROR") || line.Contains("error") || line.Contains("Error"))
                col = Color.FromArgb(255, 100, 100);          // red
            else if (line.Contains("WARN") || line.Contains("warn"))
                col = Color.FromArgb(255, 200, 80);           // amber
            else if (line.Contains("SEND"))
                col = Color.FromArgb(130, 200, 255);          // blue (outgoing)
            else if (line.Contains("RECV") || line.Contains("JOIN") || line.Contains("CREATE"))
                col = Color.FromArgb(120, 230, 140);          // green (incoming)
            else
                col = Color.FromArgb(210, 215, 230);          // default

            int start = rtb.TextLength;
            rtb.AppendText(line + "\n");
            // Only the new text is coloured, not its newline. The selection then collapses to the
            // end so the next append and the scroll start from there.
            rtb.Select(start, line.Length);
            rtb.SelectionColor  = col;
            rtb.SelectionLength = 0;
            rtb.SelectionStart  = rtb.TextLength;
            rtb.ScrollToCaret();

            // Trim oldest lines if control gets very long (> ~500 lines)
            int lineCount = rtb.Lines.Length;
            if (lineCount > 550)
            {
                int removeUpTo = rtb.GetFirstCharIndexFromLine(lineCount - 500);
                rtb.Select(0, removeUpTo);
                rtb.SelectedText = "";
            }
        }
    }
}
