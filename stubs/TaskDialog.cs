// Stand-in for the TaskDialog types of newer WinForms, which net48 lacks: a plain form that
// shows the page's caption, heading, text, icon and buttons and returns the button clicked.
// Only the members the program calls.
namespace System.Windows.Forms;

public enum TaskDialogStartupLocation { CenterScreen, CenterOwner }

public sealed class TaskDialogIcon
{
    public static readonly TaskDialogIcon None = new(null);
    public static readonly TaskDialogIcon Information = new(SystemIcons.Information);
    public static readonly TaskDialogIcon Warning = new(SystemIcons.Warning);
    public static readonly TaskDialogIcon Error = new(SystemIcons.Error);
    internal Icon? Icon { get; }
    private TaskDialogIcon(Icon? icon) => Icon = icon;
}

public class TaskDialogButton
{
    public string Text { get; set; }
    public bool Enabled { get; set; }
    public bool AllowCloseDialog { get; set; }

    public TaskDialogButton(string text, bool enabled = true, bool allowCloseDialog = true)
    {
        Text = text;
        Enabled = enabled;
        AllowCloseDialog = allowCloseDialog;
    }

    public static TaskDialogButton Cancel => new("Cancel");
}

public class TaskDialogPage
{
    public string? Caption { get; set; }
    public string? Heading { get; set; }
    public string? Text { get; set; }
    public TaskDialogIcon? Icon { get; set; }
    public List<TaskDialogButton> Buttons { get; } = new();
}

public static class TaskDialog
{
    public static TaskDialogButton ShowDialog(IWin32Window owner, TaskDialogPage page,
        TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner)
    {
        using var form = new Form
        {
            Text = page.Caption ?? "",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12),
            StartPosition = startupLocation == TaskDialogStartupLocation.CenterOwner
                ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
        };
        var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 2 };
        if (page.Icon?.Icon is { } icon)
            layout.Controls.Add(new PictureBox { Image = icon.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize }, 0, 0);
        layout.Controls.Add(new Label
        {
            Text = page.Heading ?? "", AutoSize = true, ForeColor = Color.FromArgb(0, 51, 153),
            Font = new Font(form.Font.FontFamily, 11f), Margin = new Padding(3, 3, 3, 9),
        }, 1, 0);
        layout.Controls.Add(new Label { Text = page.Text ?? "", AutoSize = true, MaximumSize = new Size(420, 0) }, 1, 1);
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        TaskDialogButton? clicked = null;
        foreach (var b in Enumerable.Reverse(page.Buttons))
        {
            var button = new Button { Text = b.Text, Enabled = b.Enabled, AutoSize = true };
            button.Click += (_, _) => { clicked = b; if (b.AllowCloseDialog) form.Close(); };
            buttons.Controls.Add(button);
        }
        layout.Controls.Add(buttons, 1, 2);
        form.Controls.Add(layout);
        form.ShowDialog(owner);
        // Closing the window without clicking a button returns the page's last button here, or a
        // new Cancel button when the page has none, whereas WinForms' TaskDialog returns its
        // Cancel button.
        return clicked ?? page.Buttons.LastOrDefault() ?? TaskDialogButton.Cancel;
    }
}
