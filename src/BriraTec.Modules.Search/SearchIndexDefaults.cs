namespace BriraTec.Modules.Search;

/// <summary>
/// The extensions indexed by default, and the one text form the settings store: lower case, no
/// dots, separated by ";".
/// </summary>
public static class SearchIndexDefaults
{
    // 文档、表格、演示、图片、音视频、压缩包与安装程序
    public const string CommonExtensionsText =
        "txt;md;pdf;doc;docx;xls;xlsx;csv;ppt;pptx;wps;et;dps;rtf;" +
        "jpg;jpeg;png;gif;bmp;webp;svg;psd;" +
        "mp3;wav;flac;mp4;mkv;avi;mov;" +
        "zip;rar;7z;exe;msi;lnk";

    private static readonly char[] Separators = { ';', '；', ',', '，', ' ', '|', '\t', '\r', '\n' };

    /// <summary>Example: "*.PDF, .docx；txt" gives pdf, docx and txt.</summary>
    public static HashSet<string> ParseExtensions(string? text) => Split(text).ToHashSet();

    /// <summary>The parsed extensions in their first order, without repeats; empty when none parse.</summary>
    public static string NormalizeExtensions(string? text) => string.Join(";", Split(text).Distinct());

    private static IEnumerable<string> Split(string? text) =>
        (text ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim().TrimStart('*').TrimStart('.').ToLowerInvariant())
            .Where(part => part.Length > 0);
}
