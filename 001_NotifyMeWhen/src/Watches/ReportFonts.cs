using PdfSharp.Fonts;

namespace NotifyMeWhen.Watches;

/// <summary>
/// PDFsharp finds no fonts off Windows; there the report PDFs use the system's own sans-serif
/// TrueType font (Liberation Sans, which is metric-compatible with Arial, else DejaVu Sans) for
/// every family the builder asks for. With neither installed, resolving fails and the report says so.
/// </summary>
internal sealed class ReportFonts : IFontResolver
{
    private static readonly string[] Faces = { "LiberationSans", "DejaVuSans" };
    private const string FontsFolder = "/usr/share/fonts";

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        foreach (var face in Faces)
        {
            var name = bold ? face + "-Bold" : face;
            if (Find(name) != null) return new FontResolverInfo(name);
        }
        return null;
    }

    public byte[]? GetFont(string faceName) => Find(faceName) is { } path ? File.ReadAllBytes(path) : null;

    private static string? Find(string faceName) => Directory.Exists(FontsFolder)
        ? Directory.EnumerateFiles(FontsFolder, faceName + ".ttf", SearchOption.AllDirectories).FirstOrDefault()
        : null;
}
