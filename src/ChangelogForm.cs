/*
 * Shows a fixed, read-only list of feature bullets under a heading built from the Version
 * constant. ShowIfNew decides whether to show it at all. It compares Version with the version
 * stored in SettingsManager, stores the new one, and only then opens the dialog modally.
 */
namespace ICQReborn;

/// <summary>Help > "What's New": what this version brings; shown once after an update.</summary>
public class ChangelogForm : Form
{
    /// <summary>
    /// Compared with SettingsManager.ChangelogSeenVersion, so changing this string makes ShowIfNew
    /// show the dialog once more.
    /// </summary>
    public const string Version = "1.5.1";

    public ChangelogForm()
    {
        Text = "What's New";
        ClientSize = new Size(380, 260);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Tahoma", 8.25f);

        var btnClose = new Button { Text = "Close", Location = new Point(293, 224), Size = new Size(75, 26), DialogResult = DialogResult.Cancel };
        Controls.Add(new Label { Text = "What's new in version " + Version, Location = new Point(12, 12), AutoSize = true, Font = new Font("Tahoma", 10f, FontStyle.Bold) });
        Controls.Add(new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, TabStop = false,
            Location = new Point(12, 40), Size = new Size(356, 176),
            Text = string.Join(Environment.NewLine,
                "• Channels with sub-channels, moderators, timed kicks and ban lists",
                "• Bold, italic and font size in chat messages",
                "• Delivery receipts and typing notifications",
                "• Send files and paste images into a chat",
                "• Spell checking in the chat input",
                "• Contact notes, alerts and blocking",
                "• Export chat logs as text or HTML"),
        });
        Controls.Add(btnClose);
        // The Close button is both the Enter and the Escape target, and its Cancel result ends
        // ShowDialog.
        AcceptButton = btnClose;
        CancelButton = btnClose;
    }

    /// <summary>Shows the changelog once per version: when the version last seen differs.</summary>
    public static void ShowIfNew(IWin32Window owner)
    {
        if (SettingsManager.ChangelogSeenVersion == Version) return;
        // It is stored before the dialog opens, so the version counts as seen once shown, however
        // the dialog is dismissed.
        SettingsManager.ChangelogSeenVersion = Version;
        using var form = new ChangelogForm();
        form.ShowDialog(owner);
    }
}
