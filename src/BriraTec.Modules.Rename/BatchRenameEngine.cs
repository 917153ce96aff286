/*
 * Builds a rename plan from a list of paths and checks it, touching the disk only for existence
 * checks. BuildPlan removes duplicate paths, then asks BuildNewFileName for each new name, passing
 * the path's position as the sequence index. It gives each entry the status of the first check it
 * fails. BuildNewFileName applies the rules to the name without its extension, then reattaches the
 * extension unchanged. ToTitleCase and ReplaceAll serve the case and find steps.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace BriraTec.Modules.Rename;

/// <summary>
/// 按规则生成重命名计划；只负责算表和预检，不碰 UI。
/// 规则顺序固定：正则 -> 查找替换 -> 去字符 -> 去首尾 -> 大小写 -> 日期/序号。
/// </summary>
public static class BatchRenameEngine
{
    /// <summary>生成重命名计划，预检也在这里内建。</summary>
    public static List<RenameEntry> BuildPlan(IEnumerable<string> sourcePaths, RenameOptions options)
    {
        // Blank paths are dropped and paths differing only in case collapse to the first one, so
        // the numbering index comes from this filtered list and leaves no gaps.
        var distinct = sourcePaths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var entries = new List<RenameEntry>();
        // Holds new paths claimed by earlier entries, compared ignoring case, so "a.txt" and
        // "A.TXT" from two sources count as a clash.
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < distinct.Count; i++)
        {
            var src = distinct[i];
            var oldName = Path.GetFileName(src);
            // i is zero-based in the filtered list, so with NumberStart 1 the third file gets
            // number 3.
            var newName = BuildNewFileName(oldName, i, options);
            var newPath = Path.Combine(Path.GetDirectoryName(src) ?? "", newName);
            var entry = new RenameEntry { SourcePath = src, NewPath = newPath };

            // Checks run in this order and the first hit wins: an unchanged name is NoChange even
            // if the source is gone. The ordinal compare makes a case-only change such as "a.txt"
            // to "A.txt" count as a change, and the TargetExists test skips a target equal to the
            // source ignoring case, so such a rename stays Ready.
            var status = RenameStatus.Ready;
            if (string.Equals(newName, oldName, StringComparison.Ordinal))
                status = RenameStatus.NoChange;
            else if (newName.Trim().Length == 0 || newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                status = RenameStatus.InvalidName;
            else if (!File.Exists(src))
                status = RenameStatus.SourceMissing;
            else if (File.Exists(newPath) && !string.Equals(src, newPath, StringComparison.OrdinalIgnoreCase))
                status = RenameStatus.TargetExists;
            else if (!targets.Add(newPath))
                status = RenameStatus.DuplicateTarget;

            // targets.Add is reached only when every earlier check passed, so the first entry to
            // claim a path stays Ready and later ones become DuplicateTarget.
            entry.Status = status;
            entries.Add(entry);
        }
        return entries;
    }

    /// <summary>按规则表处理单个文件名（不含目录）。序号下标从 0 开始。</summary>
    public static string BuildNewFileName(string fileName, int index, RenameOptions options)
    {
        // "report.final.txt" splits into name "report.final" and ext ".txt"; no rule below touches
        // ext.
        var ext = Path.GetExtension(fileName);
        var name = Path.GetFileNameWithoutExtension(fileName);

        // 1. 正则
        if (!string.IsNullOrEmpty(options.RegexFind))
        {
            // A malformed pattern throws here and the catch keeps the name as it was; RegexReplace
            // may use group references such as $1.
            try { name = Regex.Replace(name, options.RegexFind, options.RegexReplace); }
            catch { /* 非法正则按未变处理 */ }
        }
        // 2. 查找替换
        if (!string.IsNullOrEmpty(options.Find))
            name = ReplaceAll(name, options.Find, options.Replace, options.CaseSensitive);
        // 3. 去字符
        if (options.RemoveChars.Length > 0)
            name = new string(name.Where(c => options.RemoveChars.IndexOf(c) < 0).ToArray());
        // 4. 去首尾
        if (options.TrimStart > 0 && name.Length > 0)
            name = name.Length > options.TrimStart ? name[options.TrimStart..] : "";
        // Trims apply in sequence: "abcdef" with TrimStart 2 and TrimEnd 3 gives "c"; a trim at
        // least as long as the name empties it.
        if (options.TrimEnd > 0 && name.Length > 0)
            name = name.Length > options.TrimEnd ? name[..^options.TrimEnd] : "";
        // 5. 大小写
        name = options.CaseMode switch
        {
            CaseMode.Upper => name.ToUpperInvariant(),
            CaseMode.Lower => name.ToLowerInvariant(),
            CaseMode.Title => ToTitleCase(name),
            _ => name
        };
        // 6. 日期/序号
        var leadingParts = new List<string>();
        var trailingParts = new List<string>();
        // leadingParts holds everything placed before the base name and trailingParts everything
        // after it.
        if (options.AddDate)
            (options.DateAtEnd ? trailingParts : leadingParts).Add(DateTime.Now.ToString(options.DateFormat));
        if (options.AddNumber)
        {
            // The "D" format pads to at least NumberDigits and never truncates: NumberStart 1,
            // index 4, digits 3 gives "005", while 123 with digits 2 stays "123"; Math.Max keeps
            // the width at least 1.
            var number = (options.NumberStart + index).ToString("D" + Math.Max(1, options.NumberDigits));
            (options.NumberAtEnd ? trailingParts : leadingParts).Add(number);
        }

        // Order is leading parts, then the name, then trailing parts, joined by Separator: name
        // "photo" with number 1 at end and digits 2 gives "photo_01". An empty name still takes a
        // slot, giving "01_".
        var full = string.Join(options.Separator, leadingParts.Concat([name]).Concat(trailingParts));
        // Prefix and Suffix join without Separator: "x-", "photo_01", "-v", ".jpg" gives
        // "x-photo_01-v.jpg".
        return options.Prefix + full + options.Suffix + ext;
    }

    /// <summary>每个由空白或非字母数字分隔的词首字母大写。</summary>
    private static string ToTitleCase(string name)
    {
        var sb = new StringBuilder(name.Length);
        // Starts true so the first letter or digit opens a word.
        var newWord = true;
        foreach (var c in name)
        {
            // Digits open a word too, so "3d model" becomes "3d Model"; only a word's first
            // character changes, so "hELLO" becomes "HELLO".
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(newWord ? char.ToUpperInvariant(c) : c);
                newWord = false;
            }
            else
            {
                sb.Append(c);
                newWord = true;
            }
        }
        return sb.ToString();
    }

    private static string ReplaceAll(string text, string find, string replace, bool caseSensitive)
    {
        // Without this guard an empty find would match at the same index forever and the loop
        // would never advance.
        if (find.Length == 0) return text;
        if (caseSensitive) return text.Replace(find, replace);
        var comparison = StringComparison.OrdinalIgnoreCase;
        var sb = new StringBuilder(text.Length);
        var index = 0;
        while (index < text.Length)
        {
            var hit = text.IndexOf(find, index, comparison);
            if (hit < 0) { sb.Append(text, index, text.Length - index); break; }
            sb.Append(text, index, hit - index);
            sb.Append(replace);
            // Matches do not overlap and the replacement is not rescanned: "aaa" with find "aa"
            // and replace "b" gives "ba".
            index = hit + find.Length;
        }
        return sb.ToString();
    }
}
