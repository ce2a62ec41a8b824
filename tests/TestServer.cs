using System.Diagnostics;
using ICQReborn;

namespace Messenger.Tests;

/// <summary>
/// Accounts on the prosody server that stubs/setup-server.sh starts, and clients signed in to
/// it the way the program signs in.
/// </summary>
internal static class TestServer
{
    public const string Domain = "203.0.113.10";
    private static readonly Random Rng = new();
    private static readonly List<XmppClient> Clients = new();

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Messenger.slnx"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    /// <summary>Registers a fresh numbered account; returns (number, password).</summary>
    public static (string uin, string password) NewAccount()
    {
        string uin;
        lock (Rng) uin = Rng.Next(1000000, 99999999).ToString();
        string password = "pw" + uin;
        var p = Process.Start(new ProcessStartInfo("prosodyctl",
            $"--config {Path.Combine(RepoRoot, "stubs", "prosody.cfg.lua")} register {uin} {Domain} {password}")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, "prosodyctl register failed: " + output);
        return (uin, password);
    }

    /// <summary>A client signed in as a fresh account, with its roster received.</summary>
    public static XmppClient SignIn(out string uin)
    {
        (uin, string password) = NewAccount();
        return SignIn(uin, password);
    }

    /// <summary>beforeConnect wires handlers for what the server sends at sign-in.</summary>
    public static XmppClient SignIn(string uin, string password, Action<XmppClient>? beforeConnect = null)
    {
        var client = new XmppClient();
        lock (Clients) Clients.Add(client);
        beforeConnect?.Invoke(client);
        bool roster = false;
        string? error = null;
        client.RosterReceived += (_, _) => roster = true;
        client.AuthenticationFailed += (_, e) => error = e;
        client.ErrorOccurred += (_, e) => error = e;
        Task.Run(() => client.Connect(SignInForm.ServerHost, SignInForm.ServerPort, uin, password, "test", Domain));
        Assert.True(TestEnv.WaitFor(() => roster || error != null, 20000), "no roster from the server");
        Assert.Null(error);
        Settle(client);
        return client;
    }

    /// <summary>Waits until the server has taken the client's initial presence. A subscription
    /// request that reaches the server before it can be lost; the server takes a client's stanzas
    /// in order, so once it answers a later request the presence has been taken.</summary>
    private static void Settle(XmppClient client)
    {
        bool answered = false;
        client.RoomListReceived += _ => answered = true;
        client.RequestRoomList();
        Assert.True(TestEnv.WaitFor(() => answered), "no answer from the server");
    }

    /// <summary>Drops the client's connection as a network would, with no sign-out.</summary>
    public static void Cut(XmppClient client) =>
        ((System.Net.Sockets.TcpClient)typeof(XmppClient).GetField("_tcpClient", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .GetValue(client)!).Client.Shutdown(System.Net.Sockets.SocketShutdown.Both);

    /// <summary>The program's windows, signed in through the sign-in window.</summary>
    public static ContactListForm SignInWindows(string uin, string password, out XmppClient client)
    {
        client = new XmppClient();
        lock (Clients) Clients.Add(client);
        var (signIn, contactList) = Program.Start(client);
        signIn.Show();
        var fields = TestEnv.All(signIn).OfType<TextBox>().ToList();
        fields[0].Text = uin;
        fields[1].Text = password;
        TestEnv.Find<Button>(signIn, b => b.Text == "Sign In").PerformClick();
        Assert.True(TestEnv.WaitFor(() => contactList.Visible, 20000), "the contact list did not open");
        Settle(client);
        return contactList;
    }

    /// <summary>Closes every window and signs out every client signed in here, so that a test
    /// that failed leaves none of them to the next.</summary>
    public static void CleanUp()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
        lock (Clients)
        {
            foreach (var client in Clients) client.Disconnect();
            Clients.Clear();
        }
    }
}
