namespace ICQReborn;

/// <summary>
/// Where the program keeps its own files: prefs, history, notes, avatar, status history and the
/// emoji cache. Set DataDir before any class that reads it is first used.
/// </summary>
public static class AppConfig
{
    public static string DataDir { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Messenger");
}
