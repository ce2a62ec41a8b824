/*
 * Tests for spell checking, the Help menu, links opened in the browser and overlapping sounds,
 * each run against the TestServer and TestEnv helpers. Link tests point STUB_OPEN_LOG at a fresh
 * temp file through UseOpenLog, then poll that file for the lines the stubs write. Protected
 * handlers such as OnClick and OnLinkClicked are called through reflection to simulate user
 * clicks. Dispose runs TestServer.CleanUp after each test.
 */
using System.Reflection;
using ICQReborn;

namespace Messenger.Tests;

/// <summary>
/// The jobs that rest on Windows-only calls: spell checking (28), the Help menu (19), the
/// links handed to the browser (stubs/xdg-open, logging to STUB_OPEN_LOG) and the sounds (6, 18).
/// </summary>
public class WindowsOnlyTests : IDisposable
{
    public void Dispose() => TestServer.CleanUp();

    [Fact]
    public void SpellCheckerReportsTheMisspelledWords()
    {
        using var spell = SpellCheckerService.TryCreate("en-US");
        Assert.NotNull(spell);
        // Errors are (start, length) pairs: "recieve" starts at index 2 and is 7 letters long,
        // "mesage" starts at 14 and is 6 long.
        Assert.Equal(new[] { (2, 7), (14, 6) }, spell!.FindErrors("I recieve the mesage today."));
        Assert.Empty(spell.FindErrors("All of these words are fine."));
    }

    [Fact]
    public void MisspelledWordTurnsRedInTheChatInput()
    {
        var contact = new ContactInfo("888@203.0.113.10", "Bob", "Contacts");
        using var chat = new ChatForm(TestServer.SignIn(out _), contact);
        chat.Show();
        // The editable box is the input; the read-only one is the transcript.
        var input = TestEnv.Find<RichTextBox>(chat, r => !r.ReadOnly);
        input.Text = "This sentense is ";
        // Index 5 falls inside "sentense" (indexes 5 to 12), while 0 and 14 fall in "This" and
        // "is". A red channel of 220 marks the error colour, polled for up to 5000 ms.
        Assert.True(TestEnv.WaitFor(() => ColourAt(input, 5).R == 220, 5000), "the misspelled word did not turn red");
        Assert.NotEqual(220, ColourAt(input, 0).R);
        Assert.NotEqual(220, ColourAt(input, 14).R);
        chat.Close();
    }

    [Fact]
    public void HelpMenuOpensEachWindow()
    {
        var (uin, password) = TestServer.NewAccount();
        string log = UseOpenLog();
        // An older version seen before: the changelog shows once after signing in.
        SettingsManager.ChangelogSeenVersion = "1.4.0";
        ContactListForm list = null!;
        Assert.NotNull(TestEnv.WithModal<ChangelogForm>(() =>
        {
            list = TestServer.SignInWindows(uin, password, out _);
            TestEnv.WaitFor(() => SettingsManager.ChangelogSeenVersion == ChangelogForm.Version);
        }));
        using var listForm = list;
        // Items[1] is the second top-level menu; entries are matched by an ordinal prefix of their
        // text.
        ToolStripMenuItem Item(string text) => ((ToolStripMenuItem)list.MainMenuStrip!.Items[1]).DropDownItems
            .OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(text, StringComparison.Ordinal));

        // The second lambda clicks the portal button inside the dialog, and the third picks the
        // dialog out by its title.
        Assert.NotNull(TestEnv.WithModal<Form>(() => Item("Change Password").PerformClick(),
            f => TestEnv.Find<Button>(f, b => b.Text == "Go to Web Portal").PerformClick(),
            f => f.Text.StartsWith("Change Password", StringComparison.Ordinal)));
        Assert.True(TestEnv.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("xdg-open: https://messenger.example/portal/")),
            "the web portal did not reach xdg-open");

        Assert.NotNull(TestEnv.WithModal<DonateForm>(() => Item("Support").PerformClick()));
        Assert.NotNull(TestEnv.WithModal<ChangelogForm>(() => Item("What's New").PerformClick()));
        Assert.NotNull(TestEnv.WithModal<Form>(() => Item("About").PerformClick(), match: f => f.Text == "About ICQ Reborn"));

        // The debug log is not modal, so it is found in OpenForms, and Single also requires that
        // exactly one is open.
        Item("Debug Log").PerformClick();
        var debugLog = Application.OpenForms.OfType<DebugLogForm>().Single();
        Assert.True(debugLog.Visible);
        Assert.Same(list, debugLog.Owner);
        debugLog.Close();
    }

    [Fact]
    public void LinksReachTheBrowser()
    {
        string log = UseOpenLog();
        var (_, contactList) = Program.Start(new XmppClient());
        using var listForm = contactList;
        Click(TestEnv.Find<Label>(contactList, l => l.Text.Contains("Update Available")));

        var contact = new ContactInfo("888@203.0.113.10", "Bob", "Contacts");
        using var chat = new ChatForm(TestServer.SignIn(out _), contact);
        chat.Show();
        // OnLinkClicked is protected, so reflection raises a link click on the read-only
        // transcript.
        typeof(RichTextBox).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(TestEnv.Find<RichTextBox>(chat, r => r.ReadOnly), new object[] { new LinkClickedEventArgs("https://chat.example/a?b=1&c=2#top") });
        chat.Close();

        // Two lines are expected, one for each link.
        Assert.True(TestEnv.WaitFor(() => File.Exists(log) && File.ReadAllLines(log).Length == 2), "the links did not reach xdg-open");
        // Ordering by a bool puts false first, so the download line comes first whichever stub
        // wrote first.
        Assert.Equal(new[] { "xdg-open: https://messenger.example/api/download", "xdg-open: https://chat.example/a?b=1&c=2#top" },
            File.ReadAllLines(log).OrderBy(l => l.Contains("chat.example")));
    }

    [Fact]
    public void SoundsThatOverlapLeaveTheProgramRunning()
    {
        // As when messages or presences arrive together. Mono's SoundPlayer plays each Play on its
        // own thread through one shared ALSA device, and two at once crash the whole process.
        SettingsManager.SoundMessageReceived = true;
        SoundManager.Load();
        // Two back-to-back plays 5 ms apart, 100 times over; the test passes if the process
        // survives, including the final 1000 ms wait.
        for (int i = 0; i < 100; i++)
        {
            SoundManager.PlayMessageReceived();
            SoundManager.PlayMessageReceived();
            Thread.Sleep(5);
        }
        Thread.Sleep(1000);
    }

    /// <summary>A fresh log file for stubs/xdg-open and stubs/notepad.exe.</summary>
    private static string UseOpenLog()
    {
        // The "N" format gives 32 hex digits with no hyphens, so every call gets its own file.
        string log = Path.Combine(Path.GetTempPath(), "messenger-opened-" + Guid.NewGuid().ToString("N") + ".log");
        Environment.SetEnvironmentVariable("STUB_OPEN_LOG", log);
        return log;
    }

    private static Color ColourAt(RichTextBox box, int at)
    {
        // Selecting a single character makes SelectionColor report that character's colour; the
        // caret moves as a side effect.
        box.Select(at, 1);
        return box.SelectionColor;
    }

    /// <summary>
    /// Label has no PerformClick, so the protected OnClick is invoked to raise Click.
    /// </summary>
    private static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, new object[] { EventArgs.Empty });
}
