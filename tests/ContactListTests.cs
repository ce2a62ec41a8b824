/*
 * Drives the contact list window end to end: presence groups and balloons, own status and away
 * replies, search, adding, requests, rename, remove, block, notes, close to tray and reconnecting.
 * Each test opens the windows for a fresh account with Open and makes contacts with Befriend or
 * AddContact. It then acts through private fields and handlers reached by reflection, and through
 * UI-thread timers that answer modal boxes. Dispose hands all cleanup to TestServer.CleanUp.
 */
using System.Reflection;
using ICQReborn;

namespace Messenger.Tests;

/// <summary>
/// The contact list (jobs 3, 4, 6 to 12), signed in through the sign-in window; the other side is
/// a plain XmppClient. Each test's windows and clients are closed after it, failed or not.
/// </summary>
public class ContactListTests : IDisposable
{
    public void Dispose() => TestServer.CleanUp();

    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// Reads a private instance field by name; a wrong name makes GetField return null and the call
    /// throw.
    /// </summary>
    private static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Private)!.GetValue(o)!;

    /// <summary>
    /// Calls Control's protected OnKeyDown directly, reaching the control's key handlers as a key
    /// press would.
    /// </summary>
    private static void Key(Control c, Keys key) =>
        typeof(Control).GetMethod("OnKeyDown", Private)!.Invoke(c, new object[] { new KeyEventArgs(key) });

    /// <summary>
    /// Bare jid from an account number and the test server's domain.
    /// </summary>
    private static string Jid(string uin) => uin + "@" + TestServer.Domain;

    /// <summary>The program's windows signed in as a fresh account.</summary>
    private static ContactListForm Open(out XmppClient client, out string uin)
    {
        (uin, string password) = TestServer.NewAccount();
        return TestServer.SignInWindows(uin, password, out client);
    }

    /// <summary>The list's account adds a fresh account, which accepts; both see each other online,
    /// and the subscription handshake has ended on both sides (each has its last roster push).</summary>
    private static XmppClient Befriend(XmppClient me, string myUin, out string uin)
    {
        var friend = TestServer.SignIn(out uin);
        friend.SubscribeRequested += (_, jid) => friend.AcceptSubscribe(jid);
        me.AddContact(Jid(uin), "", "Contacts");
        // A copy of the out parameter, which the lambda below cannot capture.
        string friendUin = uin;
        Assert.True(TestEnv.WaitFor(() =>
            me.Roster.TryGetValue(Jid(friendUin), out var c) && c.Status == PresenceStatus.Online && c.Subscription == "both" &&
            friend.Roster.TryGetValue(Jid(myUin), out var m) && m.Status == PresenceStatus.Online && m.Subscription == "both"), "not befriended");
        return friend;
    }

    /// <summary>
    /// Group titles are "Name (x/y)"; matching the name plus " (" keeps one group name from
    /// matching another that starts with it.
    /// </summary>
    private static TreeNode Group(ContactListForm f, string name) =>
        TestEnv.Find<TreeView>(f).Nodes.Cast<TreeNode>().First(n => n.Text.StartsWith(name + " ("));

    /// <summary>
    /// Null when the contact is not shown, as when a search filters it out or it was removed.
    /// </summary>
    private static TreeNode? Node(ContactListForm f, string uin) =>
        TestEnv.Find<TreeView>(f).Nodes.Cast<TreeNode>().SelectMany(g => g.Nodes.Cast<TreeNode>())
            .FirstOrDefault(n => n.Tag is ContactInfo c && c.BareJID == Jid(uin));

    /// <summary>Right-clicks the contact's node and clicks the menu item with that text.</summary>
    private static void Menu(ContactListForm f, string uin, string item)
    {
        var tree = TestEnv.Find<TreeView>(f);
        tree.SelectedNode = Node(f, uin);
        var menu = Field<ContextMenuStrip>(f, "ctxContact");
        menu.Show(tree, Point.Empty);
        menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == item).PerformClick();
        menu.Close();
    }

    /// <summary>Answers every message box (under Mono a Form) shown while it lives with the button
    /// of that text, noting each box's message.</summary>
    private static System.Windows.Forms.Timer AnswerBoxes(string button, List<string> seen)
    {
        // Ticks every 100 ms on the UI thread while the test waits or a modal click blocks;
        // disposing it with using stops the answering.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // Only a visible box is answered, so a box already answered and still listed is
            // skipped.
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && x.GetType().Name == "MessageBoxForm");
            if (box == null) return;
            seen.Add(Field<string>(box, "msgbox_text"));
            TestEnv.All(box).OfType<Button>().First(b => b.Text == button).PerformClick();
        };
        timer.Start();
        return timer;
    }

    /// <summary>Notes the title and text of every tray balloon the list shows.</summary>
    private static List<string> Balloons(ContactListForm f)
    {
        var list = new List<string>();
        Field<NotifyIcon>(f, "trayIcon").BalloonTipShown += (_, _) =>
        {
            // Last picks the most recently opened balloon window as the one just shown.
            var w = Application.OpenForms.Cast<Form>().Last(x => x.GetType().Name == "BalloonWindow");
            list.Add(w.GetType().GetProperty("Title")!.GetValue(w) + ": " + w.Text);
        };
        return list;
    }

    [Fact]
    public void RosterShowsPresenceInGroupsAndBalloons()
    {
        var form = Open(out var me, out string myUin);
        var balloons = Balloons(form);
        var friend = Befriend(me, myUin, out string uin);
        Assert.True(TestEnv.WaitFor(() => Node(form, uin)?.Parent == Group(form, "Online")));
        // The second number counts every contact shown and the first only those in the group: one
        // contact online gives Online 1/1 and Offline 0/1.
        Assert.Equal("Online (1/1)", Group(form, "Online").Text);
        Assert.Equal("Offline (0/1)", Group(form, "Offline").Text);

        friend.SetPresence(PresenceStatus.Away, "out for lunch");
        Assert.True(TestEnv.WaitFor(() => ((ContactInfo)Node(form, uin)!.Tag).StatusMessage == "out for lunch"));
        Assert.Equal(PresenceStatus.Away, ((ContactInfo)Node(form, uin)!.Tag).Status);

        // Turns on the online alert for this contact, which gives the second balloon when it
        // returns.
        Menu(form, uin, "Alert Me When Online");
        friend.Disconnect();
        Assert.True(TestEnv.WaitFor(() => Node(form, uin)?.Parent == Group(form, "Offline")));
        Assert.Equal("Offline (1/1)", Group(form, "Offline").Text);
        // Going offline records a last-seen time both on the contact and in the settings.
        Assert.NotNull(((ContactInfo)Node(form, uin)!.Tag).LastSeenUtc);
        Assert.NotNull(SettingsManager.GetContactLastSeen(Jid(uin)));

        // Cleared so only the balloons from signing in again are compared.
        balloons.Clear();
        // Signs the friend's account in again with "pw" plus its number as the password.
        var again = TestServer.SignIn(uin, "pw" + uin);
        Assert.True(TestEnv.WaitFor(() => Node(form, uin)?.Parent == Group(form, "Online")));
        Assert.True(TestEnv.WaitFor(() => balloons.Count >= 2), string.Join("|", balloons));
        string nick = ((ContactInfo)Node(form, uin)!.Tag).Nickname;
        // Two balloons in this order: the usual online notice, then the alert.
        Assert.Equal(new[] { "ICQ Reborn: " + nick + " is now online.", "⭐  Alert: contact online: " + nick + " just came online!" }, balloons);
    }

    [Fact]
    public void OwnStatusAndMessageGoOutAsPresenceAndAwayRepliesOnce()
    {
        var form = Open(out var me, out string myUin);
        var friend = Befriend(me, myUin, out _);
        ContactInfo Me() => friend.Roster[Jid(myUin)];
        // The status box is the drop-down list and the message box the editable drop-down.
        var status = TestEnv.Find<ComboBox>(form, c => c.DropDownStyle == ComboBoxStyle.DropDownList);
        var message = TestEnv.Find<ComboBox>(form, c => c.DropDownStyle == ComboBoxStyle.DropDown);

        status.SelectedIndex = 2;
        Assert.True(TestEnv.WaitFor(() => Me().Status == PresenceStatus.Away));
        message.Text = "back at two";
        // Enter in the message box publishes its text as the status message and puts it first in
        // the box's list.
        Key(message, Keys.Enter);
        Assert.True(TestEnv.WaitFor(() => Me().StatusMessage == "back at two"));
        Assert.Equal(PresenceStatus.Away, Me().Status);
        Assert.Equal("back at two", message.Items[0]);

        var replies = new List<string>();
        friend.MessageReceived += (_, m) => replies.Add(m.Body);
        friend.SendMessage(Jid(myUin), "are you there?");
        friend.SendMessage(Jid(myUin), "hello?");
        // The reply follows the chat window that the first message opens, which takes longest under load.
        Assert.True(TestEnv.WaitFor(() => replies.Count > 0, 20000));
        // Only pumps events for 1.5 seconds to let a second reply arrive; the next line requires
        // that none does.
        TestEnv.WaitFor(() => replies.Count > 1, 1500);
        // One reply for two messages, made of the number, the status and the message.
        Assert.Equal(new[] { myUin + " is Away — back at two" }, replies);

        // Eleven entries with a cap of 10: "note 1" is dropped and "note 11" is first.
        for (int i = 1; i <= 11; i++) { message.Text = "note " + i; Key(message, Keys.Enter); }
        Assert.Equal(10, message.Items.Count);
        Assert.Equal("note 11", message.Items[0]);
        message.Text = "note 5";
        Key(message, Keys.Enter);
        // Entering an existing entry moves it to the top without a duplicate, so the count stays
        // 10.
        Assert.Equal(new[] { "note 5", "note 11", "note 10" }, message.Items.Cast<string>().Take(3));
        Assert.Equal(10, message.Items.Count);
        // After "note 5" moved up the list reads note 5, 11, 10, 9, 8, 7, so index 5 is "note 7".
        message.SelectedIndex = 5;
        // Setting SelectedIndex in code raises no SelectionChangeCommitted, so the handler is
        // called by reflection.
        typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", Private)!.Invoke(message, new object[] { EventArgs.Empty });
        Assert.True(TestEnv.WaitFor(() => Me().StatusMessage == "note 7"));
        // Index 5 is invisible, which the friend sees as offline; index 0 then brings Online back
        // with the same message.
        status.SelectedIndex = 5;
        Assert.True(TestEnv.WaitFor(() => Me().Status == PresenceStatus.Offline), "invisible is still seen");
        status.SelectedIndex = 0;
        Assert.True(TestEnv.WaitFor(() => Me().Status == PresenceStatus.Online));
        Assert.Equal("note 7", Me().StatusMessage);
    }

    [Fact]
    public void SearchFiltersByNicknameOrNumberAndEscapeClears()
    {
        var form = Open(out var me, out _);
        var (bob, _) = TestServer.NewAccount();
        var (carol, _) = TestServer.NewAccount();
        me.AddContact(Jid(bob), "Bobby", "Contacts");
        me.AddContact(Jid(carol), "Carol", "Contacts");
        Assert.True(TestEnv.WaitFor(() => Node(form, bob) != null && Node(form, carol) != null));
        var search = TestEnv.Find<TextBox>(form);

        search.Focus();
        // Matching ignores case: "BOB" finds the nickname Bobby.
        search.Text = "BOB";
        Assert.NotNull(Node(form, bob));
        Assert.Null(Node(form, carol));
        // While filtered, the counts cover only the shown contacts: 1/1.
        Assert.Equal("Offline (1/1)", Group(form, "Offline").Text);
        // Five digits from inside the number match by number rather than by nickname.
        search.Text = carol.Substring(2, 5);
        Assert.Null(Node(form, bob));
        Assert.NotNull(Node(form, carol));

        // Escape clears the search, and both contacts and the 2/2 count come back.
        Key(search, Keys.Escape);
        Assert.NotNull(Node(form, bob));
        Assert.NotNull(Node(form, carol));
        Assert.Equal("Offline (2/2)", Group(form, "Offline").Text);
    }

    [Fact]
    public void AddContactAsksTheOtherSideWhichAccepts()
    {
        var form = Open(out var me, out string myUin);
        var friend = TestServer.SignIn(out string uin);
        string? asked = null;
        friend.SubscribeRequested += (_, jid) => { asked = jid; friend.AcceptSubscribe(jid); };

        // WithModal runs the click that opens the modal AddContactForm and fills that form while
        // it is shown.
        void Add(string number, string nick) => TestEnv.WithModal<AddContactForm>(() => TestEnv.Find<Button>(form, b => b.Text == "+ Add Contact").PerformClick(), add =>
        {
            var fields = TestEnv.All(add).OfType<TextBox>().ToList();
            fields[0].Text = number;
            fields[1].Text = nick;
            TestEnv.Find<Button>(add, b => b.Text == "Add").PerformClick();
        });
        Add(uin, "Pal");
        Assert.True(TestEnv.WaitFor(() => Node(form, uin)?.Parent == Group(form, "Online")), "the contact did not come online");
        Assert.Equal(Jid(myUin), asked);
        Assert.Equal("Online (1/1)", Group(form, "Online").Text);
        Assert.True(TestEnv.WaitFor(() => friend.Roster.TryGetValue(Jid(myUin), out var c) && c.Status == PresenceStatus.Online));

        // A contact who is signed out when added is asked once they sign in.
        var (later, password) = TestServer.NewAccount();
        // Adds an account that is not signed in; the request reaches it once it signs in.
        Add(later, "Later");
        asked = null;
        // The handler is attached in SignIn's callback, so it is in place when the pending request
        // arrives.
        TestServer.SignIn(later, password, c => c.SubscribeRequested += (_, jid) => { asked = jid; c.AcceptSubscribe(jid); });
        Assert.True(TestEnv.WaitFor(() => asked != null), "the contact added while signed out was not asked");
        Assert.Equal(Jid(myUin), asked);
        Assert.True(TestEnv.WaitFor(() => Node(form, later)?.Parent == Group(form, "Online")), "the contact did not come online");
    }

    [Fact]
    public void ContactRequestIsAskedAndCanBeAcceptedOrDeclined()
    {
        var form = Open(out var me, out string myUin);
        var seen = new List<string>();
        var accepted = TestServer.SignIn(out string yes);
        var declined = TestServer.SignIn(out string no);

        // Answering Yes accepts and adds the requester back, so it appears in the Online group.
        using (AnswerBoxes("Yes", seen))
        {
            accepted.AddContact(Jid(myUin), "", "Contacts");
            Assert.True(TestEnv.WaitFor(() => Node(form, yes)?.Parent == Group(form, "Online")), "the accepted contact is not online");
        }
        // The box names the requester by its number.
        Assert.Equal("UIN " + yes + " wants to add you as a contact.\n\nDo you want to add them back?", seen.Single());
        Assert.True(TestEnv.WaitFor(() => accepted.Roster[Jid(myUin)].Status == PresenceStatus.Online));

        using (AnswerBoxes("No", seen))
        {
            declined.AddContact(Jid(myUin), "", "Contacts");
            Assert.True(TestEnv.WaitFor(() => seen.Count == 2));
        }
        // Pumps events for one second so a contact wrongly added would have time to appear.
        TestEnv.WaitFor(() => false, 1000);
        Assert.Null(Node(form, no));
        // After the decline the requester does not see the account's presence.
        Assert.Equal(PresenceStatus.Offline, declined.Roster[Jid(myUin)].Status);
    }

    [Fact]
    public void RenameAndRemoveContactChangeTheServerRoster()
    {
        var form = Open(out var me, out string myUin);
        var friend = Befriend(me, myUin, out string uin);

        Form? rename = null;
        // The rename dialog is modal, so a timer fills and confirms it while Menu's click blocks.
        using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            timer.Tick += (_, _) =>
            {
                rename = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && x.Text == "Rename Contact");
                if (rename == null) return;
                timer.Stop();
                // Spaces around the name are trimmed on rename, as the next assertion shows.
                TestEnv.Find<TextBox>(rename).Text = "  Best Friend ";
                TestEnv.Find<Button>(rename, b => b.Text == "Rename").PerformClick();
            };
            timer.Start();
            Menu(form, uin, "Rename Contact");
        }
        Assert.NotNull(rename);
        Assert.Equal("Best Friend", ((ContactInfo)Node(form, uin)!.Tag).Nickname);
        // A roster push without a name that left the server before the rename came in (as the
        // last push of the subscription handshake can) does not undo it.
        typeof(XmppClient).GetMethod("ProcessStanza", Private)!.Invoke(me, new object[] { "<iq type='set' id='late'>" +
            "<query xmlns='jabber:iq:roster'><item jid='" + Jid(uin) + "' subscription='both'/></query></iq>" });
        Assert.Equal("Best Friend", ((ContactInfo)Node(form, uin)!.Tag).Nickname);
        // A second session for the same account loads the roster from the server, showing whether
        // the rename was stored there.
        var second = TestServer.SignIn(myUin, "pw" + myUin);
        Assert.True(TestEnv.WaitFor(() => second.Roster.TryGetValue(Jid(uin), out var c) && c.Nickname == "Best Friend"), "not renamed on the server");

        var seen = new List<string>();
        // Remove asks first; Yes confirms.
        using (AnswerBoxes("Yes", seen)) Menu(form, uin, "Remove Contact");
        Assert.Equal("Remove Best Friend?", seen.Single());
        Assert.Null(Node(form, uin));
        Assert.Equal("Online (0/0)", Group(form, "Online").Text);
        Assert.True(TestEnv.WaitFor(() => !second.Roster.ContainsKey(Jid(uin))), "still on the server");
        // Removal also ends the friend's subscription, so the friend sees the account offline.
        Assert.True(TestEnv.WaitFor(() => friend.Roster[Jid(myUin)].Status == PresenceStatus.Offline), "friend still sees " + friend.Roster[Jid(myUin)].Status);
    }

    /// <summary>
    /// Skips disposed windows still listed; _contact is the chat's private contact field.
    /// </summary>
    private static ChatForm? Chat(string uin) =>
        Application.OpenForms.OfType<ChatForm>().FirstOrDefault(c => !c.IsDisposed && Field<ContactInfo>(c, "_contact").BareJID == Jid(uin));

    [Fact]
    public void BlockedContactIsDroppedAndItsChatClosed()
    {
        var form = Open(out var me, out string myUin);
        var friend = Befriend(me, myUin, out string uin);
        friend.SendMessage(Jid(myUin), "first");
        Assert.True(TestEnv.WaitFor(() => Chat(uin) != null), "no chat window");

        var seen = new List<string>();
        // Block and Unblock each show one OK box, counted below.
        using (AnswerBoxes("OK", seen)) Menu(form, uin, "Block Contact");
        Assert.True(TestEnv.WaitFor(() => Chat(uin) == null), "the chat stayed open");
        friend.SendMessage(Jid(myUin), "while blocked");
        // Waits up to 1.5 seconds for a chat that must not open; the message must not be stored
        // either.
        TestEnv.WaitFor(() => Chat(uin) != null, 1500);
        Assert.Null(Chat(uin));
        Assert.DoesNotContain(HistoryManager.LoadHistory(me.FullJID, Jid(uin), 50), m => m.Body == "while blocked");

        using (AnswerBoxes("OK", seen)) Menu(form, uin, "Unblock Contact");
        friend.SendMessage(Jid(myUin), "after");
        // After unblocking, the next message opens a chat again.
        Assert.True(TestEnv.WaitFor(() => Chat(uin) != null), "unblocked messages are dropped");
        Assert.Equal(2, seen.Count);
        Assert.Contains("has been blocked", seen[0]);
        Assert.Contains("has been unblocked", seen[1]);
        Chat(uin)!.Close();
    }

    [Fact]
    public void ContactNotesAreSavedOnCloseAndLoadedAgain()
    {
        var form = Open(out var me, out _);
        var (uin, _) = TestServer.NewAccount();
        me.AddContact(Jid(uin), "Noted", "Contacts");
        Assert.True(TestEnv.WaitFor(() => Node(form, uin) != null));

        Menu(form, uin, "Contact Notes...");
        var notes = Application.OpenForms.OfType<ContactNotesForm>().Single(n => n.Visible);
        Assert.Equal("Notes — Noted", notes.Text);
        // Closing the notes window saves the text; opening it again loads it.
        TestEnv.Find<RichTextBox>(notes).Text = "likes tea";
        notes.Close();

        Menu(form, uin, "Contact Notes...");
        notes = Application.OpenForms.OfType<ContactNotesForm>().Single(n => n.Visible);
        Assert.Equal("likes tea", TestEnv.Find<RichTextBox>(notes).Text);
        notes.Close();
    }

    [Fact]
    public void CloseHidesToTheTrayAndExitSignsOff()
    {
        var form = Open(out var me, out string myUin);
        var friend = Befriend(me, myUin, out _);
        // With close-to-tray on, closing hides the window and stays signed in.
        SettingsManager.CloseToTray = true;
        form.Close();
        Assert.False(form.Visible);
        Assert.False(form.IsDisposed);
        Assert.Equal(PresenceStatus.Online, friend.Roster[Jid(myUin)].Status);

        var help = form.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Help");
        help.DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == "Exit").PerformClick();
        Application.DoEvents(); // takes Exit's quit message off the queue, so later dialogs still run
        // Exit signs off, so the friend sees the account offline, and disposes the form.
        Assert.True(TestEnv.WaitFor(() => friend.Roster[Jid(myUin)].Status == PresenceStatus.Offline), "still online");
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void TheCloseToTrayBoxShowsWholeOnTheChatTab()
    {
        // A settings form with a client that is not connected is enough to check the layout.
        using var settings = new SettingsForm(new XmppClient());
        settings.Show();
        // Tab 1 is the one holding the close-to-tray box.
        TestEnv.Find<TabControl>(settings).SelectedIndex = 1;
        var box = TestEnv.Find<CheckBox>(settings, c => c.Text == "Minimize to tray when closing the main window");
        // The box's bounds must lie wholly inside its parent's client area.
        Assert.True(box.Parent.ClientRectangle.Contains(box.Bounds), box.Bounds + " lies outside " + box.Parent.ClientRectangle);
    }

    [Fact]
    public void LostConnectionShowsTheBannerAndReconnects()
    {
        var form = Open(out var me, out string myUin);
        var friend = Befriend(me, myUin, out string uin);
        var banner = Field<Panel>(form, "pnlReconnect");
        var button = TestEnv.Find<Button>(banner);
        void Cut() => TestServer.Cut(me);
        // Online on both sides: the contact's node in the Online group and the friend seeing the
        // account online.
        bool Online() => Node(form, uin)?.Parent == Group(form, "Online") && friend.Roster[Jid(myUin)].Status == PresenceStatus.Online;

        Cut();
        Assert.True(TestEnv.WaitFor(() => banner.Visible), "no banner");
        Assert.Equal("Reconnecting...", TestEnv.Find<Label>(banner).Text);
        Assert.Equal("Offline (1/1)", Group(form, "Offline").Text);
        // Up to 15 seconds for the automatic reconnect.
        Assert.True(TestEnv.WaitFor(() => !banner.Visible && Online(), 15000), "did not reconnect by itself");

        var tray = Field<NotifyIcon>(form, "trayIcon").ContextMenuStrip!;
        int connects = 0;
        // Counts Connected events from here on, so the tray's Reconnect must give exactly one.
        me.Connected += (_, _) => connects++;
        tray.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Reconnect").PerformClick();
        Assert.True(TestEnv.WaitFor(() => connects == 1 && Online()), "the tray's Reconnect did not reconnect");
        Assert.False(banner.Visible);

        Cut();
        Assert.True(TestEnv.WaitFor(() => banner.Visible));
        button.Visible = true; // as once the automatic attempt has failed
        button.PerformClick();
        // Within 4 seconds of the click, the banner must hide and both sides be online again.
        Assert.True(TestEnv.WaitFor(() => !banner.Visible && Online(), 4000), "the Reconnect button did not reconnect");
    }
}
