/*
 * Holds one chat message: sender, recipient, plain and HTML text, direction and a timestamp.
 */
namespace ICQReborn;

public class ChatMessage
{
    public string From { get; set; }
    public string To { get; set; }
    public string Body { get; set; }
    public string HtmlBody { get; set; }
    public DateTime Timestamp { get; set; }
    public bool IsIncoming { get; set; }
    public ChatMessage(string from, string to, string body, bool isIncoming)
    {
        From = from;
        To = to;
        Body = body;
        // Stamped with local time at creation; HtmlBody stays null until set.
        Timestamp = DateTime.Now;
        IsIncoming = isIncoming;
    }
}
