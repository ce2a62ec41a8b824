/*
 * Exercises the program's web-service features end to end: registering an account, signing in over
 * fallback transports, reporting a user, sending feedback, the update banner and broadcast, emoji
 * sync, and file upload and download. Each test drives real forms against the test server and
 * reaches private fields and protected methods through reflection. It then checks both what the
 * forms show and what the web service recorded. WithData swaps files in the service's data folder
 * for one action, and Boxes closes message boxes as they appear. FileDialog answers file dialogs
 * from its own thread while the test thread pumps UI events.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using ICQReborn;

namespace Messenger.Tests;

/// <summary>
/// The program's own web services (jobs 2, 5, 15, 19's Send Feedback, 20, 21, 26), served by
/// stubs/webservices.py, which stubs/setup-server.sh starts.
/// </summary>
public class WebServicesTests : IDisposable
{
    public void Dispose() => TestServer.CleanUp();

    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

    // The running stand-in's data and run folders, as it printed them when it started.
    private static readonly Match Started = Regex.Match(File.ReadLines(
        Path.Combine(TestServer.RepoRoot, "stubs", "run", "webservices.log")).Last(l => l.StartsWith("webservices.py: ")),
        " data=(.*) run=(.*)$");
    /// <summary>
    /// Read from the last start line in the service's log when the class is first used; Last throws
    /// if the service never logged such a line.
    /// </summary>
    private static string DataDir => Started.Groups[1].Value;
    private static string RunDir => Started.Groups[2].Value;

    private static string Jid(string uin) => uin + "@" + TestServer.Domain;

    /// <summary>
    /// Reads a private instance field by name; a wrong name or type makes it throw rather than
    /// return null.
    /// </summary>
    private static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Hidden)!.GetValue(o)!;

    /// <summary>
    /// Calls the protected On… method whose parameter type is exactly e's type, raising the event
    /// as user input would; it is used where a control offers no PerformClick.
    /// </summary>
    private static void Raise(Control c, string method, EventArgs e) =>
        c.GetType().GetMethod(method, Hidden, null, [e.GetType()], null)!.Invoke(c, [e]);

    /// <summary>Serves these data files (name, text) while act runs, then puts back what was there
    /// (the running server is shared: keep act short).</summary>
    private static void WithData(Action act, params (string name, string text)[] files)
    {
        // Captures each file's current text, or null when the file does not exist, before anything
        // is written.
        var old = files.Select(f => (path: Path.Combine(DataDir, f.name), text: File.Exists(Path.Combine(DataDir, f.name))
            ? File.ReadAllText(Path.Combine(DataDir, f.name)) : null)).ToList();
        try
        {
            foreach (var (name, text) in files) File.WriteAllText(Path.Combine(DataDir, name), text);
            act();
        }
        finally
        {
            // This runs even when act throws: files that were absent are deleted and the others
            // are rewritten, so a file whose presence alone matters, such as an empty bosh-off, is
            // gone afterwards.
            foreach (var (path, text) in old)
                if (text == null) File.Delete(path); else File.WriteAllText(path, text);
        }
    }

    /// <summary>The JSON line of a .jsonl file the stand-in keeps that has this value.</summary>
    private static JsonElement Stored(string file, string key, string value) => File.ReadLines(Path.Combine(RunDir, file))
        .Select(l => JsonDocument.Parse(l).RootElement).Last(e => e.TryGetProperty(key, out var v) && v.ToString() == value);

    /// <summary>Closes every message box (under Mono a Form) shown while it lives, noting its text.</summary>
    private static System.Windows.Forms.Timer Boxes(List<string> seen)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // Message boxes are forms here, so they are matched by type name and their text is
            // read from a private field.
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.GetType().Name == "MessageBoxForm");
            if (box == null) return;
            seen.Add(Field<string>(box, "msgbox_text"));
            box.Close();
        };
        // The timer ticks only while the UI thread pumps, in WaitFor or in a modal loop; the
        // caller disposes it to stop it.
        timer.Start();
        return timer;
    }

    /// <summary>Answers the next open or save dialog with path.</summary>
    private static Task<string?> FileDialog(string path) => TestEnv.OnForm("DialogForm", f =>
    {
        // The exact-type check skips ComboBox subclasses and leaves the editable box that takes a
        // path.
        TestEnv.All(f).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        // The button is Open or Save, whichever kind of dialog this is.
        TestEnv.All(f).OfType<Button>().First(b => b.Text is "Open" or "Save").PerformClick();
        return path;
    });

    /// <summary>The program's windows signed in as a fresh account, with a fresh account as contact.</summary>
    private static ContactListForm OpenList(out string uin, out string bobUin)
    {
        // Keeps the changelog dialog from opening modally after sign-in and blocking the test.
        SettingsManager.ChangelogSeenVersion = ChangelogForm.Version;
        (uin, string password) = TestServer.NewAccount();
        var list = TestServer.SignInWindows(uin, password, out var me);
        (bobUin, _) = TestServer.NewAccount();
        // Bob is added through the client, not the forms, and appears in the list only once the
        // roster change reaches it, hence the wait.
        me.AddContact(Jid(bobUin), "Bob", "Contacts");
        string bob = Jid(bobUin);
        Assert.True(TestEnv.WaitFor(() => Node(list, bob) != null), "Bob is not in the list");
        return list;
    }

    /// <summary>
    /// Looks only one level below the top nodes, at contacts under their groups, matching each
    /// Tag's bare JID; it returns null when the contact is absent.
    /// </summary>
    private static TreeNode? Node(ContactListForm list, string jid) => TestEnv.Find<TreeView>(list).Nodes.Cast<TreeNode>()
        .SelectMany(g => g.Nodes.Cast<TreeNode>()).FirstOrDefault(n => (n.Tag as ContactInfo)?.BareJID == jid);

    /// <summary>Selects the contact in the list and clicks that item of its menu.</summary>
    private static void Menu(ContactListForm list, string jid, string item)
    {
        // Selecting the contact first does what a right-click would; the menu itself never opens.
        TestEnv.Find<TreeView>(list).SelectedNode = Node(list, jid);
        Field<ContextMenuStrip>(list, "ctxContact").Items.OfType<ToolStripMenuItem>().First(i => i.Text == item).PerformClick();
    }

    // ── 2 ───────────────────────────────────────────────────────────────────

    [Fact]
    public void CreateNewAccountReservesANumberChecksTypedOnesAndRegistersOneThatSignsIn()
    {
        SettingsManager.ChangelogSeenVersion = ChangelogForm.Version;
        var (taken, _) = TestServer.NewAccount();
        // Eight digits, from within the range NewAccount uses, so the number fits the form's 5 to
        // 10 digit shape.
        string free = new Random().Next(10000000, 99999999).ToString();
        var (signIn, contactList) = Program.Start(new XmppClient());
        signIn.Show();
        // Find returns the first LinkLabel, which here opens the register dialog.
        var link = TestEnv.Find<LinkLabel>(signIn);
        string? reserved = null, refused = null, done = null;
        // Raise fires the link's first entry as a click; WithModal's inspect then runs on a timer
        // tick inside the register dialog's modal loop.
        TestEnv.WithModal<RegisterForm>(() => Raise(link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0])), form =>
        {
            var (box, hint, status) = (Field<TextBox>(form, "txtUIN"), Field<Label>(form, "lblUINHint"), Field<Label>(form, "lblStatus"));
            var register = Field<Button>(form, "btnRegister");
            // A number counts as reserved once the box holds 5 to 10 digits and the register
            // button is enabled.
            bool Reserved() => Regex.IsMatch(box.Text, @"^\d{5,10}$") && register.Enabled;
            // These waits are not asserted; a timeout shows up in the asserts below as a null or
            // wrong string.
            TestEnv.WaitFor(Reserved);
            reserved = box.Text;
            Field<TextBox>(form, "txtPassword").Text = Field<TextBox>(form, "txtConfirm").Text = "secret1";
            // Overwrites the reserved number with one already registered, so the service refuses
            // it and the hint label says so.
            box.Text = taken;
            register.PerformClick();
            TestEnv.WaitFor(() => hint.Text.Length > 0 && register.Enabled);
            refused = hint.Text;
            box.Text = free;
            register.PerformClick();
            TestEnv.WaitFor(() => status.Text.StartsWith("✓"), 20000);
            done = status.Text;
        });
        Assert.Matches(@"^\d{5,10}$", reserved);
        Assert.Equal($"Number {taken} is already taken.", refused);
        Assert.Equal("✓ Account created! Your ICQ number is " + free, done);

        // The sign-in window now holds the new account.
        Assert.Equal(Jid(free), TestEnv.All(signIn).OfType<TextBox>().First().Text);
        // Signs in with whatever the register dialog left in the sign-in window.
        TestEnv.Find<Button>(signIn, b => b.Text == "Sign In").PerformClick();
        Assert.True(TestEnv.WaitFor(() => contactList.Visible, 20000), "the new account did not sign in");
        contactList.Dispose();
    }

    /// <summary>Holds the register call back until released, so that a click can come while it is out.</summary>
    private sealed class HeldRegister() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// The test sets this to let the held register request go on.
        /// </summary>
        public readonly ManualResetEventSlim Released = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Only register requests wait, on a pool thread, for at most 20 s; after that they go
            // on even if they were never released.
            if (request.RequestUri!.AbsolutePath.EndsWith("/register")) await Task.Run(() => Released.Wait(20000));
            return await base.SendAsync(request, token);
        }
    }

    [Fact]
    public void GetNewNumberWhileRegisteringLeavesTheRegisteredNumber()
    {
        // RegisterForm's static HttpClient is swapped for one that goes through HeldRegister, and
        // finally puts the original back so later tests use it.
        var http = typeof(RegisterForm).GetField("_http", BindingFlags.NonPublic | BindingFlags.Static)!;
        var original = http.GetValue(null);
        var held = new HeldRegister();
        http.SetValue(null, new HttpClient(held));
        string? typed = null, done = null, jid = null;
        try
        {
            using var register = new RegisterForm();
            TestEnv.WithModal<RegisterForm>(() => register.ShowDialog(), form =>
            {
                var (box, status, button) = (Field<TextBox>(form, "txtUIN"), Field<Label>(form, "lblStatus"), Field<Button>(form, "btnRegister"));
                TestEnv.WaitFor(() => Regex.IsMatch(box.Text, @"^\d{5,10}$") && button.Enabled);
                typed = box.Text;
                Field<TextBox>(form, "txtPassword").Text = Field<TextBox>(form, "txtConfirm").Text = "secret1";
                // The register request is now held, so the Gen click below lands while that
                // request is out.
                button.PerformClick();
                Field<Button>(form, "btnGen").PerformClick();
                // Waits until Gen has put a different number in the box.
                TestEnv.WaitFor(() => Regex.IsMatch(box.Text, @"^\d{5,10}$") && box.Text != typed);
                held.Released.Set();
                TestEnv.WaitFor(() => status.Text.StartsWith("✓"), 20000);
                (done, jid) = (status.Text, form.RegisteredJID);
            });
        }
        finally { http.SetValue(null, original); }
        // The account is created under the number typed before Gen, not the one Gen showed
        // afterwards.
        Assert.Equal("✓ Account created! Your ICQ number is " + typed, done);
        Assert.Equal(Jid(typed!), jid);
    }

    // ── 5 ───────────────────────────────────────────────────────────────────

    /// <summary>Connect as the program calls it, on a port where nothing listens, so TCP is refused.</summary>
    private static XmppClient SignInWithTcpRefused(out string uin)
    {
        (uin, string password) = TestServer.NewAccount();
        // Port 0 makes the system pick a free port; stopping the listener leaves nothing on it, so
        // connecting there is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closed = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var client = new XmppClient();
        bool roster = false;
        string? error = null;
        client.RosterReceived += (_, _) => roster = true;
        client.ErrorOccurred += (_, e) => error = e;
        string user = uin;
        // user copies uin because a lambda cannot capture an out parameter.
        Task.Run(() => client.Connect(SignInForm.ServerHost, closed, user, password, "test", TestServer.Domain));
        // Sign-in must still reach the roster, so it has gone through another transport.
        Assert.True(TestEnv.WaitFor(() => roster || error != null, 20000), "no roster from the server");
        Assert.Null(error);
        return client;
    }

    /// <summary>
    /// The type of the private _networkStream tells which transport carries the session.
    /// </summary>
    private static string Transport(XmppClient c) =>
        typeof(XmppClient).GetField("_networkStream", Hidden)!.GetValue(c)!.GetType().Name;

    /// <summary>The answer to a write made while the read loop waits (a roster push), and a message each way.</summary>
    private static void Exchange(XmppClient client, string uin)
    {
        // The friend signs in over ordinary TCP through TestServer, which also records it for
        // CleanUp.
        var friend = TestServer.SignIn(out string friendUin);
        var (got, friendGot) = (new List<string>(), new List<string>());
        client.MessageReceived += (_, m) => got.Add(m.Body);
        friend.MessageReceived += (_, m) => friendGot.Add(m.Body);
        client.AddContact(Jid(friendUin), "pal", "Contacts");
        // The client's own write, made while its read loop waits, must bring back the roster push
        // within 5 s.
        Assert.True(TestEnv.WaitFor(() => client.Roster.ContainsKey(Jid(friendUin)), 5000), "the roster push was lost");
        client.SendMessage(Jid(friendUin), "out");
        friend.SendMessage(Jid(uin), "in");
        Assert.True(TestEnv.WaitFor(() => got.Contains("in") && friendGot.Contains("out"), 5000), "a message was lost");
        friend.Disconnect();
        // This client was made here, not through TestServer, so CleanUp does not know it and it
        // signs out here.
        client.Disconnect();
    }

    [Fact]
    public void SignsInOverBoshWhenTcpIsRefusedAndOverTheBridgeWhenBoshFailsToo()
    {
        var bosh = SignInWithTcpRefused(out string uin);
        Assert.Equal("XmppBoshStream", Transport(bosh));
        Exchange(bosh, uin);

        XmppClient bridge = null!;
        // The presence of bosh-off in the data folder turns BOSH off for this sign-in only; bridge
        // is set inside the lambda.
        WithData(() => bridge = SignInWithTcpRefused(out uin), ("bosh-off", ""));
        Assert.Equal("XmppHttpStream", Transport(bridge));
        Exchange(bridge, uin);
    }

    // ── 15, 19 ──────────────────────────────────────────────────────────────

    [Fact]
    public void ReportUserPostsTheReport()
    {
        var list = OpenList(out string uin, out string bobUin);
        var seen = new List<string>();
        using var boxes = Boxes(seen);
        // Choosing Report User opens ReportForm modally, and inspect fills it in and submits it.
        TestEnv.WithModal<ReportForm>(() => Menu(list, Jid(bobUin), "Report User"), form =>
        {
            TestEnv.Find<ComboBox>(form).SelectedItem = "Harassment";
            TestEnv.Find<TextBox>(form).Text = "rude";
            TestEnv.Find<Button>(form, b => b.Text == "Submit Report").PerformClick();
            // Waits for the confirmation box, which Boxes records and closes.
            TestEnv.WaitFor(() => seen.Count > 0);
        });
        Assert.Equal(new[] { "Your report has been submitted.\nThank you for helping keep ICQ Reborn safe." }, seen);
        // Takes the last record whose reported field is Bob's number; messages is checked only for
        // being an array.
        var report = Stored("reports.jsonl", "reported", bobUin);
        Assert.Equal((uin, "Harassment", "rude", JsonValueKind.Array), (report.GetProperty("reporter").GetString(),
            report.GetProperty("reason").GetString(), report.GetProperty("description").GetString(), report.GetProperty("messages").ValueKind));
        list.Dispose();
    }

    [Fact]
    public void SendFeedbackRefusesAnEmptySubjectThenPosts()
    {
        var list = OpenList(out string uin, out _);
        var help = list.MainMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Help");
        string? refused = null, sent = null;
        TestEnv.WithModal<FeedbackForm>(() => help.DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == "Send Feedback...").PerformClick(), form =>
        {
            var (submit, status) = (TestEnv.Find<Button>(form, b => b.Text == "Submit"), Field<Label>(form, "lblStatus"));
            Field<RichTextBox>(form, "rtbMessage").Text = "It froze.";
            // The first submit has a message but no subject.
            submit.PerformClick();
            refused = status.Text;
            Field<TextBox>(form, "txtSubject").Text = "Freeze " + uin;
            submit.PerformClick();
            TestEnv.WaitFor(() => status.Text.StartsWith("✔"));
            sent = status.Text;
        });
        Assert.Equal("Please enter a subject.", refused);
        Assert.Equal("✔ Thank you — feedback sent!", sent);
        var feedback = Stored("feedback.jsonl", "subject", "Freeze " + uin);
        // diag.isOnline is true because the account is signed in when it sends.
        Assert.Equal((uin, "It froze.", "1.5.1", true), (feedback.GetProperty("uin").GetString(), feedback.GetProperty("message").GetString(),
            feedback.GetProperty("version").GetString(), feedback.GetProperty("diag").GetProperty("isOnline").GetBoolean()));
        list.Dispose();
    }

    // ── 20 ──────────────────────────────────────────────────────────────────

    [Fact]
    public void UpdateBannerShowsForANewerVersionAndABroadcastOnce()
    {
        SettingsManager.ChangelogSeenVersion = ChangelogForm.Version;
        var (uin, password) = TestServer.NewAccount();
        var seen = new List<string>();
        using var boxes = Boxes(seen);
        ContactListForm list = null!, next = null!;
        // 1.10.0 is newer than 1.5.1 as a version, though not as a string.
        WithData(() =>
        {
            list = TestServer.SignInWindows(uin, password, out _);
            // Both the update panel and the broadcast box must appear after sign-in.
            Assert.True(TestEnv.WaitFor(() => Field<Panel>(list, "pnlUpdate").Visible && seen.Count > 0), "no banner or broadcast");
            // A second start of the program with a new client, to see which notices repeat.
            next = Program.Start(new XmppClient()).contactList;
            next.Show();
            Assert.True(TestEnv.WaitFor(() => Field<Panel>(next, "pnlUpdate").Visible), "no banner the second time");
            // Gives a repeated broadcast up to a second to appear; the assert below expects only
            // the first one.
            TestEnv.WaitFor(() => seen.Count > 1, 1000);
        }, ("latest-version.json", "{\"version\": \"1.10.0\"}"), ("broadcast.json", "{\"id\": 7, \"message\": \"Down at 2am.\"}"));
        Assert.Equal(new[] { "Down at 2am." }, seen);
        list.Dispose();
        next.Dispose();
    }

    // ── 21 ──────────────────────────────────────────────────────────────────

    [Fact]
    public void EmojiFromTheServiceReplaceAnOlderCachedSet()
    {
        string cache = Path.Combine(AppConfig.DataDir, "emoji"), served = Path.Combine(DataDir, "emoji");
        Directory.CreateDirectory(cache);
        // Clearing the cached images and writing an older manifest (version 0, one old.png) makes
        // the served set newer than the cache.
        foreach (var png in Directory.GetFiles(cache, "*.png")) File.Delete(png);
        File.WriteAllText(Path.Combine(cache, "manifest.json"), "{\"version\": 0, \"emoji\": [{\"file\": \"old.png\", \"codes\": [\":x\"]}]}");
        // File names in the served manifest's order, which the loaded entries must match.
        var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(served, "manifest.json"))).RootElement.GetProperty("emoji")
            .EnumerateArray().Select(e => e.GetProperty("file").GetString()!).ToList();

        // The contact list's constructor starts EmojiManager, as at every start of the program.
        using var list = Program.Start(new XmppClient()).contactList;
        // A file the sync is still writing can't be read yet (Mono refuses the share within the process).
        bool Cached(string f)
        {
            // Equal bytes mean the copy is complete; a read refused mid-write counts as not yet
            // cached and is retried.
            try { return File.ReadAllBytes(Path.Combine(cache, f)).SequenceEqual(File.ReadAllBytes(Path.Combine(served, f))); }
            catch (IOException) { return false; }
        }
        Assert.True(TestEnv.WaitFor(() => manifest.All(f => File.Exists(Path.Combine(cache, f)) && Cached(f))), "images not cached");
        // The old.png entry is gone, and the order follows the served manifest.
        Assert.Equal(manifest, EmojiManager.Entries.Select(e => e.File));
        Assert.Equal(":)", EmojiManager.Entries[0].Codes[0]);
        Assert.All(EmojiManager.Entries, e => Assert.NotNull(EmojiManager.GetImage(e.File)));
    }

    // ── 26 ──────────────────────────────────────────────────────────────────

    [Fact]
    public void FileButtonUploadsToChatServiceAndTheReceiverSavesIt()
    {
        var list = OpenList(out string uin, out string bobUin);
        // NewAccount gives every account the password pw followed by its number.
        var bob = TestServer.SignIn(bobUin, "pw" + bobUin);
        FileReceiveInfo? offer = null;
        bob.FileReceived += (_, f) => offer = f;
        string path = Path.Combine(Path.GetTempPath(), "web-" + Guid.NewGuid().ToString("N")[..8] + ".bin");
        // 3000 bytes counting from 0 to 255 over and over.
        byte[] data = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(path, data);
        Menu(list, Jid(bobUin), "Send Message");
        var chat = Application.OpenForms.OfType<ChatForm>().Single();
        // Started before the click because the open dialog is modal and blocks this thread;
        // FileDialog waits for it on its own thread.
        _ = FileDialog(path);
        TestEnv.Find<BevelButton>(chat, b => b.Text == "⬆ File").PerformClick();
        Assert.True(TestEnv.WaitFor(() => offer != null, 15000), "no file message");
        // The offer carries the service's download link and the file's name and size.
        Assert.StartsWith("https://chat-service.example/files/", offer!.Url);
        Assert.Equal((Path.GetFileName(path), (long)data.Length), (offer.FileName, offer.FileSize));

        // Bob passes the link back; the program saves it from the IncomingFileForm it shows.
        string saved = path + ".saved";
        string? status = null;
        // Runs on a long-running thread of its own, since the test thread must pump UI events in
        // WaitFor for these forms to respond.
        var incoming = Task.Factory.StartNew(() =>
        {
            // FileDialog is left running to answer the save dialog that Save File opens.
            TestEnv.OnForm("IncomingFileForm", f => { FileDialog(saved); TestEnv.Find<Button>(f, b => b.Text == "Save File").PerformClick(); return null; }).Wait();
            // Polls the private status label up to 50 times, 100 ms apart, until it reports
            // success.
            for (int i = 0; i < 50 && status?.StartsWith("✓") != true; i++, Thread.Sleep(100))
                status = TestEnv.OnForm("IncomingFileForm", f => Field<Label>(f, "_lblStatus").Text).Result;
            TestEnv.OnForm("IncomingFileForm", f => { f.Close(); return null; }).Wait();
        }, TaskCreationOptions.LongRunning);
        // Bob sends the same link back, which makes the program show IncomingFileForm.
        bob.SendFileMessage(Jid(uin), offer.FileName, offer.FileSize, offer.Url);
        Assert.True(TestEnv.WaitFor(() => incoming.IsCompleted, 20000));
        Assert.Equal("✓ File saved successfully.", status);
        // The saved file must match the uploaded bytes exactly.
        Assert.Equal(data, File.ReadAllBytes(saved));
        chat.Close();
        bob.Disconnect();
        list.Dispose();
    }
}
