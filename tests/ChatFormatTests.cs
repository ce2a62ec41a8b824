/*
 * Checks that a chat window turns the chosen bold, italic and size into an XHTML span with escaped
 * text, and that a message carrying that span comes back with the same styles in the read-only
 * history box. The window is shown before its controls are looked up. The format buttons and the
 * size are set before the text, so BuildXhtmlBody sees them when it builds the span.
 */
using ICQReborn;

namespace Messenger.Tests;

public class ChatFormatTests
{
    [Fact]
    public void FormattedInputBecomesXhtmlThatRendersBack()
    {
        var contact = new ContactInfo("888@203.0.113.10", "Bob", "Contacts");
        using var chat = new ChatForm(TestServer.SignIn(out _), contact);
        chat.Show();
        var input = TestEnv.Find<RichTextBox>(chat, r => !r.ReadOnly);
        var history = TestEnv.Find<RichTextBox>(chat, r => r.ReadOnly);
        input.Text = "x < y & z";
        // With no formatting chosen, BuildXhtmlBody returns null rather than a bare span, so plain
        // input carries no XHTML body.
        Assert.Null(chat.BuildXhtmlBody());

        TestEnv.Find<BevelButton>(chat, b => b.Text == "B").PerformClick();
        TestEnv.Find<BevelButton>(chat, b => b.Text == "I").PerformClick();
        TestEnv.Find<ComboBox>(chat).SelectedItem = "14";
        input.Text = "x < y & z";
        string xhtml = chat.BuildXhtmlBody()!;
        Assert.Equal("<span style='font-weight:bold;font-style:italic;font-size:14pt'>x &lt; y &amp; z</span>", xhtml);

        chat.AppendMessage(new ChatMessage("888@203.0.113.10", "me", "x < y & z", true) { HtmlBody = xhtml }, playSound: false);
        int at = history.Text.LastIndexOf("x < y & z", StringComparison.Ordinal);
        Assert.True(at >= 0, history.Text);
        // 9 is the length of "x < y & z"; selecting exactly that text makes SelectionFont report
        // the styles rebuilt from the span.
        history.Select(at, 9);
        Assert.True(history.SelectionFont.Bold);
        Assert.True(history.SelectionFont.Italic);
        Assert.Equal(14f, history.SelectionFont.Size);

        // A new line takes its own styles, not the selected text's, and leaves that text as it was.
        history.SelectAll();
        chat.AppendMessage(new ChatMessage("888@203.0.113.10", "me", "plain", true), playSound: false);
        history.Select(at, 9);
        Assert.Equal((true, true, 14f), (history.SelectionFont.Bold, history.SelectionFont.Italic, history.SelectionFont.Size));
        history.Select(history.Text.LastIndexOf("plain", StringComparison.Ordinal), 5);
        Assert.Equal((false, false, 14f), (history.SelectionFont.Bold, history.SelectionFont.Italic, history.SelectionFont.Size));
        // Closed as the user closes it, which stops its spell-check timer; Dispose alone does not.
        chat.Close();
    }
}
