using System.Text;
using System.Text.RegularExpressions;
using Privilix.Contacts.Convert;
using Privilix.Contacts.Model;
using Privilix.Contacts.Text;
using Privilix.Contacts.VCard;

namespace Privilix.Contacts.Files;

/// <summary>
/// Loads and saves any supported file, and decides what structure a spreadsheet has.
/// When the extension says nothing, the file's bytes decide what it is.
/// </summary>
public static class ContactFile
{
    /// <summary>Which engine an extension suggests.</summary>
    public static FileKind KindOf(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".vcf" or ".vcs" or ".vcard":
                return FileKind.VCard;
            case ".csv" or ".tsv" or ".txt":
                return FileKind.Csv;
            case ".xlsx" or ".xlsm":
                return FileKind.Excel;
            default:
                return FileKind.Unknown;
        }
    }

    /// <summary>
    /// Loads a file. Its kind comes from the extension; an unknown extension is decided
    /// from the bytes: a ZIP container is an .xlsx, text that opens with BEGIN:VCARD is
    /// contacts, and everything else falls back to CSV.
    /// </summary>
    public static LoadResult Load(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var bytes = File.ReadAllBytes(path);
        var kind = KindOf(path);
        // The extension wins when it is known. The content is sniffed only when the extension is
        // unknown.
        if (kind == FileKind.Unknown) kind = Sniff(bytes);
        var name = Path.GetFileName(path);

        switch (kind)
        {
            case FileKind.VCard:
                var contacts = VCardReader.Parse(bytes, name, out var report);
                return new LoadResult { Path = path, Kind = kind, Contacts = contacts, Report = report, Bytes = bytes.Length };

            case FileKind.Excel:
                return Table(path, kind, Xlsx.Read(bytes), bytes.Length);

            case FileKind.Csv:
                return Table(path, kind, Csv.Parse(DecodeText(bytes)), bytes.Length);

            default:
                throw new InvalidDataException("This is not a vCard (.vcf), CSV or Excel (.xlsx) file.");
        }
    }

    private static LoadResult Table(string path, FileKind kind, List<string[]> rows, long bytes)
    {
        // An empty table yields an empty header, so nothing maps and no contacts are built. The
        // rows are still returned for manual mapping.
        var header = rows.Count > 0 ? rows[0] : [];
        var mapping = header.Select(ContactTable.Guess).ToList();
        // If no column maps to a field, the header may not describe contacts at all, so no
        // contacts are built from it.
        var contacts = mapping.Any(m => m != Field.Ignore)
            ? ContactTable.FromRows(rows, mapping, firstRowIsHeader: true)
            : [];
        for (var i = 0; i < contacts.Count; i++)
            contacts[i].Origin = new ContactOrigin(Path.GetFileName(path), i, VCardVersion.Unknown);
        return new LoadResult
        {
            Path = path,
            Kind = kind,
            Contacts = contacts,
            Table = rows,
            SuggestedMapping = mapping,
            Bytes = bytes,
        };
    }

    /// <summary>
    /// The bytes are first repaired into UTF-8 and decoded strictly. If that fails, the
    /// original bytes are read as Windows-1256 when the result scores as readable text,
    /// and as Windows-1252 otherwise.
    /// </summary>
    public static string DecodeText(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var utf8 = TextRepair.ToUtf8Bytes(bytes, out _);
        // Strict decoding throws on bytes the repair left invalid. That failure is the signal to
        // try the legacy code pages below.
        try { return TextRepair.Utf8Strict.GetString(utf8); }
        catch (DecoderFallbackException) { }
        // Encoding.GetEncoding for 1256 and 1252 works on .NET only after a code-pages encoding
        // provider has been registered.
        var text = Encoding.GetEncoding(1256).GetString(bytes);
        // The undamaged input is decoded here, not the repaired bytes. A score of 0.6 or below
        // falls back to 1252.
        return TextRepair.Score(text) > 0.6 ? text : Encoding.GetEncoding(1252).GetString(bytes);
    }

    private static FileKind Sniff(byte[] bytes)
    {
        // ZIP container (PK) -> OOXML -> the Excel reader.
        if (bytes.Length >= 4 && bytes[0] == 'P' && bytes[1] == 'K') return FileKind.Excel;
        // At most 200 bytes are read as ASCII, so the marker must appear near the start. Bytes
        // above 127 become '?' and cannot form it.
        var head = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 200)).ToUpperInvariant();
        return head.Contains("BEGIN:VCARD", StringComparison.Ordinal) ? FileKind.VCard : FileKind.Csv;
    }

    // ---------------------------------------------------------------------- save

    /// <summary>Writes contacts back to a .vcf file.</summary>
    public static void SaveVCard(string path, IReadOnlyList<Contact> contacts, WriteOptions options)
    {
        ArgumentNullException.ThrowIfNull(path);
        File.WriteAllBytes(path, VCardWriter.WriteBytes(contacts, options));
    }

    /// <summary>Writes a table back out as CSV.</summary>
    public static void SaveCsv(string path, IReadOnlyList<string[]> rows, char separator = ',')
    {
        ArgumentNullException.ThrowIfNull(path);
        File.WriteAllBytes(path, Csv.WriteBytes(rows, separator));
    }

    /// <summary>Writes a table back out as .xlsx.</summary>
    public static void SaveExcel(string path, IReadOnlyList<string[]> rows)
    {
        ArgumentNullException.ThrowIfNull(path);
        File.WriteAllBytes(path, Xlsx.Write(rows, "Contacts"));
    }

    // --------------------------------------------------------------- filenames

    /// <summary>
    /// "original (clean).vcf" — and if that exists, "(clean 2).vcf", and so on until a
    /// free name is found. So the file being worked on is never overwritten.
    /// </summary>
    public static string NextVersionPath(string originalPath, string suffix = "clean",
        string? extension = null)
    {
        ArgumentNullException.ThrowIfNull(originalPath);
        var folder = Path.GetDirectoryName(originalPath) ?? string.Empty;
        // A file that is already a versioned one must not become "NAME (clean) (clean)";
        // it is versioned from its own base instead.
        var name = Path.GetFileNameWithoutExtension(originalPath);
        // Only a lowercase word suffix, optionally followed by a number, counts as a version
        // marker. So "Team (clean 3)" is reduced to "Team", while "Team (Sales)" is left as it is.
        var versionMatch = Regex.Match(name, @"^(.*) \((?:[a-z]+)(?: \d+)?\)$");
        if (versionMatch.Success) name = versionMatch.Groups[1].Value;
        var ext = extension ?? Path.GetExtension(originalPath);
        var path = Path.Combine(folder, $"{name} ({suffix}){ext}");
        var n = 2;
        // This also steps past a candidate equal to the input path itself, e.g. an extension
        // override or a name that already ends in "(clean)". The loop starts at 2 because the
        // unnumbered name was the first try.
        while (File.Exists(path) || string.Equals(path, originalPath, StringComparison.OrdinalIgnoreCase))
        {
            path = Path.Combine(folder, $"{name} ({suffix} {n}){ext}");
            n++;
        }
        return path;
    }

    /// <summary>
    /// Keeps a copy of the input, timestamped and named by its own hash, so loading the
    /// same file twice leaves a single original rather than a pile of them. Returns the
    /// copy's path, or the existing one if those bytes have been kept before.
    /// </summary>
    public static string KeepOriginal(string path, string originalsFolder)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(originalsFolder);
        Directory.CreateDirectory(originalsFolder);
        var bytes = File.ReadAllBytes(path);
        // Only the first 16 hex digits (64 bits) of the SHA-256 are kept. That is enough to tell
        // files apart in a name without making it long.
        var hash = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))[..16].ToLowerInvariant();
        // Copies of the same bytes are matched by the hash and extension in the file name,
        // whatever their timestamp or base name. The same content under another extension is kept
        // again.
        var existing = Directory.GetFiles(originalsFolder, "*-" + hash + Path.GetExtension(path)).FirstOrDefault();
        if (existing != null) return existing;
        var name = Path.GetFileNameWithoutExtension(path);
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var dest = Path.Combine(originalsFolder, $"{stamp} {name}-{hash}{Path.GetExtension(path)}");
        // If two calls fall in the same second for the same file, this throws rather than
        // replacing the earlier copy.
        File.Copy(path, dest, overwrite: false);
        return dest;
    }
}
