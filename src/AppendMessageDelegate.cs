/*
 * Declares a callback that takes one ChatMessage and returns nothing.
 */
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Drawing.Imaging;

namespace ICQReborn
{
    internal delegate void AppendMessageDelegate(ChatMessage msg);
}
