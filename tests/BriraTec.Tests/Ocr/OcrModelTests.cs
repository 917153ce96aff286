/*
 * Builds RapidOcrModelManager over a temporary download folder (Models) and a bundled folder
 * (Bundled). It checks which files the manager reports missing, which paths it gives per language,
 * and that a download with nothing missing does nothing. xunit makes a new instance per test, so
 * each test has its own root, deleted in Dispose.
 */
using BriraTec.Modules.Ocr;

namespace BriraTec.Tests.Ocr;

public sealed class OcrModelTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "brira-ocr-" + Guid.NewGuid().ToString("N"));
    private string Models => Path.Combine(_root, "ocr-models");
    private string Bundled => Path.Combine(_root, "models", "v5");

    public OcrModelTests()
    {
        Directory.CreateDirectory(Models);
        Directory.CreateDirectory(Bundled);
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch { }
    }

    private static void Put(string folder, params string[] files)
    {
        foreach (var file in files) File.WriteAllText(Path.Combine(folder, file), "x");
    }

    [Fact]
    public void MissingFilesReadinessAndPathsFollowTheFilesPresent()
    {
        var manager = new RapidOcrModelManager(Models, Bundled);
        // With both folders empty, all four files are listed, the recognition model and keys
        // first.
        Assert.Equal([RapidOcrModelManager.RecFile, RapidOcrModelManager.KeysFile,
            RapidOcrModelManager.DetFile, RapidOcrModelManager.ClsFile], manager.MissingFiles);
        Assert.False(manager.TryGetPaths(OcrLanguage.English, out _, out _, out _, out _));

        // 随应用打包的内容：检测、方向分类与西文识别，英文即可识别，中文还缺识别模型和字典。
        Put(Bundled, RapidOcrModelManager.DetFile, RapidOcrModelManager.ClsFile,
            RapidOcrModelManager.LatinRecFile, RapidOcrModelManager.LatinKeysFile);
        Assert.Equal([RapidOcrModelManager.RecFile, RapidOcrModelManager.KeysFile], manager.MissingFiles);
        Assert.False(manager.IsReady);
        // English takes the Latin recognition model and keys.
        Assert.True(manager.TryGetPaths(OcrLanguage.English, out var det, out _, out var rec, out var keys));
        Assert.Equal(Path.Combine(Bundled, RapidOcrModelManager.DetFile), det);
        Assert.Equal(Path.Combine(Bundled, RapidOcrModelManager.LatinRecFile), rec);
        Assert.Equal(Path.Combine(Bundled, RapidOcrModelManager.LatinKeysFile), keys);

        // The Chinese recognition model and keys from the download folder complete the set, and
        // Mixed uses them.
        Put(Models, RapidOcrModelManager.RecFile, RapidOcrModelManager.KeysFile);
        Assert.Empty(manager.MissingFiles);
        Assert.True(manager.IsReady);
        Assert.True(manager.TryGetPaths(OcrLanguage.Mixed, out _, out _, out rec, out _));
        Assert.Equal(Path.Combine(Models, RapidOcrModelManager.RecFile), rec);
    }

    [Fact]
    public void ABundledFileWinsOverTheDownloadFolderAndEnglishReadsOnlyBundled()
    {
        var manager = new RapidOcrModelManager(Models, Bundled);
        // Latin files only in the download folder don't make English available, because English
        // reads the bundled folder alone.
        Put(Models, RapidOcrModelManager.DetFile, RapidOcrModelManager.ClsFile,
            RapidOcrModelManager.LatinRecFile, RapidOcrModelManager.LatinKeysFile);
        Assert.False(manager.TryGetPaths(OcrLanguage.English, out _, out _, out _, out _));

        Put(Bundled, RapidOcrModelManager.DetFile);
        // The bundled detector wins, while the classifier, present only in the download folder, is
        // taken from there.
        manager.TryGetPaths(out var det, out var cls, out _, out _);
        Assert.Equal(Path.Combine(Bundled, RapidOcrModelManager.DetFile), det);
        Assert.Equal(Path.Combine(Models, RapidOcrModelManager.ClsFile), cls);
    }

    [Fact]
    public async Task DownloadWithNothingMissingReturnsTrueWithoutModelsChanged()
    {
        var manager = new RapidOcrModelManager(Models, Bundled);
        Put(Bundled, RapidOcrModelManager.DetFile, RapidOcrModelManager.ClsFile,
            RapidOcrModelManager.RecFile, RapidOcrModelManager.KeysFile);
        var changed = 0;
        manager.ModelsChanged += (_, _) => changed++;

        // The fetch delegate would throw if called, so the true result shows that nothing was
        // fetched and no ModelsChanged was raised.
        Assert.True(await manager.DownloadAsync(_ => throw new InvalidOperationException("no file to fetch")));
        Assert.Equal(0, changed);
    }
}
