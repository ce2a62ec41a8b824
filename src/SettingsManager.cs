/*
 * Keeps the user's preferences as string key/value pairs in one static dictionary, backed by a
 * key=value text file in AppConfig.DataDir. The first Get or Set loads the file under a lock. Each
 * Set updates the dictionary and rewrites the whole file. The typed properties turn the stored
 * strings into numbers, flags and times, falling back to a default when a key is absent or
 * unparsable, and several clamp the result into a range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ICQReborn;

public static class SettingsManager
{
    private static readonly string SettingsPath = Path.Combine(AppConfig.DataDir, "prefs.ini");
    private static readonly object _lock = new();
    /// <summary>
    /// Keys compare ignoring case, so a line "closetotray=false" in the file is found by the
    /// CloseToTray property.
    /// </summary>
    private static Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);
    private static bool _loaded = false;

    private static void EnsureLoaded()
    {
        lock (_lock)
        {
            if (_loaded) return;
            // Set before the file is read, so a missing file is not looked for again. An unreadable
            // one is read again at the next access, so the next Set reads it before rewriting it.
            // Getters meanwhile return their defaults.
            _loaded = true;
            
            try
            {
                if (!File.Exists(SettingsPath)) return;
                
                string[] lines = File.ReadAllLines(SettingsPath);
                foreach (string line in lines)
                {
                    // The split is at the first '=', so "a=b=c" gives key "a" and value "b=c";
                    // lines with no '=' or starting with '=' are skipped, and a later duplicate
                    // key overwrites an earlier one.
                    int idx = line.IndexOf('=');
                    if (idx >= 1)
                    {
                        string key = line.Substring(0, idx).Trim();
                        string val = line.Substring(idx + 1).Trim();
                        if (!string.IsNullOrEmpty(key))
                            _values[key] = val;
                    }
                }
            }
            catch { _loaded = false; }
        }
    }

    /// <summary>
    /// The whole dictionary is written back, one key=value line per entry; write errors are
    /// swallowed, so the new value then lives only in memory until a later Set succeeds.
    /// </summary>
    private static void Persist()
    {
        try
        {
            string dir = Path.GetDirectoryName(SettingsPath)!;
            Directory.CreateDirectory(dir);
            List<string> lines = _values.Select(kv => $"{kv.Key}={kv.Value}").ToList();
            File.WriteAllLines(SettingsPath, lines);
        }
        catch { }
    }

    /// <summary>
    /// The default is only returned, never stored, so an unset key keeps reading its default
    /// without a file entry.
    /// </summary>
    private static string Get(string key, string def)
    {
        EnsureLoaded();
        
        if (_values.TryGetValue(key, out string? val))
            return val;
        return def;
    }

    private static void Set(string key, string value)
    {
        lock (_lock)
        {
            // EnsureLoaded takes _lock again; Monitor locks are re-entrant, so this nesting does
            // not deadlock.
            EnsureLoaded();
            _values[key] = value;
            Persist();
        }
    }

    public static float DefaultFontSize
    {
        // The invariant culture lets "10.5" parse on any locale; stored "50" reads as 36, "3" as 6
        // and "abc" as 10, while the setter stores the value unclamped.
        get => float.TryParse(Get("DefaultFontSize", "10"), NumberStyles.Float,
                              CultureInfo.InvariantCulture, out float v) ? Math.Clamp(v, 6f, 36f) : 10f;
        set => Set("DefaultFontSize", value.ToString(CultureInfo.InvariantCulture));
    }

    public static string DefaultFontFace
    {
        get => Get("DefaultFontFace", "Tahoma");
        set => Set("DefaultFontFace", value);
    }

    public static bool ShowTimestamps
    {
        // For settings that default to true, any stored text other than "false" in any case, such
        // as "0" or "no", reads as true.
        get => !Get("ShowTimestamps", "true").Equals("false", StringComparison.OrdinalIgnoreCase);
        set => Set("ShowTimestamps", value ? "true" : "false");
    }

    public static string ChangelogSeenVersion
    {
        get => Get("ChangelogSeenVersion", "");
        set => Set("ChangelogSeenVersion", value);
    }

    public static bool SoundMessageReceived
    {
        get => !Get("SoundMessageReceived", "true").Equals("false", StringComparison.OrdinalIgnoreCase);
        set => Set("SoundMessageReceived", value ? "true" : "false");
    }

    public static bool SoundMessageSent
    {
        get => !Get("SoundMessageSent", "true").Equals("false", StringComparison.OrdinalIgnoreCase);
        set => Set("SoundMessageSent", value ? "true" : "false");
    }

    public static bool SoundContactOnline
    {
        get => !Get("SoundContactOnline", "true").Equals("false", StringComparison.OrdinalIgnoreCase);
        set => Set("SoundContactOnline", value ? "true" : "false");
    }

    public static bool SoundContactOffline
    {
        get => !Get("SoundContactOffline", "true").Equals("false", StringComparison.OrdinalIgnoreCase);
        set => Set("SoundContactOffline", value ? "true" : "false");
    }

    public static bool CloseToTray
    {
        get => !Get("CloseToTray", "true").Equals("false", StringComparison.OrdinalIgnoreCase);
        set => Set("CloseToTray", value ? "true" : "false");
    }

    public static int ChatZoomPercent
    {
        // Both directions clamp to 50–200, so setting 300 stores "200" and a stored "20" reads as
        // 50.
        get => int.TryParse(Get("ChatZoomPercent", "100"), out int v) ? Math.Clamp(v, 50, 200) : 100;
        set => Set("ChatZoomPercent", Math.Clamp(value, 50, 200).ToString());
    }

    public static bool ContactListAlwaysOnTop
    {
        // This one is the inverse of the true-default flags: only "true" in any case reads as
        // true.
        get => Get("ContactListAlwaysOnTop", "false").Equals("true", StringComparison.OrdinalIgnoreCase);
        set => Set("ContactListAlwaysOnTop", value ? "true" : "false");
    }

    public static DateTime? GetContactLastSeen(string bareJid)
    {
        // The JID is folded into the key by turning '@' and '.' into '_', so "user@host" becomes
        // "LastSeen_user_host"; missing or unparsable values give null.
        string val = Get("LastSeen_" + bareJid.Replace('@', '_').Replace('.', '_'), "");
        if (string.IsNullOrEmpty(val)) return null;
        if (long.TryParse(val, out long ticks))
            return new DateTime(ticks, DateTimeKind.Utc);
        return null;
    }

    /// <summary>
    /// The ticks are stored as given and read back with Utc kind, so the caller must pass a UTC
    /// time or the result shifts by the local offset.
    /// </summary>
    public static void SetContactLastSeen(string bareJid, DateTime utc)
        => Set("LastSeen_" + bareJid.Replace('@', '_').Replace('.', '_'), utc.Ticks.ToString());

    public static int LastSeenBroadcastId
    {
        get => int.TryParse(Get("LastSeenBroadcastId", "0"), out int v) ? v : 0;
        set => Set("LastSeenBroadcastId", value.ToString());
    }
}
