/*
 * Checks that an address and a password were typed, completes a bare number with
 * RegisterForm.XmppDomain, and starts the client's Connect on a worker task. The outcome returns
 * only through the client's Connected, AuthenticationFailed and ErrorOccurred events. The form
 * subscribes to these in its constructor and drops them when closed. Each handler is marshalled to
 * the UI thread and acts only while a sign-in is pending. Success saves the identity, initialises
 * history for that JID, raises SignedIn and closes the form.
 */
namespace ICQReborn;

/// <summary>
/// The first window: number or JID and password, Sign In, and "Create New Account...". Signing
/// in runs XmppClient.Connect off the UI thread; failures are shown here and the user can retry.
/// </summary>
public class SignInForm : Form
{
    public const string ServerHost = "xmpp.messenger.example";
    public const int ServerPort = 5222;

    private readonly XmppClient _client;
    private readonly TextBox txtUser = new() { Location = new Point(16, 34), Size = new Size(248, 22) };
    private readonly TextBox txtPassword = new() { Location = new Point(16, 82), Size = new Size(248, 22), UseSystemPasswordChar = true };
    private readonly Label lblStatus = new() { Location = new Point(16, 112), Size = new Size(248, 44), ForeColor = Color.FromArgb(200, 30, 30) };
    private readonly Button btnSignIn = new() { Text = "Sign In", Location = new Point(164, 160), Size = new Size(100, 26) };
    /// <summary>
    /// Set through SetBusy. It gates the event handlers, so client events that arrive with no
    /// sign-in pending, or after success, are ignored.
    /// </summary>
    private bool _signingIn;

    /// <summary>Raised on the UI thread once the client has signed in.</summary>
    public event EventHandler? SignedIn;

    public SignInForm(XmppClient client)
    {
        _client = client;
        Text = "Sign In";
        ClientSize = new Size(280, 226);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Tahoma", 8.25f);

        var lnkRegister = new LinkLabel { Text = "Create New Account...", Location = new Point(16, 198), AutoSize = true };
        lnkRegister.LinkClicked += (_, _) => CreateAccount();
        btnSignIn.Click += (_, _) => SignIn();
        Controls.AddRange(new Control[]
        {
            new Label { Text = "Number or JID:", Location = new Point(16, 16), AutoSize = true }, txtUser,
            new Label { Text = "Password:", Location = new Point(16, 64), AutoSize = true }, txtPassword,
            lblStatus, btnSignIn, lnkRegister,
        });
        AcceptButton = btnSignIn;
        // Prefilled from UINManager.MyUIN, or left empty when that is null.
        txtUser.Text = UINManager.MyUIN ?? "";

        _client.Connected += OnConnected;
        _client.AuthenticationFailed += OnFailed;
        _client.ErrorOccurred += OnFailed;
        FormClosed += (_, _) =>
        {
            _client.Connected -= OnConnected;
            _client.AuthenticationFailed -= OnFailed;
            _client.ErrorOccurred -= OnFailed;
        };
    }

    private void CreateAccount()
    {
        using var register = new RegisterForm();
        register.ShowDialog(this);
        if (string.IsNullOrEmpty(register.RegisteredJID)) return;
        txtUser.Text = register.RegisteredJID;
        txtPassword.Text = register.RegisteredPassword;
    }

    private void SignIn()
    {
        string user = txtUser.Text.Trim();
        string password = txtPassword.Text;
        if (user.Length == 0 || password.Length == 0)
        {
            lblStatus.Text = user.Length == 0 ? "Please enter your number or JID." : "Please enter your password.";
            return;
        }
        // For example, 12345 becomes 12345@ plus RegisterForm.XmppDomain. The domain argument
        // below is cut at '/', so a typed resource does not reach it.
        string jid = user.Contains('@') ? user : user + "@" + RegisterForm.XmppDomain;
        string[] parts = jid.Split('@');
        SetBusy(true, "Signing in...");
        // Connect runs on the thread pool so the window stays responsive. Its outcome arrives only
        // through the subscribed events.
        Task.Run(() => _client.Connect(ServerHost, ServerPort, parts[0], password, "desktop", parts[1].Split('/')[0]));
    }

    private void SetBusy(bool busy, string status)
    {
        _signingIn = busy;
        btnSignIn.Enabled = txtUser.Enabled = txtPassword.Enabled = !busy;
        lblStatus.ForeColor = busy ? Color.FromArgb(60, 60, 100) : Color.FromArgb(200, 30, 30);
        lblStatus.Text = status;
    }

    private void OnUi(Action action)
    {
        if (IsHandleCreated && !IsDisposed) BeginInvoke(action);
    }

    private void OnFailed(object sender, string reason) => OnUi(() =>
    {
        if (!_signingIn) return;
        // A refused password leaves the stream open; close it so nothing retries with it.
        _client.Disconnect();
        SetBusy(false, reason);
    });

    private void OnConnected(object? sender, EventArgs e) => OnUi(() =>
    {
        if (!_signingIn) return;
        string jid = txtUser.Text.Trim();
        // The JID is rebuilt from the text box the same way SignIn built it, since it is not kept
        // between the two steps.
        if (!jid.Contains('@')) jid += "@" + RegisterForm.XmppDomain;
        UINManager.SaveMyUIN(jid.Split('@')[0], jid);
        HistoryManager.Initialize(jid);
        // Cleared before SignedIn and Close, so a late failure event no longer disconnects the
        // signed-in client.
        _signingIn = false;
        SignedIn?.Invoke(this, EventArgs.Empty);
        Close();
    });
}
