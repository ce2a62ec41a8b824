/*
 * Holds one roster contact's address, display name, group, presence, subscription and profile
 * fields; new contacts start offline with subscription "none".
 */
namespace ICQReborn;

public class ContactInfo
{
    public string JID { get; set; }
    public string Nickname { get; set; }
    public string Group { get; set; }
    public PresenceStatus Status { get; set; }
    public string StatusMessage { get; set; }
    public string Subscription { get; set; }
    public Image? Avatar { get; set; }
    public string Email { get; set; } = "";
    public string City { get; set; } = "";
    public string Homepage { get; set; } = "";
    public string About { get; set; } = "";
    public DateTime? LastSeenUtc { get; set; }

    public string BareJID
    {
        get
        {
            // Cuts off everything from the first slash, e.g. "a@b/home" gives "a@b"; a JID with no
            // slash comes back whole.
            var idx = JID.IndexOf('/');
            return idx < 0 ? JID : JID[..idx];
        }
    }

    public ContactInfo(string jid, string nickname, string group)
    {
        JID = jid;
        // A null or empty nickname falls back to the JID.
        Nickname = string.IsNullOrEmpty(nickname) ? jid : nickname;
        Group = group;
        Status = PresenceStatus.Offline;
        StatusMessage = "";
        Subscription = "none";
    }
}
