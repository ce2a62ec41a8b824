// Stand-ins for members of newer .NET that net48 lacks, written as C# 14 extension members so
// the calling lines stay as they are: TextBox.PlaceholderText and Environment.TickCount64.
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace System.Windows.Forms;

public static class NewerMembers
{
    // One grey hint label per text box, laid over it while the box is empty.
    private static readonly ConditionalWeakTable<TextBox, Label> Hints = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Hints.TryGetValue(box, out var hint) ? hint.Text : "";
            set
            {
                if (!Hints.TryGetValue(box, out var hint))
                {
                    hint = new Label { ForeColor = SystemColors.GrayText, BackColor = Color.Transparent, AutoSize = true, Location = new Point(1, 1), Cursor = Cursors.IBeam };
                    hint.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                    box.FontChanged += (_, _) => hint.Font = box.Font;
                    box.Controls.Add(hint);
                    Hints.Add(box, hint);
                }
                hint.Font = box.Font;
                hint.Text = value;
                hint.Visible = box.TextLength == 0;
            }
        }
    }

    extension(Environment)
    {
        /// <summary>Milliseconds of a monotonic clock, as a 64-bit count that does not wrap.</summary>
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
    }
}
