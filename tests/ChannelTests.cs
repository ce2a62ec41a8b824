using System.Reflection;
using ICQReborn;

namespace Messenger.Tests;

/// <summary>
/// Channels against prosody's MUC: the program (ContactListForm signed in through the sign-in
/// window) on one side, plain XmppClients signed in with TestServer on the others.
/// </summary>
public class ChannelTests
{
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    // The contact list shows What's New (a modal dialog) once per version; these tests don't.
    public ChannelTests() => SettingsManager.ChangelogSeenVersion = "1.5.1";

    /// <summary>While the returned timer runs, each modal dialog that opens (a message box or a
    /// prompt) goes to answer with its text; answer fills it in and names the button to click.</summary>
    private static IDisposable Answer(Func<Form, string, string> answer)
    {
        var handled = new HashSet<Form>();
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && handled.Add(f)).ToList())
            {
                string text = f.GetType().GetField("msgbox_text", Hidden)?.GetValue(f) as string ?? f.Text;
                string button = answer(f, text);
                TestEnv.All(f).OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
            }
        };
        timer.Start();
        return timer;
    }

    /// <summary>Fills a prompt's text box and clicks OK.</summary>
    private static string Fill(Form prompt, string text)
    {
        TestEnv.Find<TextBox>(prompt).Text = text;
        return "OK";
    }

    /// <summary>The context menu the program shows (Mono keeps every ToolStrip in ToolStripManager).</summary>
    private static ContextMenuStrip ShownMenu() =>
        ((List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", Hidden)!.GetValue(null))
            .Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible);

    private static ContextMenuStrip RightClick(ContactListForm list, TreeNode node)
    {
        var tree = TestEnv.Find<TreeView>(list);
        typeof(TreeView).GetMethod("OnNodeMouseClick", Hidden)!
            .Invoke(tree, new object[] { new TreeNodeMouseClickEventArgs(node, MouseButtons.Right, 1, 5, 5) });
        return ShownMenu();
    }

    private static TreeNode? Node(ContactListForm list, object tag) =>
        All(TestEnv.Find<TreeView>(list).Nodes).FirstOrDefault(n => Equals(n.Tag, tag));

    private static IEnumerable<TreeNode> All(TreeNodeCollection nodes) =>
        nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(All(n.Nodes)));

    private static ToolStripItem Item(ToolStrip menu, string text) =>
        menu.Items.Cast<ToolStripItem>().First(i => i.Text == text);

    /// <summary>The open window of the channel whose title is #name, once it has joined.</summary>
    private static ChannelForm Window(string name)
    {
        ChannelForm? form = null;
        Assert.True(TestEnv.WaitFor(() => (form = Application.OpenForms.OfType<ChannelForm>()
            .FirstOrDefault(f => f.Text == "#" + name && !f.IsDisposed)) is { JoinedSuccessfully: true }), "#" + name + " did not join");
        return form!;
    }

    private static ListBox Participants(ChannelForm form) => TestEnv.Find<ListBox>(form);

    /// <summary>Opens the participant menu on nick; null when the menu is not offered.</summary>
    private static ContextMenuStrip? ParticipantMenu(ChannelForm form, string nick)
    {
        var lst = Participants(form);
        lst.SelectedIndex = lst.Items.Cast<string>().ToList().FindIndex(s => s.TrimStart('@') == nick);
        lst.ContextMenuStrip.Show(lst, new Point(5, 5));
        return lst.ContextMenuStrip.Visible ? lst.ContextMenuStrip : null;
    }

    private static string Jid(string uin) => uin + "@" + TestServer.Domain;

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
            Assert.True(TestEnv.WaitFor(() => client.Roster.ContainsKey(Jid(bUin)) && client.Roster.ContainsKey(Jid(cUin))));
            var invites = new List<(string from, string room)>();
            b.RoomInviteReceived += (_, from, room, _) => invites.Add((from, room));
            c.RoomInviteReceived += (_, from, room, _) => invites.Add((from, room));

            // Create Channel (the Channels menu stays hidden) with Bee ticked.
            string name = NewRoomName(), roomJid = "";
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
            Assert.True(TestEnv.WaitFor(() => invites.Contains((Jid(uin), roomJid))));

            // Invite to Channel from Cee's menu.
            var menu = RightClick(list, Node(list, client.Roster[Jid(cUin)])!);
            ((ToolStripMenuItem)Item(menu, "Invite to Channel...")).DropDownItems.Cast<ToolStripItem>()
                .First(i => i.Text == "#" + roomJid.Split('@')[0]).PerformClick();
            menu.Close();
            Assert.True(TestEnv.WaitFor(() => invites.Contains((Jid(uin), roomJid)) && invites.Count == 2));

            b.JoinRoom(roomJid);
            c.JoinRoom(roomJid);
            string me = client.EffectiveMucNick;
            Assert.True(TestEnv.WaitFor(() => Participants(form).Items.Cast<string>()
                .SequenceEqual(new[] { "@" + me }.Concat(new[] { bUin, cUin }.OrderBy(n => n)))));

            var toB = new List<string>();
            b.GroupMessageReceived += (_, room, nick, body) => toB.Add(nick + ": " + body);
            TestEnv.Find<TextBox>(form).Text = "hello from the window";
            TestEnv.Find<Button>(form, x => x.Text == "Send").PerformClick();
            Assert.True(TestEnv.WaitFor(() => toB.Contains(me + ": hello from the window")));

            b.SendGroupMessage(roomJid, "hello from bee");
            Assert.True(TestEnv.WaitFor(() => TestEnv.Find<RichTextBox>(form).Text.Contains(bUin + ": hello from bee")));
        }
        finally { list.Dispose(); b.Disconnect(); c.Disconnect(); }
    }
}
