/*
 * Sends one typed message to several contacts chosen from the client's roster. The constructor
 * builds the controls and then fills the checked list once from XmppClient.Roster, so roster
 * changes made after the form opens are not shown. Both the Send button and Enter in the message
 * box call DoSend. DoSend checks that there is text and at least one ticked contact, calls
 * SendMessage once per contact, shows a summary and closes the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ICQReborn;

public class MultiSendForm : Form
{
    private readonly XmppClient _client;
    private readonly CheckedListBox clbContacts = new();
    private readonly RichTextBox rtbMessage = new();

    public MultiSendForm(XmppClient client)
    {
        _client = client;
        BuildUI();
        PopulateContacts();
    }

    private void BuildUI()
    {
        Text = "Send to Multiple Contacts";
        Size = new Size(400, 480);
        MinimumSize = new Size(320, 380);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Tahoma", 8.25f);
        BackColor = Color.White;

        try
        {
            string icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icq_main.ico");
            // The icon is optional; a missing file is skipped and any load error is swallowed by
            // the empty catch.
            if (File.Exists(icoPath)) Icon = new Icon(icoPath);
        }
        catch { }

        var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 44 };
        pnlHeader.Paint += (_, e) =>
        {
            using var grad = new LinearGradientBrush(pnlHeader.ClientRectangle,
                Color.FromArgb(60, 60, 140), Color.FromArgb(25, 25, 80), LinearGradientMode.Horizontal);
            e.Graphics.FillRectangle(grad, pnlHeader.ClientRectangle);
            using var f = new Font("Tahoma", 10, FontStyle.Bold);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.DrawString("Send to Multiple Contacts", f, Brushes.White, 12, 12);
        };

        var lblContacts = new Label { Text = "Select recipients:", Dock = DockStyle.Top, Height = 18,
            Padding = new Padding(4, 2, 0, 0), ForeColor = Color.FromArgb(60, 60, 100),
            Font = new Font("Tahoma", 7.5f, FontStyle.Bold) };

        clbContacts.Dock = DockStyle.Top;
        clbContacts.Height = 160;
        clbContacts.BorderStyle = BorderStyle.FixedSingle;
        clbContacts.CheckOnClick = true;
        clbContacts.Font = new Font("Tahoma", 8.25f);
        clbContacts.BackColor = Color.FromArgb(248, 248, 252);

        var lblMsg = new Label { Text = "Message:", Dock = DockStyle.Top, Height = 18,
            Padding = new Padding(4, 4, 0, 0), ForeColor = Color.FromArgb(60, 60, 100),
            Font = new Font("Tahoma", 7.5f, FontStyle.Bold) };

        rtbMessage.Dock = DockStyle.Fill;
        rtbMessage.BorderStyle = BorderStyle.FixedSingle;
        rtbMessage.Font = new Font("Tahoma", 8.5f);
        rtbMessage.BackColor = Color.White;
        rtbMessage.KeyDown += (_, e) =>
        {
            // Plain Enter sends, and SuppressKeyPress keeps it from also inserting a newline;
            // Shift+Enter is let through, so the box gets a line break.
            if (e.KeyCode == Keys.Enter && !e.Shift) { e.SuppressKeyPress = true; DoSend(); }
        };

        var pnlBtns = new Panel { Dock = DockStyle.Bottom, Height = 40, BackColor = Color.FromArgb(228, 228, 242) };

        var btnSend = new Button
        {
            Text = "Send",
            Size = new Size(80, 26),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(50, 80, 160),
            ForeColor = Color.White,
            Font = new Font("Tahoma", 8, FontStyle.Bold),
            Dock = DockStyle.Right,
            Cursor = Cursors.Hand
        };
        btnSend.FlatAppearance.BorderSize = 0;
        btnSend.Click += (_, _) => DoSend();

        var btnCancel = new Button
        {
            Text = "Cancel",
            Size = new Size(70, 26),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(200, 200, 215),
            Font = new Font("Tahoma", 8),
            Dock = DockStyle.Right,
            Cursor = Cursors.Hand
        };
        btnCancel.FlatAppearance.BorderSize = 0;
        btnCancel.Click += (_, _) => Close();

        var lblHint = new Label { Text = "Shift+Enter for new line", ForeColor = Color.FromArgb(140, 140, 165),
            Font = new Font("Tahoma", 7f, FontStyle.Italic), AutoSize = false, Dock = DockStyle.Left,
            Width = 180, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };

        // btnSend is added last, so it is docked first and sits at the far right, with btnCancel
        // to its left and the hint label on the left edge.
        pnlBtns.Controls.AddRange(new Control[] { lblHint, btnCancel, btnSend });

        // Docking runs from the end of the collection: pnlHeader takes the top edge, pnlBtns the
        // bottom, then lblContacts, clbContacts and lblMsg stack under the header, and rtbMessage,
        // at index 0, fills what is left.
        Controls.AddRange(new Control[] { rtbMessage, lblMsg, clbContacts, lblContacts, pnlBtns, pnlHeader });
    }

    private void PopulateContacts()
    {
        clbContacts.Items.Clear();
        // Contacts are sorted by nickname ignoring case, so "alice" and "Bob" list as alice, Bob;
        // the ContactInfo objects themselves are stored as items.
        foreach (KeyValuePair<string, ContactInfo> kv in _client.Roster.OrderBy(x => x.Value.Nickname, StringComparer.OrdinalIgnoreCase))
            clbContacts.Items.Add(kv.Value);
        // DisplayMember shows each item's Nickname while CheckedItems still returns the
        // ContactInfo objects that DoSend reads.
        clbContacts.DisplayMember = "Nickname";
    }

    private void DoSend()
    {
        // Trimming makes a whitespace-only message count as empty, and the trimmed text is what
        // each contact receives.
        string text = rtbMessage.Text.Trim();
        if (text.Length == 0)
        {
            MessageBox.Show("Please type a message before sending.", "ICQ Reborn",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
            rtbMessage.Focus();
            return;
        }

        // OfType keeps only ContactInfo items from the checked set, which PopulateContacts
        // guarantees is all of them.
        var selected = clbContacts.CheckedItems.OfType<ContactInfo>().ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("Please select at least one contact.", "ICQ Reborn",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Sends go one after another on the calling UI thread, in the list's sorted order.
        foreach (ContactInfo contact in selected)
            _client.SendMessage(contact.BareJID, text);

        string names = string.Join(", ", selected.Select(c => c.Nickname));
        // The plural suffix follows the count: one contact gives "1 contact", three give "3
        // contacts", followed by the comma-joined nicknames.
        MessageBox.Show($"Message sent to {selected.Count} contact{(selected.Count == 1 ? "" : "s")}:\n{names}",
                        "ICQ Reborn — Message Sent", MessageBoxButtons.OK, MessageBoxIcon.Information);
        Close();
    }
}
