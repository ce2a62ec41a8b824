/*
 * An XMPP client that opens a session over raw TCP with STARTTLS, falling back to BOSH and then to
 * a REST bridge that both carry the same XML. A background reader thread puts the incoming text in
 * a buffer, cuts complete stanzas out of it by scanning for known tags and sends each one to the
 * IQ, message or presence handler. Login runs as a fixed chain of steps: stream header, features,
 * optional TLS, SASL PLAIN, stream restart, resource bind, session, keepalive timers, the
 * Connected event, roster, and then a one-time subscribe, presence and last-activity burst.
 * Roster, room and routing state lives in dictionaries that the reader thread fills and public
 * callers read. Every outgoing write goes through Send, which locks the current writer because the
 * reader thread, the UI thread and the timer callbacks can all send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Threading;
using System.Drawing;
using Timer = System.Threading.Timer;

namespace ICQReborn
{
    /// <summary>
    /// Events raised from stanza handling run on the reader thread inside ProcessStanza, whose
    /// catch also swallows exceptions thrown by subscribers.
    /// </summary>
    public class XmppClient
    {
        /// <summary>
        /// Held only for the TCP tier; UpgradeToTls wraps this client's own stream, so it stays
        /// alive while the stream is encrypted.
        /// </summary>
        private TcpClient _tcpClient;
        private Stream _networkStream;           // TcpClient stream or BOSH/HTTP bridge stream (same Stream contract)
        /// <summary>
        /// Replaced for each transport tier and again by UpgradeToTls; Send locks whichever
        /// instance is current at the time it writes.
        /// </summary>
        private StreamWriter _writer;
        private bool _tlsUpgraded;               // set true once the stream has been upgraded to TLS

        /// <summary>
        /// ReadLoop compares itself with this field on every pass, so assigning a new thread here
        /// is how an older reader learns it has been superseded.
        /// </summary>
        private Thread _readThread;
        private Timer _pingTimer;        // XEP-0199 ping keepalive (60 s)
        private Timer _whitespaceTimer;    // whitespace keepalive (30 s)
        /// <summary>
        /// Cleared by Disconnect, Reconnect and HandleStreamError before the stream closes, so the
        /// reader thread exits quietly instead of reporting a lost connection.
        /// </summary>
        private bool _running;
        private string _server;
        private string _domain;      // XMPP domain — may differ from _server

        private int _port;
        private string _username;
        private string _password;
        private string _resource;
        /// <summary>
        /// Built from the username and _domain, never from _server; incoming chat states from this
        /// bare JID are ignored.
        /// </summary>
        private string _myBareJid;
        private string _streamId;
        /// <summary>
        /// Set on SASL success; it switches ProcessFeatures from authentication to binding, gates
        /// both keepalive callbacks and gates most public send methods. ReadLoop and
        /// CleanupConnection clear it.
        /// </summary>
        private bool _authenticated;
        private PresenceStatus _currentStatus;
        private bool _isInvisible;
        /// <summary>
        /// Guards the one-time subscribe, presence and last-activity burst after the first full
        /// roster result; Reconnect resets it so the burst runs again.
        /// </summary>
        private bool _initialRosterLoaded;
        /// <summary>
        /// Incremented with Interlocked to build unique vCard request ids vc1, vc2 and so on.
        /// </summary>
        private int _vcardSeq;
        /// <summary>
        /// Shared by chat message ids (m&lt;N&gt;), subscription-accept ids (acc_&lt;N&gt;) and
        /// upload slot ids (slot_&lt;N&gt;), so the numbers within one kind are not consecutive.
        /// </summary>
        private int _msgSeq;

        /// <summary>
        /// Target of the disco#items room-list query and the domain CreateRoom appends to a
        /// sanitised room name.
        /// </summary>
        public const string MucDomain = "conference.xmpp.messenger.example";
        private const string PingNamespace = "urn:xmpp:ping";
        private const int WhitespaceIntervalMs = 30000;
        private const int PingIntervalMs = 60000;
        /// <summary>
        /// With 2 attempts of up to 1500 ms each and a 500 ms pause between them, an unreachable
        /// host costs about 1500 + 500 + 1500 = 3500 ms before the BOSH tier is tried.
        /// </summary>
        private const int MaxConnectRetries = 2;
        private const int RetryDelayMs = 500;
        private const int TcpConnectTimeoutMs = 1500;

        /// <summary>
        /// The BOSH tier posts to this base plus /xmpp/bosh; the REST bridge uses /xmpp/open,
        /// /xmpp/recv, /xmpp/send and /xmpp/close under it.
        /// </summary>
        private const string HttpBridgeBase = "https://messenger.example/api";

        public event EventHandler Connected;
        public event EventHandler RosterReceived;
        public event StringEventHandler Disconnected;
        public event StringEventHandler AuthenticationFailed;
        public event StringEventHandler ErrorOccurred;
        public event ContactEventHandler ContactUpdated;

        // Buffered handler: if no subscriber is registered when a message arrives
        // (e.g. ContactListForm hasn't connected yet because it was waiting), the
        // message is queued and replayed when the first subscriber is added.
        private event MessageEventHandler _messageReceived;
        /// <summary>
        /// Only the first subscriber receives the backlog, because the queue is cleared after
        /// replay; later subscribers see only live messages.
        /// </summary>
        public event MessageEventHandler MessageReceived
        {
            add
            {
                // The handler is attached before the replay, so a message arriving meanwhile goes
                // to it directly and can reach it before older queued ones have been replayed.
                _messageReceived += value;
                lock (_pendingMessages)
                {
                    // The replay runs synchronously on the subscribing thread while the queue lock
                    // is held, not on the reader thread.
                    foreach (ChatMessage msg in _pendingMessages) value(this, msg);
                    _pendingMessages.Clear();
                }
            }
            // Removing a handler leaves the pending queue alone; once no handler is left, new
            // messages start queuing again.
            remove { _messageReceived -= value; }
        }
        public event FileTransferEventHandler FileTransferOffered;
        public event FileReceivedEventHandler FileReceived;

        /// <summary>Fires when a peer sends an inline image inside a chat message.</summary>
        public event EventHandler<InlineImageInfo> InlineImageReceived;

        /// <summary>Fires when a peer's chat state changes. state = composing|paused|active|inactive|gone</summary>
        public event TypingEventHandler TypingReceived;

        /// <summary>Fires when a XEP-0184 delivery receipt arrives for a sent message.</summary>
        public event MessageDeliveredHandler MessageDelivered;

        public event GroupMessageEventHandler GroupMessageReceived;
        public event RoomInviteEventHandler   RoomInviteReceived;
        public event RoomPresenceEventHandler RoomPresenceChanged;
        public event EventHandler<string>     RoomCreated;
        /// <summary>Fires when a disco#items response arrives. Each item: (jid, displayName).</summary>
        public event Action<List<(string jid, string name)>> RoomListReceived;
        /// <summary>Fires when an admin banlist (affiliation=outcast) query returns. Each item: (jid, reason).</summary>
        public event Action<string, List<(string jid, string reason)>> BanListReceived;
        public event EventHandler<string> SubscribeRequested;   // bareJid
        /// <summary>Fires when joining a room fails, with a human-readable reason.</summary>
        public event Action<string, string> RoomJoinError;      // roomJid, reason
        /// <summary>Fires when the server kicks or bans the locally-connected user from a room.
        /// kind: "kick" | "ban"</summary>
        public event Action<string, string, string> LocalUserRemovedFromRoom;  // roomJid, reason, kind
        /// <summary>Fires when the MUC server sends destroy semantics (room owner destroyed the room).</summary>
        public event Action<string> RoomDestroyed;  // roomJid

        public XmppClient()
        {
            // Case-insensitive keys let presence, vCard and roster pushes that differ only in
            // letter case find the same contact.
            Roster = new Dictionary<string, ContactInfo>(StringComparer.OrdinalIgnoreCase);
            MessageHistory = new List<ChatMessage>();
        }

        /// <summary>
        /// Null until the bind result arrives, and it stays null if that result carries no jid
        /// element; HandleRoster derives the own bare JID from it.
        /// </summary>
        public string FullJID { get; private set; }
        public Dictionary<string, ContactInfo> Roster { get; private set; }
        public List<ChatMessage> MessageHistory { get; private set; }

        public string Server => _server;

        // Pending messages — replayed when the first subscriber subscribes.
        private readonly System.Collections.Generic.List<ChatMessage> _pendingMessages = new System.Collections.Generic.List<ChatMessage>();

        /// <summary>Human-readable display names for room JIDs.
        /// Populated by disco#items response (server-side room name) and by
        /// CreateRoom (the name the user typed at creation).
        /// Key = full room JID, e.g. "test-room@conference.xmpp.messenger.example".</summary>
        public System.Collections.Generic.Dictionary<string, string> RoomDisplayNames { get; }
            = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private string _currentStatusMessage = "";

        // auto-reply tracking — only reply once per contact per presence session
        private readonly HashSet<string> _autoRepliedJIDs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Full JIDs (bare/resource) keyed by bare JID — populated from inbound presences.
        // Used to route outbound messages to a real resource when one is known.
        private readonly Dictionary<string, string> _fullJIDs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Pending upload slot requests: IQ id → callback(putUrl, getUrl)
        private readonly Dictionary<string, Action<string, string>> _pendingUploadSlots = new Dictionary<string, Action<string, string>>();

        // Keyed on bare room JID (e.g. "chat1@conference.xmpp.messenger.example")
        public readonly Dictionary<string, List<string>> RoomParticipants = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // real bare JID of each participant per room (nick → bare jid)
        public readonly Dictionary<string, Dictionary<string, string>> MucParticipantJids = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        // Which nicks have moderator role per room (roomJid -> set of nicks)
        public readonly Dictionary<string, HashSet<string>> RoomModerators = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        // Rooms we just created — configured on first join (room-creator becomes owner)
        private readonly Dictionary<string, string> _pendingRoomCreate = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // roomJid → display name
        /// <summary>
        /// Filled by CreateRoom and emptied when the creator's own presence in the new room
        /// arrives, or by CleanupConnection.
        /// </summary>
        private readonly Dictionary<string, List<string>>  _pendingInvites    = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);  // roomJid → invite JIDs

        // JIDs where the user manually set a nickname this session — vCard must not overwrite it
        private readonly HashSet<string> _renamedJIDs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Contacts we have already requested vCards for this session
        private readonly HashSet<string> _vcardFetchedThisSession = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Effective nick used in all MUC presence stanzas — set at login to server nickname
        public string MucNick { get; set; } = "";
        /// <summary>
        /// HandleMucPresence compares incoming nicks with this value to detect the local user, so
        /// changing MucNick after joining changes which presence counts as self.
        /// </summary>
        public string EffectiveMucNick => string.IsNullOrEmpty(MucNick) ? _username : MucNick;

        /// <summary>
        /// Returns once the first transport tier gets through its setup; login itself goes on
        /// asynchronously and ends in Connected or AuthenticationFailed. When all three tiers fail,
        /// ErrorOccurred is raised instead of an exception being thrown.
        /// </summary>
        public void Connect(string server, int port, string username, string password, string resource, string domain = null)
        {
            _server    = server;
            _domain    = string.IsNullOrEmpty(domain) ? server : domain;
            _port      = port;
            _username = username;
            _password = password;
            _resource = resource;
            // Uses _domain rather than _server, because the host being dialled can differ from the
            // XMPP domain.
            _myBareJid = username + "@" + _domain;
            _authenticated = false;

            // Tier 1: TCP
            Exception tcpEx = null;
            for (int attempt = 1; attempt <= MaxConnectRetries; attempt++)
            {
                try
                {
                    // A new TcpClient is made on each attempt because a closed client cannot be
                    // reused.
                    _tcpClient = new TcpClient();
                    // A connect that fails outright makes Wait throw an AggregateException, which
                    // the catch below handles the same way as a timeout.
                    if (!_tcpClient.ConnectAsync(_server, _port).Wait(TcpConnectTimeoutMs))
                    {
                        _tcpClient.Close();
                        throw new TimeoutException($"TCP connect to {_server}:{_port} timed out after {TcpConnectTimeoutMs} ms");
                    }
                    _tcpClient.NoDelay = true;  // Disable Nagle for immediate SASL auth exchange
                    // OS-level keepalive probes catch dead connections that neither side noticed
                    _tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                    // TCP keepalive at OS level: on=1, idle=20 s, interval=5 s
                    byte[] keepAliveValues = new byte[12];
                    BitConverter.GetBytes((uint)1).CopyTo(keepAliveValues, 0);
                    BitConverter.GetBytes((uint)20000).CopyTo(keepAliveValues, 4);
                    BitConverter.GetBytes((uint)5000).CopyTo(keepAliveValues, 8);
                    _tcpClient.Client.IOControl(IOControlCode.KeepAliveValues, keepAliveValues, null);
                    _networkStream = _tcpClient.GetStream();
                    // No byte-order mark is written, and AutoFlush makes every Write leave at
                    // once, so each stanza goes out as a single flushed write.
                    _writer = new StreamWriter(_networkStream, new UTF8Encoding(false));
                    _writer.AutoFlush = true;
                    // Set before the thread starts, otherwise ReadLoop would see false and exit at
                    // once.
                    _running = true;

                    // The field is assigned before Start so that the new thread passes its own
                    // identity check in ReadLoop.
                    _readThread = new Thread(ReadLoop);
                    _readThread.IsBackground = true;
                    _readThread.Start();

                    // Goes through Send, which swallows write failures, so a failed header write
                    // raises ErrorOccurred rather than causing another attempt.
                    SendOpenStream();
                    return;
                }
                catch (Exception ex)
                {
                    // Only the last TCP exception is kept, for the combined failure message.
                    tcpEx = ex;
                    try { _tcpClient?.Close(); } catch { }
                    if (attempt < MaxConnectRetries)
                        Thread.Sleep(RetryDelayMs);
                }
            }

            // Tier 2: BOSH over HTTPS
            Exception boshEx = null;
            try
            {
                // The header is written before the reader thread starts because that write opens
                // the BOSH session; if it throws, control falls through to the REST bridge tier.
                _networkStream = new XmppBoshStream(HttpBridgeBase + "/xmpp/bosh", _domain);
                _writer = new StreamWriter(_networkStream, new UTF8Encoding(false));
                _writer.AutoFlush = true;
                SendOpenStream(true); // session bootstrap: XmppBoshStream opens the BOSH session, or throws
                _running = true;
                _readThread = new Thread(ReadLoop);
                _readThread.IsBackground = true;
                _readThread.Start();
                return;
            }
            catch (Exception ex)
            {
                boshEx = ex;
                // Closing the stream posts a BOSH terminate when a session id was already issued.
                _running = false;
                try { _networkStream?.Close(); } catch { }
            }

            // Tier 3: HTTPS REST bridge
            try
            {
                // The bridge session is opened first; its id is carried in every later recv, send
                // and close URL.
                string sid = XmppHttpStream.OpenSession(HttpBridgeBase);
                _networkStream = new XmppHttpStream(HttpBridgeBase, sid);
                _writer = new StreamWriter(_networkStream, new UTF8Encoding(false));
                _writer.AutoFlush = true;
                _running = true;
                _readThread = new Thread(ReadLoop);
                _readThread.IsBackground = true;
                _readThread.Start();
                // Sent after the reader starts, through Send, so the bridge forwards the raw
                // header like any other stanza.
                SendOpenStream();
            }
            catch (Exception ex)
            {
                // tcpEx is always set here because the TCP loop runs at least once and every
                // failed attempt stores its exception.
                OnErrorOccurred("Connection failed after " + MaxConnectRetries + " TCP attempts"
                    + (tcpEx != null ? ": " + tcpEx.Message : "")
                    + "\r\nBOSH also failed: " + (boshEx != null ? boshEx.Message : "n/a")
                    + "\r\nTCP bridge also failed: " + ex.Message);
                return;
            }
        }

        public void Disconnect()
        {
            // Cleared first so that the reader, when the stream closes under it, exits without
            // raising Disconnected.
            _running = false;
            StopPingTimer();
            // The closing tag is best effort; a write failure is ignored.
            try { if (_writer != null) _writer.Write("</stream:stream>"); } catch { }
            CleanupConnection();
        }

        public void Reconnect()
        {
            // No closing tag is sent here. The old reader thread recognises it is stale once
            // Connect assigns a new _readThread.
            _running = false;
            _initialRosterLoaded = false; // reset so next roster load re-subscribes and re-announces
            CleanupConnection();

            // Reuses the credentials and endpoint stored by the last Connect call.
            Connect(_server, _port, _username, _password, _resource, _domain);
        }

        /// <summary>
        /// Leaves Roster, MessageHistory, _fullJIDs, MucParticipantJids, RoomDisplayNames and the
        /// vCard and rename sets untouched, so they carry over into the next connection.
        /// </summary>
        private void CleanupConnection()
        {
            StopPingTimer();
            try { _networkStream?.Close(); } catch { }
            try { _tcpClient?.Close(); } catch { }
            _authenticated = false;
            _tlsUpgraded = false;
            RoomParticipants.Clear();
            RoomModerators.Clear();
            _pendingRoomCreate.Clear();
            _pendingInvites.Clear();
        }

        private void StartPingTimer()
        {
            // Stopping first means a repeated session result never leaves two sets of timers
            // running.
            StopPingTimer();
            // The whitespace keepalive first fires after 30 s and then every 30 s; the ping first
            // fires after 60 s and then every 60 s. Both run on thread-pool threads, which is one
            // reason Send takes a lock.
            _whitespaceTimer = new Timer(WhitespaceTimerCallback, null, WhitespaceIntervalMs, WhitespaceIntervalMs);
            _pingTimer = new Timer(PingTimerCallback, null, PingIntervalMs, PingIntervalMs);
        }

        private void StopPingTimer()
        {
            if (_pingTimer != null) { _pingTimer.Dispose(); _pingTimer = null; }
            if (_whitespaceTimer != null) { _whitespaceTimer.Dispose(); _whitespaceTimer = null; }
        }

        private void WhitespaceTimerCallback(object state)
        {
            // Before authentication the writer may belong to a stream that is still negotiating,
            // so nothing is sent until login completes.
            if (!_running || !_authenticated) return;
            Send(" ");
        }

        private void PingTimerCallback(object state)
        {
            if (!_running || !_authenticated) return;
            // The fixed id 'keepalive' lets HandleIQ recognise and drop the reply, whether it is a
            // result or an error.
            Send("<iq type='get' id='keepalive' to='" + _domain + "'><ping xmlns='" + PingNamespace + "'/></iq>");
        }

        private void SendOpenStream(bool throwOnError = false)
        {
            // The XML declaration is included every time; the stream is reopened after TLS and
            // after SASL success, and the BOSH stream treats text starting with it as a stream
            // header.
            string stanza = "<?xml version='1.0'?>" +
                "<stream:stream to='" + _domain + "' " +
                "xmlns='jabber:client' " +
                "xmlns:stream='http://etherx.jabber.org/streams' " +
                "version='1.0'>";
            // throwOnError bypasses Send's catch and lock so that a failed BOSH session bootstrap
            // reaches the tier logic in Connect.
            if (throwOnError) _writer.Write(stanza); else Send(stanza);
        }

        private void Send(string xml)
        {
            try
            {
                // The reader thread answers stanzas (room config, pings) while the UI thread sends,
                // and Mono's SslStream refuses a second write in progress ("Invalid nested call").
                if (_writer != null)
                    lock (_writer) _writer.Write(xml);
            }
            catch (Exception ex)
            {
                // Send never throws; callers learn of a failed write only through ErrorOccurred.
                OnErrorOccurred("Send error: " + ex.Message);
            }
        }

        private void ReadLoop()
        {
            // Each read chunk is decoded on its own and added to rawBuffer, which keeps any
            // unfinished stanza until later reads complete it.
            byte[] buffer = new byte[4096];
            StringBuilder rawBuffer = new StringBuilder();

            // After a reconnect a new read thread owns the stream; an old one still unwinding
            // from the closed stream must neither read the new one nor report its own end.
            try
            {
                while (_running && _readThread == Thread.CurrentThread)
                {
                    // Reads _networkStream afresh on each pass, so after UpgradeToTls replaces it
                    // the loop goes on reading the SslStream.
                    int bytesRead = _networkStream.Read(buffer, 0, buffer.Length);
                    // Zero bytes means the peer or the HTTP transport ended the stream.
                    if (bytesRead == 0) break;
                    rawBuffer.Append(Encoding.UTF8.GetString(buffer, 0, bytesRead));
                    ProcessRawData(rawBuffer);
                }
            }
            catch (Exception ex)
            {
                // Errors from a stream that was closed on purpose, or from a superseded thread,
                // are not reported.
                if (_running && _readThread == Thread.CurrentThread) OnErrorOccurred("Read error: " + ex.Message);
            }

            if (_running && _readThread == Thread.CurrentThread)
            {
                // Cleared here so the keepalive timers and the gated public methods stop sending
                // into the dead stream.
                _authenticated = false; // nothing more goes out until Reconnect signs in again
                OnDisconnected("Connection lost");
            }
        }

        /// <summary>
        /// While the buffer holds a stream header without a closing stream tag, it is handled as
        /// the header phase: the first id='…' value (the header's own when the header leads the
        /// buffer) is captured, the features block is passed to ProcessFeatures, and everything up
        /// to its closing tag is removed. Any stanza already buffered after the features waits for
        /// the next read before being dispatched.
        /// </summary>
        private void ProcessRawData(StringBuilder rawBuffer)
        {
            string data = rawBuffer.ToString();

            if (data.Contains("<stream:stream") && !data.Contains("</stream:stream>"))
            {
                // Until a features block appears, the header stays in the buffer and nothing after
                // it is dispatched.
                int featStart = data.IndexOf("<stream:features>");
                if (featStart >= 0)
                {
                    int idStart = data.IndexOf("id='");
                    if (idStart >= 0)
                    {
                        idStart += "id='".Length;
                        int idEnd = data.IndexOf("'", idStart);
                        if (idEnd >= 0)
                            _streamId = data.Substring(idStart, idEnd - idStart);
                    }

                    // For a buffer that starts with the stream header and features, featEnd is the
                    // index just past the closing features tag, so the header and features go
                    // together.
                    int featEnd = data.IndexOf("</stream:features>") + "</stream:features>".Length;
                    if (featEnd > 0)
                    {
                        string features = data.Substring(featStart, featEnd - featStart);
                        ProcessFeatures(features);
                        rawBuffer.Remove(0, featEnd);
                    }
                }
                return;
            }

            // Once the header is gone from the buffer, every later read goes through stanza
            // splitting instead.
            ProcessCompleteStanzas(rawBuffer);
        }

        /// <summary>
        /// Each pass finds the earliest opening of a known top-level tag, takes it as self-closing
        /// when the first '&gt;' after it is preceded by '/', and otherwise cuts up to the first
        /// matching closing tag. For "&lt;presence from='a'/&gt;&lt;message&gt;…&lt;/message&gt;",
        /// presence is cut at its '/&gt;' and the message up to "&lt;/message&gt;". An unfinished
        /// stanza stops the loop and stays buffered.
        /// </summary>
        private void ProcessCompleteStanzas(StringBuilder rawBuffer)
        {
            string data = rawBuffer.ToString();
            int pos = 0;

            // Only these element names are recognised; any other text ahead of one of them,
            // including whitespace pings, is skipped when pos moves past the stanza.
            string[] stanzaTags = { "success", "failure", "proceed", "iq", "message", "presence", "stream:error" };

            while (true)
            {
                string remaining = data.Substring(pos);
                if (string.IsNullOrEmpty(remaining.Trim())) break;

                int firstIdx = int.MaxValue;
                string firstTag = null;
                foreach (string tag in stanzaTags)
                {
                    int idx = remaining.IndexOf("<" + tag);
                    if (idx >= 0 && idx < firstIdx) { firstIdx = idx; firstTag = tag; }
                }

                if (firstTag == null)
                    break;

                string closeTag = "</" + firstTag + ">";
                int tagEnd = remaining.IndexOf(">", firstIdx);
                if (tagEnd >= 0 && tagEnd > firstIdx && remaining[tagEnd - 1] == '/')
                {
                    string stanza = remaining.Substring(firstIdx, tagEnd - firstIdx + 1);
                    ProcessStanza(stanza);
                    // firstIdx is relative to remaining, so adding it to pos converts it back to
                    // an offset in the whole buffer.
                    pos += firstIdx + stanza.Length;
                    continue;
                }

                int endIdx = remaining.IndexOf(closeTag, firstIdx);
                if (endIdx < 0) break;

                string fullStanza = remaining.Substring(firstIdx, endIdx - firstIdx + closeTag.Length);
                ProcessStanza(fullStanza);
                pos += firstIdx + fullStanza.Length;
            }

            // Only the text consumed in this call is removed; a partial stanza at the end stays
            // for the next read.
            if (pos > 0)
                rawBuffer.Remove(0, Math.Min(pos, rawBuffer.Length));
        }

        /// <summary>
        /// Checks run in a fixed order: STARTTLS when it is offered and not yet done, then PLAIN,
        /// then DIGEST-MD5. If none of these appear before login, nothing is sent. Every features
        /// block after authentication leads to a bind.
        /// </summary>
        private void ProcessFeatures(string xml)
        {
            if (!_authenticated)
            {
                // Pre-auth phase — offer TLS first, then pick an auth mechanism the server advertises.
                if (!_tlsUpgraded && xml.Contains("urn:ietf:params:xml:ns:xmpp-tls"))
                {
                    // The server's proceed reply reaches ProcessStanza, which calls UpgradeToTls.
                    Send("<starttls xmlns='urn:ietf:params:xml:ns:xmpp-tls'/>");
                }
                else if (xml.Contains("PLAIN"))
                {
                    // PLAIN carries the password as-is: only send it over TLS or the HTTPS transports.
                    if (_tlsUpgraded || !(_networkStream is NetworkStream))
                        SendPlainAuth();
                    else
                        OnAuthenticationFailed("Server did not offer TLS encryption. The password was not sent over an unencrypted connection.");
                }
                else if (xml.Contains("DIGEST-MD5"))
                {
                    // Only PLAIN is implemented, so a server offering just DIGEST-MD5 ends the
                    // login here.
                    OnAuthenticationFailed("Server requires DIGEST-MD5. Please use a server that supports PLAIN auth.");
                }
            }
            else
            {
                // Post-auth: bind a resource on the restarted stream.
                SendBind();
            }
        }

        private void SendPlainAuth()
        {
            // PLAIN mechanism: \0username\0password, base64 encoded (RFC 4616)
            string authStr = "\0" + _username + "\0" + _password;
            // For user "bob" and password "pw", the bytes 00 62 6F 62 00 70 77 encode to
            // "AGJvYgBwdw==". The authorisation identity before the first NUL is left empty.
            string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(authStr));
            Send("<auth xmlns='urn:ietf:params:xml:ns:xmpp-sasl' mechanism='PLAIN'>" + b64 + "</auth>");
        }

        private void SendBind()
        {
            // The fixed id 'bind1' is what HandleIQ matches to take the bound JID and move on to
            // the session request.
            Send("<iq type='set' id='bind1'>" +
                "<bind xmlns='urn:ietf:params:xml:ns:xmpp-bind'>" +
                "<resource>" + _resource + "</resource>" +
                "</bind></iq>");
        }

        private void SendSession()
        {
            // The fixed id 'sess1' marks the last login step in HandleIQ, which then starts
            // timers, raises Connected and asks for the roster.
            Send("<iq type='set' id='sess1'>" +
                "<session xmlns='urn:ietf:params:xml:ns:xmpp-session'/>" +
                "</iq>");
        }

        private void RequestRoster()
        {
            // The reply is recognised by its jabber:iq:roster query namespace, not by this id.
            Send("<iq type='get' id='roster1'>" +
                "<query xmlns='jabber:iq:roster'/>" +
                "</iq>");
        }

        private void SendPresence(PresenceStatus status, string statusMessage)
        {
            // The status is stored even for Invisible and Offline, so ReBroadcastPresence and the
            // auto-reply read the latest choice.
            _currentStatus = status;
            _currentStatusMessage = statusMessage ?? "";
            // Reset auto-reply tracking when going Online/FreeForChat (new session)
            if (status == PresenceStatus.Online || status == PresenceStatus.FreeForChat)
                _autoRepliedJIDs.Clear();

            // If we were invisible and now setting a different status, exit invisible mode
            if (_isInvisible && status != PresenceStatus.Invisible)
                _isInvisible = false;

            // Online has no show element: Away with message "lunch" sends
            // <presence><show>away</show><status>lunch</status></presence>, and Online with no
            // message sends a bare <presence>.
            string show = "";
            switch (status)
            {
                case PresenceStatus.FreeForChat: show = "<show>chat</show>"; break;
                case PresenceStatus.Away: show = "<show>away</show>"; break;
                case PresenceStatus.ExtendedAway: show = "<show>xa</show>"; break;
                case PresenceStatus.DoNotDisturb: show = "<show>dnd</show>"; break;
                case PresenceStatus.Invisible:
                    // Invisible sends a directed unavailable to each roster contact and no general
                    // presence; contacts added later receive nothing until the status changes.
                    _isInvisible = true;
                    // Send unavailable to every roster contact
                    foreach (var c in Roster.Values)
                        Send("<presence type='unavailable' to='" + XmlEscape(c.BareJID) + "'/>");
                    return;
                case PresenceStatus.Offline:
                    // Unlike Invisible, Offline is one broadcast unavailable that the server sends
                    // on to all subscribers.
                    Send("<presence type='unavailable'/>");
                    return;
            }

            string statusXml = string.IsNullOrEmpty(statusMessage)
                ? ""
                : "<status>" + XmlEscape(statusMessage) + "</status>";

            Send("<presence>" + show + statusXml + "</presence>");
        }

        /// <summary>Re-announce current presence to server — call after all MUC joins complete.</summary>
        public void SetPresence(PresenceStatus status, string statusMessage)
        {
            // Same path as the automatic announcement, so it also resets the auto-reply set for
            // Online and FreeForChat.
            SendPresence(status, statusMessage);
        }

        /// <summary>Re-broadcast current presence to all roster contacts via server.
        /// Call after any roster subscription approval — approving just exchanges
        /// subscription stanzas without re-sending our current presence.</summary>
        private void ReBroadcastPresence()
        {
            // Invisible is checked through the flag, since _currentStatus alone would allow a
            // general presence to be broadcast while invisible.
            if (!_authenticated) return;
            if (_currentStatus == PresenceStatus.Offline) return;
            if (_isInvisible) return;   // don't break invisible guarantee

            string show = "";
            // Same show mapping as SendPresence, but the stored status, message and auto-reply set
            // stay unchanged.
            switch (_currentStatus)
            {
                case PresenceStatus.FreeForChat: show = "<show>chat</show>"; break;
                case PresenceStatus.Away: show = "<show>away</show>"; break;
                case PresenceStatus.ExtendedAway: show = "<show>xa</show>"; break;
                case PresenceStatus.DoNotDisturb: show = "<show>dnd</show>"; break;
            }

            string statusXml = string.IsNullOrEmpty(_currentStatusMessage)
                ? ""
                : "<status>" + XmlEscape(_currentStatusMessage) + "</status>";

            Send("<presence>" + show + statusXml + "</presence>");
        }

        private void ProcessStanza(string xml)
        {
            try
            {
                // The wrapper declares the default and the stream namespaces so that a bare
                // fragment parses: stream:error's prefix resolves, and children without an xmlns
                // fall into jabber:client.
                string wrapped = "<root xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams'>" + xml + "</root>";
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(wrapped);

                XmlNode root = doc.DocumentElement;
                if (root == null || !root.HasChildNodes) return;
                XmlNode node = root.FirstChild;

                // The switch is on local names, so prefixed and unprefixed forms of an element
                // land in the same case.
                switch (node.LocalName)
                {
                    case "proceed":
                        UpgradeToTls();
                        break;
                    case "success":
                        HandleAuthSuccess();
                        break;
                    case "failure":
                        HandleAuthFailure();
                        break;
                    case "iq":
                        HandleIQ(node);
                        break;
                    case "message":
                        HandleMessage(node);
                        break;
                    case "presence":
                        HandlePresence(node);
                        break;
                    // A stream:error element has the local name "error", so it reaches
                    // HandleStreamError through this case.
                    case "error":
                        HandleStreamError(node);
                        break;
                    case "stream:error":
                        HandleStreamError(node);
                        break;
                }
            }
            catch
            {
                // ignore parse errors
            }
        }

        private void HandleAuthSuccess()
        {
            // SASL requires a fresh stream after success; its features arrive with _authenticated
            // set, so ProcessFeatures moves straight to binding.
            _authenticated = true;
            SendOpenStream();
        }

        private void HandleAuthFailure()
        {
            OnAuthenticationFailed("Invalid username or password.");
        }

        /// <summary>
        /// Runs on the reader thread inside ProcessStanza, so ReadLoop is blocked in this call
        /// while the handshake reads and writes the socket directly.
        /// </summary>
        private void UpgradeToTls()
        {
            try
            {
                // Wrap our existing TcpClient stream in SslStream.
                // Creating a second TcpClient to the same endpoint steals data.
                NetworkStream ns = _tcpClient.GetStream();
                SslStream sslStream = new SslStream(ns, false);
                // 15s timeout — generous for slow VPN/proxy but avoids indefinite hang
                if (!sslStream.AuthenticateAsClientAsync(_server).Wait(TimeSpan.FromSeconds(15)))
                {
                    throw new TimeoutException("TLS handshake timed out after 15 s");
                }

                // Both the stream and the writer are swapped, so later reads and Sends use the
                // encrypted channel.
                _networkStream = sslStream;
                _writer = new StreamWriter(sslStream, new UTF8Encoding(false)) { AutoFlush = true };
                _tlsUpgraded = true;

                // re-open stream after TLS so the server sends fresh features with auth mechanisms
                SendOpenStream();
            }
            catch (Exception ex)
            {
                // The plain connection is left open after a failure; only ErrorOccurred reports
                // it.
                OnErrorOccurred("TLS upgrade failed: " + ex.Message);
            }
        }

        private void HandleStreamError(XmlNode errorNode)
        {
            // A text child wins; otherwise the first element child's name is the reason. For
            // <conflict/> the reason becomes "conflict", which is then replaced by the
            // logged-in-elsewhere message.
            string reason = "Stream error";
            var textNode = FindChild(errorNode, "text");
            if (textNode != null && !string.IsNullOrEmpty(textNode.InnerText))
                reason = textNode.InnerText.Trim();
            else
            {
                foreach (XmlNode child in errorNode.ChildNodes)
                    if (child.LocalName != "text" && child.NodeType == XmlNodeType.Element)
                    { reason = child.LocalName; break; }
            }
            if (reason == "conflict")
                reason = "This account is already logged in from another location.";

            // Cleared before cleanup so the reader's own exit does not raise a second
            // Disconnected.
            _running = false;
            CleanupConnection();
            OnDisconnected("Server error: " + reason);
        }

        /// <summary>
        /// The fixed login ids are handled first, then keepalive replies, incoming pings and
        /// errors; the result/set branch runs several independent checks, so one IQ can trigger
        /// more than one of them. GetAttr returns "" rather than null, so the StartsWith calls
        /// below are safe on an IQ without an id.
        /// </summary>
        private void HandleIQ(XmlNode iq)
        {
            string type = GetAttr(iq, "type");
            string id = GetAttr(iq, "id");

            // Bind result
            if (id == "bind1" && type == "result")
            {
                XmlNode bindNode = FindChild(iq, "bind");
                if (bindNode != null)
                {
                    XmlNode jidNode = FindChild(bindNode, "jid");
                    if (jidNode != null)
                    {
                        // The server may assign a resource different from the one requested, so
                        // the reply is taken as the real full JID.
                        FullJID = jidNode.InnerText;
                    }
                }
                SendSession();
                return;
            }

            // Session established
            if (id == "sess1" && type == "result")
            {
                // Timers first, then Connected, then the roster request, so the UI is active while
                // the roster is still on its way.
                StartPingTimer();
                OnConnected();      // fire before roster — user is authenticated, can interact even if roster is slow
                RequestRoster();
                return;
            }

            // Ping keepalive IQ results — discard silently, no timeout tracking needed.
            if (id == "keepalive")
                return;

            // Answer server-to-client XEP-0199 ping requests immediately.
            if (type == "get")
            {
                // Other get requests do not match here; they pass through the remaining checks and
                // get no reply.
                XmlNode pingChild = FindChild(iq, "ping");
                if (pingChild != null && GetAttr(pingChild, "xmlns") == PingNamespace)
                {
                    string from = GetAttr(iq, "from");
                    // A ping without a from address came from the server itself, so the reply goes
                    // to _server.
                    string to = string.IsNullOrEmpty(from) ? _server : from;
                    Send("<iq type='result' to='" + XmlEscape(to) + "' id='" + XmlEscape(id) + "'/>");
                    return;
                }
            }

            // Error IQs from server (e.g. feature-not-implemented)
            // Log and discard — these are expected when servers lack optional XEP support
            if (type == "error")
            {
                DebugLogger.Log("IQ ERROR  id=" + id + "  stanza=" + iq.OuterXml);
                return;
            }

            // Roster result or set (external fetch)
            if (type == "result" || type == "set")
            {
                if (id == "muccfg1" || id == "muccfg2")
                    DebugLogger.Log("IQ RESULT  id=" + id + "  (room config accepted by server)");
                XmlNode query = FindChild(iq, "query");
                // Only a result counts as a full load, which resets presence and can start the
                // one-time burst; a set is a roster push.
                if (query != null && GetAttr(query, "xmlns") == "jabber:iq:roster")
                    HandleRoster(query, type == "result");

                // MUC admin outcast banlist result
                if (id.StartsWith("banlist_") && type == "result" && query != null
                    && GetAttr(query, "xmlns") == "http://jabber.org/protocol/muc#admin")
                {
                    string roomJid = GetAttr(iq, "from");
                    var banned = new List<(string jid, string reason)>();
                    foreach (XmlNode n in query.ChildNodes)
                    {
                        if (n.LocalName != "item") continue;
                        if (GetAttr(n, "affiliation") != "outcast") continue;
                        string jid    = GetAttr(n, "jid");
                        string reason = GetAttr(n, "reason");
                        if (!string.IsNullOrEmpty(jid))
                            banned.Add((jid, reason ?? ""));
                    }
                    DebugLogger.Log($"BAN LIST  room={roomJid}  count={banned.Count}");
                    BanListReceived?.Invoke(roomJid, banned);
                }

                // XEP-0030 disco#items result — room list
                if (id.StartsWith("roomlist_") && type == "result" && query != null
                    && GetAttr(query, "xmlns") == "http://jabber.org/protocol/disco#items")
                {
                    var rooms = new List<(string jid, string name)>();
                    foreach (XmlNode n in query.ChildNodes)
                    {
                        if (n.LocalName != "item") continue;
                        string jid   = GetAttr(n, "jid");
                        if (string.IsNullOrEmpty(jid)) continue;
                        string name  = GetAttr(n, "name");
                        if (string.IsNullOrEmpty(name))
                        {
                            name = (jid.Contains('@') ? jid.Split('@')[0] : jid)
                                       .Replace('-', ' ').Replace('_', ' ');
                            name = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(name);
                        }
                        // Cached so that later displays of the room JID can show the readable
                        // name.
                        RoomDisplayNames[jid] = name;
                        rooms.Add((jid, name));
                    }
                    DebugLogger.Log($"ROOM LIST  count={rooms.Count}");
                    RoomListReceived?.Invoke(rooms);
                }

                // File transfer offer (XEP-0096 SI)
                XmlNode si = FindChild(iq, "si");
                if (si != null && type == "set")
                    HandleFileTransferOffer(iq, si);

                // vCard result
                XmlNode vCard = FindChild(iq, "vCard");
                // Matched by element, not by the vc<N> id; HandleVCard itself ignores senders that
                // are not in the roster.
                if (vCard != null && type == "result")
                    HandleVCard(iq, vCard);

                // XEP-0012 last-activity result — contact is offline; backdate LastSeen
                if (id.StartsWith("last_") && type == "result" && query != null
                    && GetAttr(query, "xmlns") == "jabber:iq:last")
                {
                    string lastFrom = GetAttr(iq, "from");
                    if (!string.IsNullOrEmpty(lastFrom))
                    {
                        string lastBare = BareJID(lastFrom);
                        if (Roster.TryGetValue(lastBare, out var lc)
                            && lc.Status == PresenceStatus.Offline
                            && int.TryParse(GetAttr(query, "seconds"), out int secs) && secs >= 0)
                        {
                            lc.LastSeenUtc = DateTime.UtcNow - TimeSpan.FromSeconds(secs);
                            OnContactUpdated(lc);
                        }
                    }
                }

                // Upload slot result (slot_N): hand the PUT/GET URLs to the caller
                XmlNode slot = FindChild(iq, "slot");
                if (slot != null && type == "result" && !string.IsNullOrEmpty(id)
                    && _pendingUploadSlots.TryGetValue(id, out Action<string, string> slotCb))
                {
                    // Removed before the callback runs, so a repeated reply with the same id
                    // cannot fire it twice; the callback runs on the reader thread.
                    _pendingUploadSlots.Remove(id);
                    XmlNode putNode = FindChild(slot, "put");
                    XmlNode getNode = FindChild(slot, "get");
                    if (putNode != null && getNode != null)
                        slotCb(GetAttr(putNode, "url"), GetAttr(getNode, "url"));
                }
            }
        }

        /// <summary>
        /// Each item updates or creates a contact, raises ContactUpdated and requests a vCard, so
        /// every push also refreshes vCards. The subscribe, presence and last-activity burst
        /// follows only the first full result of a connection.
        /// </summary>
        private void HandleRoster(XmlNode query, bool isInitialLoad)
        {
            foreach (XmlNode node in query.ChildNodes)
            {
                if (node.LocalName != "item") continue;
                string jid = GetAttr(node, "jid");
                string name = GetAttr(node, "name");
                string subscription = GetAttr(node, "subscription");

                // Remove contact if a subscription="remove" roster push arrives
                if (subscription == "remove")
                { Roster.Remove(jid); continue; }

                // Only the first group element counts; items without one land in "Contacts".
                string group = "Contacts";
                XmlNode groupNode = FindChild(node, "group");
                if (groupNode != null && !string.IsNullOrEmpty(groupNode.InnerText))
                    group = groupNode.InnerText;

                if (!Roster.ContainsKey(jid))
                    Roster[jid] = new ContactInfo(jid, name, group);
                else
                {
                    // A push without a name may have left the server before this session's
                    // rename: it does not undo the rename, as the vCard does not (HandleVCard).
                    if (!string.IsNullOrEmpty(name) || !_renamedJIDs.Contains(jid))
                        Roster[jid].Nickname = string.IsNullOrEmpty(name) ? jid : name;
                    Roster[jid].Group = group;
                    // On a full roster load start every contact as Offline —
                    // presence stanzas will update confirmed-online ones.
                    if (isInitialLoad) { Roster[jid].Status = PresenceStatus.Offline; Roster[jid].StatusMessage = ""; }
                }
                // A missing subscription attribute is stored as "none", so the later check against
                // "both" still sends a subscribe.
                Roster[jid].Subscription = string.IsNullOrEmpty(subscription) ? "none" : subscription;
                OnContactUpdated(Roster[jid]);

                // Fetch vCard for display nickname + avatar
                RequestVCard(jid);
            }

            // Pushes, and full results after the first, stop here until Reconnect resets the flag.
            if (!isInitialLoad || _initialRosterLoaded) return;
            _initialRosterLoaded = true;

            // Subscribe to every contact.
            // Skip:
            //   • our own JID
            //   • contacts with subscription="both" — already fully subscribed
            string selfBare = FullJID.Contains('@')
                ? FullJID.Split('/')[0] : FullJID;
            // Loops over a copy, since the roster dictionary is not iterated directly while
            // stanzas go out.
            foreach (var kvp in Roster.ToList())
            {
                if (string.Equals(kvp.Key, selfBare, StringComparison.OrdinalIgnoreCase)) continue;
                var contact = kvp.Value;
                if (contact.Subscription == "both") continue;   // already mutually subscribed — no stanza needed
                Send("<presence to='" + XmlEscape(kvp.Key) + "' type='subscribe'/>");
            }

            // Announce presence — contacts with subscription='from'/'both' receive broadcast
            SendPresence(PresenceStatus.Online, "");

            // Query last-activity time for each contact (XEP-0012)
            foreach (var kvp in Roster.ToList())
            {
                string safeKey = kvp.Key.Replace("@", "_at_").Replace(".", "_");
                Send("<iq type='get' to='" + XmlEscape(kvp.Key) + "' id='last_" + safeKey + "'>" +
                     "<query xmlns='jabber:iq:last'/></iq>");
            }

            // Raised after the burst is sent, not after replies arrive.
            OnRosterReceived();
        }

        /// <summary>Fetch vCard for a contact.</summary>
        private void RequestVCard(string bareJid)
        {
            // Replies are matched by their vCard element, not by this id, so the number only keeps
            // ids unique.
            int n = System.Threading.Interlocked.Increment(ref _vcardSeq);
            Send("<iq type='get' to='" + XmlEscape(bareJid) + "' id='vc" + n + "'>" +
                 "<vCard xmlns='vcard-temp'/></iq>");
        }

        /// <summary>
        /// Each field is written only when the vCard gives a non-empty value, so blank fields never
        /// clear earlier data. NICKNAME is preferred over FN, and at most one ContactUpdated is
        /// raised.
        /// </summary>
        private void HandleVCard(XmlNode iq, XmlNode vcard)
        {
            string from = GetAttr(iq, "from");
            if (string.IsNullOrEmpty(from)) return;
            string bareJid = BareJID(from);
            if (!Roster.ContainsKey(bareJid)) return;

            bool changed = false;

            // NICKNAME / FN — never overwrite if user manually renamed this session
            if (!_renamedJIDs.Contains(bareJid))
            {
                string nick = FindChild(vcard, "NICKNAME")?.InnerText.Trim() ?? "";
                string fn   = FindChild(vcard, "FN")?.InnerText.Trim() ?? "";
                string display = !string.IsNullOrEmpty(nick) ? nick : (!string.IsNullOrEmpty(fn) ? fn : "");
                if (!string.IsNullOrEmpty(display)) { Roster[bareJid].Nickname = display; changed = true; }
            }

            // EMAIL/USERID
            string emailStr = FindChild(FindChild(vcard, "EMAIL"), "USERID")?.InnerText.Trim() ?? "";
            if (!string.IsNullOrEmpty(emailStr)) { Roster[bareJid].Email = emailStr; changed = true; }

            // ADR/LOCALITY
            string city = FindChild(FindChild(vcard, "ADR"), "LOCALITY")?.InnerText.Trim() ?? "";
            if (!string.IsNullOrEmpty(city)) { Roster[bareJid].City = city; changed = true; }

            // URL
            string url = FindChild(vcard, "URL")?.InnerText.Trim() ?? "";
            if (!string.IsNullOrEmpty(url)) { Roster[bareJid].Homepage = url; changed = true; }

            // DESC
            string desc = FindChild(vcard, "DESC")?.InnerText.Trim() ?? "";
            if (!string.IsNullOrEmpty(desc)) { Roster[bareJid].About = desc; changed = true; }

            // Avatar: BINVAL may contain whitespace/newlines from XML serialisation — trim before decode
            XmlNode photo = FindChild(vcard, "PHOTO");
            if (photo != null)
            {
                XmlNode binval = FindChild(photo, "BINVAL");
                if (binval != null && !string.IsNullOrWhiteSpace(binval.InnerText))
                {
                    try
                    {
                        byte[] imgBytes = Convert.FromBase64String(binval.InnerText.Trim());
                        // The MemoryStream is left open because an Image created from a stream
                        // needs that stream for as long as the image lives.
                        var ms = new System.IO.MemoryStream(imgBytes);
                        Roster[bareJid].Avatar = Image.FromStream(ms);
                        changed = true;
                    }
                    catch { /* malformed BINVAL — ignore */ }
                }
            }

            if (changed) OnContactUpdated(Roster[bareJid]);
        }

        /// <summary>
        /// Branches are tried in order (error, groupchat, invite, receipt, chat state, file marker,
        /// inline image, plain chat), and each returns, so a message takes only one of them.
        /// </summary>
        private void HandleMessage(XmlNode message)
        {
            string from = GetAttr(message, "from");
            string bareJid = BareJID(from);

            string msgId = GetAttr(message, "id");

            // Error messages are dropped so they never show up as chat text.
            if (GetAttr(message, "type") == "error") return;

            // ---- Group chat message ------------------------------------------------------
            string msgType = GetAttr(message, "type");
            if (msgType == "groupchat")
            {
                // Skip XEP-0203 history — only show messages timestamped after login
                if (ParseDelayStamp(message) != null) return;

                XmlNode body = FindChild(message, "body");
                if (body != null && !string.IsNullOrEmpty(body.InnerText))
                {
                    // from = roomJid/nickname — extract nick part
                    string nick = from.Contains('/')
                        ? from.Substring(from.IndexOf('/') + 1)
                        : bareJid;
                    OnGroupMessageReceived(bareJid, nick, body.InnerText);
                }
                return;  // never fall through to personal message handling
            }

            // ---- MUC invite (XEP-0045 §7.8.1) ------------------------------------------
            foreach (XmlNode node in message.ChildNodes)
            {
                if (node.LocalName != "x") continue;
                // MUC mediated invite: <x xmlns="muc#user"><invite from="..."><reason>...</reason></invite></x>
                var inviteNode = FindChild(node, "invite");
                // Mediated invites come from the room, so the room is the sender's bare JID and
                // the inviter is taken from the invite element, falling back to the room.
                if (inviteNode != null)
                {
                    string invitor = GetAttr(inviteNode, "from");
                    var reasonNode = FindChild(inviteNode, "reason");
                    string reason = reasonNode?.InnerText ?? "";
                    OnRoomInviteReceived(string.IsNullOrEmpty(invitor) ? bareJid : invitor, bareJid, reason);
                    return;
                }
                // Fallback: direct invite (XEP-0249) — no <invite> child:
                //   <x xmlns="jabber:x:conference" jid="roomJid"><reason>...</reason></x>
                if (node.NamespaceURI == "jabber:x:conference")
                {
                    string roomJid = GetAttr(node, "jid");
                    var reasonNode = FindChild(node, "reason");
                    string reason = reasonNode?.InnerText ?? "";
                    if (!string.IsNullOrEmpty(roomJid))
                    {
                        // Direct invites come from the inviter, so the sender is passed as inviter
                        // and the jid attribute names the room.
                        OnRoomInviteReceived(bareJid, roomJid, reason);
                        return;
                    }
                }
            }

            // Delivery receipt — peer confirms message reached recipient
            XmlNode received = FindChild(message, "received");
            if (received != null)
            {
                string receiptId = GetAttr(received, "id");
                if (!string.IsNullOrEmpty(receiptId))
                    OnMessageDelivered(receiptId);
                // A message with a receipt is handled only as a receipt, even when it has a body.
                return;
            }

            XmlNode bodyNode = FindChild(message, "body");
            if (bodyNode == null || string.IsNullOrEmpty(bodyNode.InnerText))
            {
                // No body — check for bare chat state notification
                string stateName = null;
                foreach (string sn in new[] { "composing", "paused", "active", "inactive", "gone" })
                    if (FindChild(message, sn) != null) { stateName = sn; break; }
                // States from the user's own bare JID are ignored.
                if (stateName != null && !string.Equals(bareJid, _myBareJid, StringComparison.OrdinalIgnoreCase))
                    OnTypingReceived(bareJid, stateName);
                return;
            }

            // File transfer marker in <x xmlns='icqreborn:file-transfer'> element
            foreach (XmlNode node in message.ChildNodes)
            {
                if (node.LocalName != "x") continue;
                // An x element counts as a file marker when its namespace or xmlns attribute
                // matches, or when it has both url and filename attributes regardless of
                // namespace. The marker message's "[File: …]" body is neither stored nor raised as
                // chat.
                if (node.NamespaceURI != "icqreborn:file-transfer" &&
                    GetAttr(node, "xmlns") != "icqreborn:file-transfer" &&
                    (string.IsNullOrEmpty(GetAttr(node, "url")) || string.IsNullOrEmpty(GetAttr(node, "filename")))) continue;
                // A missing or unparsable size leaves fileSize at 0.
                long.TryParse(GetAttr(node, "size"), out long fileSize);
                string nick = Roster.TryGetValue(bareJid, out var fc) ? fc.Nickname : bareJid;
                var info = new FileReceiveInfo
                {
                    From = bareJid,
                    Nickname = nick,
                    FileName = GetAttr(node, "filename"),
                    FileSize = fileSize,
                    Url = GetAttr(node, "url")
                };
                OnFileReceived(info);
                return;
            }

            // Inline image marker — <x xmlns='icqreborn:inline-image' url='...'/>
            foreach (XmlNode node in message.ChildNodes)
            {
                if (node.LocalName != "x") continue;
                if (node.NamespaceURI != "icqreborn:inline-image" &&
                    GetAttr(node, "xmlns") != "icqreborn:inline-image") continue;
                string url = GetAttr(node, "url");
                // A marker without a url is skipped, and the message then falls through to plain
                // chat with its "[image]" body.
                if (!string.IsNullOrEmpty(url))
                {
                    OnInlineImageReceived(new InlineImageInfo { From = bareJid, Url = url });
                    return;
                }
            }

            var chatMsg = new ChatMessage(bareJid, FullJID, bodyNode.InnerText, true);

            // Extract XHTML body if present so ChatForm can render formatting
            XmlNode htmlNode = FindChild(message, "html");
            if (htmlNode != null)
            {
                XmlNode xhtmlBody = FindChild(htmlNode, "body");
                // The XHTML body's inner markup is passed on as raw XML text, unescaped.
                if (xhtmlBody != null && xhtmlBody.HasChildNodes)
                    chatMsg.HtmlBody = xhtmlBody.InnerXml;
            }

            // XEP-0091/XEP-0203 delayed delivery — use delay as timestamp so offline messages
            // appear in the correct chronological position.
            DateTime? offlineDelay = ParseDelayStamp(message);
            // A delayed stamp replaces the timestamp set at construction, which keeps messages
            // stored while offline in their real order.
            if (offlineDelay != null)
                chatMsg.Timestamp = offlineDelay.Value;

            MessageHistory.Add(chatMsg);
            // With no subscriber yet, the message waits in _pendingMessages, while it is already
            // in MessageHistory.
            OnMessageReceived(chatMsg);

            // XEP-0184 delivery receipt — send <received> for messages that requested it.
            if (FindChild(message, "request") != null && !string.IsNullOrEmpty(msgId))
                Send("<message to='" + XmlEscape(bareJid) + "' type='chat'>" +
                     "<received xmlns='urn:xmpp:receipts' id='" + XmlEscape(msgId) + "'/>" +
                     "</message>");

            // Auto-reply when away/dnd/xa — MUST only reply once per JID per presence session
            // to avoid infinite loop with the contact's auto-reply
            if (_currentStatus != PresenceStatus.Online && _currentStatus != PresenceStatus.FreeForChat
                && _currentStatus != PresenceStatus.Offline && _currentStatus != PresenceStatus.Invisible
                && !_isInvisible && !_autoRepliedJIDs.Contains(bareJid))
            {
                _autoRepliedJIDs.Add(bareJid);
                string nick = _username;
                string statusText = _currentStatus == PresenceStatus.Away ? "Away"
                    : _currentStatus == PresenceStatus.ExtendedAway ? "Extended Away"
                    : _currentStatus == PresenceStatus.DoNotDisturb ? "Do Not Disturb" : "Away";
                // For user "bob" in DoNotDisturb with message "in meeting", the reply is "bob is
                // Do Not Disturb — in meeting"; without a message it is "bob is currently Do Not
                // Disturb".
                string reply = string.IsNullOrEmpty(_currentStatusMessage)
                    ? nick + " is currently " + statusText
                    : $"{nick} is {statusText} — {_currentStatusMessage}";
                Send("<message to='" + XmlEscape(bareJid) + "' type='chat'>" +
                    "<body>" + XmlEscape(reply) + "</body></message>");
            }
        }

        /// <summary>
        /// Subscription stanzas are handled first for every JID, room or not; then room presence
        /// branches off; then personal presence updates a roster contact, matched by exact bare JID
        /// or else by local part.
        /// </summary>
        private void HandlePresence(XmlNode presence)
        {
            string from = GetAttr(presence, "from");
            string type = GetAttr(presence, "type");
            string bareJid = BareJID(from);

            // -------- Common subscription/probe logic (applies to both MUC room JIDs and personal JIDs) --------
            if (type == "subscribe")
            {
                // Auto-accept known contacts, also matching by the local part of the JID
                // case-insensitively.
                string local = bareJid.Split('@')[0];
                bool known = Roster.ContainsKey(bareJid) ||
                    Roster.Keys.Any(k =>
                        k.Split('@')[0].Equals(local, StringComparison.OrdinalIgnoreCase));
                if (known)
                {
                    // Reply with subscribed AND our own subscribe request back to them,
                    // so the subscription becomes mutual.
                    Send("<presence to='" + XmlEscape(bareJid) + "' type='subscribed'/>");
                    Send("<presence to='" + XmlEscape(bareJid) + "' type='subscribe'/>");
                    // The bare subscription answers carry no availability, so current presence is
                    // sent again for the new subscriber.
                    ReBroadcastPresence();
                }
                else
                {
                    // Unknown requesters are left for the UI, which answers through
                    // AcceptSubscribe or DeclineSubscribe.
                    OnSubscribeRequested(bareJid);
                }
                return;
            }

            if (type == "subscribed")
            {
                // Ask the newly subscribed peer for their current presence.
                Send("<presence to='" + XmlEscape(bareJid) + "' type='probe'/>");
                return;
            }

            // ---- MUC presence -------------------------------------------------------------
            if (IsMucJid(bareJid))
            {
                HandleMucPresence(presence, bareJid, from, type);
                return;
            }

            // Ignore unsubscribed/error — don't show contact offline unnecessarily; an unsubscribe
            // request says nothing of availability either
            if (type == "unsubscribed" || type == "unsubscribe" || type == "error") return;

            if (!Roster.ContainsKey(bareJid))
            {
                // Not in roster under this exact JID — try to match by the local part
                string local = bareJid.Split('@')[0];
                string found = Roster.Keys.FirstOrDefault(
                    k => k.Split('@')[0].Equals(local, StringComparison.OrdinalIgnoreCase));
                if (found == null) return;
                bareJid = found;
            }

            ContactInfo contact = Roster[bareJid];

            // Remember the full JID (with resource) for routing
            if (type != "unavailable")
                _fullJIDs[bareJid] = from;

            if (type == "unavailable")
            {
                contact.Status = PresenceStatus.Offline;
                contact.StatusMessage = "";
                contact.LastSeenUtc = DateTime.UtcNow;  // last seen timestamp
            }
            else
            {
                XmlNode show = FindChild(presence, "show");
                XmlNode status = FindChild(presence, "status");

                string showStr = show != null ? show.InnerText : "";
                // A missing or unrecognised show value, including an empty one, maps to Online.
                switch (showStr)
                {
                    case "chat": contact.Status = PresenceStatus.FreeForChat; break;
                    case "away": contact.Status = PresenceStatus.Away; break;
                    case "xa": contact.Status = PresenceStatus.ExtendedAway; break;
                    case "dnd": contact.Status = PresenceStatus.DoNotDisturb; break;
                    default: contact.Status = PresenceStatus.Online; break;
                }

                contact.StatusMessage = status != null ? status.InnerText : "";

                // Fetch contact's vCard the first time they come online this session.
                if (_vcardFetchedThisSession.Add(bareJid))
                    RequestVCard(bareJid);
            }

            OnContactUpdated(contact);
        }

        /// <summary>
        /// The si id is stored as SID and the IQ id as StreamID, because AcceptFileTransfer and
        /// DeclineFileTransfer must answer with the original IQ id.
        /// </summary>
        private void HandleFileTransferOffer(XmlNode iq, XmlNode si)
        {
            try
            {
                string from = GetAttr(iq, "from");
                XmlNode file = FindChild(si, "file");
                if (file == null) return;
                string fileName = GetAttr(file, "name");
                // An unparsable size leaves size at 0.
                long.TryParse(GetAttr(file, "size"), out long size);

                string bareJid = BareJID(from);
                var offer = new FileTransferOffer
                {
                    From = bareJid,
                    Nickname = Roster.TryGetValue(bareJid, out var c) ? c.Nickname : bareJid,
                    FileName = fileName,
                    FileSize = size,
                    SID = GetAttr(si, "id"),
                    StreamID = GetAttr(iq, "id")
                };
                OnFileTransferOffered(offer);
            }
            catch { }
        }

        public string SendMessage(string to, string body)
        {
            // Returns "" and records nothing when not logged in, so callers can tell that no
            // message went out.
            if (!_authenticated) return "";
            // The returned id, such as "m7", is the one a later MessageDelivered event reports for
            // this message.
            string id = "m" + Interlocked.Increment(ref _msgSeq);
            // Addressed to the JID as given, not to a stored full JID, unlike file and image
            // messages.
            Send("<message to='" + XmlEscape(to) + "' type='chat' id='" + id + "'>" +
                  "<body>" + XmlEscape(body) + "</body>" +
                  "<active xmlns='http://jabber.org/protocol/chatstates'/>" +
                  "<request xmlns='urn:xmpp:receipts'/>" +
                  "</message>");
            MessageHistory.Add(new ChatMessage(FullJID, to, body, false));
            return id;
        }

        /// <summary>Send XHTML-formatted message — both plain and XHTML in one stanza (XEP-0071).</summary>
        public string SendMessageFormatted(string to, string body, string xhtmlInner)
        {
            // xhtmlInner goes into the stanza unescaped while body is escaped, so xhtmlInner must
            // already be well-formed XML or the whole stanza fails to parse.
            if (!_authenticated) return "";
            string id = "m" + Interlocked.Increment(ref _msgSeq);
            string xhtml = "<html xmlns='http://jabber.org/protocol/xhtml-im'>" +
                "<body xmlns='http://www.w3.org/1999/xhtml'>" + xhtmlInner + "</body></html>";
            Send("<message to='" + XmlEscape(to) + "' type='chat' id='" + id + "'>" +
                  "<body>" + XmlEscape(body) + "</body>" + xhtml +
                  "<active xmlns='http://jabber.org/protocol/chatstates'/>" +
                  "<request xmlns='urn:xmpp:receipts'/>" +
                  "</message>");
            MessageHistory.Add(new ChatMessage(FullJID, to, body, false) { HtmlBody = xhtmlInner });
            return id;
        }

        /// <summary>Send a XEP-0085 chat state notification.
        /// state: "composing" | "paused" | "gone"</summary>
        public void SendTypingState(string to, string state)
        {
            // state becomes an element name without escaping, so it must be one of the chat-state
            // names.
            if (!_running || !_authenticated) return;
            Send("<message to='" + XmlEscape(to) + "' type='chat'>" +
                 "<" + state + " xmlns='http://jabber.org/protocol/chatstates'/>" +
                 "</message>");
        }

        public void SendMessageToMultiple(List<string> recipients, string body)
        {
            // Each recipient gets its own id, and the ids are discarded; when not logged in
            // nothing is sent.
            foreach (string r in recipients)
                SendMessage(r, body);
        }

        public void AcceptSubscribe(string jid)
        {
            // Derive a display nickname from the JID (local part, else the whole JID)
            string nick = jid.Contains('@') ? jid.Split('@')[0] : jid;
            string id   = "acc_" + Interlocked.Increment(ref _msgSeq);

            // 1. Add to roster and accept subscription
            Send("<iq type='set' id='" + XmlEscape(id) + "'><query xmlns='jabber:iq:roster'>" +
                  "<item jid='" + XmlEscape(jid) + "' name='" + XmlEscape(nick) + "'><group>Contacts</group></item>" +
                  "</query></iq>");
            Send("<presence to='" + XmlEscape(jid) + "' type='subscribed'/>");

            // 2. Subscribe back so we receive their presence too
            Send("<presence to='" + XmlEscape(jid) + "' type='subscribe'/>");

            // 3. Send our current presence
            ReBroadcastPresence();

            // 4. Fetch their vCard for nickname/avatar
            RequestVCard(jid);
        }

        public void DeclineSubscribe(string jid)
        {
            // A declined requester is not added to the roster.
            Send("<presence to='" + XmlEscape(jid) + "' type='unsubscribed'/>");
        }

        private void OnSubscribeRequested(string bareJid)
        {
            SubscribeRequested?.Invoke(this, bareJid);
        }

        public void AddContact(string jid, string nickname, string group)
        {
            // Roster set, then subscribe.
            Send("<iq type='set' id='add1'><query xmlns='jabber:iq:roster'>" +
                  "<item jid='" + XmlEscape(jid) + "' name='" + XmlEscape(nickname) + "'>" +
                  "<group>" + XmlEscape(group) + "</group></item></query></iq>");
            // Subscribe — other side will respond or we get their roster push
            // (no probe here: before they approve, the server answers one "unsubscribed" and drops
            // the pending request; their "subscribed" brings the probe)
            Send("<presence to='" + XmlEscape(jid) + "' type='subscribe'/>");
            // Fetch vCard for nickname/avatar
            RequestVCard(jid);
        }

        public void RenameContact(string jid, string nickname)
        {
            // Both the server roster and the local copy change at once; the local update needs a
            // matching roster key, while _renamedJIDs stores the bare form of the JID.
            Send("<iq type='set' id='rename1'><query xmlns='jabber:iq:roster'>" +
                  "<item jid='" + XmlEscape(jid) + "' name='" + XmlEscape(nickname) + "'/></query></iq>");
            _renamedJIDs.Add(BareJID(jid));
            if (Roster.ContainsKey(jid))
            {
                Roster[jid].Nickname = nickname;
                OnContactUpdated(Roster[jid]);
            }
        }

        /// <summary>Publish the current user's own vCard (nickname + optional photo).
        /// Call on login and after any Options change.
        /// </summary>
        public void PublishVCard(string nickname, byte[] photoBytes = null)
        {
            // Fallback to the saved avatar if no explicit bytes provided
            if (photoBytes == null)
            {
                // With no bytes given, the saved avatar file in AppConfig.DataDir is used; a read
                // failure leaves the vCard without a photo.
                try
                {
                    string avatarPath = System.IO.Path.Combine(AppConfig.DataDir, "my_avatar.jpg");
                    if (System.IO.File.Exists(avatarPath))
                        photoBytes = System.IO.File.ReadAllBytes(avatarPath);
                }
                catch { }
            }

            string photoXml = "";
            // The photo is always labelled image/jpeg whatever the bytes hold, and only NICKNAME
            // and PHOTO go into the set.
            if (photoBytes != null && photoBytes.Length > 0)
                photoXml = "<PHOTO><TYPE>image/jpeg</TYPE><BINVAL>" +
                           Convert.ToBase64String(photoBytes) + "</BINVAL></PHOTO>";

            Send("<iq type='set' id='vcset1'>" +
                  "<vCard xmlns='vcard-temp'>" +
                  "<NICKNAME>" + XmlEscape(nickname) + "</NICKNAME>" +
                  photoXml +
                  "</vCard></iq>");
        }

        public void RemoveContact(string jid)
        {
            // Roster item with subscription='remove' removes the contact and cancels subscriptions
            Send("<iq type='set' id='remove1'>" +
                  "<query xmlns='jabber:iq:roster'>" +
                  "<item jid='" + XmlEscape(jid) + "' subscription='remove'/>" +
                  "</query></iq>");
        }

        public void SendFileOffer(string to, string filePath)
        {
            try
            {
                // FileInfo.Length throws for a missing file, which lands in the catch and is
                // reported through ErrorOccurred.
                FileInfo fi = new FileInfo(filePath);
                // Both ids come from the clock's ticks, with the prefix keeping them apart.
                string sid = "ft_" + DateTime.Now.Ticks.ToString();
                string iqId = "ftiq_" + DateTime.Now.Ticks.ToString();

                // Route to full JID (with resource) if we've seen one
                string target = _fullJIDs.TryGetValue(to, out string full) ? full : to;

                // The offer lists bytestreams as the only stream method.
                Send("<iq type='set' to='" + XmlEscape(target) + "' id='" + iqId + "'>" +
                      "<si xmlns='http://jabber.org/protocol/si' id='" + sid + "' " +
                      "profile='http://jabber.org/protocol/si/profile/file-transfer'>" +
                      "<file xmlns='http://jabber.org/protocol/si/profile/file-transfer' " +
                      "name='" + XmlEscape(fi.Name) + "' size='" + fi.Length + "'/>" +
                      "<feature xmlns='http://jabber.org/protocol/feature-neg'>" +
                      "<x xmlns='jabber:x:data' type='form'>" +
                      "<field var='stream-method' type='list-single'>" +
                      "<option><value>http://jabber.org/protocol/bytestreams</value></option>" +
                      "</field></x></feature>" +
                      "</si></iq>");
            }
            catch (Exception ex)
            {
                OnErrorOccurred("File transfer error: " + ex.Message);
            }
        }

        public void AcceptFileTransfer(FileTransferOffer offer, string savePath)
        {
            // Answers the offer's IQ id with a submitted form that picks bytestreams; savePath
            // does not appear in the reply.
            Send("<iq type='result' to='" + XmlEscape(offer.From) + "' id='" + XmlEscape(offer.StreamID) + "'>" +
                  "<si xmlns='http://jabber.org/protocol/si'>" +
                  "<feature xmlns='http://jabber.org/protocol/feature-neg'>" +
                  "<x xmlns='jabber:x:data' type='submit'>" +
                  "<field var='stream-method'><value>" +
                  "http://jabber.org/protocol/bytestreams" +
                  "</value></field></x></feature></si></iq>");
        }

        public void DeclineFileTransfer(FileTransferOffer offer)
        {
            // A 403 forbidden error with type cancel, carried by the offer's IQ id.
            Send("<iq type='error' to='" + XmlEscape(offer.From) + "' id='" + XmlEscape(offer.StreamID) + "'>" +
                  "<error code='403' type='cancel'>" +
                  "<forbidden xmlns='urn:ietf:params:xml:ns:xmpp-stanzas'/>" +
                  "</error></iq>");
        }

        /// <summary>Request a HTTP upload slot from the XEP-0363 service.
        /// Callback receives (putUrl, getUrl) when the slot is granted.</summary>
        public void RequestUploadSlot(string fileName, long fileSize, Action<string, string> callback)
        {
            // Does nothing when not logged in; the callback is then never stored or called.
            if (!_authenticated) return;
            string id = "slot_" + Interlocked.Increment(ref _msgSeq);
            // Stored before sending so that a fast reply on the reader thread already finds it. An
            // error reply is only logged by HandleIQ, so the callback is not invoked in that case.
            _pendingUploadSlots[id] = callback;
            Send("<iq type='get' to='upload.xmpp.messenger.example' id='" + XmlEscape(id) + "'>" +
                 "<request xmlns='urn:xmpp:http:upload:0' " +
                 "filename='" + XmlEscape(fileName) + "' size='" + fileSize + "' content-type='application/octet-stream'/>" +
                 "</iq>");
        }

        /// <summary>Send a custom application-level file-transfer message with URL.</summary>
        public void SendFileMessage(string to, string fileName, long fileSize, string url)
        {
            if (!_authenticated) return;
            string id = "m" + Interlocked.Increment(ref _msgSeq);
            // Sent to the last full JID seen in presence, when known, and otherwise to the JID as
            // given.
            string target = _fullJIDs.TryGetValue(to, out string fullTarget) ? fullTarget : to;
            // The plain body is for clients that ignore the marker; the receiving side of this
            // class turns the marker into FileReceived instead of chat.
            Send("<message to='" + XmlEscape(target) + "' type='chat' id='" + id + "'>" +
                 "<body>[File: " + XmlEscape(fileName) + "]</body>" +
                 "<x xmlns='icqreborn:file-transfer' " +
                    "filename='" + XmlEscape(fileName) + "' size='" + fileSize + "' url='" + XmlEscape(url) + "'/>" +
                 "<request xmlns='urn:xmpp:receipts'/>" +
                 "</message>");
        }

        private void OnFileReceived(FileReceiveInfo info)
        {
            if (FileReceived != null)
                FileReceived(this, info);
        }

        /// <summary>Send an inline image marker linking to an uploaded image URL.</summary>
        public void SendInlineImageMessage(string to, string url)
        {
            if (!_authenticated) return;
            string id = "m" + Interlocked.Increment(ref _msgSeq);
            // Routed like SendFileMessage but without a receipt request; neither is added to
            // MessageHistory.
            string target = _fullJIDs.TryGetValue(to, out string fullTarget) ? fullTarget : to;
            Send("<message to='" + XmlEscape(target) + "' type='chat' id='" + id + "'>" +
                 "<body>[image]</body>" +
                 "<x xmlns='icqreborn:inline-image' url='" + XmlEscape(url) + "'/>" +
                 "<active xmlns='http://jabber.org/protocol/chatstates'/>" +
                 "</message>");
        }

        private void OnInlineImageReceived(InlineImageInfo info)
        {
            if (InlineImageReceived != null)
                InlineImageReceived(this, info);
        }

        /// <summary>
        /// The first child in either delay format decides; a stanza with neither returns null,
        /// which callers read as live.
        /// </summary>
        private DateTime? ParseDelayStamp(XmlNode stanza)
        {
            foreach (XmlNode child in stanza.ChildNodes)
            {
                // XmlNode.NamespaceURI is empty for nodes without an explicit namespace-uri
                // prefix (even if they have a raw xmlns attribute), so check both.
                string ns = !string.IsNullOrEmpty(child.NamespaceURI) ? child.NamespaceURI : GetAttr(child, "xmlns");
                if (child.LocalName == "delay" && ns == "urn:xmpp:delay")
                {
                    // RoundtripKind keeps the trailing 'Z' as UTC, so ToLocalTime converts to
                    // local time.
                    if (DateTime.TryParse(GetAttr(child, "stamp"), null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime dt))
                        return dt.ToLocalTime();  // XEP-0203 times are always UTC; show in local time
                }
                if (child.LocalName == "x" && ns == "jabber:x:delay")
                {
                    string stamp = GetAttr(child, "stamp"); // yyyyMMddTHH:mm:ss (UTC, no 'Z')
                    // AssumeUniversal treats the zoneless legacy stamp as UTC.
                    if (DateTime.TryParseExact(stamp, "yyyyMMddTHH:mm:ss", null,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime dt))
                        return dt.ToLocalTime();
                }
            }
            return null;
        }

        /// <summary>
        /// "a@b/c/d" becomes "a@b", since everything from the first '/' is cut; null or empty input
        /// is returned unchanged.
        /// </summary>
        private string BareJID(string jid)
        {
            if (string.IsNullOrEmpty(jid)) return jid;
            int idx = jid.IndexOf('/');
            return idx >= 0 ? jid.Substring(0, idx) : jid;
        }

        private string GetAttr(XmlNode node, string attr)
        {
            // Returns "" rather than null, so callers can compare with == and call StartsWith
            // without null checks.
            if (node == null || node.Attributes == null) return "";
            XmlAttribute a = node.Attributes[attr];
            return a != null ? a.Value : "";
        }

        /// <summary>
        /// Matches the first direct child by local name, whatever its namespace; a null parent
        /// gives null, so lookups can be chained.
        /// </summary>
        private XmlNode FindChild(XmlNode parent, string localName)
        {
            if (parent == null) return null;
            foreach (XmlNode c in parent.ChildNodes)
                if (c.LocalName == localName) return c;
            return null;
        }

        private string XmlEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // '&' is replaced first so the ampersands in the entities added afterwards are not
            // escaped again: "a<b&'" becomes "a&lt;b&amp;&apos;". Null and empty input come back
            // unchanged.
            return s.Replace("&", "&amp;")
                     .Replace("<", "&lt;")
                     .Replace(">", "&gt;")
                     .Replace("'", "&apos;")
                     .Replace("\"", "&quot;");
        }

        private bool IsMucJid(string bareJid)
        {
            // MUC room JIDs live on a conference.* domain
            if (string.IsNullOrEmpty(bareJid)) return false;
            string domain = bareJid.Contains('@') ? bareJid.Split('@')[1] : bareJid;
            return domain.StartsWith("conference.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Errors are turned into RoomJoinError and stop there. Other presence updates the
        /// participant list, the moderator set and the nick-to-JID map, raises RoomPresenceChanged,
        /// and for the creator's first self-presence in a new room sends the config form and the
        /// queued invites.
        /// </summary>
        private void HandleMucPresence(XmlNode presence, string roomJid, string fullFrom, string type)
        {
            DebugLogger.Log($"RECV MUC PRESENCE  from={fullFrom}  type={(string.IsNullOrEmpty(type)?"(available)":type)}  room={roomJid}");
            if (type == "error")
            {
                // MUC join failed — surface the error to UI via event
                string errorCode   = FindChild(presence, "error")?.Attributes?["code"]?.Value ?? "";
                string errorString = FindChild(presence, "error")?.OuterXml ?? "(no error element)";
                // Servers that send no legacy code (prosody) give only the condition element.
                if (errorCode == "")
                    errorCode = FindChild(presence, "error")?.FirstChild?.LocalName switch
                    {
                        "not-authorized" => "401", "forbidden" => "403", "item-not-found" => "404", "not-allowed" => "405",
                        "not-acceptable" => "406", "registration-required" => "407", "conflict" => "409", _ => "",
                    };

                // Human-readable error for the UI
                string reason = errorCode switch
                {
                    "401" => "Password required (401)",
                    "403" => "Forbidden — you may be banned (403)",
                    "404" => "Room not found (404)",
                    "405" => "Room creation not allowed (405)",
                    "406" => "Nickname not acceptable (406)",
                    "407" => "Members-only room — you need an invite (407)",
                    "409" => "Nickname conflict — try a different MUC nick (409)",
                    _     => string.IsNullOrEmpty(errorCode) ? "Unknown error" : "Error " + errorCode,
                };
                DebugLogger.Log($"ERROR PRESENCE  room={roomJid}  code={errorCode}  reason={reason}  xml={errorString}");
                DebugLogger.Log("ERROR PRESENCE  full stanza: " + presence.OuterXml);
                RoomJoinError?.Invoke(roomJid, reason);
                return;
            }

            // A presence without a resource gives an empty nick, which the available branch
            // ignores.
            string nick = fullFrom.Contains('/') ? fullFrom.Substring(fullFrom.IndexOf('/') + 1) : "";
            bool isSelf = string.Equals(nick, EffectiveMucNick, StringComparison.OrdinalIgnoreCase);
            DebugLogger.Log($"MUC PRESENCE DETAIL  nick={nick}  isSelf={isSelf}  effectiveNick={EffectiveMucNick}  type={type}");

            // Track participants per room
            if (!RoomParticipants.ContainsKey(roomJid))
                RoomParticipants[roomJid] = new List<string>();
            // HashSet for case-insensitive moderator nick lookups
            if (!RoomModerators.ContainsKey(roomJid))
                RoomModerators[roomJid] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Parse MUC user item — role, real JID, reason, and status codes (XEP-0045)
            string mucRole = "";
            string mucRealJid = "";
            string mucReason = "";
            int mucStatusCode = 0;
            bool roomDestroyed = false;  // True if server sends <destroy> (room was destroyed)
            foreach (XmlNode xNode in presence.ChildNodes)
            {
                // Checking NamespaceURI works here because the muc#user x element declares its
                // namespace, which the DOM applies to it.
                if (xNode.LocalName != "x" || xNode.NamespaceURI != "http://jabber.org/protocol/muc#user") continue;
                foreach (XmlNode item in xNode.ChildNodes)
                {
                    if (item.LocalName == "item")
                    {
                        string r = item.Attributes?["role"]?.Value;
                        if (r != null) mucRole = r;
                        string jid = item.Attributes?["jid"]?.Value;
                        if (jid != null) mucRealJid = BareJID(jid);
                        foreach (XmlNode itemChild in item.ChildNodes)
                        {
                            if (itemChild.LocalName == "reason") { mucReason = itemChild.InnerText.Trim(); break; }
                        }
                    }
                    else if (item.LocalName == "destroy")
                    {
                        roomDestroyed = true;
                        foreach (XmlNode d in item.ChildNodes)
                        {
                            if (d.LocalName == "reason") { mucReason = d.InnerText.Trim(); break; }
                        }
                    }
                    else if (item.LocalName == "status")
                    {
                        if (int.TryParse(item.Attributes?["code"]?.Value, out int sc))
                        {
                            // Only 301 and 307 are kept, and a later one of the two overwrites an
                            // earlier one; 301 is read as ban and 307 as kick below.
                            if (sc == 301 || sc == 307) mucStatusCode = sc;
                        }
                    }
                }
                // Only the first muc#user x element is read.
                break;
            }

            // Track participant nick → real JID mapping
            if (!MucParticipantJids.ContainsKey(roomJid))
                MucParticipantJids[roomJid] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Filled only when the item carries a jid attribute; entries are not removed when an
            // occupant leaves.
            if (!string.IsNullOrEmpty(mucRealJid) && !string.IsNullOrEmpty(nick))
                MucParticipantJids[roomJid][nick] = mucRealJid;

            if (type == "unavailable")
            {
                // Destroy wins over kick or ban for the local user; removal from the lists and the
                // presence event follow in every case.
                if (isSelf && roomDestroyed)
                {
                    // Server sent destroy — the MUC room was destroyed by its owner.
                    RoomDestroyed?.Invoke(roomJid);
                }
                else if (isSelf)
                {
                    // Self-kick/ban — distinguish via XEP-0045 status code
                    if (mucStatusCode == 301 || mucStatusCode == 307)
                    {
                        string kind = mucStatusCode == 301 ? "ban" : "kick";
                        LocalUserRemovedFromRoom?.Invoke(roomJid, mucReason, kind);
                    }
                }

                if (!string.IsNullOrEmpty(nick))
                {
                    RoomParticipants[roomJid].Remove(nick);
                    RoomModerators[roomJid].Remove(nick);
                }
                OnRoomPresenceChanged(roomJid, nick, false);
            }
            else
            {
                if (string.IsNullOrEmpty(nick)) return;
                if (!RoomParticipants[roomJid].Contains(nick))
                    RoomParticipants[roomJid].Add(nick);
                // An item without a role leaves the moderator set as it was, while any other role
                // removes the nick.
                if (mucRole == "moderator" || mucRole == "owner")
                    RoomModerators[roomJid].Add(nick);
                else if (!string.IsNullOrEmpty(mucRole))
                    RoomModerators[roomJid].Remove(nick);
                OnRoomPresenceChanged(roomJid, nick, true);

                // Configure freshly created rooms for the creator and send pending invites
                if (isSelf && _pendingRoomCreate.TryGetValue(roomJid, out string pendingDisplay))
                {
                    _pendingRoomCreate.Remove(roomJid);
                    Send("<iq to='" + XmlEscape(roomJid) + "' type='set' id='muccfg1'>" +
                         "<query xmlns='http://jabber.org/protocol/muc#owner'>" +
                         "<x xmlns='jabber:x:data' type='submit'>" +
                         "<field var='FORM_TYPE' type='hidden'>" +
                         "<value>http://jabber.org/protocol/muc#roomconfig</value></field>" +
                         "<field var='muc#roomconfig_persistentroom'><value>1</value></field>" +
                         "<field var='muc#roomconfig_roomname'><value>" + XmlEscape(pendingDisplay) + "</value></field>" +
                         "</x></query></iq>");
                    if (_pendingInvites.TryGetValue(roomJid, out var invList))
                    {
                        // Invites go out only after the room is configured, so invitees join a
                        // room that already has its name and persistence.
                        foreach (string invJid in invList)
                            InviteToRoom(roomJid, invJid);
                        _pendingInvites.Remove(roomJid);
                    }
                    OnRoomCreated(roomJid);
                }

            }
        }

        // ------------------------------------------------------------------
        // Public MUC API
        // ------------------------------------------------------------------

        /// <summary>Request server-side list of MUC rooms via XEP-0030 disco#items.
        /// Fires RoomListReceived when the server responds.</summary>
        public void RequestRoomList()
        {
            // The tick-count suffix keeps ids unique; HandleIQ matches the reply by prefix alone.
            if (!_authenticated) return;
            string id = "roomlist_" + Environment.TickCount64;
            Send("<iq type='get' id='" + id + "' to='" + XmlEscape(MucDomain) + "'>" +
                 "<query xmlns='http://jabber.org/protocol/disco#items'/></iq>");
        }

        /// <summary>Join a MUC room using the effective MUC nickname.</summary>
        public void JoinRoom(string roomJid)
        {
            // Not logged in means nothing is sent and no error is raised; the outcome arrives
            // through HandleMucPresence as RoomPresenceChanged or RoomJoinError.
            if (!_authenticated) return;
            DebugLogger.Log("JOIN  room=" + roomJid + "  nick=" + EffectiveMucNick);
            // Ensure participant list is initialised BEFORE sending presence.
            // The server immediately echoes our own MUC presence back via the reader thread.
            if (!RoomParticipants.ContainsKey(roomJid))
                RoomParticipants[roomJid] = new List<string>();
            Send("<presence to='" + XmlEscape(roomJid) + "/" + XmlEscape(EffectiveMucNick) + "'>" +
                 "<x xmlns='http://jabber.org/protocol/muc'/></presence>");
        }

        /// <summary>Request the admin banlist for a room (affiliation=outcast query).
        /// Fires BanListReceived when the server responds.</summary>
        public void RequestBanList(string roomJid)
        {
            // The room JID inside the id is escaped here, and the reply's from address, not the
            // id, names the room for BanListReceived.
            string id = "banlist_" + roomJid;
            DebugLogger.Log("BAN LIST REQUEST  room=" + roomJid);
            Send("<iq to='" + XmlEscape(roomJid) + "' type='get' id='" + XmlEscape(id) + "'>" +
                 "<query xmlns='http://jabber.org/protocol/muc#admin'>" +
                 "<item affiliation='outcast'/></query></iq>");
        }

        /// <summary>Remove a banned user from the outcast list (restore affiliation=none).</summary>
        public void UnbanUser(string roomJid, string bareJid)
        {
            // Not gated on login; the fixed id 'unban1' is not tracked, so the outcome shows up
            // only in an error log or a later ban-list query.
            DebugLogger.Log("UNBAN  room=" + roomJid + "  jid=" + bareJid);
            Send("<iq to='" + XmlEscape(roomJid) + "' type='set' id='unban1'>" +
                 "<query xmlns='http://jabber.org/protocol/muc#admin'>" +
                 "<item affiliation='none' jid='" + XmlEscape(bareJid) + "'/>" +
                 "</query></iq>");
        }

        /// <summary>Destroy a room (owner action — XEP-0045 §10.9).
        /// All occupants are removed and the room disappears.</summary>
        public void DestroyRoom(string roomJid, string reason = "")
        {
            // The reason element is left out entirely when no reason is given.
            string reasonXml = string.IsNullOrEmpty(reason)
                ? ""
                : "<reason>" + XmlEscape(reason) + "</reason>";
            DebugLogger.Log("DESTROY ROOM  jid=" + roomJid);
            Send("<iq to='" + XmlEscape(roomJid) + "' type='set' id='destroy1'>" +
                  "<query xmlns='http://jabber.org/protocol/muc#owner'>" +
                  "<destroy>" + reasonXml + "</destroy></query></iq>");
        }

        /// <summary>Set the room topic / subject — visible to all occupants.</summary>
        public void SetRoomSubject(string roomJid, string subject)
        {
            // Incoming groupchat without a body is ignored by HandleMessage, so subject changes
            // from others are not raised as events.
            Send("<message to='" + XmlEscape(roomJid) + "' type='groupchat'>" +
                  "<subject>" + XmlEscape(subject) + "</subject></message>");
        }

        public void LeaveRoom(string roomJid)
        {
            // The local lists are dropped at once without waiting for the server's reply;
            // MucParticipantJids is kept.
            Send("<presence to='" + XmlEscape(roomJid) + "/" + XmlEscape(EffectiveMucNick) + "' type='unavailable'/>");
            RoomParticipants.Remove(roomJid);
            RoomModerators.Remove(roomJid);
        }

        /// <summary>Re-send our room presence so the server re-announces the occupants.</summary>
        public void RequestOccupantPresences(string roomJid)
        {
            // HandleMucPresence adds each occupant again, and its Contains check keeps the list
            // free of duplicates.
            if (string.IsNullOrEmpty(EffectiveMucNick)) return;
            Send("<presence to='" + XmlEscape(roomJid + "/" + EffectiveMucNick) + "'>" +
                  "<x xmlns='http://jabber.org/protocol/muc'/></presence>");
        }

        public void GrantModerator(string roomJid, string nick)
        {
            // Grant and revoke work by nick through the muc#admin role, with fixed ids that are
            // not tracked.
            Send("<iq to='" + XmlEscape(roomJid) + "' type='set' id='grantmod1'>" +
                  "<query xmlns='http://jabber.org/protocol/muc#admin'>" +
                  "<item nick='" + XmlEscape(nick) + "' role='moderator'/>" +
                  "</query></iq>");
        }

        public void RevokeModerator(string roomJid, string nick)
        {
            Send("<iq to='" + XmlEscape(roomJid) + "' type='set' id='revokemod1'>" +
                  "<query xmlns='http://jabber.org/protocol/muc#admin'>" +
                  "<item nick='" + XmlEscape(nick) + "' role='participant'/>" +
                  "</query></iq>");
        }

        public void KickMember(string roomJid, string nick, string reason = "")
        {
            string reasonXml = string.IsNullOrEmpty(reason) ? "" : "<reason>" + XmlEscape(reason) + "</reason>";
            // Role none removes the occupant for this visit only; BanUser works by bare JID and
            // affiliation outcast instead.
            Send("<iq to='" + XmlEscape(roomJid) + "' type='set' id='kick1'>" +
                  "<query xmlns='http://jabber.org/protocol/muc#admin'>" +
                  "<item nick='" + XmlEscape(nick) + "' role='none'>" + reasonXml + "</item>" +
                  "</query></iq>");
        }

        public void BanUser(string roomJid, string bareJid, string reason = "")
        {
            string reasonXml = string.IsNullOrEmpty(reason) ? "" : "<reason>" + XmlEscape(reason) + "</reason>";
            DebugLogger.Log("BAN  room=" + roomJid + "  jid=" + bareJid);
            Send("<iq to='" + XmlEscape(roomJid) + "' type='set' id='ban1'>" +
                  "<query xmlns='http://jabber.org/protocol/muc#admin'>" +
                  "<item affiliation='outcast' jid='" + XmlEscape(bareJid) + "'>" + reasonXml + "</item>" +
                  "</query></iq>");
        }

        /// <summary>Look up the real bare JID of a participant by their nick in a room.
        /// Returns null if the real JID hasn't been learned yet (server hasn't sent it).</summary>
        public string GetParticipantJid(string roomJid, string nick)
        {
            // Both dictionary levels are case-insensitive, so nick lookups ignore letter case.
            if (MucParticipantJids.TryGetValue(roomJid, out var jids) && jids.TryGetValue(nick, out string jid))
                return jid;
            return null;
        }

        /// <summary>Check if a nick has moderator or owner role in a room.</summary>
        public bool IsModerator(string roomJid, string nick)
        {
            // Reflects only roles seen in presence so far; the sets are cleared on reconnect and
            // on LeaveRoom.
            return RoomModerators.TryGetValue(roomJid, out var mods) && mods.Contains(nick);
        }

        public void SendGroupMessage(string roomJid, string body)
        {
            if (!_authenticated) return;
            // No id and no local echo; any copy the room reflects back comes in through
            // HandleMessage.
            Send("<message to='" + XmlEscape(roomJid) + "' type='groupchat'>" +
                  "<body>" + XmlEscape(body) + "</body></message>");
        }

        public void InviteToRoom(string roomJid, string contactJid)
        {
            // Always a direct invite with a fixed reason text, which the receiving side reads in
            // HandleMessage's jabber:x:conference branch.
            Send("<message to='" + XmlEscape(contactJid) + "'><x xmlns='jabber:x:conference' jid='" + XmlEscape(roomJid) + "'>" +
                  "<reason>You have been invited to join this channel!</reason></x></message>");
        }

        /// <summary>Convert user-entered display name to a valid MUC room name.
        /// Double-underscore sequences (__) are PRESERVED — they serve as user sub-group separators.
        /// Runs of other characters within each part become a single dash; leading/trailing dashes stripped.</summary>
        public static string SanitizeRoomName(string displayName)
        {
            // "My Room!!__Sub Team" splits into "My Room!!" and "Sub Team", becomes "my-room" and
            // "sub-team", and joins as "my-room__sub-team". Characters outside a–z, 0–9 and '_'
            // become dashes, so "Café" ends up as "caf".
            if (string.IsNullOrWhiteSpace(displayName)) return "";
            // Split on __, normalize each part, rejoin with __
            var parts = displayName.Split(new[] { "__" }, StringSplitOptions.None)
                .Select(p => System.Text.RegularExpressions.Regex.Replace(
                    p.ToLowerInvariant().Trim(), @"[^a-z0-9_]+", "-").Trim('-'));
            return string.Join("__", parts).Trim('-');
        }

        /// <summary>Create a new MUC room and immediately join it.
        /// Returns the room JID.</summary>
        public string CreateRoom(string roomName, IEnumerable<string> inviteJids)
        {
            // The JID uses the sanitised node, while RoomDisplayNames keeps the text as typed.
            string roomNode    = SanitizeRoomName(roomName);
            string roomJid     = roomNode + "@" + MucDomain;
            // Display name: preserve original text, strip only leading/trailing whitespace.
            string displayName = string.IsNullOrWhiteSpace(roomName) ? roomNode : roomName.Trim();
            DebugLogger.Log($"CREATE ROOM  name={roomNode}  display='{displayName}'  jid={roomJid}");

            // Register the room name so the JID node resolves to a readable name
            RoomDisplayNames[roomJid] = displayName;

            // Track for configuration + remember who to invite once we have joined
            _pendingRoomCreate[roomJid] = displayName;
            // inviteJids must not be null, since it is copied into a new list here.
            _pendingInvites[roomJid] = new List<string>(inviteJids);
            // The pending entries are set before joining, because the self-presence that acts on
            // them can arrive on the reader thread right after the join is sent.
            JoinRoom(roomJid);

            return roomJid;
        }

        // ------------------------------------------------------------------
        // Event delegate raisers
        // ------------------------------------------------------------------

        private void OnConnected()
        {
            // Raised on the reader thread once the session IQ succeeds, before the roster is
            // requested.
            DebugLogger.Log("CONNECTED  jid=" + FullJID);
            if (Connected != null)
                Connected(this, EventArgs.Empty);
        }

        private void OnRosterReceived()
        {
            if (RosterReceived != null)
                RosterReceived(this, EventArgs.Empty);
        }

        private void OnDisconnected(string reason)
        {
            DebugLogger.Log("DISCONNECTED  reason=" + reason);
            if (Disconnected != null) Disconnected(this, reason);
        }

        private void OnAuthenticationFailed(string reason)
        {
            if (AuthenticationFailed != null) AuthenticationFailed(this, reason);
        }

        private void OnErrorOccurred(string error)
        {
            if (ErrorOccurred != null) ErrorOccurred(this, error);
        }

        private void OnContactUpdated(ContactInfo contact)
        {
            if (ContactUpdated != null) ContactUpdated(this, contact);
        }

        /// <summary>
        /// Unlike the other raisers, this one queues when nobody listens, so messages that arrive
        /// before the UI subscribes are not lost.
        /// </summary>
        private void OnMessageReceived(ChatMessage msg)
        {
            if (_messageReceived != null)
                _messageReceived(this, msg);
            else
            {
                // No subscriber yet (e.g. ContactListForm waiting to subscribe).
                // Buffer it — the first subscriber will replay the queue.
                lock (_pendingMessages) _pendingMessages.Add(msg);
            }
        }

        private void OnFileTransferOffered(FileTransferOffer offer)
        {
            if (FileTransferOffered != null)
                FileTransferOffered(this, offer);
        }

        /// <summary>Fires TypingReceived event — jid is bare JID, state is the chat state element name.</summary>
        private void OnTypingReceived(string jid, string state)
        {
            // jid is always a bare JID, and chat states from the user's own account never reach
            // here.
            TypingReceived?.Invoke(this, jid, state);
        }

        /// <summary>Fires MessageDelivered event — id is value of the received element's id attribute.</summary>
        private void OnMessageDelivered(string id)
        {
            MessageDelivered?.Invoke(this, id);
        }

        // ------------------------------------------------------
        // Group chat events
        // ------------------------------------------------------
        private void OnGroupMessageReceived(string roomJid, string nick, string body)
        {
            GroupMessageReceived?.Invoke(this, roomJid, nick, body);
        }

        private void OnRoomInviteReceived(string fromJid, string roomJid, string reason)
        {
            RoomInviteReceived?.Invoke(this, fromJid, roomJid, reason);
        }

        /// <summary>
        /// Also raised for a leave with an empty nick, since the unavailable branch does not check
        /// the nick first.
        /// </summary>
        private void OnRoomPresenceChanged(string roomJid, string nick, bool joined)
        {
            DebugLogger.Log($"MUC PRESENCE  room={roomJid}  nick={nick}  joined={joined}");
            RoomPresenceChanged?.Invoke(this, roomJid, nick, joined);
        }

        private void OnRoomCreated(string roomJid)
        {
            DebugLogger.Log("CREATE  room=" + roomJid + "  → firing RoomCreated event");
            RoomCreated?.Invoke(this, roomJid);
        }

        /// <summary>XMPP session over the HTTPS REST bridge, exposed as a Stream.
        /// Reader thread calls <see cref="Read"/> → blocking ``GET /xmpp/recv/{id}``.
        /// Writer thread calls <see cref="Write"/> → ``POST /xmpp/send/{id}`` with raw XML body.</summary>
        private sealed class XmppHttpStream : Stream
        {
            /// <summary>
            /// One client shared by every instance. A recv that lasts longer than 35 s throws out
            /// of Read, and ReadLoop reports that as a read error.
            /// </summary>
            static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(35) };
            readonly string _base;
            readonly string _id;
            /// <summary>
            /// Holds a recv reply that was larger than the caller's buffer, handed out before any
            /// new request is made.
            /// </summary>
            int    _pendingOff;
            byte[] _pending = Array.Empty<byte>();

            public XmppHttpStream(string baseUrl, string sessionId)
            { _base = baseUrl; _id = sessionId; }

            /// <summary>POST /xmpp/open and return the sessionId.</summary>
            public static string OpenSession(string baseUrl)
            {
                // Blocks the calling thread. A reply of {"sessionId":"s1"} yields "s1", and any
                // other shape throws, which Connect turns into the final failure.
                var resp = _http.PostAsync(baseUrl + "/xmpp/open", null).GetAwaiter().GetResult();
                resp.EnsureSuccessStatusCode();
                string json = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                var   m    = System.Text.RegularExpressions.Regex.Match(json, "\"sessionId\"\\s*:\\s*\"([^\"]+)\"");
                if (!m.Success) throw new InvalidOperationException("Unexpected bridge response: " + json);
                return m.Groups[1].Value;
            }

            public override bool CanRead  => true;
            public override bool CanWrite => true;
            public override bool CanSeek  => false;
            public override long Length   { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

            public override void Flush() { }
            public override long Seek(long o, SeekOrigin r) { throw new NotSupportedException(); }
            public override void SetLength(long v)          { throw new NotSupportedException(); }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Leftover bytes are served first, so one HTTP reply can fill several Read calls.
                if (_pendingOff < _pending.Length)
                {
                    int copy = Math.Min(count, _pending.Length - _pendingOff);
                    Array.Copy(_pending, _pendingOff, buffer, offset, copy);
                    _pendingOff += copy;
                    return copy;
                }
                HttpResponseMessage resp;
                // 204 means nothing arrived yet, so the request is repeated at once.
                do
                {
                    resp = _http.GetAsync(_base + "/xmpp/recv/" + _id).GetAwaiter().GetResult();
                } while (resp.StatusCode == System.Net.HttpStatusCode.NoContent);

                // Returning 0 makes ReadLoop treat the connection as closed and raise
                // Disconnected.
                if (!resp.IsSuccessStatusCode) return 0;

                byte[] data = resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                if (data.Length == 0) return 0;

                int n = Math.Min(count, data.Length);
                Array.Copy(data, 0, buffer, offset, n);
                // A 10000-byte reply read with count 4096 returns 4096 now, then 4096 and 1808 on
                // the next two calls.
                if (data.Length > n) { _pending = data; _pendingOff = n; }
                else                 { _pending = Array.Empty<byte>(); _pendingOff = 0; }
                return n;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                // A copy: the StreamWriter refills its buffer for another thread's write while this one is sent
                var content = new ByteArrayContent(buffer.AsSpan(offset, count).ToArray());
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/plain") { CharSet = "utf-8" };
                // Each flushed StreamWriter write becomes one POST; a non-success status throws,
                // and Send reports it through ErrorOccurred.
                var resp = _http.PostAsync(_base + "/xmpp/send/" + _id, content).GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode)
                    throw new IOException("XMPP bridge send failed: " + (int)resp.StatusCode);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Failures while closing the bridge session are ignored, so Dispose always
                    // completes.
                    try { _http.DeleteAsync(_base + "/xmpp/close/" + _id).GetAwaiter().GetResult(); } catch {}
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>XMPP over BOSH, exposed as a Stream.
        /// <para>The first stream header opens the BOSH session, later headers restart the stream.
        /// Every other write is wrapped in a &lt;body/&gt; and POSTed; the inner XML of the reply is queued
        /// for the reader. When idle, <see cref="Read"/> long-polls the proxy; <see cref="Write"/> sends
        /// alongside the waiting poll (BOSH allows two requests), whose answer may carry its reply.</para>
        /// <para>Stream headers are synthesised locally, since BOSH replies carry none.</para>
        /// </summary>
        private sealed class XmppBoshStream : Stream
        {
            /// <summary>
            /// No client-wide timeout, since PostBosh sets its own 32 s limit on each request.
            /// </summary>
            static readonly HttpClient s_http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            readonly string _proxyUrl;
            readonly string _xmppDomain;
            /// <summary>
            /// Null until session init; Write uses null to spot the first header, and Read waits
            /// while it is null.
            /// </summary>
            volatile string _sid;
            /// <summary>
            /// The starting value is random in 1,000,000–8,999,999; NextRid increments it
            /// atomically, so the poll and a concurrent write never share a rid.
            /// </summary>
            long _rid;
            volatile bool _disposed;
            /// <summary>
            /// _cur and _curPos are touched only by the reader thread, so they need no lock.
            /// </summary>
            int _curPos;
            readonly Queue<byte[]> _inbox = new Queue<byte[]>();
            byte[] _cur = Array.Empty<byte>();
            /// <summary>
            /// Counts queued chunks; Read waits on it only before the session opens, and Dispose
            /// releases it to wake a waiting reader.
            /// </summary>
            readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
            /// <summary>
            /// Makes sure only one session initialisation runs at a time.
            /// </summary>
            readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
            /// <summary>
            /// Replaced for every poll so that Dispose can cancel the poll currently in flight.
            /// </summary>
            volatile CancellationTokenSource _pollCts = new CancellationTokenSource();

            public XmppBoshStream(string proxyUrl, string xmppDomain)
            {
                _proxyUrl = proxyUrl;
                _xmppDomain = xmppDomain;
                _rid = System.Security.Cryptography.RandomNumberGenerator.GetInt32(1000000, 9000000);
            }

            /// <summary>
            /// Returns the value after incrementing, so the first request uses the starting value
            /// plus one.
            /// </summary>
            long NextRid() => Interlocked.Increment(ref _rid);

            string PostBosh(string boshBody, CancellationToken ct)
            {
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The 32 s limit sits above the 25 s wait asked for at session init, so a
                    // normal empty long-poll finishes first. A cancellation from either source
                    // throws OperationCanceledException.
                    cts.CancelAfter(TimeSpan.FromSeconds(32));
                    using (var content = new StringContent(boshBody, Encoding.UTF8, "text/xml"))
                    {
                        var resp = s_http.PostAsync(_proxyUrl, content, cts.Token).GetAwaiter().GetResult();
                        // The body is read whatever the HTTP status, so an error page passes to
                        // BoshInner as if it were a reply.
                        return resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    }
                }
            }

            /// <summary>Inner XML of a BOSH &lt;body&gt; reply; empty for a self-closed body.</summary>
            static string BoshInner(string xml)
            {
                // "<body sid='x'><iq/></body>" gives "<iq/>"; a self-closed "<body .../>" or a
                // reply without a closing body tag gives "".
                int open = xml.IndexOf('>');
                if (open < 0) return "";
                if (open > 0 && xml[open - 1] == '/') return "";
                int close = xml.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
                if (close <= open) return "";
                return xml.Substring(open + 1, close - open - 1).Trim();
            }

            /// <summary>
            /// Single quotes are tried first, then double; null means the attribute is absent.
            /// </summary>
            static string ParseAttr(string xml, string attr)
            {
                foreach (char quote in new[] { '\'', '"' })
                {
                    string key = attr + "=" + quote;
                    int start = xml.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                    if (start < 0) continue;
                    start += key.Length;
                    int end = xml.IndexOf(quote, start);
                    if (end >= 0) return xml.Substring(start, end - start);
                }
                return null;
            }

            /// <summary>
            /// BOSH replies carry no stream header, so one is made up to let ProcessRawData's
            /// header-and-features handling work as it does on TCP; the BOSH sid serves as its id.
            /// </summary>
            string SynthStream()
            {
                return "<stream:stream xmlns:stream='http://etherx.jabber.org/streams' xmlns='jabber:client'" +
                       $" id='{_sid}' from='{_xmppDomain}' version='1.0'>";
            }

            void Enqueue(string xml)
            {
                // Empty replies are dropped so the reader never wakes for nothing.
                if (string.IsNullOrWhiteSpace(xml)) return;
                byte[] bytes = Encoding.UTF8.GetBytes(xml);
                // One Release per chunk keeps the semaphore count equal to the queue length.
                lock (_inbox) _inbox.Enqueue(bytes);
                _signal.Release();
            }

            void DoSessionInit()
            {
                // wait='25' asks the server to hold an empty poll up to 25 s, and hold='1' allows
                // one waiting request, leaving room for a write next to the poll.
                string body = $"<body rid='{NextRid()}'" +
                    " xmlns='http://jabber.org/protocol/httpbind' xmlns:xmpp='urn:xmpp:xbosh' xmpp:version='1.0' to='" +
                    _xmppDomain + "' version='1.0' wait='25' hold='1'/>";
                string reply = PostBosh(body, CancellationToken.None);
                string sid = ParseAttr(reply, "sid");
                if (sid == null)
                    throw new InvalidOperationException("BOSH init: no sid in response — " + reply);
                _sid = sid;
                // The made-up header and the features from the reply are queued as one chunk, so
                // ProcessRawData finds both in a single read.
                Enqueue(SynthStream() + BoshInner(reply));
            }

            void DoStreamRestart()
            {
                // Used for the header sent after SASL success; the reply's features go through
                // ProcessFeatures' bind branch.
                string body = $"<body rid='{NextRid()}' sid='{_sid}'" +
                    " xmlns='http://jabber.org/protocol/httpbind' xmlns:xmpp='urn:xmpp:xbosh' xmpp:restart='true' to='" +
                    _xmppDomain + "'/>";
                string reply = PostBosh(body, CancellationToken.None);
                Enqueue(SynthStream() + BoshInner(reply));
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (_disposed) throw new ObjectDisposedException("XmppBoshStream");
                string xml = Encoding.UTF8.GetString(buffer, offset, count);
                string trimmed = xml.TrimStart();
                // Whitespace-only writes, such as the 30 s keepalive, are dropped without a POST.
                if (string.IsNullOrWhiteSpace(xml)) return;

                // A closing "</stream:stream>" does not match, so it is posted inside a body like
                // ordinary XML.
                bool isStreamHeader = trimmed.Contains("<stream:stream") || trimmed.StartsWith("<?xml");
                if (isStreamHeader && _sid == null)
                {
                    _gate.Wait();
                    try { DoSessionInit(); }
                    finally { _gate.Release(); }
                    return;
                }

                // Not serialised: the server holds a write it has nothing to answer for until the next
                // request (a poll or another write) comes, so writers must not wait for one another.
                if (isStreamHeader)
                    DoStreamRestart();
                else
                    Enqueue(BoshInner(PostBosh($"<body rid='{NextRid()}' sid='{_sid}'" +
                        " xmlns='http://jabber.org/protocol/httpbind'>" + xml + "</body>", CancellationToken.None)));
            }

            /// <summary>
            /// Each pass serves the current chunk, then the next queued one, then waits for the
            /// session, and otherwise long-polls; it loops until it has bytes or learns the session
            /// ended.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                while (!_disposed)
                {
                    if (_curPos < _cur.Length)
                    {
                        int n = Math.Min(count, _cur.Length - _curPos);
                        Buffer.BlockCopy(_cur, _curPos, buffer, offset, n);
                        _curPos += n;
                        return n;
                    }

                    lock (_inbox)
                    {
                        if (_inbox.Count > 0)
                        {
                            _cur = _inbox.Dequeue();
                            _curPos = 0;
                            continue;
                        }
                    }

                    // The header write in Connect starts the session; until then the reader checks
                    // again every second.
                    if (_sid == null)
                    {
                        // Session not open yet — wait for the writer to bootstrap it
                        _signal.Wait(TimeSpan.FromSeconds(1));
                        continue;
                    }

                    var cts = _pollCts = new CancellationTokenSource();
                    try
                    {
                        string reply = PostBosh($"<body rid='{NextRid()}' sid='{_sid}'" +
                            " xmlns='http://jabber.org/protocol/httpbind'/>", cts.Token);
                        // A server terminate ends the stream with 0, and ReadLoop then raises
                        // Disconnected.
                        if (reply.Contains("type='terminate'") || reply.Contains("type=\"terminate\""))
                            return 0;
                        Enqueue(BoshInner(reply));
                    }
                    catch (OperationCanceledException) { }   // poll interrupted by Dispose
                    catch { return 0; }
                }
                return 0;
            }

            protected override void Dispose(bool disposing)
            {
                // A second Dispose returns at once, so only one terminate is ever posted.
                if (_disposed) return;
                _disposed = true;
                // Cancelling the poll and releasing the semaphore wakes a reader blocked in either
                // wait, and it then sees _disposed.
                _pollCts.Cancel();
                _signal.Release();
                if (disposing && _sid != null)
                {
                    try
                    {
                        // Posts the terminate with a fresh rid; failures are ignored.
                        PostBosh($"<body rid='{NextRid()}' sid='{_sid}'" +
                            " type='terminate' xmlns='http://jabber.org/protocol/httpbind'/>", CancellationToken.None);
                    }
                    catch { }
                }
                base.Dispose(disposing);
            }

            public override bool CanRead  => true;
            public override bool CanWrite => true;
            public override bool CanSeek  => false;
            public override long Length   { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

            public override void Flush() { }
            public override long Seek(long o, SeekOrigin r) { throw new NotSupportedException(); }
            public override void SetLength(long v)          { throw new NotSupportedException(); }
        }
    }
}
