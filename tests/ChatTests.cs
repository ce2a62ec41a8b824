/*
 * Drives the chat, history, export, multi-send, file, formatting, emoji, profile and settings
 * features end to end against the test server. The constructor creates two accounts, gives _bob a
 * vCard, signs the other in through the windows (_list, _me) and makes them mutual online
 * contacts, so every test starts from that state. Helpers reach private members by reflection, and
 * modal dialogs are answered by TestEnv.OnForm tasks started before the click that opens them.
 * Dispose closes every form but the list, then the list, disconnects every client, and fails on
 * any window-handler exception not raised in RecalculateLine.
 */
using System.Net;
using System.Reflection;
using ICQReborn;

namespace Messenger.Tests;

/// <summary>
/// The chat jobs: the program's windows signed in as one account (through the sign-in window),
/// and Bob, a plain XmppClient, as a contact on the other side.
/// </summary>
public class ChatTests : IDisposable
{
    /// <summary>
    /// Private instance members: used to call XmppClient.Send, ChatForm.ProcessCmdKey and protected
    /// On* handlers, and to read form fields.
    /// </summary>
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// Static because the ThreadException handler is registered once for the class while test
    /// instances come and go; Dispose checks and clears the list.
    /// </summary>
    private static readonly List<Exception> UiErrors = new();

    // As Program.Main does: an exception in a window's handler is logged and the program goes on
    // (without a handler, Mono's Application exits and closes every window).
    static ChatTests() => Application.ThreadException += (_, e) => UiErrors.Add(e.Exception);

    private readonly ContactListForm _list;
    /// <summary>
    /// _me is the client behind the program's windows; _bob is a separate client acting as the
    /// contact on the other side.
    /// </summary>
    private readonly XmppClient _me, _bob;
    /// <summary>
    /// _bobPassword is kept so the settings test can sign a second client in to the same account.
    /// </summary>
    private readonly string _myJid, _bobJid, _bobPassword;
    /// <summary>
    /// Clients that tests sign in besides _me and _bob; Dispose disconnects them too.
    /// </summary>
    private readonly List<XmppClient> _others = new();

    public ChatTests()
    {
        string bob;
        (bob, _bobPassword) = TestServer.NewAccount();
        _bob = TestServer.SignIn(bob, _bobPassword);
        _bobJid = bob + "@" + TestServer.Domain;
        // Sent raw through the private Send as a vcard-temp iq set, since the tests use no public
        // call for it.
        Send(_bob, "<iq type='set' id='vc'><vCard xmlns='vcard-temp'><NICKNAME>Bob</NICKNAME>"
            + "<EMAIL><USERID>bob@example.org</USERID></EMAIL><ADR><LOCALITY>Leeds</LOCALITY></ADR>"
            + "<URL>bob.example.org</URL></vCard></iq>");
        var (me, password) = TestServer.NewAccount();
        _myJid = me + "@" + TestServer.Domain;
        // Signs in through the sign-in window and returns the contact list; _me is the client
        // those windows use.
        _list = TestServer.SignInWindows(me, password, out _me);
        // Leaves _bob in the Contacts group under the nickname Bob, each side seeing the other
        // online.
        MakeContacts(_bob, _bobJid);
    }

    public void Dispose()
    {
        // ToList takes a copy first because closing a form changes Application.OpenForms during
        // the loop; the list itself is excluded here and disposed next.
        foreach (var f in Application.OpenForms.OfType<Form>().Where(f => f != _list).ToList()) f.Close();
        _list.Dispose();
        // Append adds _me and _bob to the extra clients so a single loop disconnects them all.
        foreach (var c in _others.Append(_me).Append(_bob)) c.Disconnect();
        // Every exception caught from a window handler must have RecalculateLine in its stack
        // trace; an empty list passes.
        Assert.All(UiErrors, e => Assert.Contains("RecalculateLine", e.StackTrace));
        UiErrors.Clear();
    }

    // ── The other side ──────────────────────────────────────────────────────

    private static void Send(XmppClient client, string xml) =>
        typeof(XmppClient).GetMethod("Send", Hidden)!.Invoke(client, [xml]);

    /// <summary>Reads a client's roster, which its reader thread fills meanwhile.</summary>
    private static bool Try(Func<bool> condition)
    {
        // Any exception, such as a missing roster key or a collection changed by the reader thread
        // during the read, counts as false so WaitFor keeps polling.
        try { return condition(); }
        catch (Exception) { return false; }
    }

    /// <summary>Adds other from the program's side; other accepts; both then see each other online.</summary>
    private void MakeContacts(XmppClient other, string jid, string nick = "Bob")
    {
        // The handler is attached before AddContact so the request is accepted as soon as it
        // arrives.
        other.SubscribeRequested += (_, from) => other.AcceptSubscribe(from);
        _me.AddContact(jid, nick, "Contacts");
        // Both rosters must hold the other side as Online; Try turns a missing entry into another
        // poll.
        Assert.True(TestEnv.WaitFor(() => Try(() => _me.Roster.TryGetValue(jid, out var c) && c.Status == PresenceStatus.Online
            && other.Roster.TryGetValue(_myJid, out var m) && m.Status == PresenceStatus.Online)), "not contacts");
    }

    private static string Upload(XmppClient client, string path)
    {
        string? put = null, get = null;
        // The callback gives a PUT URL to upload to and a GET URL to share; it arrives later, so
        // the test polls get.
        client.RequestUploadSlot(Path.GetFileName(path), new FileInfo(path).Length, (p, g) => { put = p; get = g; });
        Assert.True(TestEnv.WaitFor(() => get != null), "no upload slot");
        // An HTTP PUT of the file's bytes; the returned GET URL is what a file or image message
        // carries.
        using (var wc = new WebClient()) wc.UploadFile(put!, "PUT", path);
        return get!;
    }

    // ── Driving the windows ─────────────────────────────────────────────────

    private TreeNode Node(string jid)
    {
        // Root nodes are groups and their children are contacts with a ContactInfo in Tag; First
        // throws when the jid is not shown.
        var tree = TestEnv.Find<TreeView>(_list);
        return tree.Nodes.Cast<TreeNode>().SelectMany(g => g.Nodes.Cast<TreeNode>())
            .First(n => (n.Tag as ContactInfo)?.BareJID == jid);
    }

    /// <summary>Right-click on Bob in the contact list, then the menu item.</summary>
    private void Menu(string text, string? jid = null)
    {
        var node = Node(jid ?? _bobJid);
        // Selecting the node first makes the context menu act on that contact.
        node.TreeView.SelectedNode = node;
        // The private context menu is read by reflection and its item clicked without showing the
        // menu.
        var menu = (ContextMenuStrip)typeof(ContactListForm).GetField("ctxContact", Hidden)!.GetValue(_list);
        menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == text).PerformClick();
    }

    /// <summary>
    /// Looks the protected handler up by name and exact argument type and calls it in place of a
    /// real mouse or key event.
    /// </summary>
    private static void Raise(Control c, string method, EventArgs e) =>
        c.GetType().GetMethod(method, Hidden, null, [e.GetType()], null)!.Invoke(c, [e]);

    /// <summary>
    /// The first open chat window, or null; tests that use this rely on only one chat being open.
    /// </summary>
    private static ChatForm? Chat() => Application.OpenForms.OfType<ChatForm>().FirstOrDefault();
    /// <summary>
    /// The history is the read-only RichTextBox and the input the editable one, so the two finders
    /// below tell them apart by ReadOnly.
    /// </summary>
    private static RichTextBox History(Form f) => TestEnv.Find<RichTextBox>(f, r => r.ReadOnly);
    private static RichTextBox Input(Form f) => TestEnv.Find<RichTextBox>(f, r => !r.ReadOnly);

    private ChatForm OpenChat()
    {
        // The menu item may open the chat after the click returns, hence the wait.
        Menu("Send Message");
        Assert.True(TestEnv.WaitFor(() => Chat() != null));
        return Chat()!;
    }

    /// <summary>Types text into the chat's input and presses Enter; true when Enter was taken.</summary>
    private static bool Type(ChatForm chat, string text, Keys key = Keys.Enter)
    {
        var input = Input(chat);
        input.Text = text;
        var e = new KeyEventArgs(key);
        // SuppressKeyPress set by the input's handler is the sign that the key was taken as a
        // send.
        Raise(input, "OnKeyDown", e);
        return e.SuppressKeyPress;
    }

    /// <summary>Answers the next file dialog with path.</summary>
    private static Task<string?> FileDialog(string path) => TestEnv.OnForm("DialogForm", f =>
    {
        // The file-name box is found as a ComboBox of exactly that type in DropDown style;
        // clicking Open or Save confirms, and the task completes with path.
        TestEnv.All(f).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        TestEnv.All(f).OfType<Button>().First(b => b.Text is "Open" or "Save").PerformClick();
        return path;
    });

    /// <summary>Closes the next message box; returns its text.</summary>
    private static Task<string?> MessageBoxText() => TestEnv.OnForm("MessageBoxForm", f =>
    {
        // msgbox_text is the message box form's private text field; the box is closed once it is
        // read.
        var text = (string?)f.GetType().GetField("msgbox_text", Hidden)!.GetValue(f);
        f.Close();
        return text;
    });

    private static string TempFile(string ext, byte[]? content = null)
    {
        // Eight hex digits of a new Guid make the name unique in the temp directory; without
        // content nothing is written, so the path names a file not yet created.
        string path = Path.Combine(Path.GetTempPath(), "chat-" + Guid.NewGuid().ToString("N")[..8] + ext);
        if (content != null) File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// A 40×30 image filled with one colour and encoded as PNG, so a received image can be checked
    /// by size and by one pixel.
    /// </summary>
    private static byte[] Png(Color color)
    {
        using var bmp = new Bitmap(40, 30);
        using (var g = Graphics.FromImage(bmp)) g.Clear(color);
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return ms.ToArray();
    }

    // ── 22 ──────────────────────────────────────────────────────────────────

    [Fact]
    public void ADoubleClickOpensTheChatWithTheLast50StoredMessages()
    {
        // 60 stored messages with 50 shown: 60 − 50 = 10, so "stored 01" to "stored 10" must be
        // missing and 11 to 60 present; the 00 format gives every number two digits.
        for (int i = 1; i <= 60; i++)
            HistoryManager.SaveMessage(new ChatMessage(_bobJid, _myJid, $"stored {i:00}", true));
        var node = Node(_bobJid);
        // A left double click raised through the tree's protected handler; the next line reads the
        // chat without waiting, so it must open during this call.
        Raise(node.TreeView, "OnNodeMouseDoubleClick", new TreeNodeMouseClickEventArgs(node, MouseButtons.Left, 2, 0, 0));
        string text = History(Chat()!).Text;
        Assert.DoesNotContain("stored 10", text);
        Assert.Contains("Bob: stored 11", text);
        Assert.Contains("Bob: stored 60", text);
    }

    [Fact]
    public void StoredMessagesShowTheTimeOfTheMachinesZone()
    {
        // TZ is saved and restored in finally, and the cached zone data is cleared both times, so
        // later tests get the machine's own zone back.
        string? zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        TimeZoneInfo.ClearCachedData();
        try
        {
            var msg = new ChatMessage(_bobJid, _myJid, "from Tokyo", true);
            HistoryManager.SaveMessage(msg);
            // The expected time is formatted in this process under the same TZ, so both sides use
            // Tokyo time.
            Assert.Contains($"[{msg.Timestamp:HH:mm}] Bob: from Tokyo", History(OpenChat()).Text);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public void AnIncomingMessageOpensTheChatAndFlashesTheTrayUntilTheChatIsActive()
    {
        // The tray icon is a private field of the list; the test watches its Icon property change.
        var tray = (NotifyIcon)typeof(ContactListForm).GetField("trayIcon", Hidden)!.GetValue(_list);
        _bob.SendMessage(_myJid, "ping");
        Assert.True(TestEnv.WaitFor(() => Chat() is { } c && History(c).Text.Contains("Bob: ping")));
        var chat = Chat()!;
        var seen = new HashSet<Icon>();
        // seen.Add is false for an icon already seen, so the wait succeeds only once a second
        // distinct icon appears within 3 seconds.
        Assert.True(TestEnv.WaitFor(() => seen.Add(tray.Icon) && seen.Count > 1, 3000), "the tray does not flash");

        Raise(chat, "OnActivated", EventArgs.Empty); // Xvfb has no window manager to activate it
        Assert.DoesNotContain("(!)", chat.Text);
        var steady = tray.Icon;
        // False means the icon stayed the same for 1.5 seconds after activation, so the flashing
        // has stopped.
        Assert.False(TestEnv.WaitFor(() => tray.Icon != steady, 1500), "the tray still flashes");
    }

    // ── 23 ──────────────────────────────────────────────────────────────────

    [Fact]
    public void MessagesGoBothWaysWithReceiptsAndTyping()
    {
        var got = new List<ChatMessage>();
        _bob.MessageReceived += (_, m) => got.Add(m);
        var chat = OpenChat();
        // Shift+Enter is not taken as a send, so nothing goes out; the next call sends both lines
        // as one message.
        Assert.False(Type(chat, "line one", Keys.Enter | Keys.Shift));
        Assert.True(Type(chat, "line one\nline two"));
        Assert.True(TestEnv.WaitFor(() => got.Count == 1));
        Assert.Equal("line one\nline two", got[0].Body);
        Assert.Equal("", Input(chat).Text);
        // The check mark after the sent text appears once the delivery receipt comes back.
        Assert.True(TestEnv.WaitFor(() => History(chat).Text.Contains("line two\n ✓")), History(chat).Text);

        _bob.SendTypingState(_myJid, "composing");
        // The typing label is the italic label docked at the bottom of the chat.
        var typing = TestEnv.Find<Label>(chat, l => l.Dock == DockStyle.Bottom && l.Font.Italic);
        Assert.True(TestEnv.WaitFor(() => typing.Text == "Bob is typing..."), typing.Text);
        _bob.SendMessage(_myJid, "hi back");
        Assert.True(TestEnv.WaitFor(() => History(chat).Text.Contains("Bob: hi back")), History(chat).Text);
        // The line after the check mark has its own grey timestamp, not the check mark's green.
        History(chat).Select(History(chat).Text.LastIndexOf("Bob: hi back", StringComparison.Ordinal) - 8, 7);
        Assert.Equal((Color.FromArgb(150, 150, 175), 7f), (History(chat).SelectionColor, History(chat).SelectionFont.Size));
        _bob.SendTypingState(_myJid, "paused");
        Assert.True(TestEnv.WaitFor(() => typing.Text == ""), typing.Text);
    }

    [Fact]
    public void AMessageTypedWhileSignedOutStaysInTheInput()
    {
        var chat = OpenChat();
        // The connection drops as a network would: until the reconnect nothing is sent, then Enter sends.
        var got = new List<ChatMessage>();
        _bob.MessageReceived += (_, m) => got.Add(m);
        var banner = (Panel)typeof(ContactListForm).GetField("pnlReconnect", Hidden)!.GetValue(_list)!;
        // TestServer.Cut drops _me's connection on the server side, so the program sees a lost
        // connection and shows the reconnect banner.
        TestServer.Cut(_me);
        Assert.True(TestEnv.WaitFor(() => banner.Visible), "no banner");
        // Enter is still taken while offline, but the text stays in the input and only a not-sent
        // notice reaches the history.
        Assert.True(Type(chat, "are you there?"));
        Assert.Equal("are you there?", Input(chat).Text);
        Assert.DoesNotContain("Me: are you there?", History(chat).Text);
        Assert.Contains("✗ Message not sent: not connected.", History(chat).Text);
        // Up to 15 seconds for the banner to hide and for _bob to see the account online again.
        Assert.True(TestEnv.WaitFor(() => !banner.Visible && Try(() => _bob.Roster[_myJid].Status == PresenceStatus.Online), 15000), "no reconnect");
        // Enter on the kept input text sends it now that the connection is back.
        Assert.True(Type(chat, Input(chat).Text));
        Assert.True(TestEnv.WaitFor(() => got.Any(m => m.Body == "are you there?")), "not sent after the reconnect");

        // The client's own Disconnect gives the same not-sent result as the cut connection.
        _me.Disconnect();
        Assert.True(Type(chat, "still there?"));
        Assert.Equal("still there?", Input(chat).Text);
        Assert.DoesNotContain("Me: still there?", History(chat).Text);
        Assert.Contains("✗ Message not sent: not connected.", History(chat).Text);
    }

    [Fact]
    public void ClosingTheChatRightAfterTypingLeavesNoTimerBehind()
    {
        var chat = OpenChat();
        Input(chat).Text = "a draft";
        chat.Close();
        // A condition that never holds makes WaitFor pump events for the full 800 ms, longer than
        // the 550 ms timer.
        Assert.False(TestEnv.WaitFor(() => false, 800)); // the spell-check timer (550 ms) must not tick on the closed window
    }

    [Fact]
    public void AnOfflineContactGetsTheNoticeOnce()
    {
        _bob.Disconnect();
        // The program's roster must show the contact offline before the chat opens, so the chat
        // starts in the offline state.
        Assert.True(TestEnv.WaitFor(() => Try(() => _me.Roster[_bobJid].Status == PresenceStatus.Offline)));
        var chat = OpenChat();
        Type(chat, "are you there?");
        Type(chat, "hello?");
        string text = History(chat).Text;
        Assert.Contains("Me: hello?", text);
        // Two messages sent but only one line with the notice.
        Assert.Single(text.Split('\n'), l => l.Contains("This contact is currently offline."));
    }

    // ── 13, 14 ──────────────────────────────────────────────────────────────

    [Fact]
    public void ViewHistoryShowsTheStoredChatAndOpensTheLogInNotepad()
    {
        // The body contains "<b>", which the history must show as text, not apply as markup.
        _bob.SendMessage(_myJid, "first <b>");
        Assert.True(TestEnv.WaitFor(() => Chat() != null));
        // The incoming message opened a chat; View History is then used with the chat closed.
        Chat()!.Close();
        Menu("View History");
        var view = Application.OpenForms.OfType<HistoryViewForm>().Single();
        Assert.Contains("Bob: first <b>", TestEnv.Find<RichTextBox>(view).Text);
        Assert.True(FontOf(TestEnv.Find<RichTextBox>(view), "Bob:").Bold);

        string log = TempFile(".log");
        Environment.SetEnvironmentVariable("STUB_OPEN_LOG", log);
        TestEnv.Find<Button>(view, b => b.Text == "Open Log in Notepad").PerformClick();
        Assert.True(TestEnv.WaitFor(() => File.Exists(log)), "notepad was not started");
        // The file named by STUB_OPEN_LOG holds a "notepad.exe: " line; the rest of it, after
        // trimming, is taken as the path of the stored chat log.
        string opened = File.ReadAllText(log).Trim().Replace("notepad.exe: ", "");
        Assert.Contains("first <b>", File.ReadAllText(opened));
    }

    [Fact]
    public void ExportChatLogWritesTextOrHtmlByTheChosenName()
    {
        _bob.SendMessage(_myJid, "a < b & c");
        Assert.True(TestEnv.WaitFor(() => Chat() != null));
        // The same export runs twice; the chosen file's extension picks plain text or HTML, and
        // HTML escapes the body.
        foreach (string ext in new[] { ".txt", ".html" })
        {
            string path = TempFile(ext);
            // Both dialog handlers are started before the menu click, since that click shows the
            // dialogs modally and does not return until they close.
            var dialog = FileDialog(path);
            var box = MessageBoxText();
            Menu("Export Chat Log...");
            Assert.True(TestEnv.WaitFor(() => box.IsCompleted));
            // One message: only the single incoming one is in this chat's log.
            Assert.Equal($"Exported 1 messages to:\n{path}", box.Result);
            string text = File.ReadAllText(path);
            Assert.Contains(ext == ".txt" ? "] Bob: a < b & c" : "<span class='body'>a &lt; b &amp; c</span>", text);
        }
    }

    // ── 16 ──────────────────────────────────────────────────────────────────

    [Fact]
    public void SendToMultipleReachesEveryCheckedContact()
    {
        // A third account made a mutual contact under the nickname Carol; adding it to _others has
        // Dispose disconnect it.
        var carol = TestServer.SignIn(out string c);
        _others.Add(carol);
        MakeContacts(carol, c + "@" + TestServer.Domain, "Carol");
        var got = new List<string>();
        _bob.MessageReceived += (_, m) => got.Add("Bob: " + m.Body);
        carol.MessageReceived += (_, m) => got.Add("Carol: " + m.Body);

        Menu("Send to Multiple...");
        var form = Application.OpenForms.OfType<MultiSendForm>().Single();
        var list = TestEnv.Find<CheckedListBox>(form);
        var box = MessageBoxText();
        TestEnv.Find<Button>(form, b => b.Text == "Send").PerformClick();
        // With an empty message, Send shows this box instead of sending.
        Assert.Equal("Please type a message before sending.", box.Result);

        TestEnv.Find<RichTextBox>(form).Text = "party at 8";
        // Checks every contact in the list, here the two made in the constructor and above.
        for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, true);
        box = MessageBoxText();
        TestEnv.Find<Button>(form, b => b.Text == "Send").PerformClick();
        Assert.Equal("Message sent to 2 contacts:\nBob, Carol", box.Result);
        // A successful send closes and disposes the form.
        Assert.True(form.IsDisposed);
        Assert.True(TestEnv.WaitFor(() => got.Count == 2));
        // The two messages arrive on two clients in any order, so they are sorted before
        // comparing.
        Assert.Equal(new[] { "Bob: party at 8", "Carol: party at 8" }, got.OrderBy(x => x));
    }

    // ── 17 ──────────────────────────────────────────────────────────────────

    [Fact]
    public void SendFileFromTheMenuAndSaveAReceivedOne()
    {
        // 5000 bytes cycling through 0 to 255, so a truncated or shifted download fails the
        // comparison.
        byte[] data = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        string path = TempFile(".bin", data);
        FileReceiveInfo? offer = null;
        _bob.FileReceived += (_, f) => offer = f;
        var dialog = FileDialog(path);
        var box = MessageBoxText();
        Menu("Send File...");
        // Both the file offer at _bob and the confirmation box must arrive; 15 seconds allow for
        // the upload.
        Assert.True(TestEnv.WaitFor(() => offer != null && box.IsCompleted, 15000), "no file message");
        Assert.Equal(Path.GetFileName(path) + " sent.", box.Result);
        Assert.Equal(Path.GetFileName(path), offer!.FileName);
        Assert.Equal(data.Length, offer.FileSize);
        // Downloads from the URL in the offer and compares the bytes with what was sent.
        using (var wc = new WebClient()) Assert.Equal(data, wc.DownloadData(offer.Url));

        // Bob sends one back; the program asks where to save it.
        string back = TempFile(".txt", "from Bob"u8.ToArray());
        // 8 is the byte length of "from Bob"; Upload returns the GET URL that the file message
        // carries.
        _bob.SendFileMessage(_myJid, Path.GetFileName(back), 8, Upload(_bob, back));
        string saved = TempFile(".txt");
        string Labels(Form f) => string.Join("|", TestEnv.All(f).OfType<Label>().Select(l => l.Text));
        // The incoming-file form is driven from a worker task through OnForm calls while this
        // thread waits in WaitFor.
        var incoming = Task.Run(() =>
        {
            string? seen = TestEnv.OnForm("IncomingFileForm", f =>
            {
                FileDialog(saved);
                TestEnv.Find<Button>(f, b => b.Text == "Save File").PerformClick();
                return Labels(f);
            }).Result;
            // Reads the labels every 100 ms, at most 100 times, about 10 seconds, until a ✓ or ✗
            // result shows.
            for (int i = 0; i < 100 && seen?.Contains("✓") != true && seen?.Contains("✗") != true; i++, Thread.Sleep(100))
                seen = TestEnv.OnForm("IncomingFileForm", Labels).Result;
            // The form is closed before the task ends, so it is not left open.
            TestEnv.OnForm("IncomingFileForm", f => { f.Close(); return null; }).Wait();
            return seen;
        });
        Assert.True(TestEnv.WaitFor(() => incoming.IsCompleted, 20000));
        // The labels joined with | include the sender line and the result line.
        Assert.Contains("From:  Bob", incoming.Result);
        Assert.True(incoming.Result!.Contains("✓ File saved successfully."), incoming.Result);
        Assert.Equal("from Bob", File.ReadAllText(saved));
    }

    // ── 24, 25 ──────────────────────────────────────────────────────────────

    private static Font FontOf(RichTextBox box, string text)
    {
        // LastIndexOf picks the newest occurrence, so the most recent line with that text is
        // checked.
        int at = box.Text.LastIndexOf(text, StringComparison.Ordinal);
        Assert.True(at >= 0, box.Text);
        box.Select(at, text.Length);
        return box.SelectionFont;
    }

    [Fact]
    public void FormattingIsSentAsXhtmlShownOnBothSidesAndKept()
    {
        var got = new List<ChatMessage>();
        _bob.MessageReceived += (_, m) => got.Add(m);
        var chat = OpenChat();
        TestEnv.Find<BevelButton>(chat, b => b.Text == "B").PerformClick();
        TestEnv.Find<BevelButton>(chat, b => b.Text == "I").PerformClick();
        TestEnv.Find<ComboBox>(chat).SelectedItem = "14";
        Type(chat, "big & bold");
        Assert.True(TestEnv.WaitFor(() => got.Count == 1));
        // As _bob's client reads it, the span has double quotes and the XHTML namespace, and the
        // body is escaped once.
        Assert.Equal("<span style=\"font-weight:bold;font-style:italic;font-size:14pt\" xmlns=\"http://www.w3.org/1999/xhtml\">big &amp; bold</span>", got[0].HtmlBody);
        // An incoming formatted message, to check the styles shown on the program's side.
        _bob.SendMessageFormatted(_myJid, "loud", "<span style='font-weight:bold;font-size:16pt'>loud</span>");
        Assert.True(TestEnv.WaitFor(() => History(chat).Text.Contains("Bob: loud")));
        Assert.Equal((true, 16f), (FontOf(History(chat), "loud").Bold, FontOf(History(chat), "loud").Size));

        chat.Close();
        // Set before reopening so the new history gets ZoomFactor 1.5; finally puts 100 back.
        SettingsManager.ChatZoomPercent = 150;
        try
        {
            chat = OpenChat();
            // The reopened chat keeps the last chosen size and rebuilds both stored messages with
            // their styles.
            Assert.Equal("14", TestEnv.Find<ComboBox>(chat).Text);
            Assert.Equal(1.5f, History(chat).ZoomFactor);
            var mine = FontOf(History(chat), "big & bold");
            Assert.Equal((true, true, 14f), (mine.Bold, mine.Italic, mine.Size));
            Assert.Equal((true, 16f), (FontOf(History(chat), "loud").Bold, FontOf(History(chat), "loud").Size));
        }
        finally { SettingsManager.ChatZoomPercent = 100; }
    }

    [Fact]
    public void SmileysBecomeEmojiAndThePickerInsertsThem()
    {
        // The test waits until the emoji list is filled and every entry has an image.
        Assert.True(TestEnv.WaitFor(() => EmojiManager.Entries.Count > 0
            && EmojiManager.Entries.All(e => EmojiManager.GetImage(e.File) != null)), "no emoji from emoji-service.example");
        var got = new List<ChatMessage>();
        _bob.MessageReceived += (_, m) => got.Add(m);
        var chat = OpenChat();
        TestEnv.Find<BevelButton>(chat, b => b.Text == "☺").PerformClick();
        var picker = Application.OpenForms.OfType<Form>().Single(f => f.Owner == chat);
        var buttons = TestEnv.All(picker).OfType<Button>().ToList();
        // One picker button, each with an image, per emoji entry.
        Assert.Equal(EmojiManager.Entries.Count, buttons.Count);
        Assert.All(buttons, b => Assert.NotNull(b.Image));
        buttons[0].PerformClick();
        // The picker inserts the entry's first code and a space, not the Unicode character.
        Assert.Equal(EmojiManager.Entries[0].Codes[0] + " ", Input(chat).Text);
        Type(chat, Input(chat).Text + "B-)");
        Assert.True(TestEnv.WaitFor(() => got.Count == 1));
        // The sent body keeps the typed codes; only the history shows them as emoji.
        Assert.Equal(EmojiManager.Entries[0].Codes[0] + " B-)", got[0].Body);
        Assert.Contains("Me: " + EmojiManager.Entries[0].Unicode + " 😎", History(chat).Text);

        _bob.SendMessage(_myJid, "hi ;-) :D <3");
        // Codes in an incoming message are replaced as well.
        Assert.True(TestEnv.WaitFor(() => History(chat).Text.Contains("Bob: hi 😉 😀 ❤\uFE0F")), History(chat).Text);
    }

    // ── 29 ──────────────────────────────────────────────────────────────────

    [Fact]
    public void ClickingTheChatHeaderShowsTheContactsProfile()
    {
        // Waits until _bob's vCard email has reached _me's roster, so the profile form has it.
        Assert.True(TestEnv.WaitFor(() => Try(() => _me.Roster[_bobJid].Email != "")), "no vCard");
        var chat = OpenChat();
        // Started before the click; it joins every label's text with | and closes the profile
        // form.
        var profile = TestEnv.OnForm("ContactProfileForm", f =>
        {
            string text = string.Join("|", TestEnv.All(f).Where(c => c is Label).Select(c => c.Text));
            f.Close();
            return text;
        });
        // Clicking the header label that shows the contact's nickname opens the profile.
        Raise(TestEnv.Find<Label>(chat, l => l.Text == "Bob"), "OnClick", EventArgs.Empty);
        Assert.True(TestEnv.WaitFor(() => profile.IsCompleted));
        Assert.Contains("Email|bob@example.org|City|Leeds|Homepage|bob.example.org", profile.Result);
        // The number shown is the part of the jid before "@".
        Assert.Contains("Bob|ICQ# " + _bobJid.Split('@')[0] + "|Online", profile.Result);
    }

    // ── 18 ──────────────────────────────────────────────────────────────────

    [Fact]
    public void SettingsAreSavedPublishedAsVCardAndUsedByTheChat()
    {
        // A red 40×30 PNG to set as the photo; a published avatar 40 wide shows later that it went
        // out.
        string photo = TempFile(".png", Png(Color.Red));
        Image? before = null;
        // Runs on a worker thread because the settings form is modal: the click below does not
        // return until Save closes it.
        var settings = Task.Run(() =>
        {
            TestEnv.OnForm("SettingsForm", f =>
            {
                // The single TextBox holds the nickname; the first ComboBox is the size and the
                // second the font face.
                TestEnv.All(f).OfType<TextBox>().Single().Text = "Alice";
                var combos = TestEnv.All(f).OfType<ComboBox>().ToList();
                combos[0].SelectedItem = "12";
                combos[1].SelectedItem = "Courier New";
                // Every check box is cleared except the three named, so timestamps, close-to-tray
                // and the message sounds end off and the online sound on.
                foreach (var c in TestEnv.All(f).OfType<CheckBox>())
                    c.Checked = c.Text is "Keep contact list always on top" or "Contact comes online" or "Contact goes offline";
                before = TestEnv.All(f).OfType<PictureBox>().Single().Image;
                FileDialog(photo);
                TestEnv.Find<BevelButton>(f, b => b.Text == "Set Photo...").PerformClick();
                return null;
            }).Wait();
            // Polls up to 50 times, 100 ms apart, until the picture box shows a different image,
            // so Save runs after the photo is loaded.
            for (int i = 0; i < 50 && TestEnv.OnForm("SettingsForm", f => TestEnv.All(f).OfType<PictureBox>().Single().Image == before ? "" : "set").Result == ""; i++)
                Thread.Sleep(100);
            // Started before Save, whose confirmation text is the task's result.
            var box = MessageBoxText();
            TestEnv.OnForm("SettingsForm", f => { TestEnv.Find<BevelButton>(f, b => b.Text == "Save").PerformClick(); return null; }).Wait();
            return box.Result;
        });
        try
        {
            TestEnv.Find<Button>(_list, b => b.Text == "Settings").PerformClick();
            Assert.True(TestEnv.WaitFor(() => settings.IsCompleted));
            Assert.Equal("Settings saved.", settings.Result);
            Assert.Equal("Alice - ICQ Reborn", _list.Text);
            // TopMost follows the always-on-top box.
            Assert.True(_list.TopMost);
            Assert.Equal((false, false, false, true), (SettingsManager.ShowTimestamps, SettingsManager.CloseToTray,
                SettingsManager.SoundMessageSent || SettingsManager.SoundMessageReceived, SettingsManager.SoundContactOnline));

            // A second client for the contact's account reads its roster fresh and must see the
            // new nickname and a 40-wide avatar.
            var bob2 = TestServer.SignIn(_bobJid.Split('@')[0], _bobPassword);
            _others.Add(bob2);
            Assert.True(TestEnv.WaitFor(() => Try(() => bob2.Roster[_myJid].Nickname == "Alice" && bob2.Roster[_myJid].Avatar?.Width == 40)),
                "Bob does not see the new vCard");
            Assert.True(TestEnv.WaitFor(() => Try(() => _me.Roster[_bobJid].Status == PresenceStatus.Online))); // bob2 took over Bob's resource

            var chat = OpenChat();
            Assert.Equal("12", TestEnv.Find<ComboBox>(chat).Text);
            Type(chat, "in courier");
            // Compared with the name the system gives a new Courier New font, which may differ
            // from the requested name.
            Assert.Equal(new Font("Courier New", 12f).Name, FontOf(History(chat), "in courier").Name);
            // With timestamps off, the history starts with the sender.
            Assert.StartsWith("Me: in courier", History(chat).Text);
        }
        finally
        {
            // Puts back the settings the form changed, clears the nickname and deletes the saved
            // photo even when an assertion failed.
            SettingsManager.DefaultFontSize = 10;
            SettingsManager.DefaultFontFace = "Tahoma";
            SettingsManager.ShowTimestamps = SettingsManager.CloseToTray = true;
            SettingsManager.SoundMessageSent = SettingsManager.SoundMessageReceived = true;
            SettingsManager.ContactListAlwaysOnTop = false;
            EditProfileForm.SaveNickname("");
            File.Delete(Path.Combine(AppConfig.DataDir, "my_avatar.jpg"));
        }
    }

    [Fact]
    public void SettingsUnreadableAtTheFirstReadAreReadAgainBeforeTheNextSave()
    {
        // A fixed UTC time stored as the contact's last-seen value and expected back unchanged.
        var seen = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        SettingsManager.SetContactLastSeen(_bobJid, seen);
        string path = Path.Combine(AppConfig.DataDir, "prefs.ini");
        // As at a start whose first read finds the file held by another program.
        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            ((Dictionary<string, string>)typeof(SettingsManager).GetField("_values", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
            // With the cache cleared and the loaded flag false, the next read goes to the file,
            // which the FileShare.None stream keeps from being read.
            typeof(SettingsManager).GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
            // The failed read gives no value rather than an exception.
            Assert.Null(SettingsManager.GetContactLastSeen(_bobJid));
        }
        // A save after the lock is gone; the next lines check that the stored last-seen value came
        // through it.
        SettingsManager.ChangelogSeenVersion = ChangelogForm.Version;
        Assert.Equal(seen, SettingsManager.GetContactLastSeen(_bobJid));
        Assert.Contains(File.ReadAllLines(path), l => l.StartsWith("LastSeen_"));
    }

    // ── 27 ──────────────────────────────────────────────────────────────────

    [Fact]
    public void APastedImageIsUploadedAndSentInline()
    {
        var chat = OpenChat();
        string? url = null;
        _bob.InlineImageReceived += (_, e) => url = e.Url;
        // As a screenshot tool leaves it: a PNG on the X clipboard, held by xclip until another owner takes it.
        using var owner = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xclip",
            "-quiet -selection clipboard -t image/png -i " + TempFile(".png", Png(Color.Red))) { UseShellExecute = false, RedirectStandardError = true });
        try
        {
            // Arguments for ProcessCmdKey: an empty Message and Ctrl+V as the key data.
            object[] args = [new Message(), Keys.Control | Keys.V];
            // The input is clicked and Ctrl+V pressed; it is taken once xclip holds the clipboard.
            Assert.True(TestEnv.WaitFor(() =>
            {
                // Activate and Focus are repeated on every try, since the paste is taken only with
                // the input focused and the image on the clipboard.
                chat.Activate();
                Input(chat).Focus();
                // Calls the form's protected ProcessCmdKey; true means the key was handled.
                return (bool)typeof(ChatForm).GetMethod("ProcessCmdKey", Hidden)!.Invoke(chat, args)!;
            }), $"focused: {Input(chat).Focused}");
            // Up to 20 seconds for the upload, the inline image message to _bob and the sent
            // notice.
            Assert.True(TestEnv.WaitFor(() => url != null && History(chat).Text.Contains("✓ Image sent."), 20000), History(chat).Text);
            using var wc = new WebClient();
            using var sent = new Bitmap(new MemoryStream(wc.DownloadData(url!)));
            // The downloaded image must be the 40×30 red one; pixel (5, 5) lies inside it.
            Assert.Equal((40, 30, Color.Red.ToArgb()), (sent.Width, sent.Height, sent.GetPixel(5, 5).ToArgb()));
        }
        finally { if (!owner.HasExited) owner.Kill(); }
    }

    // Mono's RichTextBox never draws a picture, so the fetched image adds only its line; the fetch is what is checked.
    [Fact]
    public void AnInlineImageFromTheContactIsFetchedIntoTheChat()
    {
        var chat = OpenChat();
        _bob.SendInlineImageMessage(_myJid, Upload(_bob, TempFile(".png", Png(Color.Blue))));
        // The history ends with the placeholder line followed by an empty line.
        Assert.True(TestEnv.WaitFor(() => History(chat).Text.EndsWith("Receiving image...\n\n")), History(chat).Text);
    }
}
