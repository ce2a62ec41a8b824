/*
 * Shows a dialog for reporting a contact and posts the chosen reason, the optional details and, if
 * the box is ticked, recent chat history as JSON to the report endpoint. BuildUI lays out the
 * controls once from the constructor. BtnSubmit_Click gathers the values, sends them and goes back
 * to the UI thread to show the outcome. A success closes the dialog; a failure re-enables the
 * button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Forms;

namespace ICQReborn
{
    /// <summary>
    /// Form for submitting a report about a user
    /// </summary>
    public class ReportForm : Form
    {
        /// <summary>
        /// Provides the reporter's FullJID for the history lookup and for the reporter field.
        /// </summary>
        private readonly XmppClient _client;
        /// <summary>
        /// The reported contact; only the part of BareJID before '@' is shown and sent.
        /// </summary>
        private readonly ContactInfo _contact;
        private readonly ComboBox cmbReason = new();
        private readonly TextBox txtDescription = new();
        private readonly CheckBox chkIncludeHistory = new();
        private readonly Button btnSubmit = new();
        private readonly Button btnCancel = new();
        /// <summary>
        /// Shared by all instances; no timeout is set here, so the client's default applies.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();
        private const string ReportApiUrl = "https://messenger-api.example/api/report";

        public ReportForm(XmppClient client, ContactInfo contact)
        {
            _client = client;
            _contact = contact;
            BuildUI();
        }

        private void BuildUI()
        {
            // Split keeps the text before the first '@', and a JID without '@' is used whole; for
            // example, "12345@host" gives "12345".
            string uin = _contact.BareJID.Split('@')[0];
            Text = "Report UIN " + uin;
            Size = new Size(420, 320);
            MinimumSize = new Size(400, 300);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Font = new Font("Tahoma", 8.25f);
            BackColor = Color.White;
            try
            {
                // The icon is optional: a missing file is skipped and a load error is swallowed,
                // so the default icon stays.
                string icon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icq_main.ico");
                if (File.Exists(icon)) Icon = new Icon(icon);
            }
            catch { }

            var lblTitle = new Label
            {
                Text = "Report UIN " + uin + " (" + _contact.Nickname + ")",
                Font = new Font("Tahoma", 9f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(16, 16)
            };

            var lblReason = new Label
            {
                Text = "Reason:",
                AutoSize = true,
                Location = new Point(16, 50)
            };

            cmbReason.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbReason.Items.AddRange(new object[] { "Spam", "Harassment", "Inappropriate content", "Fake/impersonation", "Other" });
            // Because the first entry is preselected, cmbReason.Text is never empty on submit.
            cmbReason.SelectedIndex = 0;
            cmbReason.Location = new Point(16, 68);
            cmbReason.Size = new Size(375, 24);

            var lblDetails = new Label
            {
                Text = "Additional details (optional):",
                AutoSize = true,
                Location = new Point(16, 104)
            };

            txtDescription.Multiline = true;
            txtDescription.Location = new Point(16, 122);
            txtDescription.Size = new Size(375, 72);
            txtDescription.BorderStyle = BorderStyle.FixedSingle;
            txtDescription.MaxLength = 1000;
            txtDescription.ScrollBars = ScrollBars.Vertical;

            chkIncludeHistory.Text = "Include last 50 messages with this contact";
            chkIncludeHistory.Location = new Point(16, 208);
            chkIncludeHistory.AutoSize = true;
            chkIncludeHistory.Checked = true;

            btnSubmit.Text = "Submit Report";
            btnSubmit.Size = new Size(116, 28);
            btnSubmit.Location = new Point(163, 248);
            btnSubmit.Font = new Font("Tahoma", 8.25f, FontStyle.Bold);
            btnSubmit.Click += BtnSubmit_Click;

            btnCancel.Text = "Cancel";
            btnCancel.Size = new Size(80, 28);
            btnCancel.Location = new Point(288, 248);
            btnCancel.Click += (s, e) => Close();

            Controls.AddRange(new Control[]
            {
                lblTitle, lblReason, cmbReason, lblDetails, txtDescription,
                chkIncludeHistory, btnSubmit, btnCancel
            });
        }

        private async void BtnSubmit_Click(object? sender, EventArgs e)
        {
            // Disabled first so that a second click cannot send a duplicate report while the
            // request runs.
            btnSubmit.Enabled = false;
            btnSubmit.Text = "Submitting...";
            try
            {
                List<object>? messages = null;
                if (chkIncludeHistory.Checked)
                {
                    // Asks for up to 50 entries for this pair. Each entry becomes a round-trip
                    // ("o") invariant timestamp, the part before '@' of whichever side sent it,
                    // and the body. Cast<object> lets the anonymous items fit the List<object>
                    // variable.
                    messages = HistoryManager.LoadHistory(_client.FullJID, _contact.BareJID, 50)
                        .Select(m => new
                        {
                            ts = m.Timestamp.ToString("o", CultureInfo.InvariantCulture),
                            from = m.IsIncoming ? _contact.BareJID.Split('@')[0] : _client.FullJID.Split('@')[0],
                            body = m.Body
                        })
                        .Cast<object>()
                        .ToList();
                }

                // When the box is unticked, messages stays null and is sent as a null field.
                var payload = new
                {
                    reporter = _client.FullJID.Split('@')[0],
                    reported = _contact.BareJID.Split('@')[0],
                    reason = cmbReason.Text,
                    description = txtDescription.Text.Trim(),
                    client_version = "1.5.1",
                    messages
                };

                // ConfigureAwait(false) lets the rest of the method run off the UI thread, so all
                // control access below goes through Invoke.
                var response = await _http
                    .PostAsJsonAsync(ReportApiUrl, payload)
                    .ConfigureAwait(false);

                // A form closed during the request is not invoked on.
                if (IsDisposed)
                    return;

                Invoke(() =>
                {
                    // Any 2xx status counts as submitted; the response body is not read.
                    if (response.IsSuccessStatusCode)
                    {
                        MessageBox.Show(
                            "Your report has been submitted.\n" +
                            "Thank you for helping keep ICQ Reborn safe.",
                            "Report Submitted",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                        Close();
                    }
                    else
                    {
                        MessageBox.Show(
                            "Could not submit the report. Please try again later.",
                            "Error",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);

                        btnSubmit.Enabled = true;
                        btnSubmit.Text = "Submit Report";
                    }
                });
            }
            catch (Exception ex)
            {
                // Network failures end here as well; the dialog stays open with the button
                // restored for another try.
                if (IsDisposed)
                    return;

                Invoke(() =>
                {
                    MessageBox.Show(
                        "Could not submit report:\n" + ex.Message,
                        "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    btnSubmit.Enabled = true;
                    btnSubmit.Text = "Submit Report";
                });
            }
        }
    }
}
