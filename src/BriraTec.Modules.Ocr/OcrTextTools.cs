/*
 * Pure string helpers for OCR text. Callers pass in the current result text and put the returned
 * string back. Every public method returns null or empty input unchanged. The line-based methods
 * first turn CRLF into LF, split on LF and rejoin with Environment.NewLine, so their output uses
 * the platform line ending. CollapseSpaces is the shared step that folds runs of ASCII and
 * ideographic spaces into one space.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BriraTec.Modules.Ocr;

/// <summary>
/// OCR 结果的文本处理：智能排版、添加前后缀、查找替换等。
/// 纯函数、无界面依赖，便于复用与测试。
/// </summary>
public static class OcrTextTools
{
    /// <summary>
    /// 智能排版：逐行去首尾空白并折叠连续空格；连续空行合并为一个空行，
    /// 去掉开头与结尾的空行。
    /// </summary>
    public static string SmartFormat(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text!;

        var lines = text.Replace("\r\n", "\n").Split('\n');
        var result = new StringBuilder();
        // Set by a blank line that comes after some output, and flushed as a single empty line
        // before the next text line, so any run of blank lines becomes one. Blank lines at the end
        // are never flushed. Example: "  a  b\n\n\n c " gives "a b", one empty line, then "c".
        var blankPending = false;

        foreach (var raw in lines)
        {
            var line = CollapseSpaces(raw.Trim());
            if (line.Length == 0)
            {
                if (result.Length > 0) blankPending = true; // 段首的空行不输出
                continue;
            }

            if (blankPending)
            {
                result.AppendLine();
                blankPending = false;
            }

            // 与上一行之间换行分隔
            if (result.Length > 0) result.AppendLine();
            result.Append(line);
        }

        return result.ToString().Trim();
    }

    /// <summary>
    /// 添加前后缀。<paramref name="perLine"/> 为 true 时给每一非空行各加；
    /// 否则仅包裹整段文本（首尾）。
    /// </summary>
    public static string AddAffixes(string? text, string prefix, string suffix, bool perLine)
    {
        if (string.IsNullOrEmpty(text)) return text!;
        if (perLine)
        {
            var lines = text.Replace("\r\n", "\n").Split('\n');
            // Blank or whitespace-only lines become empty and get no affixes. Other lines keep
            // their own whitespace, so "a\n  \nb" with "[" and "]" gives "[a]", "", "[b]".
            return string.Join(Environment.NewLine, lines.Select(l => l.Trim().Length == 0 ? "" : prefix + l + suffix));
        }
        // Whole-text mode keeps the original line endings as they are.
        return prefix + text + suffix;
    }

    /// <summary>
    /// 查找替换（纯文本、非正则，符合轻量文本工具的预期）。返回替换结果与命中次数。
    /// </summary>
    public static string ReplaceAll(string? text, string find, string replace, bool caseSensitive, out int count)
    {
        count = 0;
        // An empty find is rejected here; otherwise start would never move past a zero-length
        // match.
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(find)) return text!;

        var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var builder = new StringBuilder(text.Length);
        var start = 0;
        while (start < text.Length)
        {
            var match = text.IndexOf(find, start, comparison);
            if (match < 0)
            {
                builder.Append(text, start, text.Length - start);
                break;
            }
            builder.Append(text, start, match - start);
            builder.Append(replace);
            count++;
            // Matches never overlap and replaced text is never scanned again, so "aaaa" with find
            // "aa" counts 2.
            start = match + find.Length;
        }
        return builder.ToString();
    }

    /// <summary>删除空行：去掉内容全为空白的行。</summary>
    public static string RemoveBlankLines(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text!;
        var lines = text.Replace("\r\n", "\n").Split('\n');
        // The kept lines are not trimmed.
        return string.Join(Environment.NewLine, lines.Where(line => line.Trim().Length > 0));
    }

    /// <summary>按行清理：每行去首尾空白，并连续空白折叠成一个空格；去掉末尾空行。</summary>
    public static string TrimLines(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text!;
        // Unlike SmartFormat, blank lines at the start and in the middle stay as empty lines; only
        // the trailing run is removed.
        var lines = text.Replace("\r\n", "\n").Split('\n')
            .Select(line => CollapseSpaces(line.Trim())).ToList();

        while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// 正则替换。<paramref name="error"/> 非空表示正则语法错误（原文本不被改动）。
    /// </summary>
    public static string RegexReplaceAll(string? text, string pattern, string replacement,
        out string? error, out int count)
    {
        error = null;
        count = 0;
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(pattern)) return text!;

        try
        {
            // An invalid pattern throws here, before count is assigned, so the catch returns with
            // count still 0. An empty pattern is excluded above because it would match at every
            // position.
            count = Regex.Matches(text!, pattern).Count;
            return Regex.Replace(text!, pattern, replacement);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return text!;
        }
    }

    // Collapses runs of spaces (incl. U+3000 ideographic space) into a single space.
    private static string CollapseSpaces(string line)
    {
        var builder = new StringBuilder(line.Length);
        var lastSpace = false;
        foreach (var c in line)
        {
            if (c == ' ' || c == '\u3000')
            {
                if (!lastSpace) builder.Append(' ');
                lastSpace = true;
            }
            else
            {
                builder.Append(c);
                lastSpace = false;
            }
        }
        // The final Trim removes all whitespace at the edges, including a single space left where
        // the line began or ended with spaces.
        return builder.ToString().Trim();
    }
}
