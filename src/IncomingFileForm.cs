using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ICQReborn;

/// <summary>
/// Notification form that appears when a contact sends you a file.
/// Shows filename, size and sender; the user chooses where to save.
/// </summary>
public class IncomingFileForm : Form
{
    private readonly Label _lblFrom;
    private readonly Label _lblFile;
    private readonly Label _lblSize;
    private readonly Label _lblStatus;
    private readonly ProgressBar _progress;
    private readonly Button _btnSave;
    private readonly Button _btnCancel;

    private readonly string _fromNick;
    private readonly string _fileName;
    private readonly long _fileSize;
    private readonly string _url;

    public IncomingFileForm(string fromNick, string fileName, long fileSize, string url)
    {
        _fromNick = fromNick;
        _fileName = fileName;
        _fileSize = fileSize;
        _url = url;

        // Form setup
        Text = "Incoming File — ICQ Reborn";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        Font = new Font("Tahoma", 8.25f);
        BackColor = System.Drawing.Color.FromArgb(240, 242, 248);
        ClientSize = new System.Drawing.Size(360, 210);

        try
        {
            // The icon is optional. A missing or unreadable file leaves the default icon instead
            // of failing the form.
            string icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icq_main.ico");
            if (File.Exists(icoPath))
                Icon = new Icon(icoPath);
        }
        catch { /* ignore icon load errors */ }

        // ---- Header panel with gradient ----
        var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 52 };
        // The gradient is repainted on every Paint. The header labels use a transparent back
        // colour so it shows through them.
        pnlHeader.Paint += (_, e) =>
        {
            using var brush = new LinearGradientBrush(
                pnlHeader.ClientRectangle,
                System.Drawing.Color.FromArgb(55, 105, 195),
                System.Drawing.Color.FromArgb(30, 65, 145),
                LinearGradientMode.Horizontal);
            e.Graphics.FillRectangle(brush, pnlHeader.ClientRectangle);
        };

        var lblTitle = new Label
        {
            Text = "📎  Incoming File",
            Font = new Font("Tahoma", 12f, System.Drawing.FontStyle.Bold),
            ForeColor = System.Drawing.Color.White,
            BackColor = System.Drawing.Color.Transparent,
            Location = new System.Drawing.Point(12, 8),
            AutoSize = true
        };

        var lblSub = new Label
        {
            Text = "A contact wants to send you a file.",
            Font = new Font("Tahoma", 7.5f, System.Drawing.FontStyle.Italic),
            ForeColor = System.Drawing.Color.FromArgb(210, 220, 245),
            BackColor = System.Drawing.Color.Transparent,
            Location = new System.Drawing.Point(14, 33),
            AutoSize = true
        };

        pnlHeader.Controls.AddRange(new Control[] { lblTitle, lblSub });

        // ---- Info panel ----
        var pnlInfo = new Panel { Location = new System.Drawing.Point(0, 52), Size = new System.Drawing.Size(360, 158) };

        _lblFrom = MakeRow("From:", fromNick, 16);
        _lblFile = MakeRow("File:", TruncateName(fileName, 38), 38);
        _lblSize = MakeRow("Size:", FormatFileSize(fileSize), 60);
        _lblStatus = new Label
        {
            Text = "Save the file to your computer.",
            Location = new System.Drawing.Point(12, 84),
            Size = new System.Drawing.Size(336, 18),
            ForeColor = System.Drawing.Color.FromArgb(80, 80, 80),
            Font = new Font("Tahoma", 7.5f, System.Drawing.FontStyle.Italic)
        };

        _progress = new ProgressBar
        {
            Location = new System.Drawing.Point(12, 106),
            Size = new System.Drawing.Size(336, 14),
            Visible = false,
            Style = ProgressBarStyle.Continuous
        };

        _btnSave = new Button
        {
            Text = "Save File",
            Location = new System.Drawing.Point(160, 128),
            Size = new System.Drawing.Size(88, 26)
        };
        _btnSave.Click += OnSaveClicked;

        _btnCancel = new Button
        {
            Text = "Cancel",
            Location = new System.Drawing.Point(256, 128),
            Size = new System.Drawing.Size(72, 26)
        };
        _btnCancel.Click += (_, _) => Close();

        pnlInfo.Controls.AddRange(new Control[]
        {
            _lblFrom, _lblFile, _lblSize, _lblStatus, _progress,
            _btnSave, _btnCancel
        });

        Controls.AddRange(new Control[] { pnlHeader, pnlInfo });

        // Enter triggers Save File and Esc triggers Cancel.
        AcceptButton = _btnSave;
        CancelButton = _btnCancel;
    }

    // -------------------------------------------------------------------------

    private void OnSaveClicked(object? sender, EventArgs e)
    {
        // Hide form while dialog is open
        Hide();

        // Run SaveFileDialog on a thread with STA apartment state
        // so WinForms can access it when called from a Task (which uses ThreadPool = MTA by default)
        string? savePath = null;
        // The dialog runs on its own STA thread because a common dialog needs STA. Join blocks the
        // UI thread until the dialog closes, so the form cannot be used meanwhile.
        var thread = new Thread(() =>
        {
            using var dlg = new SaveFileDialog
            {
                Title = "Save file as…",
                FileName = _fileName,
                Filter = "All Files|*.*"
            };
            if (dlg.ShowDialog() == DialogResult.OK)
                savePath = dlg.FileName;
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // savePath is written on the dialog thread. It is read only after Join, so the value set
        // there is visible here.
        thread.Join();

        Show();

        // A null path means the user dismissed the dialog. The form stays open with both buttons
        // still enabled.
        if (savePath == null)
            return;

        // Both buttons stay disabled until a completion or failure handler runs. Each of those
        // paths re-enables Cancel and relabels it "Close".
        _btnSave.Enabled = false;
        _btnCancel.Enabled = false;
        _progress.Visible = true;
        _progress.Value = 0;
        SetStatus("Downloading…", System.Drawing.Color.FromArgb(40, 80, 160));

        // Download on background thread
        Task.Run(() =>
        {
            try
            {
                using var wc = new WebClient();
                // These events are raised off the UI thread, so every control update goes through
                // SafeInvoke.
                wc.DownloadProgressChanged += (_, ev) =>
                    SafeInvoke(() =>
                    {
                        if (_btnCancel.Enabled) return;  // a late report must not cover the final status
                        _progress.Value = ev.ProgressPercentage;
                        SetStatus($"Downloading… {ev.ProgressPercentage}%", System.Drawing.Color.FromArgb(40, 80, 160));
                    });
                wc.DownloadFileCompleted += (_, ev) =>
                    SafeInvoke(() =>
                    {
                        // A non-null Error marks a failed download. Success is the only path that
                        // forces the bar to 100.
                        if (ev.Error != null)
                        {
                            SetStatus("✗ Download failed: " + ev.Error.Message, System.Drawing.Color.FromArgb(180, 40, 40));
                            _btnCancel.Enabled = true;
                            _btnCancel.Text = "Close";
                        }
                        else
                        {
                            _progress.Value = 100;
                            SetStatus("✓ File saved successfully.", System.Drawing.Color.FromArgb(30, 130, 60));
                            _btnCancel.Enabled = true;
                            _btnCancel.Text = "Close";
                        }
                    });
                // DownloadFileAsync returns at once and reports through the two events above. The
                // catch only sees errors thrown synchronously, such as an invalid URI in new Uri.
                wc.DownloadFileAsync(new Uri(_url), savePath);
            }
            catch (Exception ex)
            {
                SafeInvoke(() =>
                {
                    SetStatus("✗ " + ex.Message, System.Drawing.Color.FromArgb(180, 40, 40));
                    _btnCancel.Enabled = true;
                    _btnCancel.Text = "Close";
                });
            }
        });
    }

    // -------------------------------------------------------------------------

    private static Label MakeRow(string key, string value, int top) =>
        new Label
        {
            Text = $"{key,-6} {value}",
            Location = new System.Drawing.Point(12, top),
            Size = new System.Drawing.Size(336, 18),
            Font = new Font("Tahoma", 8.25f),
            ForeColor = System.Drawing.Color.FromArgb(30, 30, 30)
        };

    private void SetStatus(string text, System.Drawing.Color color)
    {
        _lblStatus.Text = text;
        _lblStatus.ForeColor = color;
    }

    private void SafeInvoke(Action a)
    {
        // If the form is already closed or has no handle, the update is dropped. Invoke cannot be
        // called on such a control.
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired) Invoke(a);
        else a();
    }

    private static string FormatFileSize(long bytes)
    {
        // Units step by 1024 with one decimal place. For example, 1536 gives "1.5 KB" and 5242880
        // gives "5.0 MB". Sizes of a gigabyte or more are still shown in MB.
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024):F1} MB";
    }

    private static string TruncateName(string name, int max) =>
        name.Length > max ? "…" + name[^(max - 1)..] : name;
}
