/*
 * Declares handler signatures for message, delivery, typing, contact and plain-string events, plus
 * an enum of presence states.
 */
using System.Net.Sockets;
using System.Security.Authentication;

namespace ICQReborn
{
    public delegate void MessageEventHandler(object sender, ChatMessage message);
    public delegate void MessageDeliveredHandler(object sender, string messageId);
    /// <summary>
    /// The typing state arrives as a raw string next to the contact's jid, not as an enum.
    /// </summary>
    public delegate void TypingEventHandler(object sender, string jid, string state);
    public delegate void ContactEventHandler(object sender, ContactInfo contact);
    public delegate void StringEventHandler(object sender, string value);

    /// <summary>
    /// With default numbering, Online is 0 and Offline is last at 6.
    /// </summary>
    public enum PresenceStatus
    {
        Online,
        FreeForChat,
        Away,
        ExtendedAway,
        DoNotDisturb,
        Invisible,
        Offline
    }
}
