/*
 * Turns a local file into plain text by its extension. Plain text formats are read as they are,
 * HTML has scripts, styles and tags replaced by spaces before entities are decoded, DOCX text
 * comes from the paragraphs in word/document.xml, and PDF text is joined page by page with PdfPig.
 * RecorderException carries a string code beside its message.
 */
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using UglyToad.PdfPig;

namespace Calnolin.Client.Services;

public sealed class RecorderException : Exception
{
    public RecorderException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}

public static class LocalDocumentParser
{
    /// <summary>
    /// Removes a script or style element together with its content; the backreference makes the
    /// closing tag match the opening one, and Singleline lets the lazy body span lines.
    /// </summary>
    private static readonly Regex ScriptStyle = new("<(script|style)[^>]*>.*?</\\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex Tags = new("<[^>]+>", RegexOptions.Singleline | RegexOptions.Compiled);

    public static async Task<string> ParseAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("document not found", path);
        // The extension is lowercased, so ".PDF" matches; any other extension, including none,
        // throws NotSupportedException.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".txt" or ".csv" or ".md" or ".markdown" or ".json" => await File.ReadAllTextAsync(path, cancellationToken),
            ".htm" or ".html" => await ParseHtmlAsync(path, cancellationToken),
            ".docx" => await ParseDocxAsync(path, cancellationToken),
            ".pdf" => ParsePdf(path),
            var extension => throw new NotSupportedException("unsupported document type: " + extension)
        };
    }

    private static async Task<string> ParseHtmlAsync(string path, CancellationToken cancellationToken)
    {
        var content = await File.ReadAllTextAsync(path, cancellationToken);
        content = ScriptStyle.Replace(content, " ");
        content = Tags.Replace(content, " ");
        // Entities are decoded after tag removal, so an encoded "&lt;b&gt;" survives as literal
        // text.
        content = System.Net.WebUtility.HtmlDecode(content);
        // Collapses runs of spaces and tabs but keeps line breaks, then trims both ends.
        return Regex.Replace(content, @"[ \t]+", " ").Trim();
    }

    private static async Task<string> ParseDocxAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        // A ZIP that lacks the main document part is rejected as invalid data.
        var entry = archive.GetEntry("word/document.xml") ?? throw new InvalidDataException("docx document.xml not found");
        await using var documentStream = entry.Open();
        var document = await XDocument.LoadAsync(documentStream, LoadOptions.None, cancellationToken);
        XNamespace word = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        // Each w:p becomes one line made of its w:t runs concatenated; paragraphs holding only
        // whitespace are skipped.
        var paragraphs = document.Descendants(word + "p")
            .Select(paragraph => string.Concat(paragraph.Descendants(word + "t").Select(text => text.Value)))
            .Where(text => !string.IsNullOrWhiteSpace(text));
        return string.Join('\n', paragraphs);
    }

    private static string ParsePdf(string path)
    {
        using var document = PdfDocument.Open(path);
        // Pages are joined with newlines in page order.
        return string.Join("\n", document.GetPages().Select(page => page.Text));
    }
}
