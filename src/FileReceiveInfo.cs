/*
 * Carries an incoming file's sender, nickname, name, size and URL.
 */
namespace ICQReborn;

public class FileReceiveInfo
{
    public string From { get; set; }
    public string Nickname { get; set; }
    public string FileName { get; set; }
    public long FileSize { get; set; }
    public string Url { get; set; }
}
