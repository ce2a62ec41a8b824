/*
 * Shows the stored conversation with one contact in a read-only, colour-formatted RichTextBox,
 * with a header naming the contact and a button that opens the raw log file in Notepad. The
 * constructor builds the controls, forces the box's handle, and only then fills it. LoadHistory
 * asks HistoryManager for the messages, passing 100 as the count, and appends them segment by
 * segment. Before each segment it sets the selection colour and font, so every timestamp, name and
 * body keeps its own style.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ICQReborn;

public class HistoryViewForm : Form
{
    private readonly string _myJID;
    private readonly ContactInfo _contact;
    private readonly RichTextBox rtb = new();

    public HistoryViewForm(string myJID, ContactInfo contact)
    {
        _myJID = myJID;
        _contact = contact;
        BuildUI();
        _ = rtb.Handle;  // Mono drops the formatting of text added before the box has a handle
        LoadHistory();
    }

    private void BuildUI()
    {
        Text = "History — " + _contact.Nickname;
        Size = new Size(500, 540);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Tahoma", 8.25f);
        BackColor = Color.White;

        var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 48 };
        // The gradient and title are drawn on every repaint; the brush and font are created per
        // paint and disposed by using, so nothing is held between paints.
        pnlHeader.Paint += (_, e) =>
        {
            using var grad = new System.Drawing.Drawing2D.LinearGradientBrush(pnlHeader.ClientRectangle,
                Color.FromArgb(60, 60, 120), Color.FromArgb(30, 30, 80), System.Drawing.Drawing2D.LinearGradientMode.Horizontal);
            e.Graphics.FillRectangle(grad, pnlHeader.ClientRectangle);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var f = new Font("Tahoma", 11, FontStyle.Bold);
            e.Graphics.DrawString("History with " + _contact.Nickname, f, Brushes.White, 12, 14);
        };

        rtb.Dock = DockStyle.Fill;
        rtb.ReadOnly = true;
        rtb.BackColor = Color.White;
        rtb.BorderStyle = BorderStyle.None;
        rtb.Font = new Font("Tahoma", 8.5f);
        rtb.ScrollBars = RichTextBoxScrollBars.Vertical;

        var pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = 36, BackColor = Color.FromArgb(240,240,248) };
        var btnOpen = new Button { Text = "Open Log in Notepad", Location = new Point(8, 6), Size = new Size(150, 24),
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(230, 230, 245) };
        btnOpen.Click += (_, _) =>
        {
            // A null path and a path whose file does not exist both end in the same "No history
            // file found" message.
            string? path = HistoryManager.GetHistoryFilePath(_contact.BareJID);
            if (path != null && File.Exists(path))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe", "\"" + path + "\"") { UseShellExecute = true });
            else
                MessageBox.Show("No history file found.", "Not Found", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        pnlBottom.Controls.Add(btnOpen);

        // rtb is added first, so it sits at index 0 and is docked last, filling only the space the
        // Top and Bottom panels leave; adding it later would let it run under them.
        Controls.AddRange(new Control[] { rtb, pnlHeader, pnlBottom });
    }

    private void LoadHistory()
    {
        var messages = HistoryManager.LoadHistory(_myJID, _contact.BareJID, 100);
        if (messages.Count == 0)
        {
            rtb.ForeColor = Color.FromArgb(150, 150, 175);
            // The empty case uses the box's own ForeColor and Text rather than selection
            // formatting; the leading newline and spaces only indent the placeholder.
            rtb.Text = "\n  No history found with " + _contact.Nickname + ".";
            return;
        }

        rtb.SuspendLayout();
        DateTime lastDate = DateTime.MinValue;

        foreach (var msg in messages)
        {
            // A separator is written whenever the date differs from the previous message's, so
            // in-order messages from two days, such as 10:00 and 11:00 on one day and 09:00 the
            // next, get two separators; MinValue makes the first message normally open with one.
            if (msg.Timestamp.Date != lastDate)
            {
                lastDate = msg.Timestamp.Date;
                // SelectionColor and SelectionFont apply to text inserted at the caret, which
                // AppendText keeps at the end, so each style must be set before its AppendText.
                rtb.SelectionColor = Color.FromArgb(130, 130, 160);
                rtb.SelectionFont = new Font("Tahoma", 7.5f, FontStyle.Italic);
                rtb.AppendText($"\n─── {lastDate:dddd, MMMM d, yyyy} ───\n\n");
            }

            rtb.SelectionColor = Color.FromArgb(150, 150, 175);
            rtb.SelectionFont = new Font("Tahoma", 7f);
            rtb.AppendText($"[{msg.Timestamp:HH:mm}] ");

            if (msg.IsIncoming)
            {
                rtb.SelectionColor = Color.FromArgb(0, 100, 200);
                rtb.SelectionFont = new Font("Tahoma", 8.5f, FontStyle.Bold);
                rtb.AppendText(_contact.Nickname + ": ");
            }
            else
            {
                rtb.SelectionColor = Color.FromArgb(0, 130, 60);
                rtb.SelectionFont = new Font("Tahoma", 8.5f, FontStyle.Bold);
                rtb.AppendText("Me: ");
            }

            rtb.SelectionColor = Color.FromArgb(30, 30, 50);
            rtb.SelectionFont = new Font("Tahoma", 8.5f);
            rtb.AppendText(msg.Body + "\n");
        }

        rtb.ResumeLayout();
        // After the appends the caret is at the end of the text, so this scrolls to the newest
        // message.
        rtb.ScrollToCaret();
    }
}
