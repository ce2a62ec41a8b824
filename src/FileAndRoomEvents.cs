/*
 * Declares handler signatures for file-transfer and group-chat room events, each taking the
 * raising object first and then that event's own data.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace ICQReborn
{
    public delegate void FileTransferEventHandler(object sender, FileTransferOffer offer);
    public delegate void FileReceivedEventHandler(object sender, FileReceiveInfo info);
    /// <summary>
    /// Room messages carry the room, sender nickname and body as separate strings instead of a
    /// ChatMessage.
    /// </summary>
    public delegate void GroupMessageEventHandler(object sender, string roomJid, string senderNick, string body);
    public delegate void RoomInviteEventHandler(object sender, string fromJid, string roomJid, string reason);
    public delegate void RoomPresenceEventHandler(object sender, string roomJid, string nick, bool joined);
}
