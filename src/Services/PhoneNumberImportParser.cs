using System.Text.RegularExpressions;

namespace Calnolin.Client.Services;

/// <summary>
/// 从粘贴的文本或导入的文件里切出候选号码：按换行、逗号、分号、空白、竖线切分，
/// 去掉号码内的分隔符（- . 括号），只保留含数字的片段。是否合法由 CallJobApiClient 判断。
/// </summary>
public static partial class PhoneNumberImportParser
{
    public static IReadOnlyList<string> Tokenize(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return [];
        return Separators().Split(text)
            .Select(token => Noise().Replace(token.Trim().Trim('"', '\''), ""))
            .Where(token => token.Any(char.IsDigit))
            .ToList();
    }

    /// <summary>Reads a text or CSV file; a byte-order mark selects the encoding, otherwise UTF-8.</summary>
    public static Task<string> ReadFileTextAsync(string path) => File.ReadAllTextAsync(path);

    [GeneratedRegex(@"[\r\n,，;；|\t ]+")]
    private static partial Regex Separators();

    [GeneratedRegex(@"[\-\.\(\)（）]")]
    private static partial Regex Noise();
}
