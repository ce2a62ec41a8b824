/*
 * Keeps a list of emoji entries parsed from a manifest cached on disk, with the image files in the
 * same cache directory. Init must run first: it creates the directory, loads the cached manifest
 * synchronously, then starts a background sync. The sync fetches the remote manifest, replaces the
 * cache and the list when the remote version is higher, and downloads any image files that are
 * missing. GetImage reads only from disk. ResolveInCache keeps file names taken from the manifest
 * inside the cache directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ICQReborn;

/// <summary>
/// File is a path relative to the cache directory and to BaseUrl. ParseManifest drops empty strings
/// from Codes.
/// </summary>
public record EmojiEntry(string File, string[] Codes, string Unicode);

public static class EmojiManager
{
    private static readonly string CacheDir   = Path.Combine(AppConfig.DataDir, "emoji");
    private static readonly string ManifestCache = Path.Combine(CacheDir, "manifest.json");
    private const string ManifestUrl = "https://emoji-service.example/api/emoji/manifest.json";
    private const string BaseUrl     = "https://emoji-service.example/api/emoji/";
    /// <summary>
    /// One shared client; the 12-second timeout applies to each manifest and image request.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(12)
    };

    /// <summary>
    /// Replaced as a whole by assignment, both at startup and on the background sync, never edited
    /// in place.
    /// </summary>
    private static List<EmojiEntry> _entries = new();
    public static IReadOnlyList<EmojiEntry> Entries => _entries;

    public static void Init()
    {
        Directory.CreateDirectory(CacheDir);
        LoadFromCache();
        // Not awaited, so Init returns before any network work, and Entries or image files can
        // appear later.
        Task.Run(SyncAsync);
    }

    /// <summary>Returns an Image for the given filename, or null if unavailable.</summary>
    public static System.Drawing.Image? GetImage(string fileName)
    {
        // Returns null for names that resolve outside the cache and for images that have not been
        // downloaded yet.
        string? path = ResolveInCache(fileName);
        if (path == null || !File.Exists(path)) return null;
        try
        {
            // The file is read fully into memory so the cached file is not kept open.
            byte[] bytes = File.ReadAllBytes(path);
            return System.Drawing.Image.FromStream(new MemoryStream(bytes));
        }
        catch { return null; }
    }

    private static void LoadFromCache()
    {
        if (!File.Exists(ManifestCache)) return;
        // A corrupt cache leaves the list empty until the sync replaces it.
        try { _entries = ParseManifest(File.ReadAllText(ManifestCache)); }
        catch { /* bad cache — will be re-fetched */ }
    }

    private static async Task SyncAsync()
    {
        try
        {
            string newJson = await Http.GetStringAsync(ManifestUrl).ConfigureAwait(false);
            // ReadVersion yields 0 for a missing or invalid version. With no cache, currentVersion
            // is -1, so any fetched manifest, even version 0, gets stored.
            int newVersion = ReadVersion(newJson);

            int currentVersion = File.Exists(ManifestCache)
                ? ReadVersion(File.ReadAllText(ManifestCache))
                : -1;

            // Replacement needs a strictly higher version: cached 3 and remote 3 keeps the cache,
            // but the downloads below still run.
            if (newVersion > currentVersion)
            {
                await File.WriteAllTextAsync(ManifestCache, newJson).ConfigureAwait(false);
                _entries = ParseManifest(newJson);
            }

            // Runs even when the manifest is unchanged, so images that failed before are tried
            // again.
            await DownloadMissingAsync(_entries).ConfigureAwait(false);
        }
        catch { /* offline or manifest 404 — keep cached data */ }
    }

    private static async Task DownloadMissingAsync(List<EmojiEntry> entries)
    {
        foreach (EmojiEntry e in entries)
        {
            string? dest = ResolveInCache(e.File);
            // Existing files are never downloaded again, even if the server copy has changed.
            if (dest == null || File.Exists(dest)) continue;
            try
            {
                byte[] bytes = await Http.GetByteArrayAsync(BaseUrl + e.File).ConfigureAwait(false);
                await File.WriteAllBytesAsync(dest, bytes).ConfigureAwait(false);
            }
            catch { /* skip failed download */ }
        }
    }

    private static string? ResolveInCache(string fileName)
    {
        try
        {
            string baseDir = Path.GetFullPath(CacheDir);
            // The trailing separator stops a sibling such as "emoji2" from passing as inside
            // "emoji".
            string prefix = baseDir.EndsWith(Path.DirectorySeparatorChar) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(baseDir, fileName));
            // A name like "../x.png" resolves outside the cache and yields null; the comparison
            // ignores case.
            return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
        }
        catch { return null; }
    }

    private static List<EmojiEntry> ParseManifest(string json)
    {
        var result = new List<EmojiEntry>();
        using JsonDocument doc = JsonDocument.Parse(json);
        // A manifest without an "emoji" property yields an empty list.
        if (!doc.RootElement.TryGetProperty("emoji", out JsonElement arr))
            return result;

        foreach (JsonElement item in arr.EnumerateArray())
        {
            // A non-string "file" value makes GetString throw and fails the whole parse. Entries
            // with an empty file name are skipped.
            string file    = item.TryGetProperty("file",    out var f) ? f.GetString() ?? "" : "";
            string unicode = item.TryGetProperty("unicode", out var u) ? u.GetString() ?? "" : "";
            string[] codes = item.TryGetProperty("codes",   out var c)
                ? c.EnumerateArray().Select(x => x.GetString() ?? "").Where(s => s.Length > 0).ToArray()
                : Array.Empty<string>();

            if (file.Length > 0)
                result.Add(new EmojiEntry(file, codes, unicode));
        }
        return result;
    }

    private static int ReadVersion(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // A missing, non-integer or out-of-range version, or unparsable JSON, all give 0.
            return doc.RootElement.TryGetProperty("version", out var v) ? v.GetInt32() : 0;
        }
        catch { return 0; }
    }
}
