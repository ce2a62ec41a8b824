/*
 * Pairs an inline image's URL with the sender it came from.
 */
namespace ICQReborn;

public class InlineImageInfo
{
    public string From { get; set; }
    public string Url { get; set; }
}
