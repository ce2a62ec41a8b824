/*
 * Collects a feedback report from the user and posts it as JSON to a fixed web endpoint. The
 * constructor stores the caller's login name, online flag and last error, then BuildUI lays out
 * every control at fixed pixel positions. BtnSubmit_Click validates the subject and message and
 * builds an anonymous payload from the controls and those stored fields. It then posts the payload
 * and reports the outcome in lblStatus, closing the form after a short pause on success. Because
 * the diagnostic values are captured at construction, they describe the connection state when the
 * form was opened, not when Submit is pressed.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ICQReborn;

/// <summary>
/// Lightweight feedback / bug-report form.
/// Sends the JID (login name), optionally a contact email and,
/// when the box is ticked, diagnostic info (on by default).
/// </summary>
public class FeedbackForm : Form
{
    private const string FeedbackApiUrl = "https://feedback.example/api/feedback";

    private readonly string _uin;
    private readonly bool   _isOnline;
    private readonly string _lastError;

    /// <summary>App version reported with the feedback.</summary>
    private static string AppVersion => "1.5.1";

    private readonly ComboBox    cmbType      = new();
    private readonly TextBox     txtSubject   = new();
    private readonly TextBox     txtEmail     = new();
    private readonly RichTextBox rtbMessage   = new();
    private readonly CheckBox    chkDiag      = new();
    private readonly Button      btnSubmit    = new();
    private readonly Button      btnCancel    = new();
    private readonly Label       lblStatus    = new();

    /// <summary>
    /// lastError defaults to an empty string, and that empty string is what the diagnostic block
    /// carries when the caller passes nothing.
    /// </summary>
    public FeedbackForm(string uin, bool isOnline, string lastError = "")
    {
        _uin       = uin;
        _isOnline  = isOnline;
        _lastError = lastError;
        BuildUI();
    }

    // ── UI construction ───────────────────────────────────────────────────────

    private void BuildUI()
    {
        Text          = "Send Feedback — ICQ Reborn";
        Size          = new Size(440, 460);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox   = false;
        MinimizeBox   = false;
        StartPosition = FormStartPosition.CenterParent;
        Font          = new Font("Tahoma", 8.25f);
        BackColor     = Color.FromArgb(248, 248, 252);

        // Header panel
        var header = new Panel
        {
            Dock      = DockStyle.Top,
            Height    = 48,
            BackColor = Color.FromArgb(0, 80, 170)
        };
        var lblTitle = new Label
        {
            Text      = "Send Feedback",
            Font      = new Font("Tahoma", 11f, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize  = false,
            Dock      = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding   = new Padding(14, 0, 0, 0)
        };
        header.Controls.Add(lblTitle);

        // Type
        var lblType = new Label { Text = "Type:", Location = new Point(14, 64), AutoSize = true };
        cmbType.Items.AddRange(new object[] { "Bug", "Feature Request", "General Feedback", "Account Issue" });
        cmbType.SelectedIndex = 0;
        // DropDownList stops free typing, so SelectedItem is normally one of the four entries
        // added above; the payload still falls back to "General Feedback" if it is null.
        cmbType.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbType.Location = new Point(14, 80);
        cmbType.Size     = new Size(200, 22);

        // Subject
        var lblSubject = new Label { Text = "Subject:", Location = new Point(14, 112), AutoSize = true };
        txtSubject.Location = new Point(14, 128);
        txtSubject.Size     = new Size(394, 22);
        txtSubject.MaxLength = 120;

        // Email — optional contact address so admins can actually reply
        var lblEmail = new Label { Text = "Your email (optional — for reply):", Location = new Point(14, 160), AutoSize = true };
        txtEmail.Location    = new Point(14, 176);
        txtEmail.Size        = new Size(394, 22);
        txtEmail.MaxLength   = 200;
        txtEmail.PlaceholderText = "e.g. you@example.com";

        // Message
        var lblMessage = new Label { Text = "Comments:", Location = new Point(14, 208), AutoSize = true };
        rtbMessage.Location   = new Point(14, 224);
        rtbMessage.Size       = new Size(394, 100);
        rtbMessage.BorderStyle = BorderStyle.FixedSingle;
        rtbMessage.Font       = new Font("Tahoma", 8.5f);

        // Diag checkbox — default ON
        chkDiag.Text     = "Include diagnostic information  (app version, OS, connection state)";
        chkDiag.Location = new Point(14, 334);
        chkDiag.Size     = new Size(394, 18);
        chkDiag.Checked  = true;
        chkDiag.Font     = new Font("Tahoma", 7.5f);

        // Status
        lblStatus.Location  = new Point(14, 358);
        lblStatus.Size      = new Size(394, 16);
        lblStatus.Font      = new Font("Tahoma", 7.5f, FontStyle.Italic);
        lblStatus.ForeColor = Color.Gray;

        // Buttons
        btnSubmit.Text      = "Submit";
        btnSubmit.Size      = new Size(86, 26);
        // Submit sits at x = 394 - 72 = 322 and is 86 wide, so its right edge is 408, lining up
        // with the text boxes at 14 + 394 = 408.
        btnSubmit.Location  = new Point(394 - 72, 382);
        btnSubmit.FlatStyle = FlatStyle.Flat;
        btnSubmit.BackColor = Color.FromArgb(0, 100, 200);
        btnSubmit.ForeColor = Color.White;
        btnSubmit.Font      = new Font("Tahoma", 8f, FontStyle.Bold);
        btnSubmit.FlatAppearance.BorderSize = 0;
        btnSubmit.Click    += BtnSubmit_Click;

        btnCancel.Text      = "Cancel";
        btnCancel.Size      = new Size(72, 26);
        // Cancel sits at x = 394 - 72 - 80 = 242 and is 72 wide, ending at 314 and leaving an
        // 8-pixel gap before Submit.
        btnCancel.Location  = new Point(394 - 72 - 80, 382);
        btnCancel.FlatStyle = FlatStyle.Flat;
        btnCancel.DialogResult = DialogResult.Cancel;
        btnCancel.FlatAppearance.BorderColor = Color.FromArgb(180, 180, 200);
        // Making this the CancelButton lets Esc click it; its DialogResult then closes the form
        // when it is shown modally.
        CancelButton = btnCancel;

        // The controls below the header are positioned absolutely from y = 64, just under the
        // 48-pixel docked header, so they never overlap it.
        Controls.AddRange(new Control[]
        {
            header, lblType, cmbType, lblSubject, txtSubject, lblEmail, txtEmail,
            lblMessage, rtbMessage, chkDiag, lblStatus, btnSubmit, btnCancel
        });
    }

    // ── Submit ────────────────────────────────────────────────────────────────

    private async void BtnSubmit_Click(object? sender, EventArgs e)
    {
        // The subject is checked before the message, so only the first missing field is reported.
        // Whitespace-only text counts as empty. Both checks return before the button is disabled,
        // so the user can fix the field and retry at once.
        if (string.IsNullOrWhiteSpace(txtSubject.Text))
        {
            lblStatus.ForeColor = Color.Firebrick;
            lblStatus.Text = "Please enter a subject.";
            txtSubject.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(rtbMessage.Text))
        {
            lblStatus.ForeColor = Color.Firebrick;
            lblStatus.Text = "Please enter a message.";
            rtbMessage.Focus();
            return;
        }

        // Disabling Submit stops a second click from posting twice while the request is in flight.
        // The failure paths re-enable it; the success path leaves it disabled.
        btnSubmit.Enabled     = false;
        btnSubmit.Text        = "Sending...";
        lblStatus.ForeColor   = Color.Gray;
        lblStatus.Text        = "Submitting — please wait...";

        // userEmail is optional — a missing email just means the admin can't reply.
        var payload = new
        {
            uin        = _uin,
            version    = AppVersion,
            os         = GetOsVersion(),
            type       = cmbType.SelectedItem?.ToString() ?? "General Feedback",
            subject    = txtSubject.Text.Trim(),
            userEmail  = string.IsNullOrWhiteSpace(txtEmail.Text) ? null : txtEmail.Text.Trim(),
            message    = rtbMessage.Text.Trim(),
            diag       = chkDiag.Checked ? new { isOnline = _isOnline, lastError = _lastError, state = _isOnline ? "connected" : "disconnected" } : null
        };

        // The payload above sends userEmail as null when the box is blank and diag as null when
        // the checkbox is cleared. The diag state string mirrors _isOnline, for example true gives
        // "connected".
        try
        {
            // A new client is created and disposed for each submission. If the 15-second timeout
            // expires, the request throws, and the catch block reports it as "Could not reach
            // server".
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var response   = await http.PostAsJsonAsync(FeedbackApiUrl, payload);

            // The form may have been closed while the request was in flight;
            // touching its controls then would throw ObjectDisposedException.
            if (IsDisposed) return;

            // A non-success status does not throw here, so it is handled in this branch. For
            // example, a 500 response shows "Server returned 500. Please try again." and
            // re-enables Submit.
            if (response.IsSuccessStatusCode)
            {
                lblStatus.ForeColor = Color.DarkGreen;
                lblStatus.Text      = "✔ Thank you — feedback sent!";
                btnSubmit.Text      = "Sent";
                // The 1.8-second pause lets the user read the confirmation. IsDisposed is checked
                // again because the form may have been closed during the delay.
                await Task.Delay(1800);
                if (!IsDisposed) Close();
            }
            else
            {
                lblStatus.ForeColor = Color.Firebrick;
                lblStatus.Text = $"Server returned {(int)response.StatusCode}. Please try again.";
                btnSubmit.Enabled = true;
                btnSubmit.Text    = "Submit";
            }
        }
        catch (Exception ex)
        {
            // Any exception, including the timeout, ends up here. If the form was closed
            // meanwhile, the handler leaves its disposed controls untouched.
            if (IsDisposed) return;
            lblStatus.ForeColor = Color.Firebrick;
            lblStatus.Text      = "Could not reach server: " + ex.Message;
            btnSubmit.Enabled   = true;
            btnSubmit.Text      = "Submit";
        }
    }

    /// <summary>
    /// If RuntimeInformation.OSDescription throws, the report falls back to Environment.OSVersion,
    /// so an OS string is still sent.
    /// </summary>
    private static string GetOsVersion()
    {
        try { return RuntimeInformation.OSDescription; }
        catch { return Environment.OSVersion.ToString(); }
    }
}
