/*
 * Builds a small folder tree in a temp folder, indexes it with FileIndex and checks ranking,
 * filters, the snapshot file, time budgets and how overlapping or cancelled builds behave.
 * BuildTree is the shared setup. It makes three matching files, one .log file that the extension
 * set leaves out, and three folders. It then builds them and saves a snapshot to a path each test
 * may reuse. SearchModuleTests also calls Touch to lay out its own tree.
 */
using BriraTec.Core.Search;
using BriraTec.Modules.Search;

namespace BriraTec.Tests.Search;

public class FileIndexTests
{
    /// <summary>
    /// Extensions are given without the dot.
    /// </summary>
    private static readonly HashSet<string> TxtAndPdf = ["txt", "pdf"];

    /// <summary>A file of the given age and size under root; parent folders are made as needed.</summary>
    internal static void Touch(string root, string relative, int ageDays, int bytes = 10)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        // Fixed ages let the date filters and the newest-first ranking be asserted exactly.
        File.SetLastWriteTime(path, DateTime.Now.AddDays(-ageDays));
    }

    /// <summary>Three indexed files, a .log file that is not, and the folders deep, a and b.</summary>
    private static async Task<(FileIndex Index, string Root, string Snapshot)> BuildTree(TestHost host)
    {
        var root = Path.Combine(host.DataDirectory, "tree");
        Touch(root, "report.txt", 10);
        Touch(root, "report-2.txt", 1, 5000);
        Touch(root, "annual-report.pdf", 0);
        Touch(root, "deep/a/b/report.log", 0);
        // Set after the file under it is written, since adding a child updates a folder's write
        // time; five days puts deep between the files' ages.
        Directory.SetLastWriteTime(Path.Combine(root, "deep"), DateTime.Now.AddDays(-5));
        var snapshot = Path.Combine(host.DataDirectory, "index", "files.idx");
        var index = new FileIndex();
        // Six entries: the three files plus deep, a and b; report.log is left out and the root
        // itself is not counted.
        Assert.Equal(6, await index.BuildAsync([root], snapshot, null, default, TxtAndPdf));
        return (index, root, snapshot);
    }

    /// <summary>
    /// A five-second budget and no cancellation.
    /// </summary>
    private static SearchResponse Find(FileIndex index, string keyword, SearchFilters? filters = null, int max = 100) =>
        index.Search(keyword, filters, max, TimeSpan.FromSeconds(5), default);

    private static List<string> Names(SearchResponse response) => response.Results.Select(r => r.FileName).ToList();

    [Fact]
    public async Task ABuildKeepsFoldersAndListedExtensionsAndRanksPrefixThenNewest()
    {
        using var host = new TestHost();
        var (index, _, _) = await BuildTree(host);

        Assert.True(index.IsLoaded);
        Assert.InRange(index.IndexedAt, DateTime.Now.AddMinutes(-1), DateTime.Now);
        // An extension filter still lets folders through, and report.log was never indexed, so
        // only the folders come back; they are sorted because their ranking is not under test.
        Assert.Equal(["a", "b", "deep"], Names(Find(index, "", new SearchFilters { Extensions = ["log"] })).Order());
        // Matching ignores case. Names starting with the keyword come first, newest before older
        // (1 day before 10), then annual-report.pdf, which only contains it.
        Assert.Equal(["report-2.txt", "report.txt", "annual-report.pdf"], Names(Find(index, "REPORT")));
        var capped = Find(index, "report", max: 2);
        Assert.Equal(["report-2.txt", "report.txt"], Names(capped));
        // Cutting the hits at max leaves a note saying so.
        Assert.NotNull(capped.Note);
    }

    [Fact]
    public async Task ExtensionSizeDateAndScopeFiltersNarrowTheHits()
    {
        using var host = new TestHost();
        var (index, _, _) = await BuildTree(host);

        Assert.Equal(["annual-report.pdf"], Names(Find(index, "report", new SearchFilters { Extensions = ["pdf"] })));
        Assert.Equal(["report-2.txt"], Names(Find(index, "report", new SearchFilters { MinSize = 1000 })));
        Assert.Equal(["report-2.txt", "annual-report.pdf"],
            Names(Find(index, "report", new SearchFilters { FromDate = DateTime.Today.AddDays(-2) })));
        // ToDate keeps the whole day, since report-2.txt, written yesterday at the current time,
        // still passes. None of the three names starts with "e", so they rank newest first: 1, 5
        // and 10 days old.
        Assert.Equal(["report-2.txt", "deep", "report.txt"], Names(Find(index, "e",
            new SearchFilters { Scope = SearchMatchScope.FileName, ToDate = DateTime.Today.AddDays(-1) })));
        // "tree" is only in the folder path, so the name scope finds nothing.
        Assert.Equal(6, Find(index, "tree").Results.Count);
        // The default scope matches the full path, so all six entries hit "tree".
        Assert.Empty(Find(index, "tree", new SearchFilters { Scope = SearchMatchScope.FileName }).Results);
    }

    [Fact]
    public async Task TheSnapshotLoadedByANewIndexGivesTheSameAnswers()
    {
        using var host = new TestHost();
        var (index, _, snapshot) = await BuildTree(host);

        var loaded = new FileIndex();
        // A fresh index fed only the snapshot must give equal results, IndexedAt included.
        loaded.Load(snapshot);

        Assert.True(loaded.IsLoaded);
        Assert.Equal(6, loaded.Count);
        Assert.Equal(index.IndexedAt, loaded.IndexedAt);
        Assert.Equal(Find(index, "report").Results, Find(loaded, "report").Results);
        // An empty keyword lists every entry.
        Assert.Equal(Find(index, "").Results, Find(loaded, "").Results);
    }

    [Fact]
    public async Task ABudgetedBuildKeepsWhatItFoundAndWritesNoSnapshot()
    {
        using var host = new TestHost();
        var (index, root, snapshot) = await BuildTree(host);
        var written = File.ReadAllBytes(snapshot);

        // A one-tick budget ends the build early.
        var count = await index.BuildAsync([root], snapshot, null, default, TxtAndPdf, TimeSpan.FromTicks(1));

        // The partial result replaces the six old entries rather than being merged with them.
        Assert.InRange(count, 0, 4);
        Assert.Equal(count, index.Count);
        // The snapshot bytes are unchanged, so a build that was cut short writes none.
        Assert.Equal(written, File.ReadAllBytes(snapshot));
    }

    [Fact]
    public async Task ASecondBuildIsRefusedAndACancelledBuildThrowsAndKeepsTheOldEntries()
    {
        using var host = new TestHost();
        var (index, root, snapshot) = await BuildTree(host);
        Touch(root, "report-new.txt", 0);
        using var cts = new CancellationTokenSource();
        Task<int>? second = null;

        // BuildAsync enumerates these roots while the first build is already running, so the
        // second call meets a build in progress; the token is cancelled before the first build
        // sees any root.
        IEnumerable<string> RootsThatCancel()
        {
            second = index.BuildAsync([root], snapshot, null, default, TxtAndPdf);
            cts.Cancel();
            yield return root;
        }

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => index.BuildAsync(RootsThatCancel(), snapshot, null, cts.Token, TxtAndPdf));
        // The overlapping build is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => second!);
        Assert.False(index.IsBuilding);
        // The old six entries survive, and the new file is not among them.
        Assert.Equal(6, index.Count);
        Assert.DoesNotContain("report-new.txt", Names(Find(index, "report")));
        // Once idle, a normal build picks up the new file: seven entries.
        Assert.Equal(7, await index.BuildAsync([root], snapshot, null, default, TxtAndPdf));
    }
}
