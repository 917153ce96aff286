/*
 * Checks the batch rename code from the outside. BuildNewFileName turns one file name and its
 * index into a new name through a fixed chain of rules. BuildPlan maps a list of paths to new
 * paths and gives each a status, judged against what is on disk. RenameHistoryStore keeps undo
 * batches in a JSON file in the data folder. The name tests need no files, while the plan and
 * history tests each get their own temp folder from TestHost.
 */
using BriraTec.Modules.Rename;

namespace BriraTec.Tests.Rename;

public class BuildNewFileNameTests
{
    /// <summary>
    /// Index defaults to 0; the numbering tests show that the number is NumberStart plus this
    /// index.
    /// </summary>
    private static string Name(string file, RenameOptions options, int index = 0) =>
        BatchRenameEngine.BuildNewFileName(file, index, options);

    [Fact]
    public void TextRulesRunInOrderAndLeaveTheExtension()
    {
        // 正则先于查找替换：a→b 之后 b→c 才能命中。
        Assert.Equal("c.txt", Name("a.txt", new() { RegexFind = "a", RegexReplace = "b", Find = "b", Replace = "c" }));
        // Each run of digits becomes one "#", while the "1" in ".d1" stays, so the rules touch
        // only the part before the last dot.
        Assert.Equal("ab#cd#.d1", Name("ab12cd34.d1", new() { RegexFind = @"\d+", RegexReplace = "#" }));
        // An invalid pattern throws nothing; the regex step is passed over and the prefix still
        // lands.
        Assert.Equal("xname.txt", Name("name.txt", new() { RegexFind = "(", Prefix = "x" }));

        // Without CaseSensitive the match ignores case, so both words are replaced.
        Assert.Equal("r r.txt", Name("Report report.txt", new() { Find = "REPORT", Replace = "r" }));
        Assert.Equal("Report r.txt", Name("Report report.txt", new() { Find = "report", Replace = "r", CaseSensitive = true }));
        // Each "a" or "A" is replaced once and the inserted text is not searched again, giving
        // four letters rather than a loop.
        Assert.Equal("aaaa.txt", Name("aA.txt", new() { Find = "a", Replace = "aa" }));

        // Each listed character is removed wherever it occurs.
        Assert.Equal("abc.txt", Name("a-b_c.txt", new() { RemoveChars = "-_" }));
        // "abcdef" loses "ab" from the front, then "def" from the back, leaving "c".
        Assert.Equal("c.txt", Name("abcdef.txt", new() { TrimStart = 2, TrimEnd = 3 }));
        // Trimming more than the name holds leaves an empty name before the extension instead of
        // failing.
        Assert.Equal(".txt", Name("ab.txt", new() { TrimStart = 5 }));

        // Only ".gz" counts as the extension, so "a.tar" is upper-cased and "gz" is not.
        Assert.Equal("A.TAR.gz", Name("a.tar.gz", new() { CaseMode = CaseMode.Upper }));
        Assert.Equal("mixed.TXT", Name("MiXed.TXT", new() { CaseMode = CaseMode.Lower }));
        // Each word after a space or hyphen gets a capital; "2nd" begins with a digit and stays as
        // it is.
        Assert.Equal("2nd File-Name.txt", Name("2nd file-name.txt", new() { CaseMode = CaseMode.Title }));
        // 去字符在大小写之前：先删 "-" 再转大写。
        Assert.Equal("AB.txt", Name("a-b.txt", new() { RemoveChars = "-", CaseMode = CaseMode.Upper }));
    }

    [Fact]
    public void DateAndNumberTakeTheirPositionsWithTheSeparatorInsidePrefixAndSuffix()
    {
        // The date is read before and after the calls, so a run that crosses midnight still
        // matches one of the two.
        var before = DateTime.Now.ToString("yyyyMMdd");
        // Index 4 with the default start gives 5, padded to three digits; the date sits at the
        // front by default.
        var atStart = Name("report.txt", new() { AddDate = true, DateFormat = "yyyyMMdd", AddNumber = true, NumberDigits = 3, NumberAtEnd = true, Separator = "-" }, 4);
        // NumberDigits 0 means no padding, the number defaults to the front and the default
        // separator is "_".
        var atEnd = Name("report.txt", new() { AddDate = true, DateFormat = "yyyyMMdd", DateAtEnd = true, AddNumber = true, NumberStart = 100, NumberDigits = 0 });
        var after = DateTime.Now.ToString("yyyyMMdd");

        Assert.Contains(atStart, new[] { $"{before}-report-005.txt", $"{after}-report-005.txt" });
        Assert.Contains(atEnd, new[] { $"100_report_{before}.txt", $"100_report_{after}.txt" });
        // Prefix and suffix wrap everything, with the number and separator inside them; the
        // defaults give a two-digit number starting at 1.
        Assert.Equal("p-01_name-s.txt", Name("name.txt", new() { Prefix = "p-", Suffix = "-s", AddNumber = true }));
    }
}

public class BuildPlanTests
{
    [Fact]
    public void PlanMarksEachConflictAndListsAPathOnce()
    {
        using var host = new TestHost();
        string P(string name) => Path.Combine(host.DataDirectory, name);
        foreach (var f in new[] { "keep.txt", "x1.txt", "y1.txt", "x2.txt", "x3.txt", "x-3.txt" })
            File.WriteAllText(P(f), f);

        // The empty path and the second "x2.txt" leave no entry, so nine inputs give seven. x1
        // would become y1, which exists. x-3 loses its hyphen and collides with the y3 planned
        // just before it. x4 is absent. gone.txt is absent too, but its name does not change, so
        // NoChange is decided before the source is checked.
        var plan = BatchRenameEngine.BuildPlan(
            [P("keep.txt"), P("x1.txt"), P("x2.txt"), "", P("x2.txt"), P("x3.txt"), P("x-3.txt"), P("x4.txt"), P("gone.txt")],
            new RenameOptions { Find = "x", Replace = "y", RemoveChars = "-" });

        Assert.Equal(
            [RenameStatus.NoChange, RenameStatus.TargetExists, RenameStatus.Ready, RenameStatus.Ready,
             RenameStatus.DuplicateTarget, RenameStatus.SourceMissing, RenameStatus.NoChange],
            plan.Select(e => e.Status));
        Assert.Equal(P("y2.txt"), plan[2].NewPath);
        // The duplicate keeps its computed path, the same y3 as the entry before it.
        Assert.Equal(P("y3.txt"), plan[4].NewPath);
    }
}

public class RenameHistoryStoreTests
{
    [Fact]
    public void NewestBatchComesBackFirstAndOnlyTwentyAreKept()
    {
        using var host = new TestHost();
        var store = new RenameHistoryStore(host.DataDirectory);
        // 22 batches against a cap of 20, so a0 and a1 are dropped.
        for (var i = 0; i < 22; i++)
            store.Add(new RenameBatch(DateTime.Now, [new RenameRecord($"a{i}", $"b{i}")]));

        // A second store over the same folder shows that the batches were written to disk.
        var reopened = new RenameHistoryStore(host.DataDirectory);
        Assert.Equal(20, reopened.Count);
        // TakeLast returns the newest batch and removes it, so the next call gets b20.
        Assert.Equal("a21", reopened.TakeLast()!.Entries[0].Original);
        Assert.Equal("b20", reopened.TakeLast()!.Entries[0].Renamed);
        // The first store sees the two removals made through the other instance, so its count
        // follows the file.
        Assert.Equal(18, store.Count);

        var taken = new List<RenameBatch>();
        while (reopened.TakeLast() is { } b) taken.Add(b);
        // After draining, the last batch out is a2, the oldest one the cap kept.
        Assert.Equal("a2", taken[^1].Entries[0].Original);
        Assert.Null(store.TakeLast());
    }

    [Fact]
    public void ACorruptHistoryReadsAsEmptyAndIsRewrittenOnAdd()
    {
        using var host = new TestHost();
        File.WriteAllText(Path.Combine(host.DataDirectory, "rename-history.json"), "{ not json");
        var store = new RenameHistoryStore(host.DataDirectory);

        // Unreadable JSON is treated as no history rather than as an error.
        Assert.Null(store.TakeLast());
        store.Add(new RenameBatch(DateTime.Now, [new RenameRecord("a", "b")]));
        // Add replaced the broken file with a readable one holding just this batch.
        Assert.Equal(1, new RenameHistoryStore(host.DataDirectory).Count);
    }
}
