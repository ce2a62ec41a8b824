using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Windows.Forms;
using System.Reflection;
using System.Threading;

namespace ICQReborn;

/// <summary>
/// Plays ICQ sound effects. Sound files are looked up in every plausible
/// location in priority order.
/// </summary>
public static class SoundManager
{
    /// <summary>
    /// A null player means no loadable file was found. Play retries the lookup each time.
    /// </summary>
    private static SoundPlayer? _uhoh;
    private static SoundPlayer? _online;
    private static SoundPlayer? _offline;
    private static SoundPlayer? _sent;

    /// <summary>Call once on startup to pre-load all sound files.</summary>
    public static void Load()
    {
        _uhoh    = TryLoad("icq_uhoh.wav");
        _online  = TryLoad("icq_online.wav");
        _offline = TryLoad("icq_offline.wav");
        _sent    = TryLoad("icq_sent.wav");
    }

    // ── Playback ─────────────────────────────────────────────────────────

    public static void PlayMessageReceived()
    {
        // The setting is read on every call, so toggling it takes effect without reloading.
        if (SettingsManager.SoundMessageReceived) Play(ref _uhoh, "icq_uhoh.wav");
    }

    public static void PlayMessageSent()
    {
        if (SettingsManager.SoundMessageSent) Play(ref _sent, "icq_sent.wav");
    }

    public static void PlayContactOnline()
    {
        if (SettingsManager.SoundContactOnline) Play(ref _online, "icq_online.wav");
    }

    public static void PlayContactOffline()
    {
        if (SettingsManager.SoundContactOffline) Play(ref _offline, "icq_offline.wav");
    }

    // ── Internal ─────────────────────────────────────────────────────────

    /// <summary>
    /// Try every plausible location for a sound file. Returns the player on
    /// success, null on failure.
    /// </summary>
    private static SoundPlayer? TryLoad(string fileName)
    {
        // Stops at the first directory whose copy loads. A file that fails to load does not stop
        // the search.
        foreach (string dir in SearchDirs())
        {
            string fullPath = Path.Combine(dir, fileName);
            if (!File.Exists(fullPath)) continue;

            try
            {
                var p = new SoundPlayer(fullPath);
                p.Load();    // pre-decode the WAV so Play() is fast
                return p;
            }
            catch
            {
                // Keep looking in case another location has a working copy.
            }
        }
        // Logged only after every search directory has failed.
        DebugLogger.Log($"SoundManager: '{fileName}' not found in search paths");
        return null;
    }

    /// <summary>
    /// Yields all directories where a sound file might live, in priority order:
    /// process directory → AppDomain.BaseDirectory → Assembly.Location
    /// → CurrentDirectory.
    /// </summary>
    private static IEnumerable<string> SearchDirs()
    {
        // 1. Directory of the running .exe.
        string? processDir = Path.GetDirectoryName(Environment.ProcessPath);
        if (!string.IsNullOrEmpty(processDir)) yield return processDir;

        // 2. AppDomain.BaseDirectory.
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        if (baseDir != processDir) yield return baseDir;

        // 3. Directory of the executing assembly, when it differs from the above.
        string? asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        // Assembly.Location can be empty, for example in a single-file app, hence the empty check.
        if (!string.IsNullOrEmpty(asmDir) && asmDir != baseDir && asmDir != processDir)
            yield return asmDir;

        // 4. CurrentDirectory, last because it depends on how the app was launched.
        string cwd = Environment.CurrentDirectory;
        // Duplicates are skipped by exact string comparison only.
        if (cwd != baseDir && cwd != processDir) yield return cwd;
    }

    /// <summary>
    /// Passed by ref so a late successful load is cached in the field and later calls skip the
    /// search.
    /// </summary>
    private static void Play(ref SoundPlayer? player, string fileName)
    {
        if (player == null) player = TryLoad(fileName);
        // Plays on a pool thread, so the UI is not blocked. Mono's SoundPlayer.Play shares one
        // sound device among a player's overlapping plays and crashes the process, so a play that
        // comes while the same sound is still playing is skipped.
        var p = player;
        if (p == null) return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            if (!Monitor.TryEnter(p)) return;
            try { p.PlaySync(); }
            catch { /* Loaded state is invalid, ignore. */ }
            finally { Monitor.Exit(p); }
        });
    }
}
