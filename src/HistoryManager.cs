using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ICQReborn;

// ── Local Chat History Manager ───────────────────────────────────────────
// Stores chat history to {AppConfig.DataDir}\history\{myUser}_{theirUser}.tsv
// Format: one message per line:
//   timestamp<TAB>direction(1/0)<TAB>from<TAB>to<TAB>body<TAB>html

internal static class HistoryManager
{
    /// <summary>
    /// Resolved on first use of this class, so AppConfig.DataDir must be final by then.
    /// </summary>
    private static readonly string HistoryDir =
        Path.Combine(AppConfig.DataDir, "history");

    /// <summary>
    /// Stays empty until Initialize runs, so messages saved earlier get an empty first part in
    /// their file name.
    /// </summary>
    private static string _myJID = "";

    public static void Initialize(string username)
    {
        _myJID = username;
    }

    // ── Append a single message ───────────────────────────────────────────

    public static void SaveMessage(ChatMessage msg)
    {
        string myBase = _myJID;
        // The other party is the sender for incoming messages and the recipient for outgoing ones.
        string themBase = msg.IsIncoming ? msg.From : msg.To;

        // Strip resource from themBase
        int slash = themBase.IndexOf('/');
        // BuildPath already drops everything from '@' on, so this only matters for a JID without
        // '@'.
        if (slash >= 0) themBase = themBase[..slash];

        string path = BuildPath(myBase, themBase);
        try
        {
            Directory.CreateDirectory(HistoryDir);
            string line = Encode(msg.Timestamp, msg.IsIncoming, msg.From, msg.To, msg.Body, msg.HtmlBody);
            // Esc removes CR and escapes LF and TAB, which keeps each message on exactly one line.
            File.AppendAllText(path, line + Environment.NewLine);
        }
        catch { /* never crash on history write */ }
    }

    // ── Load last N messages for a conversation ───────────────────────────

    public static List<ChatMessage> LoadHistory(string myJid, string contactJid, int limit)
    {
        string path = BuildPath(myJid, contactJid);
        var result = new List<ChatMessage>();
        if (!File.Exists(path)) return result;

        try
        {
            string[] lines = File.ReadAllLines(path);
            // Keeps the last limit lines, e.g. 120 lines with limit 50 start at index 70. Blank
            // lines count toward the limit, and a limit of 0 or less yields an empty list.
            int startIdx = Math.Max(0, lines.Length - limit);
            for (int i = startIdx; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                var msg = Decode(lines[i]);
                if (msg != null) result.Add(msg);
            }
        }
        catch { }
        return result;
    }

    // ── Get path for external viewing (by contact JID) ────────────────────

    public static string? GetHistoryFilePath(string contactBareJid)
    {
        string path = BuildPath(_myJID, contactBareJid);
        return File.Exists(path) ? path : null;
    }

    // ── Private helpers ───────────────────────────────────────────────────

    private static string BuildPath(string myJid, string contactJid)
    {
        // Strip domain suffix from JIDs for the filename.
        static string UserPart(string jid) =>
            jid.Contains('@') ? jid.Split('@')[0] : jid;

        // Only the part before '@' is used, so a@x and a@y share one file.
        string a = Safe(UserPart(myJid));
        string b = Safe(UserPart(contactJid));
        return Path.Combine(HistoryDir, $"{a}_{b}.tsv");
    }

    // Remove characters that are not allowed in Windows filenames.
    private static string Safe(string s)
    {
        foreach (char c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        return s;
    }

    private static string Encode(DateTime ts, bool incoming, string from, string to, string body, string? html)
    {
        // Fields: ts, dir, from, to, body, [html]
        // HtmlBody (when present) preserves rich formatting (color, bold, etc.)
        // through the local history so reopening a chat window shows the same
        // formatting the user typed / received. Older history files lack the
        // 6th field; Decode treats it as optional.
        return string.Join("\t",
            ts.ToUniversalTime().ToString("O"),
            incoming ? "1" : "0",
            Esc(from),
            Esc(to),
            Esc(body),
            Esc(html ?? ""));
    }

    private static ChatMessage? Decode(string line)
    {
        try
        {
            // Splitting on TAB is unambiguous because Esc escapes tabs inside fields.
            var parts = line.Split('\t');
            if (parts.Length < 5) return null;
            // Timestamps are stored as UTC in round-trip format; they load in local time, as the
            // program shows every other time.
            var ts = DateTime.Parse(parts[0], null,
                System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
            bool incoming = parts[1] == "1";
            string from = Unesc(parts[2]);
            string to   = Unesc(parts[3]);
            string body = Unesc(parts[4]);
            // An empty 6th field loads as null, just like a missing one.
            string? html = parts.Length > 5 && !string.IsNullOrEmpty(parts[5]) ? Unesc(parts[5]) : null;
            return new ChatMessage(from, to, body, incoming) { Timestamp = ts, HtmlBody = html };
        }
        catch { return null; }
    }

    /// <summary>
    /// Backslash is escaped first so the backslashes added for \t and \n are not doubled. CR is
    /// dropped, so CRLF comes back as LF.
    /// </summary>
    private static string Esc(string s) =>
        s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "");

    private static string Unesc(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // A trailing lone backslash is kept as is; an unknown escape like \x yields x.
            if (c == '\\' && i + 1 < s.Length)
            {
                char n = s[++i];
                sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n);
            }
            else sb.Append(c);
        }
        return sb.ToString();
    }
}
