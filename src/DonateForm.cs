/*
 * Builds a fixed-size modal dialog with one wrapped text label and a Close button; it reads and
 * saves nothing. Close is both AcceptButton and CancelButton, so Enter and Escape dismiss it, and
 * its Cancel result ends ShowDialog.
 */
namespace ICQReborn;

/// <summary>Help > "Support": how to support the service, with a Close button.</summary>
public class DonateForm : Form
{
    public DonateForm()
    {
        Text = "Support";
        ClientSize = new Size(340, 170);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Tahoma", 8.25f);

        var btnClose = new Button { Text = "Close", Location = new Point(253, 134), Size = new Size(75, 26), DialogResult = DialogResult.Cancel };
        // The label has a fixed size instead of AutoSize, so the long text wraps within 316
        // pixels.
        Controls.Add(new Label
        {
            Text = "♥ Thank you for using the messenger!\n\n" +
                   "The service is free and run by volunteers. You can support it by inviting your " +
                   "friends, reporting bugs through Help → Send Feedback, and donating through the " +
                   "web portal at messenger.example.",
            Location = new Point(12, 12),
            Size = new Size(316, 110),
        });
        Controls.Add(btnClose);
        AcceptButton = btnClose;
        CancelButton = btnClose;
    }
}
