/*
 * Covers PhoneNumberImportParser. Tokenize must split pasted text on commas, full-width
 * semicolons, quotes, newlines, pipes and tabs, remove separators inside numbers and drop words.
 * ReadFileTextAsync must pick the file's encoding from its byte order mark.
 */
using System.Text;
using Calnolin.Client.Services;
using Xunit;

namespace Calnolin.Client.Tests;

public class PhoneNumberImportParserTests
{
    [Fact]
    public void PastedTextSplitsIntoNumbers()
    {
        var tokens = PhoneNumberImportParser.Tokenize("13800138000,139-0013-9000；\"+8613700137000\"\n name | (136).0013.6000\t13500135000");

        Assert.Equal(["13800138000", "13900139000", "+8613700137000", "13600136000", "13500135000"], tokens);
    }

    [Fact]
    public async Task FileReadsByItsByteOrderMark()
    {
        var path = Path.Combine(Path.GetTempPath(), $"calnolin-phones-{Guid.NewGuid():N}.csv");
        // Encoding.Unicode writes UTF-16 little-endian with a byte order mark, so reading it as
        // UTF-8 would not yield these tokens.
        await File.WriteAllTextAsync(path, "13800138000\r\n13900139000\r\n", Encoding.Unicode);

        var tokens = PhoneNumberImportParser.Tokenize(await PhoneNumberImportParser.ReadFileTextAsync(path));

        Assert.Equal(["13800138000", "13900139000"], tokens);
        File.Delete(path);
    }
}
