/*
 * Carries an offered file's sender, nickname, name and size, plus its StreamID and SID values.
 */
namespace ICQReborn;

public class FileTransferOffer
{
    public string From { get; set; }
    public string Nickname { get; set; }
    public string FileName { get; set; }
    public long FileSize { get; set; }
    public string StreamID { get; set; }
    public string SID { get; set; }
}
