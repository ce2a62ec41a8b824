/*
 * Tests the program's channel features end to end against a MUC server, with the program signed in
 * through SignInWindows (a ContactListForm plus its XmppClient) and plain XmppClients from
 * TestServer as other members. The UI is driven by finding controls with TestEnv and clicking
 * them, with reflection reaching non-public WinForms methods where there is no real mouse or
 * window manager. Modal dialogs that a click opens are answered by the polling timer from Answer,
 * while server replies are awaited with TestEnv.WaitFor. Each test's finally block calls Close,
 * which disposes the windows, deletes channels.txt and disconnects the clients.
 */
using System.Reflection;
using ICQReborn;

namespace Messenger.Tests;

/// <summary>
/// Channels against prosody's MUC: the program (ContactListForm signed in through the sign-in
/// window) on one side, plain XmppClients signed in with TestServer on the others.
/// </summary>
public class ChannelTests
{
    /// <summary>
    /// Covers private and internal members, instance or static, so one set of flags serves every
    /// reflection lookup here, from a dialog's text field to ToolStripManager's static list.
    /// </summary>
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    // The contact list shows What's New (a modal dialog) once per version; these tests don't.
    public ChannelTests() => SettingsManager.ChangelogSeenVersion = "1.5.1";

    /// <summary>While the returned timer runs, each modal dialog that opens (a message box or a
    /// prompt) goes to answer with its text; answer fills it in and names the button to click
    /// (null closes the dialog, "" leaves it up and asks again at the next tick).</summary>
    private static IDisposable Answer(Func<Form, string, string?> answer)
    {
        // Forms already answered, so a dialog that is still closing is not answered twice; forms
        // whose answer is "" are never added, which is what lets them be asked again.
        var handled = new HashSet<Form>();
        // A WinForms timer ticks on the UI thread from whatever message loop is running, including
        // a modal dialog's own loop, so it reaches a dialog even while the test is blocked inside
        // the click that showed it.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // ToList takes a snapshot, because closing a form in the loop changes
            // Application.OpenForms.
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && !handled.Contains(f)).ToList())
            {
                // Message boxes keep their text in a private msgbox_text field; any form without
                // it, such as a prompt, is passed its title instead.
                string text = f.GetType().GetField("msgbox_text", Hidden)?.GetValue(f) as string ?? f.Text;
                string? button = answer(f, text);
                if (button == "") continue;
                handled.Add(f);
                // Button texts are compared without mnemonic ampersands, so "&Yes" matches "Yes";
                // First throws when no such button exists.
                if (button == null) f.Close();
                else TestEnv.All(f).OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
            }
        };
        timer.Start();
        // Callers dispose the timer with using, which stops the ticks.
        return timer;
    }

    /// <summary>Fills a prompt's text box and clicks OK.</summary>
    private static string Fill(Form prompt, string text)
    {
        TestEnv.Find<TextBox>(prompt).Text = text;
        // Answer then clicks the prompt's OK button, after the text has been set.
        return "OK";
    }

    /// <summary>The context menu the program shows (Mono keeps every ToolStrip in ToolStripManager).</summary>
    private static ContextMenuStrip ShownMenu() =>
        ((List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", Hidden)!.GetValue(null))
            .Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible);

    private static ContextMenuStrip RightClick(ContactListForm list, TreeNode node)
    {
        var tree = TestEnv.Find<TreeView>(list);
        // OnNodeMouseClick raises NodeMouseClick as a real right click would, so the contact
        // list's own handler chooses and shows the menu.
        typeof(TreeView).GetMethod("OnNodeMouseClick", Hidden)!
            .Invoke(tree, new object[] { new TreeNodeMouseClickEventArgs(node, MouseButtons.Right, 1, 5, 5) });
        return ShownMenu();
    }

    /// <summary>
    /// Tags are matched with Equals, so a room can be found by its JID string and a contact by its
    /// roster entry object; null when no node carries the tag.
    /// </summary>
    private static TreeNode? Node(ContactListForm list, object tag) =>
        All(TestEnv.Find<TreeView>(list).Nodes).FirstOrDefault(n => Equals(n.Tag, tag));

    /// <summary>
    /// Depth-first, yielding each node before its children, so nested sub-channel nodes are found
    /// too.
    /// </summary>
    private static IEnumerable<TreeNode> All(TreeNodeCollection nodes) =>
        nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(All(n.Nodes)));

    /// <summary>
    /// First throws when no item has exactly this text, so a missing menu entry fails the test
    /// there.
    /// </summary>
    private static ToolStripItem Item(ToolStrip menu, string text) =>
        menu.Items.Cast<ToolStripItem>().First(i => i.Text == text);

    /// <summary>The open window titled #name (or #local, while the room's name is not yet known),
    /// once it has joined unless joined is false.</summary>
    private static ChannelForm Window(string name, string? local = null, bool joined = true)
    {
        ChannelForm? form = null;
        // The lambda reassigns form on each poll and waits up to 20000 ms; with joined false, a
        // window whose join failed is enough, as the join-error tests need.
        Assert.True(TestEnv.WaitFor(() => (form = Application.OpenForms.OfType<ChannelForm>()
            .FirstOrDefault(f => (f.Text == "#" + name || f.Text == "#" + local) && !f.IsDisposed)) != null
            && (form.JoinedSuccessfully || !joined), 20000), "#" + name + " did not open");
        return form!;
    }

    /// <summary>
    /// Entries are nicks, with '@' in front of moderators, as the expectations below show.
    /// </summary>
    private static ListBox Participants(ChannelForm form) => TestEnv.Find<ListBox>(form);

    /// <summary>Opens the participant menu on nick; null when the menu is not offered.</summary>
    private static ContextMenuStrip? ParticipantMenu(ChannelForm form, string nick)
    {
        var lst = Participants(form);
        // The '@' is trimmed before matching; a nick that is absent gives index -1, which clears
        // the selection.
        lst.SelectedIndex = lst.Items.Cast<string>().ToList().FindIndex(s => s.TrimStart('@') == nick);
        lst.ContextMenuStrip.Show(lst, new Point(5, 5));
        // The program can leave the menu unshown, and the non-moderator case below relies on
        // getting null then.
        return lst.ContextMenuStrip.Visible ? lst.ContextMenuStrip : null;
    }

    /// <summary>The room's banned JIDs; the server answers after any ban or unban the owner sent before.</summary>
    private static List<string> BanList(XmppClient owner, string roomJid)
    {
        List<string>? banned = null;
        Action<string, List<(string jid, string reason)>> handler = (_, list) => banned = list.Select(x => x.jid).ToList();
        // Subscribed before the request is sent, so a quick reply is not missed; the handler is
        // removed afterwards so later calls on the same client don't pile up handlers.
        owner.BanListReceived += handler;
        owner.RequestBanList(roomJid);
        Assert.True(TestEnv.WaitFor(() => banned != null));
        owner.BanListReceived -= handler;
        return banned!;
    }

    /// <summary>Closes the program's windows, channel windows too, forgets the joined channels (so
    /// no later sign-in rejoins them) and signs every client out.</summary>
    private static void Close(ContactListForm list, params XmppClient[] clients)
    {
        // Snapshot first, since disposing a form removes it from OpenForms.
        foreach (var form in Application.OpenForms.OfType<ChannelForm>().ToList()) form.Dispose();
        list.Dispose();
        // File.Delete does nothing when the file is absent, so this also holds for tests that
        // never joined a channel.
        File.Delete(Path.Combine(AppConfig.DataDir, "channels.txt"));
        foreach (var client in clients) client.Disconnect();
    }

    /// <summary>
    /// For example, uin "1001" gives "1001@" followed by the server domain.
    /// </summary>
    private static string Jid(string uin) => uin + "@" + TestServer.Domain;

    /// <summary>
    /// "Room " plus the first 8 hex digits of a new GUID keeps rooms from different tests and runs
    /// apart on the same server.
    /// </summary>
    private static string NewRoomName() => "Room " + Guid.NewGuid().ToString("N").Substring(0, 8);

    [Fact]
    public void CreatedChannelInvitesAndCarriesMessagesBothWays()
    {
        var (uin, password) = TestServer.NewAccount();
        var b = TestServer.SignIn(out string bUin);
        var c = TestServer.SignIn(out string cUin);
        var list = TestServer.SignInWindows(uin, password, out var client);
        try
        {
            client.AddContact(Jid(bUin), "Bee", "Friends");
            client.AddContact(Jid(cUin), "Cee", "Friends");
            // The Create Channel dialog and the contact menu list contacts only once the roster
            // holds them.
            Assert.True(TestEnv.WaitFor(() => client.Roster.ContainsKey(Jid(bUin)) && client.Roster.ContainsKey(Jid(cUin))));
            var invites = new List<(string from, string room)>();
            // Two reader threads add to it.
            b.RoomInviteReceived += (_, from, room, _) => { lock (invites) invites.Add((from, room)); };
            c.RoomInviteReceived += (_, from, room, _) => { lock (invites) invites.Add((from, room)); };

            // Create Channel (the Channels menu stays hidden) with Bee ticked.
            string name = NewRoomName(), roomJid = "";
            // The using disposes the dialog right after the click, so roomJid is expected to be
            // set while the Create Channel click is handled.
            using (var dlg = new CreateChannelForm(client))
            {
                dlg.ChannelCreated += (_, jid) => roomJid = jid;
                dlg.Show();
                TestEnv.Find<TextBox>(dlg).Text = name;
                var invite = TestEnv.Find<CheckedListBox>(dlg);
                invite.SetItemChecked(invite.Items.IndexOf("Bee"), true);
                TestEnv.Find<Button>(dlg, x => x.Text == "Create Channel").PerformClick();
            }
            Assert.Equal(XmppClient.SanitizeRoomName(name) + "@" + XmppClient.MucDomain, roomJid);
            var form = Window(name);
            Assert.NotNull(Node(list, roomJid));
            // Bee's invite must come from the program's own JID; Cee has not been invited yet.
            Assert.True(TestEnv.WaitFor(() => invites.Contains((Jid(uin), roomJid))));

            // Invite to Channel from Cee's menu.
            var menu = RightClick(list, Node(list, client.Roster[Jid(cUin)])!);
            ((ToolStripMenuItem)Item(menu, "Invite to Channel...")).DropDownItems.Cast<ToolStripItem>()
                .First(i => i.Text == "#" + roomJid.Split('@')[0]).PerformClick();
            // Closed so this menu is no longer visible when ShownMenu looks for the next one.
            menu.Close();
            // Two invites in all means Cee got one and Bee was not invited a second time.
            Assert.True(TestEnv.WaitFor(() => invites.Contains((Jid(uin), roomJid)) && invites.Count == 2));

            b.JoinRoom(roomJid);
            c.JoinRoom(roomJid);
            string me = client.EffectiveMucNick;
            // Own nick first with '@' as the creator, then the others sorted, for example "@me",
            // "1001", "1002".
            Assert.True(TestEnv.WaitFor(() => Participants(form).Items.Cast<string>()
                .SequenceEqual(new[] { "@" + me }.Concat(new[] { bUin, cUin }.OrderBy(n => n)))));

            var toB = new List<string>();
            b.GroupMessageReceived += (_, room, nick, body) => toB.Add(nick + ": " + body);
            TestEnv.Find<TextBox>(form).Text = "hello from the window";
            TestEnv.Find<Button>(form, x => x.Text == "Send").PerformClick();
            // Bee sees the window's message under the program's nick, as "nick: body".
            Assert.True(TestEnv.WaitFor(() => toB.Contains(me + ": hello from the window")));

            b.SendGroupMessage(roomJid, "hello from bee");
            var history = TestEnv.Find<RichTextBox>(form);
            Assert.True(TestEnv.WaitFor(() => history.Text.Contains(bUin + ": hello from bee")));

            // A new line takes its own styles, not the selected text's, and leaves that text as it was.
            history.Select(0, history.TextLength);
            b.SendGroupMessage(roomJid, "again");
            Assert.True(TestEnv.WaitFor(() => history.Text.Contains(bUin + ": again")));
            history.Select(history.Text.IndexOf("hello from bee", StringComparison.Ordinal), 14);
            // Message text of the earlier line: colour (20, 20, 40) at 9 pt.
            Assert.Equal((Color.FromArgb(20, 20, 40), 9f), (history.SelectionColor, history.SelectionFont.Size));
            // The seven characters that end one character before the new line's sender are styled
            // paler and smaller, at 7 pt.
            history.Select(history.Text.LastIndexOf(bUin + ": again", StringComparison.Ordinal) - 8, 7);
            Assert.Equal((Color.FromArgb(150, 150, 175), 7f), (history.SelectionColor, history.SelectionFont.Size));
        }
        finally { Close(list, client, b, c); }
    }

    [Fact]
    public void BlockedSendersAreDroppedAndUnreadActivityFlashes()
    {
        var (uin, password) = TestServer.NewAccount();
        var b = TestServer.SignIn(out string bUin);
        var c = TestServer.SignIn(out string cUin);
        // Written before sign-in, so the file is there when the program starts and loads Cee as
        // blocked.
        File.AppendAllText(Path.Combine(AppConfig.DataDir, "blocked.txt"), Jid(cUin) + Environment.NewLine);
        var list = TestServer.SignInWindows(uin, password, out var client);
        try
        {
            string name = NewRoomName();
            string roomJid = client.CreateRoom(name, Array.Empty<string>());
            var form = Window(name);
            b.JoinRoom(roomJid);
            c.JoinRoom(roomJid);
            // Three participants: the program, Bee and Cee.
            Assert.True(TestEnv.WaitFor(() => Participants(form).Items.Count == 3));

            c.SendGroupMessage(roomJid, "from the blocked one");
            // Cee sends first, so once Bee's later line is shown, Cee's would already be there had
            // it not been dropped.
            b.SendGroupMessage(roomJid, "from bee");
            var history = TestEnv.Find<RichTextBox>(form);
            Assert.True(TestEnv.WaitFor(() => history.Text.Contains(bUin + ": from bee")), history.Text);
            Assert.DoesNotContain("from the blocked one", history.Text);

            var unread = typeof(ContactListForm).GetField("_unreadCount", Hidden)!;
            // One unread message: Bee's counts, the blocked one does not, and the window is not
            // active.
            Assert.Equal(1, unread.GetValue(list));
            // Xvfb has no window manager to activate windows, so the activation is raised here.
            typeof(Form).GetMethod("OnActivated", Hidden)!.Invoke(form, new object[] { EventArgs.Empty });
            Assert.Equal(0, unread.GetValue(list));
        }
        finally { Close(list, client, b, c); }
    }

    [Fact]
    public void JoinErrorsShowInTheChannelWindow()
    {
        var (uin, password) = TestServer.NewAccount();
        var b = TestServer.SignIn(out _);
        var list = TestServer.SignInWindows(uin, password, out var client);
        try
        {
            var created = new List<string>();
            b.RoomCreated += (_, jid) => created.Add(jid);
            // Bee takes our nick in one room and makes another members-only, then invites us to both.
            b.MucNick = client.EffectiveMucNick;
            string takenName = NewRoomName(), closedName = NewRoomName();
            string taken = b.CreateRoom(takenName, Array.Empty<string>());
            Assert.True(TestEnv.WaitFor(() => created.Count == 1));
            b.MucNick = "";
            string closed = b.CreateRoom(closedName, Array.Empty<string>());
            Assert.True(TestEnv.WaitFor(() => created.Count == 2));
            // Submits the room configuration form through the private Send, making the second room
            // members-only, so our join there is refused with 407.
            typeof(XmppClient).GetMethod("Send", Hidden)!.Invoke(b, new object[] {
                "<iq to='" + closed + "' type='set' id='membersonly'><query xmlns='http://jabber.org/protocol/muc#owner'>" +
                "<x xmlns='jabber:x:data' type='submit'><field var='FORM_TYPE'><value>http://jabber.org/protocol/muc#roomconfig</value></field>" +
                "<field var='muc#roomconfig_membersonly'><value>1</value></field></x></query></iq>" });

            // Every invitation prompt is accepted, which starts the join that fails.
            using (Answer((_, _) => "Yes"))
                foreach (var (room, name, error) in new[] { (taken, takenName, "(409)"), (closed, closedName, "(407)") })
                {
                    b.InviteToRoom(room, Jid(uin));
                    var form = Window(name, room.Split('@')[0], joined: false);
                    // The status label is picked out by the red channel of its background colour.
                    var status = TestEnv.Find<Label>(form, l => l.BackColor.R == 190);
                    Assert.True(TestEnv.WaitFor(() => status.Visible), room);
                    Assert.StartsWith("  Could not join the channel: ", status.Text);
                    Assert.EndsWith(error, status.Text);
                    Assert.False(form.JoinedSuccessfully);
                }
        }
        finally { Close(list, client, b); }
    }

    [Fact]
    public void InvitedMemberJoinsAndIsToldOfKickAndBan()
    {
        var (uin, password) = TestServer.NewAccount();
        var b = TestServer.SignIn(out string bUin);
        var list = TestServer.SignInWindows(uin, password, out var client);
        var boxes = new List<string>();
        // Each dialog is recorded as "caption: text"; invitations are accepted and every other box
        // is dismissed with OK.
        using var answers = Answer((f, text) => { boxes.Add(f.Text + ": " + text); return f.Text == "Channel Invitation" ? "Yes" : "OK"; });
        try
        {
            string name = NewRoomName();
            // Creating the room with our JID in the list makes Bee invite us.
            string roomJid = b.CreateRoom(name, new[] { Jid(uin) });
            string local = roomJid.Split('@')[0];
            var form = Window(name, local);
            Assert.Equal("Channel Invitation: " + bUin + " has invited you to join #" + local + "." +
                "\n\nReason: You have been invited to join this channel!\n\nDo you want to join this channel?", boxes[0]);
            string me = client.EffectiveMucNick;
            Assert.True(TestEnv.WaitFor(() => Participants(form).Items.Contains("@" + bUin)));
            // Bee, as the creator, is a moderator ('@'), but the program is not, so it gets no
            // participant menu.
            Assert.Null(ParticipantMenu(form, bUin));   // not a moderator here

            b.KickMember(roomJid, me, "too loud");
            // The second box is the kick notice.
            Assert.True(TestEnv.WaitFor(() => boxes.Count == 2));
            // Named as the room list names it, once the window has asked for the list.
            string shown = client.RoomDisplayNames.TryGetValue(roomJid, out var listed) ? listed : local;
            Assert.Equal("Kicked from Channel: You have been kicked from #" + shown + ".\n\nReason: too loud", boxes[1]);

            // Back in through the list, whose double click joins again the window left open; then
            // banned, when it shows why it cannot.
            void OpenFromTheList() => typeof(TreeView).GetMethod("OnNodeMouseDoubleClick", Hidden)!.Invoke(TestEnv.Find<TreeView>(list),
                new object[] { new TreeNodeMouseClickEventArgs(Node(list, roomJid), MouseButtons.Left, 2, 5, 5) });
            OpenFromTheList();
            // Bee's view of the room confirms that we joined again.
            Assert.True(TestEnv.WaitFor(() => b.RoomParticipants[roomJid].Contains(me)), "not joined again");
            // The double click reuses the window that was still open rather than opening a second
            // one.
            Assert.Same(form, Window(name, local));
            b.BanUser(roomJid, Jid(uin));
            Assert.True(TestEnv.WaitFor(() => boxes.Count == 3));
            Assert.Equal("Banned from Channel: You have been banned from #" + shown + ".", boxes[2]);
            OpenFromTheList();
            var status = TestEnv.Find<Label>(form, l => l.BackColor.R == 190);
            Assert.True(TestEnv.WaitFor(() => status.Visible));
            // After the ban the server refuses the join with 403, shown in the window's status
            // line.
            Assert.Equal("  Could not join the channel: Forbidden — you may be banned (403)", status.Text);
        }
        finally { Close(list, client, b); }
    }

    [Fact]
    public void ModeratorGrantsKicksBansUnbansAndSetsTheTopic()
    {
        var (uin, password) = TestServer.NewAccount();
        var b = TestServer.SignIn(out string bUin);
        var list = TestServer.SignInWindows(uin, password, out var client);
        var removed = new List<string>();
        // kind is "kick" or "ban", as the assertions below expect.
        b.LocalUserRemovedFromRoom += (_, reason, kind) => removed.Add(kind + ": " + reason);
        // Set Topic and Kick prompts are filled in; any other dialog, here only the Ban List, goes
        // to UnbanFirst.
        using var answers = Answer((f, _) => f.Text == "Set Topic" ? Fill(f, "Welcome to the room")
            : f.Text.StartsWith("Kick") ? Fill(f, "too loud") : UnbanFirst(f));
        try
        {
            string name = NewRoomName();
            string roomJid = client.CreateRoom(name, Array.Empty<string>());
            var form = Window(name);
            b.JoinRoom(roomJid);
            Assert.True(TestEnv.WaitFor(() => Participants(form).Items.Contains(bUin)));

            Item(ParticipantMenu(form, bUin)!, "Make Moderator").PerformClick();
            // The change must show both as '@' in the window and in Bee's own view of the room.
            Assert.True(TestEnv.WaitFor(() => Participants(form).Items.Contains("@" + bUin) && b.IsModerator(roomJid, bUin)));
            Item(ParticipantMenu(form, bUin)!, "Remove Moderator").PerformClick();
            Assert.True(TestEnv.WaitFor(() => Participants(form).Items.Contains(bUin) && !b.IsModerator(roomJid, bUin)));

            Item(ParticipantMenu(form, bUin)!, "Set Topic...").PerformClick();
            // The topic is checked in the room's config file that the server stores, with '.' and
            // '-' escaped in the path as %2e and %2d.
            string saved = Path.Combine(TestServer.RepoRoot, "stubs", "run", "prosody", "conference%2exmpp%2emessenger%2eexample",
                "config", roomJid.Split('@')[0].Replace("-", "%2d") + ".dat");
            Assert.True(TestEnv.WaitFor(() => File.Exists(saved) && File.ReadAllText(saved).Contains("Welcome to the room")));

            Item(ParticipantMenu(form, bUin)!, "Kick...").PerformClick();
            // The kick reason is the text the Kick prompt was filled with.
            Assert.True(TestEnv.WaitFor(() => removed.Contains("kick: too loud")));
            Assert.True(TestEnv.WaitFor(() => !Participants(form).Items.Contains(bUin)));

            b.JoinRoom(roomJid);
            Assert.True(TestEnv.WaitFor(() => Participants(form).Items.Contains(bUin)));
            Item(ParticipantMenu(form, bUin)!, "Ban").PerformClick();
            // Ban asks for no reason, so the reason is empty.
            Assert.True(TestEnv.WaitFor(() => removed.Contains("ban: ")));

            // Ban List shows Bee, whose Unban lets Bee back in.
            Item(ParticipantMenu(form, client.EffectiveMucNick)!, "Ban List...").PerformClick();
            // The Ban List dialog is modal, so PerformClick returns only after UnbanFirst has
            // unbanned Bee and closed it; the server answers in order, so Bee is gone from the
            // list.
            Assert.Empty(BanList(client, roomJid));
            b.JoinRoom(roomJid);
            Assert.True(TestEnv.WaitFor(() => Participants(form).Items.Contains(bUin)));
        }
        finally { Close(list, client, b); }

        // Runs from the Answer timer while the Ban List is up; it waits for the list to load,
        // unbans Bee, expects the list to empty at once and returns null so that Answer closes the
        // dialog.
        string? UnbanFirst(Form banList)
        {
            var lst = TestEnv.Find<ListBox>(banList);
            Assert.True(TestEnv.WaitFor(() => lst.Items.Contains(Jid(bUin))));
            lst.SelectedItem = Jid(bUin);
            TestEnv.Find<Button>(banList, x => x.Text == "Unban").PerformClick();
            Assert.Empty(lst.Items);
            return null;
        }
    }

    [Fact]
    public void TimedKickBansAndIsUndoneOnTime()
    {
        var (uin, password) = TestServer.NewAccount();
        var b = TestServer.SignIn(out string bUin);
        var list = TestServer.SignInWindows(uin, password, out var client);
        var removed = new List<string>();
        b.LocalUserRemovedFromRoom += (_, reason, kind) => removed.Add(kind + ": " + reason);
        // Every prompt gets "1", the length of the timed kick in minutes, as the "1 min" reason
        // shows.
        using var answers = Answer((f, _) => Fill(f, "1"));
        try
        {
            string name = NewRoomName();
            string roomJid = client.CreateRoom(name, Array.Empty<string>());
            var form = Window(name);
            b.JoinRoom(roomJid);
            Assert.True(TestEnv.WaitFor(() => Participants(form).Items.Contains(bUin)));

            Item(ParticipantMenu(form, bUin)!, "Timed Kick...").PerformClick();
            // A timed kick is carried out as a ban whose reason names the time.
            Assert.True(TestEnv.WaitFor(() => removed.Contains("ban: Timed kick: 1 min")));
            string prefix = Jid(bUin) + "\t" + roomJid + "\t";
            string line = File.ReadAllLines(ChannelForm.TimedKicksPath).Single(l => l.StartsWith(prefix));
            // Each line is JID, room and due time in Unix seconds, separated by tabs; due a minute
            // after the kick, the remainder, say 58 when checked 2 seconds later, must fall
            // between 55 and 60.
            Assert.InRange(long.Parse(line.Substring(prefix.Length)) - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 55, 60);

            // The same unban, due a second from now instead of a minute.
            ChannelForm.ScheduleUnban(client, Jid(bUin), roomJid, DateTimeOffset.UtcNow.AddSeconds(1));
            // When the unban fires, the file must lose every line for this member and room.
            Assert.True(TestEnv.WaitFor(() => !File.ReadAllText(ChannelForm.TimedKicksPath).Contains(prefix)));
            Assert.Empty(BanList(client, roomJid));
            b.JoinRoom(roomJid);
            Assert.True(TestEnv.WaitFor(() => Participants(form).Items.Contains(bUin)));
        }
        finally { Close(list, client, b); }
    }

    [Fact]
    public void TimedKickThatRanOutWhileClosedIsUndoneAtSignIn()
    {
        var (uin, password) = TestServer.NewAccount();
        // A plain client signed in on the same account creates the room and bans Bee before the
        // program exists.
        var owner = TestServer.SignIn(uin, password);
        var b = TestServer.SignIn(out string bUin);
        string? error = null;
        b.RoomJoinError += (_, reason) => error = reason;
        string roomJid = owner.CreateRoom(NewRoomName(), Array.Empty<string>());
        Assert.True(TestEnv.WaitFor(() => owner.IsModerator(roomJid, uin)));
        owner.BanUser(roomJid, Jid(bUin));
        Assert.Equal(new[] { Jid(bUin) }, BanList(owner, roomJid));
        b.JoinRoom(roomJid);
        Assert.True(TestEnv.WaitFor(() => error != null));
        Assert.Equal("Forbidden — you may be banned (403)", error);
        // Signed out so that only the program is left to undo the ban.
        owner.Disconnect();

        // An entry that came due 60 seconds ago, written before the program signs in.
        File.AppendAllText(ChannelForm.TimedKicksPath,
            Jid(bUin) + "\t" + roomJid + "\t" + (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60) + Environment.NewLine);
        var list = TestServer.SignInWindows(uin, password, out var client);
        try
        {
            Assert.True(TestEnv.WaitFor(() => !File.ReadAllText(ChannelForm.TimedKicksPath).Contains(roomJid)));
            Assert.Empty(BanList(client, roomJid));
            b.JoinRoom(roomJid);
            // If Bee cannot rejoin, the last join error is shown as the failure message.
            Assert.True(TestEnv.WaitFor(() => b.RoomParticipants[roomJid].Contains(bUin)), error);
        }
        finally { Close(list, client, b); }
    }

    [Fact]
    public void SubChannelsAreMadeReopenedFromTheParentAndDeletedWithIt()
    {
        var (uin, password) = TestServer.NewAccount();
        var b = TestServer.SignIn(out _);
        var list = TestServer.SignInWindows(uin, password, out var client);
        var boxes = new List<string>();
        string parentJid = "";
        // Under a window manager the held notice below is the active form, as on a user's desktop.
        var wm = TestEnv.StartWindowManager();
        using var answers = Answer((f, text) =>
        {
            // The first deletion notice is left up until the parent is gone too.
            if (f.Text == "Channel Deleted" && Node(list, parentJid) != null) return "";
            boxes.Add(f.Text);
            return f.Text == "New Sub-channel" ? Fill(f, "Games") : f.Text == "Channel Deleted" ? "OK" : "Yes";
        });
        try
        {
            string name = NewRoomName();
            parentJid = client.CreateRoom(name, Array.Empty<string>());
            string local = parentJid.Split('@')[0];
            var parent = Window(name);
            // The parent window's first menu is expected to be Sub-channels.
            var subChannels = (ToolStripMenuItem)TestEnv.Find<MenuStrip>(parent).Items[0];
            Assert.Equal("Sub-channels", subChannels.Text);

            subChannels.DropDownItems[0].PerformClick();   // New Sub-channel...
            // The sub-channel's JID is the parent's local part, "__" and the lower-cased name,
            // while its window title keeps "Games".
            string subJid = local + "__games@" + XmppClient.MucDomain;
            Window(local + "__Games");
            // The sub-channel's node sits under the parent's node, whose Name is the local part
            // and whose Text is the room name.
            Assert.Equal(local, Node(list, subJid)!.Parent.Name);
            Assert.Equal(name, Node(list, subJid)!.Parent.Text);

            // Remove Sub-channel takes it off the list; the parent's window opens it again.
            Item(RightClick(list, Node(list, subJid)!), "Remove Sub-channel").PerformClick();
            Assert.Null(Node(list, subJid));
            subChannels.ShowDropDown();
            // Opening the dropdown makes the window ask for its sub-channels; the third item is
            // the one found, and on failure the ROOM and IQ lines of the debug log are shown.
            Assert.True(TestEnv.WaitFor(() => subChannels.DropDownItems.Count == 3), string.Join("|", DebugLogger.GetHistory().Where(l => l.Contains("ROOM") || l.Contains("IQ"))));
            subChannels.HideDropDown();
            Assert.Equal("#Games", subChannels.DropDownItems[2].Text);
            subChannels.DropDownItems[2].PerformClick();
            Window(local + "__Games");
            Assert.NotNull(Node(list, subJid));

            // Delete Channel destroys the sub-channel and the parent; a member of both sees it.
            var destroyed = new List<string>();
            // The events come in order, so the list below shows which room was destroyed first.
            b.RoomDestroyed += destroyed.Add;
            b.JoinRoom(parentJid);
            b.JoinRoom(subJid);
            // Two participants: the program and Bee.
            Assert.True(TestEnv.WaitFor(() => Participants(parent).Items.Count == 2));
            Item(RightClick(list, Node(list, parentJid)!), "Delete Channel").PerformClick();
            Assert.True(TestEnv.WaitFor(() => destroyed.Count == 2));
            // The sub-channel is destroyed before its parent.
            Assert.Equal(new[] { subJid, parentJid }, destroyed);
            // One notice for each room; the first is held until the parent's node is gone.
            Assert.True(TestEnv.WaitFor(() => boxes.Count(t => t == "Channel Deleted") == 2));
            Assert.Null(Node(list, parentJid));
            Assert.DoesNotContain(Application.OpenForms.OfType<ChannelForm>(), f => f.Text.StartsWith("#" + local) || f.Text == "#" + name);
            string saved = Path.Combine(AppConfig.DataDir, "channels.txt");
            // Either channels.txt is gone or it no longer names the parent.
            Assert.False(File.Exists(saved) && File.ReadAllText(saved).Contains(parentJid));
        }
        finally { Close(list, client, b); wm.Kill(); wm.WaitForExit(); }
    }

    [Fact]
    public void ASubChannelAfterTheDeletedLastOneOfItsParentIsListed()
    {
        var (uin, password) = TestServer.NewAccount();
        var b = TestServer.SignIn(out _);
        var list = TestServer.SignInWindows(uin, password, out var client);
        using var answers = Answer((f, text) => f.Text == "Channel Invitation" ? "Yes" : "OK");
        try
        {
            string local = XmppClient.SanitizeRoomName(NewRoomName());
            // The name makes this a sub-channel of a parent room that was never created.
            string first = b.CreateRoom(local + "__One", new[] { Jid(uin) });
            Window(local + "__One", local + "__one");
            Assert.True(TestEnv.WaitFor(() => Node(list, first) != null));
            b.DestroyRoom(first);
            Assert.True(TestEnv.WaitFor(() => Node(list, first) == null));

            string second = b.CreateRoom(local + "__Two", new[] { Jid(uin) });
            Window(local + "__Two", local + "__two");
            Assert.True(TestEnv.WaitFor(() => Node(list, second) != null), "the sub-channel is not in the list");
        }
        finally { Close(list, client, b); }
    }

    [Fact]
    public void LeftChannelsStayGoneAndJoinedOnesComeBackAtTheNextSignIn()
    {
        var (uin, password) = TestServer.NewAccount();
        var b = TestServer.SignIn(out string bUin);
        var list = TestServer.SignInWindows(uin, password, out var client);
        using var answers = Answer((_, _) => "Yes");
        try
        {
            string me = client.EffectiveMucNick;
            string keptName = NewRoomName(), leftName = NewRoomName();
            string kept = client.CreateRoom(keptName, Array.Empty<string>());
            string left = client.CreateRoom(leftName, Array.Empty<string>());
            var leftWindow = Window(leftName);
            // Closing the window does not leave the room, as the wait after sign-out below shows.
            Window(keptName).Close();
            b.JoinRoom(kept);
            b.JoinRoom(left);
            // The program has taken Bee's join too (the list's handler runs before the window's):
            // read after the leave, it would bring the channel's node back.
            Assert.True(TestEnv.WaitFor(() => b.RoomParticipants[left].Contains(me) && Participants(leftWindow).Items.Contains(bUin)));

            Item(RightClick(list, Node(list, left)!), "Leave Channel").PerformClick();
            Assert.True(TestEnv.WaitFor(() => !b.RoomParticipants[left].Contains(me)));
            Assert.Null(Node(list, left));
            // Signed out without Close, so channels.txt keeps the kept channel for the next
            // sign-in.
            list.Dispose();
            client.Disconnect();
            Assert.True(TestEnv.WaitFor(() => !b.RoomParticipants[kept].Contains(me)));

            // The variables are reused, so the finally block closes the new window and client.
            list = TestServer.SignInWindows(uin, password, out client);
            Assert.True(TestEnv.WaitFor(() => b.RoomParticipants[kept].Contains(me)));
            Assert.NotNull(Node(list, kept));
            Assert.Null(Node(list, left));
        }
        finally { Close(list, client, b); }
    }
}
