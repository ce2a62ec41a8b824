// Stand-in for the image half of the Windows clipboard. Mono's X11 clipboard carries text only (it
// neither offers nor reads pixmaps), so there System.Windows.Forms.Clipboard.GetImage() never returns
// a picture; and Mono counts text wherever the owner answers a text request, which xclip does for
// any target. This class shadows it in the program's namespace: on Unix, ContainsImage, ContainsText
// and GetImage ask xclip (Debian's xclip package) for the clipboard's targets and its image/png;
// every other call, and every call elsewhere, goes to System.Windows.Forms.Clipboard. Only the
// members the program calls.
using System.Diagnostics;

namespace ICQReborn;

internal static class Clipboard
{
    private static bool OnUnix => Environment.OSVersion.Platform == PlatformID.Unix;

    public static bool ContainsImage() => OnUnix
        ? Targets()?.Contains("image/png") == true
        : System.Windows.Forms.Clipboard.ContainsImage();

    // Mono, as the owner, does not answer TARGETS: it is asked itself then.
    public static bool ContainsText() => OnUnix && Targets() is { } targets
        ? targets.Intersect(["UTF8_STRING", "STRING", "TEXT", "text/plain"]).Any()
        : System.Windows.Forms.Clipboard.ContainsText();

    public static Image? GetImage()
    {
        if (!OnUnix) return System.Windows.Forms.Clipboard.GetImage();
        byte[] png = Xclip("image/png");
        return png.Length == 0 ? null : Image.FromStream(new MemoryStream(png));
    }

    public static IDataObject GetDataObject() => System.Windows.Forms.Clipboard.GetDataObject();
    public static void SetDataObject(object data) => System.Windows.Forms.Clipboard.SetDataObject(data);
    public static void SetImage(Image image) => System.Windows.Forms.Clipboard.SetImage(image);
    public static void SetText(string text) => System.Windows.Forms.Clipboard.SetText(text);

    private static string[]? Targets() => Xclip("TARGETS") is { Length: > 0 } targets
        ? System.Text.Encoding.ASCII.GetString(targets).Split('\n') : null;

    /// <summary>The clipboard's content as target, or nothing. The UI is pumped meanwhile, since this
    /// process may own the clipboard and must then answer xclip itself.</summary>
    private static byte[] Xclip(string target)
    {
        using var xclip = Process.Start(new ProcessStartInfo("xclip", "-selection clipboard -o -t " + target)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        using var output = new MemoryStream();
        var copy = xclip.StandardOutput.BaseStream.CopyToAsync(output);
        while (!xclip.WaitForExit(20)) Application.DoEvents();
        copy.Wait();
        return xclip.ExitCode == 0 ? output.ToArray() : [];
    }
}
