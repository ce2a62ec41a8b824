using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ICQReborn;

static class UINManager
{
    private static readonly string UinFilePath = Path.Combine(AppConfig.DataDir, "myuin.txt");
    /// <summary>
    /// Keys compare ignoring case, so JIDs that differ only in case share one UIN.
    /// </summary>
    private static readonly Dictionary<string, string> _jidToUin = new(StringComparer.OrdinalIgnoreCase);

    public static string? MyUIN { get; private set; }

    public static void LoadMyUIN()
    {
        try
        {
            // Any read failure is swallowed and leaves MyUIN as it was; Trim drops a trailing
            // newline.
            if (File.Exists(UinFilePath))
                MyUIN = File.ReadAllText(UinFilePath).Trim();
        }
        catch { }
    }

    public static void SaveMyUIN(string uin, string jid)
    {
        // Memory is set before the write, so it holds even if saving fails.
        MyUIN = uin;
        _jidToUin[jid] = uin;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UinFilePath)!);
            File.WriteAllText(UinFilePath, uin);
        }
        catch { }
    }

    public static string? GetUINFromJID(string jid)
    {
        if (_jidToUin.TryGetValue(jid, out var uin))
            return uin;

        // Falls back to the text before the first '@' when numeric: "12345@host" gives "12345",
        // "bob@host" gives null.
        var part = jid.Contains('@') ? jid.Split('@')[0] : jid;
        return long.TryParse(part, out _) ? part : null;
    }

    public static void RegisterContactUIN(string uin, string jid)
    {
        _jidToUin[jid] = uin;
    }
}

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // Mono's RichTextBox throws now and then while laying out text; log it and go on.
        Application.ThreadException += (_, e) => DebugLogger.Log("UI exception: " + e.Exception);

        var (signIn, contactList) = Start(new XmppClient());
        contactList.FormClosed += (_, _) => Application.ExitThread();
        signIn.FormClosed += (_, _) => { if (!contactList.Visible) Application.ExitThread(); };
        signIn.Show();
        Application.Run();
    }

    /// <summary>
    /// Creates the contact list before connecting (so its handlers see the first roster) and the
    /// sign-in window that shows it once signed in.
    /// </summary>
    internal static (SignInForm signIn, ContactListForm contactList) Start(XmppClient client)
    {
        var contactList = new ContactListForm(client);
        // The handle exists before connecting, so the form's handlers marshal the first roster.
        _ = contactList.Handle;
        var signIn = new SignInForm(client);
        signIn.SignedIn += (_, _) => contactList.Show();
        return (signIn, contactList);
    }

    /// <summary>
    /// Opens a web link in the browser. Mono (6.6 and later) finds xdg-open for UseShellExecute
    /// but never runs it (mono/mono#19836), so on Linux xdg-open is started by name.
    /// </summary>
    internal static void OpenLink(string url) =>
        Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
            ? new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false }
            : new ProcessStartInfo(url) { UseShellExecute = true });
}
