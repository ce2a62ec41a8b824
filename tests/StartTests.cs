/*
 * Drives the program's forms as a user would: it finds controls in the control tree, sets their
 * text, clicks, and then checks labels, window state and saved settings. One test also saves chat
 * history through HistoryManager and loads it back. Status labels are found by the red part of
 * their ForeColor, and text boxes by their order in the tree.
 */
using ICQReborn;

namespace Messenger.Tests;

public class StartTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so windows and clients
    /// that a failed test left open are closed before the next test.
    /// </summary>
    public void Dispose() => TestServer.CleanUp();

    [Fact]
    public void SignInRefusesAnEmptyField()
    {
        var client = new XmppClient();
        using var form = new SignInForm(client);
        form.Show();
        // All walks the tree depth first, so the first box is the number or JID and the second is
        // the password.
        var fields = TestEnv.All(form).OfType<TextBox>().ToList();
        var status = TestEnv.Find<Label>(form, l => l.ForeColor.R == 200);
        var signIn = TestEnv.Find<Button>(form, b => b.Text == "Sign In");

        fields[0].Text = "12345";
        fields[1].Text = "";
        signIn.PerformClick();
        Assert.Equal("Please enter your password.", status.Text);
        Assert.True(signIn.Enabled);

        // A number made only of a space is refused like an empty one.
        fields[0].Text = " ";
        fields[1].Text = "secret";
        signIn.PerformClick();
        Assert.Equal("Please enter your number or JID.", status.Text);
        Assert.True(signIn.Enabled);
    }

    [Fact]
    public void SignInOpensTheContactListAndReportsAWrongPassword()
    {
        var (uin, password) = TestServer.NewAccount();
        var (signIn, contactList) = Program.Start(new XmppClient());
        signIn.Show();
        var fields = TestEnv.All(signIn).OfType<TextBox>().ToList();
        var status = TestEnv.Find<Label>(signIn, l => l.ForeColor.R == 200 || l.ForeColor.R == 60);
        var button = TestEnv.Find<Button>(signIn, b => b.Text == "Sign In");
        fields[0].Text = uin;
        fields[1].Text = "wrong";
        button.PerformClick();
        // The button comes back enabled once the attempt ends; WaitFor pumps UI events while it
        // polls.
        Assert.True(TestEnv.WaitFor(() => button.Enabled, 20000));
        Assert.Equal("Invalid username or password.", status.Text);
        Assert.False(contactList.Visible);

        fields[1].Text = password;
        button.PerformClick();
        Assert.True(TestEnv.WaitFor(() => contactList.Visible, 20000), status.Text);
        // A successful sign-in disposes the sign-in window and records the number in UINManager.
        Assert.True(signIn.IsDisposed);
        Assert.Equal(uin, UINManager.MyUIN);
        contactList.Dispose();
    }

    [Fact]
    public void ChangelogShowsOncePerVersion()
    {
        // An older seen version makes ShowIfNew show the dialog; otherwise the module initializer
        // records the current version.
        SettingsManager.ChangelogSeenVersion = "1.4.0";
        using var owner = new Form();
        owner.Show();
        Assert.NotNull(TestEnv.WithModal<ChangelogForm>(() => ChangelogForm.ShowIfNew(owner)));
        Assert.Equal("1.5.1", SettingsManager.ChangelogSeenVersion);
        // WithModal returns null when no such dialog appears, so the second call must show
        // nothing.
        Assert.Null(TestEnv.WithModal<ChangelogForm>(() => ChangelogForm.ShowIfNew(owner)));
    }

    [Theory]
    [InlineData("", "Please enter a number or JID.")]
    [InlineData("bob@", "\"bob@\" is not a valid number or JID.")]
    [InlineData("a b@host", "\"a b@host\" is not a valid number or JID.")]
    public void AddContactRefusesBadInput(string entry, string error)
    {
        // The client never connects, so these refusals come without the server.
        using var form = new AddContactForm(new XmppClient());
        form.Show();
        TestEnv.All(form).OfType<TextBox>().First().Text = entry;
        TestEnv.Find<Button>(form, b => b.Text == "Add").PerformClick();
        Assert.Equal(error, TestEnv.Find<Label>(form, l => l.ForeColor.R == 200).Text);
        Assert.True(form.Visible);
        Assert.Equal(DialogResult.None, form.DialogResult);
    }

    [Fact]
    public void HistoryRoundTripsMessagesAndMarkup()
    {
        HistoryManager.Initialize("777@203.0.113.10");
        // The tab, the newline and the quoted markup check that storage keeps them unchanged.
        var sent = new ChatMessage("777@203.0.113.10/desktop", "888@203.0.113.10", "tab\there\nline two", false)
            { HtmlBody = "<span style='font-weight:bold'>tab</span>" };
        HistoryManager.SaveMessage(sent);
        HistoryManager.SaveMessage(new ChatMessage("888@203.0.113.10/x", "777@203.0.113.10", "reply", true));

        // Loaded with the sender's full JID, the messages come back in the order they were saved.
        var loaded = HistoryManager.LoadHistory("777@203.0.113.10/desktop", "888@203.0.113.10", 50);
        Assert.Equal(2, loaded.Count);
        Assert.Equal(sent.Body, loaded[0].Body);
        Assert.Equal(sent.HtmlBody, loaded[0].HtmlBody);
        Assert.False(loaded[0].IsIncoming);
        Assert.Equal("reply", loaded[1].Body);
        Assert.True(loaded[1].IsIncoming);
    }
}
