/*
 * Checks that settings persist per module and key across a reload and survive a corrupt file. It
 * also checks that ModuleLoader orders built-in modules and skips a DLL that is no plugin, and
 * that the membership and feature rules hold. ReloadSettings rereads the files as a restart would.
 */
using BriraTec.Core.Modules;
using BriraTec.Modules.Launcher;
using BriraTec.Modules.Ocr;

namespace BriraTec.Tests.Core;

public class SettingsStoreTests
{
    [Fact]
    public void ValuesSurviveANewStoreAndChangedNamesModuleAndKey()
    {
        using var host = new TestHost();
        var events = new List<(string, string)>();
        // Each Set raises Changed once. Four Sets and four events after the reload show that
        // reloading raises none.
        host.Settings.Changed += (_, e) => events.Add((e.ModuleId, e.Key));
        host.Settings.Set("launcher", "aliases", new List<string> { "a", "b" });
        host.Settings.Set("ocr", "language", "English");
        host.Settings.Set("search", "max", 7);
        host.Settings.Set("search", "live", true);

        host.ReloadSettings();
        Assert.Equal(["a", "b"], host.Settings.Get("launcher", "aliases", new List<string>()));
        Assert.Equal("English", host.Settings.Get("ocr", "language", ""));
        Assert.Equal(7, host.Settings.Get("search", "max", 0));
        Assert.True(host.Settings.Get("search", "live", false));
        Assert.Equal(("ocr", "language"), events[1]);
        Assert.Equal(4, events.Count);
    }

    [Fact]
    public void ACorruptFileReadsAsDefaultsAndIsRewrittenOnSave()
    {
        using var host = new TestHost();
        var path = host.Settings.GetSettingsFilePath("ocr");
        // Unparsable JSON reads as the given default, and the next Set rewrites the file whole, so
        // the second reload parses it.
        File.WriteAllText(path, "{ not json");
        host.ReloadSettings();

        Assert.Equal("中文", host.Settings.Get("ocr", "language", "中文"));
        host.Settings.Set("ocr", "language", "English");
        host.ReloadSettings();
        Assert.Equal("English", host.Settings.Get("ocr", "language", ""));
    }
}

public class ModuleLoaderTests
{
    [Fact]
    public void BuiltInModulesAreSortedByOrderThenName()
    {
        var loader = new ModuleLoader(new TestLogger());
        // Module types whose members name WPF types (RenameModule's Open(…, Window)) can't load on Linux.
        var modules = loader.LoadBuiltIn([typeof(LauncherModule), typeof(string), typeof(OcrModule)]);

        Assert.Equal(["ocr", "launcher"], modules.Select(m => m.Id));
    }

    [Fact]
    public void ADllThatIsNoPluginLoadsNothingAndWarns()
    {
        using var host = new TestHost();
        Directory.CreateDirectory(host.PluginsDirectory);
        // Four bytes are no valid assembly, so loading logs a warning that names the file instead
        // of failing.
        File.WriteAllBytes(Path.Combine(host.PluginsDirectory, "broken.dll"), [1, 2, 3, 4]);

        var modules = new ModuleLoader(host.Log).LoadPlugins(host.PluginsDirectory);

        Assert.Empty(modules);
        Assert.Contains(host.Log.Lines, l => l.StartsWith("warn: ") && l.Contains("broken.dll"));
    }
}

public class MembershipTests
{
    [Fact]
    public void IsActiveHoldsForLifetimeAndUnexpiredPlansOfMembersOnly()
    {
        Assert.True(new MembershipInfo { IsMember = true, Plan = MembershipPlan.Lifetime }.IsActive);
        Assert.True(new MembershipInfo { IsMember = true, Plan = MembershipPlan.Yearly, ExpiresAt = DateTime.Now.AddDays(1) }.IsActive);
        // A monthly plan needs an ExpiresAt in the future. Without one, or for a non-member,
        // IsActive is false, while Lifetime needs no date.
        Assert.False(new MembershipInfo { IsMember = true, Plan = MembershipPlan.Monthly, ExpiresAt = DateTime.Now.AddDays(-1) }.IsActive);
        Assert.False(new MembershipInfo { IsMember = true, Plan = MembershipPlan.Monthly }.IsActive);
        Assert.False(new MembershipInfo { IsMember = false, Plan = MembershipPlan.Lifetime }.IsActive);
        Assert.Equal("未开通", MembershipInfo.None.DisplayText);
    }

    [Fact]
    public void OnlyMemberFeaturesOutsideTheFreeListAreMemberOnly()
    {
        Assert.True(AccountFeatures.IsMemberOnly(AccountFeatures.Rename));
        Assert.True(AccountFeatures.IsMemberOnly(AccountFeatures.QuickActions));
        Assert.False(AccountFeatures.IsMemberOnly(AccountFeatures.Ocr));
        // An id outside every known list is not member-only.
        Assert.False(AccountFeatures.IsMemberOnly("unknown"));
    }
}
