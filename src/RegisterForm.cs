/*
 * Runs a sign-up dialog that reserves a number from the web API, lets the user keep it, fetch
 * another or type their own, and then posts the registration together with the reservation token.
 * ReserveUINAsync is the only method that writes _currentUIN and _currentToken. The text box
 * handlers clear the token whenever the user edits the number, so Register_Click must re-reserve
 * the typed number before DoRegisterAsync sends it. The _reserving and _registering flags keep the
 * two network flows from overlapping, and UI changes made after an await go through SafeInvoke.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace ICQReborn
{
    public class RegisterForm : Form
    {
        /// <summary>
        /// Base address of the endpoints; "/reserve-uin" and "/register" are appended to it.
        /// </summary>
        private const string ApiBase    = "https://messenger-api.example/api";
        /// <summary>
        /// Appended after '@' to a registered number to build RegisteredJID.
        /// </summary>
        internal const string XmppDomain = "203.0.113.10";

        private readonly TextBox  txtUIN      = new TextBox();
        private readonly Label    lblUINHint  = new Label();
        private readonly Label    lblStatus   = new Label();
        private readonly TextBox  txtPassword = new TextBox();
        private readonly TextBox  txtConfirm  = new TextBox();
        private readonly TextBox  txtEmail    = new TextBox();
        private readonly Button   btnRegister = new Button();
        private readonly Button   btnGen      = new Button();
        private readonly Panel    pnlHeader   = new Panel();
        /// <summary>
        /// Set by Register_Click just before DoRegisterAsync starts, and cleared by Success, Fail
        /// or the continuation in Register_Click; while it is set, further Register clicks are
        /// ignored.
        /// </summary>
        private bool              _registering = false;
        /// <summary>
        /// True for the whole of ReserveUINAsync, across its awaits; a second call returns at once,
        /// and Register_Click refuses to run while it is set.
        /// </summary>
        private bool              _reserving   = false;
        /// <summary>
        /// Raised only around each programmatic write to txtUIN.Text and lowered right after, so
        /// both TextChanged handlers see it synchronously during that write.
        /// </summary>
        private bool              _fetchingUIN = false;   // suppress TextChanged hint clearing during programmatic set
        /// <summary>
        /// The number the current token was issued for; Register_Click compares the typed text with
        /// it to decide whether a new reservation is needed.
        /// </summary>
        private string            _currentUIN  = "";
        /// <summary>
        /// Sent with the registration request; an empty value means the number in the box has not
        /// been confirmed by the server since the last user edit.
        /// </summary>
        private string            _currentToken= "";
        /// <summary>
        /// Set only by Success; a non-empty value also tells the continuation in Register_Click to
        /// keep the button disabled.
        /// </summary>
        public  string RegisteredJID      { get; private set; } = "";
        public  string RegisteredPassword { get; private set; } = "";

        /// <summary>
        /// One client shared by every instance; a request that runs past 15 seconds throws, and the
        /// catch blocks show that as an "Error: " message.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _http = new System.Net.Http.HttpClient
            { Timeout = System.TimeSpan.FromSeconds(15) };

        public RegisterForm()
        {
            // BuildUI must run first so the controls exist. The reservation is started without
            // awaiting it; SafeInvoke skips updates until the window handle exists, so the
            // placeholder set in BuildUI stays until a later update arrives.
            BuildUI();
            // Fetch a UIN automatically as soon as the form opens
            _ = ReserveUINAsync();
        }

        // ── Reserve a UIN from the server ─────────────────────────────────
        /// <param name="requestedUin">If non-null, the user's typed UIN — the server returns
        /// an error if it is taken or invalid, and this method leaves the current token intact.</param>
        private async System.Threading.Tasks.Task ReserveUINAsync(string? requestedUin = null)
        {
            // Re-entry guard: a call made while another reservation is running returns without a
            // request, so a caller that awaits it gets no new token.
            if (_reserving) return;
            _reserving = true;
            // Both buttons stay disabled until the request ends. The placeholder is written with
            // _fetchingUIN raised, so the digit filter does not strip it and the token is not
            // cleared.
            SafeInvoke(() => {
                btnGen.Enabled     = false;
                btnRegister.Enabled = false;
                _fetchingUIN = true;
                txtUIN.Text  = requestedUin != null ? "Checking…" : "…";
                _fetchingUIN = false;
                lblUINHint.Text = "";
            });
            try
            {
                HttpResponseMessage resp;
                // With a typed number the body asks for that number; without one the POST has no
                // body and the response supplies the number.
                if (requestedUin != null)
                {
                    string body = JsonSerializer.Serialize(new { uin = requestedUin });
                    using var content = new StringContent(body, Encoding.UTF8, "application/json");
                    resp = await _http.PostAsync($"{ApiBase}/reserve-uin", content);
                }
                else
                {
                    resp = await _http.PostAsync($"{ApiBase}/reserve-uin", null);
                }
                string json = await resp.Content.ReadAsStringAsync();

                // On an HTTP error, an "error" string in a JSON body replaces the generic message;
                // an unparsable body or a missing field keeps the generic text. _currentUIN and
                // _currentToken are not touched on this path.
                if (!resp.IsSuccessStatusCode)
                {
                    string msg = "Could not get an ICQ number. Please try again.";
                    try {
                        using var j = JsonDocument.Parse(json);
                        msg = j.RootElement.GetProperty("error").GetString() ?? msg;
                    } catch { }
                    SafeInvoke(() => {
                        _fetchingUIN = true;
                        txtUIN.Text  = "";
                        _fetchingUIN = false;
                        lblUINHint.Text = msg;
                        btnGen.Enabled     = true;
                        btnRegister.Enabled = true;
                    });
                    return;
                }

                // A success body without "uin" or "token" makes GetProperty throw, and the outer
                // catch reports it as an error; a JSON null becomes an empty string.
                using var doc = JsonDocument.Parse(json);
                _currentUIN   = doc.RootElement.GetProperty("uin").GetString()   ?? "";
                _currentToken = doc.RootElement.GetProperty("token").GetString() ?? "";

                // The number is written with the flag raised so the token just stored survives,
                // and it is selected so that typing replaces it.
                SafeInvoke(() => {
                    _fetchingUIN = true;
                    txtUIN.Text  = _currentUIN;
                    txtUIN.SelectAll();
                    _fetchingUIN = false;
                    lblUINHint.Text = requestedUin != null
                        ? "✓ Number " + _currentUIN + " is available — create your account below!"
                        : "Edit this number or click 🎲 for a different one.";
                    btnGen.Enabled     = true;
                    btnRegister.Enabled = true;
                });
            }
            catch (Exception ex)
            {
                // Network failures, timeouts and malformed success bodies end here: the box is
                // emptied and the exception text is shown as the hint.
                SafeInvoke(() => {
                    _fetchingUIN = true;
                    txtUIN.Text  = "";
                    _fetchingUIN = false;
                    lblUINHint.Text = "Error: " + ex.Message;
                    btnGen.Enabled     = true;
                    btnRegister.Enabled = true;
                });
            }
            finally { _reserving = false; }
        }

        // ── Full async registration flow ──────────────────────────────────
        private async System.Threading.Tasks.Task DoRegisterAsync(string password, string email)
        {
            // Continuations here resume on the UI thread, so SafeInvoke normally runs the action
            // inline.
            SafeInvoke(() => SetStatus("Creating your account…", false));
            // Get New Number may replace _currentUIN while the request is out.
            string uin = _currentUIN;

            try
            {
                // Queue registration on the server
                string body = JsonSerializer.Serialize(new
                    { uin, token = _currentToken, password, email });

                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                // Number, token, password and email go in one JSON body. Whether the call
                // succeeded is decided only by the HTTP status.
                var resp = await _http.PostAsync($"{ApiBase}/register", content);
                string json = await resp.Content.ReadAsStringAsync();
                if (resp.IsSuccessStatusCode)
                {
                    // "queued" stays false if the body is not JSON, lacks the field or holds a
                    // non-boolean, so a plain success shows only the normal message.
                    bool queued = false;
                    try
                    {
                        using var j = JsonDocument.Parse(json);
                        queued = j.RootElement.GetProperty("queued").GetBoolean();
                    }
                    catch { }

                    // Success records the account and starts the close timer, including when the
                    // account is only queued.
                    Success(uin, password);
                    // After Success, whose "Account created" text would hide it.
                    if (queued)
                    {
                        SafeInvoke(() => SetStatus(
                            $"✓ ICQ number {uin} reserved! We'll finish setup shortly — check back in a few minutes.",
                            false));
                    }
                }
                else
                {
                    string errMsg = "Registration failed. Please try again.";
                    try
                    {
                        using var j = JsonDocument.Parse(json);
                        errMsg = j.RootElement.GetProperty("error").GetString() ?? errMsg;
                    }
                    catch { }

                    // HTTP 409: a new reservation without a requested number replaces the number
                    // in the box. The method returns without calling Fail, so the continuation in
                    // Register_Click re-enables the button.
                    if (resp.StatusCode == System.Net.HttpStatusCode.Conflict)
                    {
                        // Token was already claimed; request a fresh one
                        SafeInvoke(() => SetStatus(errMsg, true));
                        await ReserveUINAsync();
                        return;   // user must click Register again; new token is ready
                    }
                    // Any other failing status shows the server's error or the generic text and
                    // re-enables the button.
                    Fail(errMsg);
                }
            }
            catch (Exception ex)
            {
                // Transport errors and timeouts become a status message; Fail also clears
                // _registering.
                Fail("Error: " + ex.Message);
            }
        }

        // ── Form construction ─────────────────────────────────────────────
        private void BuildUI()
        {
            // Fixed-size dialog; every child position below is an absolute pixel offset laid out
            // for this size.
            Text            = "Create New Account";
            Size            = new Size(370, 428);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            StartPosition   = FormStartPosition.CenterParent;
            BackColor       = Color.FromArgb(248, 248, 248);
            Font            = new Font("Tahoma", 8.25f);

            // Green header bar
            pnlHeader.Size     = new Size(370, 70);
            pnlHeader.Location = Point.Empty;
            pnlHeader.Paint   += Header_Paint;

            var accent = new Panel
            {
                Location  = new Point(0, 70),
                Size      = new Size(370, 2),
                BackColor = Color.FromArgb(0, 130, 60),
            };

            // Leaves a 20-pixel margin on each side and gives the width of full-row controls.
            int fw = ClientSize.Width - 40;

            var lblSub = new Label
            {
                Text      = "Your ICQ number is ready below. Keep it or type your original number.",
                Location  = new Point(20, 82),
                Size      = new Size(fw, 20),
                ForeColor = Color.FromArgb(80, 80, 110),
                Font      = new Font("Tahoma", 7.5f, FontStyle.Italic),
            };
            Label lblUIN = new Label
            {
                Text      = "Your ICQ Number:",
                Location  = new Point(20, 108),
                AutoSize  = true,
                Font      = new Font("Tahoma", 8f, FontStyle.Bold),
                ForeColor = Color.FromArgb(60, 60, 80),
            };

            txtUIN.Location    = new Point(20, 124);
            txtUIN.Size        = new Size(180, 30);
            txtUIN.BorderStyle = BorderStyle.FixedSingle;
            txtUIN.Font        = new Font("Tahoma", 16f, FontStyle.Bold);
            txtUIN.ForeColor   = Color.FromArgb(0, 70, 160);
            // Ten characters matches the upper bound of the 5–10 digit check in Register_Click.
            txtUIN.MaxLength   = 10;
            txtUIN.Text        = "…";   // placeholder while fetching
            // Allow digits and Backspace only; strip any pasted non-digit characters on TextChanged
            txtUIN.KeyPress  += (_, e) => { if (!char.IsDigit(e.KeyChar) && e.KeyChar != '\b') e.Handled = true; };
            // Removes non-digits that reach the text other than by typing, for example a paste. If
            // the text becomes "12a3" with the caret at 4, it is reset to "123" with the caret at
            // 3; subtracting one assumes a single character was removed. Setting Text here raises
            // TextChanged again, and that call finds only digits.
            txtUIN.TextChanged += (_, _) => {
                // The program's own writes ("…", "Checking…" while loading) are left as they are.
                if (_fetchingUIN) return;
                var only = new string(txtUIN.Text.Where(char.IsDigit).ToArray());
                if (only != txtUIN.Text) {
                    int pos = txtUIN.SelectionStart;
                    txtUIN.Text = only;
                    txtUIN.SelectionStart = Math.Max(0, pos - 1);
                }
            };
            // Clear token hint when user edits the UIN so stale token isn't used on Register
            txtUIN.TextChanged += (_, _) => {
                // Runs only for user edits. Because the token is emptied, Register_Click
                // re-reserves even when the edited digits end up equal to _currentUIN.
                if (!_fetchingUIN) { _currentToken = ""; lblUINHint.Text = ""; }
            };
            txtUIN.GotFocus  += (_, _) => txtUIN.SelectAll();

            // 🎲 button next to the UIN box — fetch a fresh random number
            btnGen.Text      = "🎲 Get New Number";
            btnGen.Location  = new Point(208, 129);
            btnGen.Size      = new Size(138, 24);
            btnGen.FlatStyle = FlatStyle.Flat;
            btnGen.BackColor = Color.FromArgb(230, 235, 250);
            btnGen.FlatAppearance.BorderColor = Color.FromArgb(180, 185, 220);
            btnGen.Cursor    = Cursors.Hand;
            btnGen.Font      = new Font("Tahoma", 7.5f);
            // The _reserving check avoids starting a task that would return at once.
            btnGen.Click    += (_, _) => { if (!_reserving) _ = ReserveUINAsync(); };

            lblUINHint.Location  = new Point(20, 158);
            lblUINHint.Size      = new Size(fw, 18);
            lblUINHint.Font      = new Font("Tahoma", 7f, FontStyle.Italic);
            lblUINHint.ForeColor = Color.FromArgb(100, 100, 140);

            Label lblPass = MkLabel("Password:", 20, 180);
            txtPassword.Location    = new Point(20, 196);
            txtPassword.Size        = new Size(fw, 22);
            txtPassword.BorderStyle = BorderStyle.FixedSingle;
            txtPassword.PasswordChar = '*';

            Label lblConf = MkLabel("Confirm Password:", 20, 224);
            txtConfirm.Location    = new Point(20, 240);
            txtConfirm.Size        = new Size(fw, 22);
            txtConfirm.BorderStyle = BorderStyle.FixedSingle;
            txtConfirm.PasswordChar = '*';

            Label lblEmail = MkLabel("Email (optional):", 20, 268);
            txtEmail.Location    = new Point(20, 284);
            txtEmail.Size        = new Size(fw, 22);
            txtEmail.BorderStyle = BorderStyle.FixedSingle;

            // Shared by SetStatus, Success and Fail; it starts red and each message sets its own
            // colour.
            lblStatus.Location  = new Point(20, 310);
            lblStatus.Size      = new Size(fw, 32);
            lblStatus.Font      = new Font("Tahoma", 7.5f);
            lblStatus.ForeColor = Color.Red;

            btnRegister.Text      = "Create Account";
            btnRegister.Size      = new Size(140, 28);
            btnRegister.Location  = new Point(20, 346);
            btnRegister.BackColor = Color.FromArgb(0, 155, 75);
            btnRegister.ForeColor = Color.White;
            btnRegister.FlatStyle = FlatStyle.Flat;
            btnRegister.FlatAppearance.BorderSize = 0;
            btnRegister.Font    = new Font("Tahoma", 8.5f, FontStyle.Bold);
            btnRegister.Cursor  = Cursors.Hand;
            btnRegister.Click  += Register_Click;

            var btnCancel = new Button();
            btnCancel.Text      = "Cancel";
            btnCancel.Size      = new Size(80, 28);
            btnCancel.Location  = new Point(168, 346);
            btnCancel.FlatStyle = FlatStyle.Flat;
            // Closing here leaves RegisteredJID and RegisteredPassword empty.
            btnCancel.Click    += (_, _) => Close();

            Controls.AddRange(new Control[] {
                pnlHeader, accent, lblSub, lblUIN, txtUIN, btnGen, lblUINHint,
                lblPass, txtPassword, lblConf, txtConfirm, lblEmail, txtEmail,
                lblStatus, btnRegister, btnCancel
            });
            // Pressing Enter in any field runs Register_Click.
            AcceptButton = btnRegister;
        }

        private void Header_Paint(object? sender, PaintEventArgs e)
        {
            // Repaints the whole header each time: a vertical green gradient, then the title and
            // subtitle at fixed offsets. The brush and fonts are disposed after each paint.
            using var br = new LinearGradientBrush(pnlHeader.ClientRectangle,
                Color.FromArgb(0, 160, 80), Color.FromArgb(0, 100, 50),
                LinearGradientMode.Vertical);
            e.Graphics.FillRectangle(br, pnlHeader.ClientRectangle);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var fBig = new Font("Tahoma", 16f, FontStyle.Bold);
            e.Graphics.DrawString("Create New Account", fBig, Brushes.White, 14, 8);
            using var fSub = new Font("Tahoma", 8f, FontStyle.Italic);
            using var subBrush = new SolidBrush(Color.FromArgb(200, 240, 215));
            e.Graphics.DrawString("Your number is ready in seconds.", fSub,
                subBrush, 16, 44);
        }

        // ── Register button ───────────────────────────────────────────────
        private async void Register_Click(object? sender, EventArgs e)
        {
            // A click made while the first number is still loading also does nothing.
            if (_registering || _reserving) return;

            string uin      = txtUIN.Text.Trim();
            string password = txtPassword.Text;
            string confirm  = txtConfirm.Text;
            string email    = txtEmail.Text.Trim();

            if (string.IsNullOrEmpty(uin))
            { SetStatus("Please enter or generate an ICQ number.", true); return; }
            // Example: "1234" fails for length, while "12345" and "1234567890" pass.
            if (!System.Text.RegularExpressions.Regex.IsMatch(uin, @"^\d{5,10}$"))
            { SetStatus("Please enter a valid ICQ number (5–10 digits).", true); return; }
            if (password.Length < 6)
            { SetStatus("Password must be at least 6 characters.", true); return; }
            if (password != confirm)
            { SetStatus("Passwords do not match.", true); return; }

            // If the user edited the UIN, re-reserve to get a valid token for this number
            if (uin != _currentUIN || string.IsNullOrEmpty(_currentToken))
            {
                // The typed number differs from the reserved one, or an edit cleared its token, so
                // the typed number is reserved first. If another reservation is already running,
                // the call returns at once and the check below stops the click.
                btnRegister.Enabled = false;
                SetStatus("Checking availability…", false);
                await ReserveUINAsync(uin);   // server confirms the typed number or rejects it
                // ReserveUINAsync sets both fields only when the server accepts the number, so a
                // match here means the typed number now has a fresh token.
                if (uin != _currentUIN || string.IsNullOrEmpty(_currentToken))
                {
                    // Number was taken or still loading — ReserveUINAsync has updated UI
                    btnRegister.Enabled = true;
                    return;
                }
            }

            // From here the button stays disabled until Fail or the continuation below turns it
            // back on, or Success keeps it off.
            _registering        = true;
            btnRegister.Enabled = false;
            SetStatus("Connecting…", false);

            // DoRegisterAsync is not awaited. Its continuation runs on a pool thread, so it goes
            // through SafeInvoke, and it re-enables the button after every outcome except a
            // completed registration, including the 409 path that returns without Fail.
            _ = DoRegisterAsync(password, email).ContinueWith(_ => SafeInvoke(() => {
                if (RegisteredJID.Length > 0) return;   // registered: Success keeps the button off
                _registering        = false;
                btnRegister.Enabled = true;
            }));
        }

        // ── Helpers ───────────────────────────────────────────────────────
        private void Success(string uin, string password)
        {
            // Does nothing once the form is disposed; SafeInvoke adds the handle check.
            if (IsDisposed) return;
            SafeInvoke(() => {
                // For example, number 12345 gives "12345@" followed by XmppDomain. The number is
                // saved through UINManager before the status text changes.
                RegisteredJID      = uin + "@" + XmppDomain;
                RegisteredPassword = password;
                UINManager.SaveMyUIN(uin, RegisteredJID);
                lblStatus.ForeColor = Color.FromArgb(0, 130, 60);
                lblStatus.Text      = "✓ Account created! Your ICQ number is " + uin;
                btnRegister.Enabled = false;
                _registering        = false;
                // A Windows Forms timer ticks on the UI thread; after 2.2 seconds it stops itself
                // and closes the dialog, so the success or queued message is visible briefly.
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 2200 };
                t.Tick += (_, _) => { t.Stop(); Close(); };
                t.Start();
            });
        }

        private void Fail(string msg)
        {
            if (IsDisposed) return;
            SafeInvoke(() => {
                SetStatus(msg, true);
                btnRegister.Enabled = true;
                _registering        = false;
            });
        }

        private void SafeInvoke(Action a)
        {
            // Updates are dropped, not queued, when the form is gone or has no handle yet. From
            // another thread, Invoke blocks until the UI thread has run the action.
            if (IsDisposed || !IsHandleCreated) return;
            if (InvokeRequired) Invoke(a); else a();
        }

        private void SetStatus(string msg, bool isError)
        {
            // Errors are shown in red and progress in blue; Success sets its own green instead.
            lblStatus.ForeColor = isError ? Color.Red : Color.FromArgb(0, 100, 180);
            lblStatus.Text      = msg;
        }

        private static Label MkLabel(string text, int x, int y) => new Label
        {
            Text      = text,
            Location  = new Point(x, y),
            AutoSize  = true,
            ForeColor = Color.FromArgb(60, 60, 80),
        };
    }
}
