/*
 * Turns a PStart XML file into a tree of LaunchItem objects. Load decodes the bytes, finds the
 * first root child named files and hands it to ReadList with the XML file's folder. ReadList walks
 * the children recursively: nested files elements become groups, file elements become app items
 * through ReadFile, separators become separators, and anything else is skipped. Names of elements
 * and attributes are matched ignoring case and namespace, several alternative child names are
 * tried in order, and paths go through Rebase.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace OrbitLauncher;

/// <summary>
/// Reads a PStart launcher list (PStart.xml) and turns it into one of ours: programs, groups and separators.
/// Relative paths are resolved against the XML's folder and made portable; paths with environment
/// variables and URLs are left alone.
/// </summary>
public static class PStartImporter
{
    public static List<LaunchItem> Load(string xmlPath)
    {
        // A file that is not well-formed XML makes Parse throw XmlException.
        var doc = XDocument.Parse(ReadText(xmlPath));
        var files = doc.Root?.Elements().FirstOrDefault(e => Is(e, "files"))
            ?? throw new InvalidDataException("This doesn't look like a PStart.xml file (it has no <files> section).");
        // Relative paths in the list are resolved against this folder; the launcher's base folder
        // is used only when no directory can be taken from the path.
        string folder = Path.GetDirectoryName(Path.GetFullPath(xmlPath)) ?? Store.BaseDir;
        return ReadList(files, folder);
    }

    /// <summary>UTF-16 with a byte-order mark; otherwise UTF-8, falling back to Latin-1.</summary>
    private static string ReadText(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        // FF FE marks little-endian and FE FF big-endian UTF-16; the reader picks the right one
        // from the mark and drops it.
        if (bytes.Length >= 2 && ((bytes[0] == 0xFF && bytes[1] == 0xFE) || (bytes[0] == 0xFE && bytes[1] == 0xFF)))
        {
            using var sr = new StreamReader(new MemoryStream(bytes), Encoding.Unicode, detectEncodingFromByteOrderMarks: true);
            return sr.ReadToEnd();
        }
        string text;
        // Strict decoding throws on invalid bytes, so a lone 0xE9 byte falls back to Latin-1,
        // which maps every byte to a character.
        try { text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes); }
        catch (DecoderFallbackException) { text = Encoding.Latin1.GetString(bytes); }
        // Decoding a UTF-8 mark with GetString leaves U+FEFF at the start, which would otherwise
        // sit in front of the XML.
        return text.TrimStart('\uFEFF');
    }

    private static List<LaunchItem> ReadList(XElement parent, string folder)
    {
        var list = new List<LaunchItem>();
        foreach (var e in parent.Elements())
        {
            if (Is(e, "separator"))
                list.Add(LaunchItem.NewSeparator());
            else if (Is(e, "files"))
            {
                // A group whose name attribute is missing or blank is called "Group".
                var group = LaunchItem.NewGroup(Attr(e, "name") ?? "Group");
                // Each nested files element is read with the same rules, so groups can contain
                // groups.
                group.Items = ReadList(e, folder);
                list.Add(group);
            }
            else if (Is(e, "file"))
                list.Add(ReadFile(e, folder));
        }
        return list;
    }

    private static LaunchItem ReadFile(XElement e, string folder)
    {
        var item = new LaunchItem
        {
            Kind = ItemKind.App,
            Name = Attr(e, "name"),
            Path = Rebase(Child(e, "path"), folder),
            Arguments = Child(e, "parameters", "parameter", "params", "arguments", "commandline"),
            StartIn = Rebase(Child(e, "homedir", "workingdir", "workdir", "directory", "startin"), folder),
            Description = Child(e, "description", "comment"),
        };
        // A missing or non-numeric run count leaves RunCount at its default.
        if (int.TryParse(Child(e, "runcount"), out int n)) item.RunCount = n;
        // Only this exact pattern is accepted; any other date text leaves LastRun unset.
        if (DateTime.TryParseExact(Child(e, "rundate"), "yyyy/MM/dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
            item.LastRun = d;
        return item;
    }

    private static string? Rebase(string? path, string folder)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Surrounding spaces and quotes are stripped first, so a quoted path such as
        // "..\Apps\x.exe" is handled like an unquoted one.
        string p = path.Trim().Trim('"');
        // Paths with % are kept as written so environment variables expand at launch; URLs are
        // kept too.
        if (p.Contains('%') || Launcher.IsUrl(p)) return p;
        // With folder D:\PStart, "..\Apps\x.exe" becomes D:\Apps\x.exe before MakePortable; if
        // anything throws, the trimmed text is kept.
        try { return Launcher.MakePortable(Path.GetFullPath(Path.Combine(folder, p))); }
        catch { return p; }
    }

    private static bool Is(XElement e, string name) => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A blank attribute counts as missing and gives null.
    /// </summary>
    private static string? Attr(XElement e, string name)
        => e.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))?.Value is { } v
            && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;

    /// <summary>First non-empty value among the listed child elements (any namespace).</summary>
    private static string? Child(XElement e, params string[] names)
    {
        foreach (var name in names)
        {
            var c = e.Elements().FirstOrDefault(x => Is(x, name));
            // The first listed name with a non-blank value wins, and Value includes the text of
            // any nested elements.
            if (c is not null && !string.IsNullOrWhiteSpace(c.Value)) return c.Value.Trim();
        }
        return null;
    }
}
