/*
 * Drives SearchModule through a TestHost. Start writes the settings and a snapshot so that
 * Initialize loads an index of two entries, app.txt and the logs folder. The tests then rebuild
 * through the module and search with and without unindexed extensions. They also edit history and
 * favorites and save index settings, which report a change only when the normalized values differ.
 */
using BriraTec.Modules.Search;

namespace BriraTec.Tests.Search;

public class SearchModuleTests
{
    /// <summary>
    /// A module over a temp root that indexes txt only. The roots, extensions and policy version are
    /// set and a fresh snapshot is written before Initialize, so nothing starts a build of its own.
    /// </summary>
    private static async Task<(SearchModule Module, string Root)> Start(TestHost host)
    {
        var root = Path.Combine(host.DataDirectory, "tree");
        FileIndexTests.Touch(root, "app.txt", 3);
        FileIndexTests.Touch(root, "logs/app.log", 1);
        host.Settings.Set("search", "indexRoots", root);
        host.Settings.Set("search", "indexExtensions", "txt");
        host.Settings.Set("search", "indexPolicyVersion", 1);
        // The snapshot goes to index/files.idx in the data folder, the path the module is expected
        // to load.
        await new FileIndex().BuildAsync([root], Path.Combine(host.DataDirectory, "index", "files.idx"), null, default,
            new HashSet<string> { "txt" });
        var module = new SearchModule();
        module.Initialize(host);
        return (module, root);
    }

    [Fact]
    public async Task ABuildThroughTheModuleIsSearchedAndAnUnindexedExtensionIsFoundByTheLiveScan()
    {
        using var host = new TestHost();
        var (module, root) = await Start(host);
        FileIndexTests.Touch(root, "app-new.txt", 0);

        // Three entries after the rebuild: app.txt, app-new.txt and the logs folder.
        Assert.Equal("索引完成，共 3 项", await module.BuildIndexAsync());
        var indexed = module.Search("app", new SearchFilters { Scope = SearchMatchScope.FileName });
        // Both names start with "app", so the newer app-new.txt comes first.
        Assert.Equal(["app-new.txt", "app.txt"], indexed.Results.Select(r => r.FileName));
        // Every requested extension is indexed, so there is no note.
        Assert.Null(indexed.Note);

        // Asking for "log", which the index lacks, adds a live scan whose hits are merged and
        // ranked with the indexed ones; app.log, at 1 day old, falls between 0 and 3 days.
        var live = module.Search("app", new SearchFilters { Extensions = ["log", "txt"], Scope = SearchMatchScope.FileName });
        Assert.Equal(["app-new.txt", "app.log", "app.txt"], live.Results.Select(r => r.FileName));
        // The note names the extensions that were scanned live.
        Assert.StartsWith("已临时扫描未入索引的后缀：.log", live.Note);
        // The live scan adds nothing to the index.
        Assert.Equal(3, module.IndexedCount);
    }

    [Fact]
    public async Task HistoryKeepsTheTwentyNewestWithoutRepeatsAndFavoritesToggle()
    {
        using var host = new TestHost();
        var (module, _) = await Start(host);

        for (var i = 0; i < 22; i++) module.AddHistory("k" + i);
        // The entry is trimmed and matched without case, so " K5 " replaces k5 and moves to the
        // top; the blank entry is ignored.
        module.AddHistory(" K5 ");
        module.AddHistory("  ");

        Assert.Equal(20, module.History.Count);
        Assert.Equal(["K5", "k21"], module.History.Take(2));
        Assert.DoesNotContain("k5", module.History);
        // The cap drops the two oldest, k0 and k1.
        Assert.DoesNotContain("k1", module.History);

        // Favorites are trimmed and compared without case, so the second toggle removes the entry.
        module.ToggleFavorite("pdf ");
        Assert.True(module.IsFavorite("PDF"));
        module.ToggleFavorite("PDF");
        Assert.Empty(module.Favorites);
    }

    [Fact]
    public async Task SaveIndexSettingsReportsOnlyRealChangesAndAChangeRebuildsTheIndex()
    {
        using var host = new TestHost();
        var (module, root) = await Start(host);
        var before = module.Index.IndexedAt;

        // The policy migration compares the saved text with the defaults, so they must be normalized already.
        Assert.Equal(SearchIndexDefaults.CommonExtensionsText, SearchIndexDefaults.NormalizeExtensions(SearchIndexDefaults.CommonExtensionsText));
        // The trailing space and ".TXT" normalize to the saved values, so nothing changed.
        Assert.False(module.SaveIndexSettings(root + " ", ".TXT", false));
        // A full-width semicolon, a "*." mask and upper case are all accepted and stored as
        // "txt;log".
        Assert.True(module.SaveIndexSettings(root, "txt；*.LOG", false));
        Assert.Equal("txt;log", module.IndexExtensionsText);
        // A space separator gives the same set, so nothing changed.
        Assert.False(module.SaveIndexSettings(root, "txt log", false));

        // The change is debounced by two seconds before the rebuild starts.
        for (var waited = 0; waited < 100 && (module.Index.IndexedAt == before || module.IsBuildingIndex); waited++)
            await Task.Delay(100);
        // The loop above waits up to about ten seconds for a new IndexedAt with no build running;
        // the index then holds app.txt, app.log and the logs folder.
        Assert.Equal(3, module.IndexedCount);
        // log is now indexed, so there is no live-scan note.
        Assert.Null(module.Search("app", new SearchFilters { Extensions = ["log"] }).Note);
    }
}
