using BriraTec.Modules.Launcher;

namespace BriraTec.Tests.Launcher;

/// <summary>
/// The catalog is static, so every test that touches it lives in this one class (no parallel runs).
/// Building it here runs the Windows sources (shell, Start menu, registry) to empty; alias targets
/// are no existing files, so no icon is extracted (that needs WPF).
/// </summary>
public class LauncherCatalogTests
{
    [Fact]
    public void ScoreRanksNamePrefixThenNameSubstringThenKeywordOrDetail()
    {
        var item = new LauncherItem { Name = "Notepad Plus", Keywords = "editor jishiben", Detail = "文本编辑" };

        Assert.Equal(0, item.Score("note"));
        Assert.Equal(1, item.Score("PLUS"));
        Assert.Equal(2, item.Score("jishi"));
        Assert.Equal(2, item.Score("文本"));
        Assert.Equal(-1, item.Score("calc"));
    }

    [Fact]
    public void SavedAliasesAreSearchableByNameAndKeysAndInvalidOnesAreDropped()
    {
        using var host = new TestHost();
        host.Settings.Set("launcher", "aliases", new List<LauncherAlias>
        {
            new("Qzx 工作盘", "qzw", @"D:\work", "项目"),
            new("Qzx 记事", "qzn", "notepad.exe"),
            new("Qzx 无键", "", "calc.exe"),
            new("Qzx 无目标", "qzt", ""),
        });
        host.ReloadSettings();
        LauncherCatalog.SetUserAliases(host.Settings.Get("launcher", "aliases", new List<LauncherAlias>()));
        try
        {
            Assert.Equal(["Qzx 工作盘", "Qzx 记事"], LauncherCatalog.UserAliases.Select(a => a.Name));
            var byName = LauncherCatalog.Search("qzx");
            Assert.Equal(["Qzx 记事", "Qzx 工作盘"], byName.Select(i => i.Name));
            var byKeys = Assert.Single(LauncherCatalog.Search("QZW"));
            Assert.Equal(@"D:\work", byKeys.Target);
            Assert.Equal("自定义别名：项目", byKeys.Detail);
            // An alias never hides the built-in entry with the same target.
            Assert.Contains(LauncherCatalog.Search("记事"), i => i.Name == "记事本" && i.Target == "notepad.exe");

            LauncherCatalog.SetUserAliases(null);
            Assert.Empty(LauncherCatalog.Search("qzx"));
        }
        finally
        {
            LauncherCatalog.SetUserAliases(null);
        }
    }

    [Fact]
    public void AliasDisplayShowsKeysOnlyWhenTheyDifferFromTheName()
    {
        Assert.Equal("工作盘  ·  gzp", new LauncherAlias("工作盘", "gzp", @"D:\work").Display);
        Assert.Equal("Work", new LauncherAlias("Work", "work", @"D:\work").Display);
        Assert.Equal("Work  ·  项目", new LauncherAlias("Work", "Work", @"D:\work", "项目").Display);
    }
}
