/*
 * Checks OcrTextTools' text helpers with small inputs whose expected output is traced by hand.
 */
using BriraTec.Modules.Ocr;

namespace BriraTec.Tests.Ocr;

public class OcrTextToolsTests
{
    /// <summary>
    /// Results join lines with Environment.NewLine, so expectations built from NL hold on any OS.
    /// </summary>
    private static readonly string NL = Environment.NewLine;

    [Fact]
    public void SmartFormatTrimsCollapsesSpacesAndKeepsOneBlankLineBetweenParagraphs()
    {
        var text = "\r\n  \n  第一  行 \r\n\r\n \n第\u3000\u3000二\t行  \n\n";

        Assert.Equal("第一 行" + NL + NL + "第 二\t行", OcrTextTools.SmartFormat(text));
    }

    [Fact]
    public void AffixesWrapEachNonBlankLineOrTheWholeText()
    {
        var text = "a\r\n  \n  b";

        // The blank middle line is kept unwrapped, and per-line mode keeps b's leading spaces.
        Assert.Equal("[a]" + NL + NL + "[  b]", OcrTextTools.AddAffixes(text, "[", "]", perLine: true));
        Assert.Equal("[" + text + "]", OcrTextTools.AddAffixes(text, "[", "]", perLine: false));
    }

    [Fact]
    public void ReplaceAllCountsNonOverlappingMatchesWithItsCaseOption()
    {
        Assert.Equal("x x x", OcrTextTools.ReplaceAll("Ab ab AB", "ab", "x", caseSensitive: false, out var count));
        Assert.Equal(3, count);
        Assert.Equal("Ab x AB", OcrTextTools.ReplaceAll("Ab ab AB", "ab", "x", caseSensitive: true, out count));
        Assert.Equal(1, count);
        // Matches don't overlap: "aa" matches at 0 and the scan resumes at 2, leaving "a". An
        // empty search text replaces nothing.
        Assert.Equal("-a", OcrTextTools.ReplaceAll("aaa", "aa", "-", caseSensitive: true, out count));
        Assert.Equal(1, count);
        Assert.Equal("abc", OcrTextTools.ReplaceAll("abc", "", "-", caseSensitive: true, out count));
        Assert.Equal(0, count);
    }

    [Fact]
    public void BlankLinesAreRemovedAndLinesTrimmedWithTrailingBlanksDropped()
    {
        Assert.Equal("a" + NL + "b", OcrTextTools.RemoveBlankLines("\na\r\n \t\r\nb\n\n"));
        Assert.Equal("a b" + NL + NL + "c", OcrTextTools.TrimLines(" a   b \n\t\n c \r\n  \n"));
    }

    [Fact]
    public void RegexReplaceCountsMatchesAndABadPatternLeavesTheTextWithItsError()
    {
        Assert.Equal("第<12>页 <3>", OcrTextTools.RegexReplaceAll("第12页 3", @"(\d+)", "<$1>", out var error, out var count));
        Assert.Null(error);
        Assert.Equal(2, count);

        // "(" is an invalid pattern, so the text comes back unchanged with an error and a count of
        // 0.
        Assert.Equal("a(b", OcrTextTools.RegexReplaceAll("a(b", "(", "x", out error, out count));
        Assert.NotNull(error);
        Assert.Equal(0, count);
    }
}
