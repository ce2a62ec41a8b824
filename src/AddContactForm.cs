/*
 * Turns a typed number or address into a full JID, checks it and hands it to the client. A
 * digits-only entry is completed with the domain from the client's FullJID (the text after '@',
 * cut at any '/'), or with the client's Server when FullJID is null or has no '@'. A failed check
 * keeps the dialog open with the reason in the red label. A passing check closes it with OK.
 */
using System.Text.RegularExpressions;

namespace ICQReborn;

/// <summary>
/// "+ Add Contact": a number or JID and an optional nickname. A bare number gets the signed-in
/// JID's domain; the contact is added to the "Contacts" group and asked for subscription.
/// </summary>
public class AddContactForm : Form
{
    private readonly XmppClient _client;
    private readonly TextBox txtJid = new() { Location = new Point(12, 30), Size = new Size(260, 22) };
    private readonly TextBox txtNick = new() { Location = new Point(12, 76), Size = new Size(260, 22) };
    private readonly Label lblError = new() { Location = new Point(12, 104), Size = new Size(260, 30), ForeColor = Color.FromArgb(200, 30, 30) };

    public AddContactForm(XmppClient client)
    {
        _client = client;
        Text = "Add Contact";
        ClientSize = new Size(284, 176);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Tahoma", 8.25f);

        var btnAdd = new Button { Text = "Add", Location = new Point(116, 140), Size = new Size(75, 26) };
        var btnCancel = new Button { Text = "Cancel", Location = new Point(197, 140), Size = new Size(75, 26), DialogResult = DialogResult.Cancel };
        btnAdd.Click += (_, _) => AddClicked();
        Controls.AddRange(new Control[]
        {
            new Label { Text = "Number or JID:", Location = new Point(12, 12), AutoSize = true }, txtJid,
            new Label { Text = "Nickname (optional):", Location = new Point(12, 58), AutoSize = true }, txtNick,
            lblError, btnAdd, btnCancel,
        });
        AcceptButton = btnAdd;
        CancelButton = btnCancel;
    }

    private void AddClicked()
    {
        string entry = txtJid.Text.Trim();
        string jid = entry;
        // Only an all-digit entry is completed. An empty entry skips this step and then fails the
        // JID check below.
        if (Regex.IsMatch(entry, @"^\d+$"))
        {
            string own = _client.FullJID ?? "";
            // For example, 12345 with FullJID a@host/desktop becomes 12345@host.
            jid = entry + "@" + (own.Contains('@') ? own.Split('@')[1].Split('/')[0] : _client.Server);
        }
        // This requires exactly one '@' with non-empty text on both sides, no whitespace and no
        // '/'. So a full JID with a resource, such as a@b/c, is refused.
        if (!Regex.IsMatch(jid, @"^[^@\s/]+@[^@\s/]+$"))
        {
            lblError.Text = entry.Length == 0 ? "Please enter a number or JID." : "\"" + entry + "\" is not a valid number or JID.";
            txtJid.Focus();
            return;
        }
        _client.AddContact(jid, txtNick.Text.Trim(), "Contacts");
        // Setting DialogResult lets a ShowDialog caller see OK. Cancel comes from the Cancel
        // button's own DialogResult.
        DialogResult = DialogResult.OK;
        Close();
    }
}
