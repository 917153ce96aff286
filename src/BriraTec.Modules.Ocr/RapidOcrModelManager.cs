/*
 * Finds and downloads the ONNX model files used by the offline OCR engine. Each file is looked up
 * in the bundled directory first and in the download directory second. DownloadAsync fetches only
 * the files listed in Sources that are still missing. It tries each file's sources in order,
 * writes to a temporary file, checks the byte count against the table, and then moves the file
 * into place. ModelsChanged is raised once, only after every missing file has been downloaded. The
 * Latin recognizer files are not in Sources, so English recognition works only when they are
 * bundled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BriraTec.Modules.Ocr;

/// <summary>
/// 离线 OCR 引擎用到的模型文件：下载、定位。
/// 用的是 RapidOCR 转换好的 ONNX 模型（中文 PP-OCRv5 系列），主源在 ModelScope。
/// </summary>
public sealed class RapidOcrModelManager
{
    public const string DetFile = "ch_PP-OCRv5_mobile_det.onnx";       // 文字检测
    public const string ClsFile = "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx"; // 文本行方向分类
    public const string RecFile = "ch_PP-OCRv5_rec_mobile_infer.onnx"; // 文字识别（中文）
    public const string KeysFile = "ppocrv5_dict.txt";                 // 识别字典
    // 西文识别。字典与模型必须配套。
    public const string LatinRecFile = "latin_PP-OCRv5_rec_mobile_infer.onnx";
    /// <summary>
    /// These two are never downloaded, so MissingFiles and IsReady ignore them.
    /// </summary>
    public const string LatinKeysFile = "ppocrv5_latin_dict.txt";

    /// <summary>自建镜像的相对路径，配置了镜像地址后就从它下载。</summary>
    public const string MirrorPath = "/releases/ocr/";

    /// <summary>
    /// Base of the primary host; the version segment pins which model files are fetched.
    /// </summary>
    private const string ModelScope = "https://www.modelscope.cn/models/RapidAI/RapidOCR/resolve/v3.4.0";

    private readonly string _modelsDirectory;
    private readonly string _bundledDirectory;
    /// <summary>
    /// Invoked on every download, so a changed mirror setting takes effect without creating a new
    /// manager.
    /// </summary>
    private readonly Func<string?>? _mirrorBaseUrlProvider;

    /// <summary>每个文件的下载源（按顺序尝试）：前面是官方完整路径，后面是自建镜像的站内路径。</summary>
    private static readonly (string File, long Size, string[] Sources)[] Sources =
    [
        (RecFile, 16_631_306,
            [$"{ModelScope}/onnx/PP-OCRv5/rec/{RecFile}", MirrorPath + RecFile]),
        (KeysFile, 74_012,
            [$"{ModelScope}/paddle/PP-OCRv5/rec/ch_PP-OCRv5_rec_mobile_infer/{KeysFile}", MirrorPath + KeysFile]),
        (DetFile, 4_819_576,
            [$"{ModelScope}/onnx/PP-OCRv5/det/{DetFile}", MirrorPath + DetFile]),
        (ClsFile, 585_532,
            [$"{ModelScope}/onnx/PP-OCRv4/cls/ch_ppocr_mobile_v2.0_cls_infer.onnx", MirrorPath + ClsFile])
    ];

    /// <param name="modelsDirectory">应用数据目录下，缺失的模型文件下载到这里。</param>
    /// <param name="bundledDirectory">随应用打包的模型目录。</param>
    /// <param name="mirrorBaseUrlProvider">自建镜像的地址（设置里填「https://域名」），空表示不用镜像。</param>
    public RapidOcrModelManager(string modelsDirectory, string bundledDirectory,
        Func<string?>? mirrorBaseUrlProvider = null)
    {
        _modelsDirectory = modelsDirectory;
        _bundledDirectory = bundledDirectory;
        _mirrorBaseUrlProvider = mirrorBaseUrlProvider;
    }

    public string ModelsDirectory => _modelsDirectory;

    /// <summary>默认中文模型是否齐全。</summary>
    public bool IsReady => TryGetPaths(out _, out _, out _, out _);

    /// <summary>尚缺的模型文件（下载完之前引擎还不能用）。</summary>
    public IReadOnlyList<string> MissingFiles =>
        Sources.Select(s => s.File).Where(f => !File.Exists(ResolvePath(f))).ToList();

    /// <summary>模型文件刚下载完时触发，方便引擎重新加载。</summary>
    public event EventHandler? ModelsChanged;

    /// <summary>定位模型文件；缺失任何一个都返回 false。</summary>
    public bool TryGetPaths(out string det, out string cls, out string rec, out string keys) =>
        TryGetPaths(OcrLanguage.Chinese, out det, out cls, out rec, out keys);

    /// <summary>按识别语言定位模型：英文用随应用打包的拉丁字母识别模型。</summary>
    public bool TryGetPaths(OcrLanguage language, out string det, out string cls, out string rec, out string keys)
    {
        // Detection and classification models are shared by all languages.
        det = ResolvePath(DetFile);
        cls = ResolvePath(ClsFile);
        if (language == OcrLanguage.English)
        {
            // Latin files come only from the bundled directory, never from the download directory.
            rec = Path.Combine(_bundledDirectory, LatinRecFile);
            keys = Path.Combine(_bundledDirectory, LatinKeysFile);
        }
        else
        {
            // Mixed takes this branch, so it uses the Chinese recognizer.
            rec = ResolvePath(RecFile);
            keys = ResolvePath(KeysFile);
        }

        // Checks only that the files exist, not their sizes.
        return File.Exists(det) && File.Exists(cls) && File.Exists(rec) && File.Exists(keys);
    }

    /// <summary>
    /// 下载缺失的模型文件。每个文件按顺序尝试各下载源，
    /// 全部失败时把每个源各自的错误都列出来。
    /// </summary>
    public async Task<bool> DownloadAsync(Action<string>? onFileStarted = null, IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The missing list is taken once; if nothing is missing, the method returns without
        // raising ModelsChanged.
        IReadOnlyList<string> missing = MissingFiles;
        if (missing.Count == 0) return true;

        Directory.CreateDirectory(_modelsDirectory);
        foreach (string file in missing)
        {
            cancellationToken.ThrowIfCancellationRequested();
            onFileStarted?.Invoke(file);
            // A file that fails on every source throws IOException out of this loop. Later files
            // are then not attempted and ModelsChanged is not raised, but files already moved into
            // place stay there.
            await DownloadFileAsync(file, progress, cancellationToken).ConfigureAwait(false);
        }

        ModelsChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private async Task DownloadFileAsync(string file, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // The file name must come from the Sources table, otherwise First throws; MissingFiles
        // draws from the same table.
        var source = Sources.First(s => s.File == file);
        // The saved name is always the table's File, so the classifier fetched under a different
        // remote name is stored as ClsFile.
        string destination = Path.Combine(_modelsDirectory, file);
        // Bytes go to a side file first, so an interrupted download never appears under the final
        // name.
        string temp = destination + ".download";
        var failures = new List<string>();

        foreach (string configured in source.Sources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Mirror entries are joined to the configured base. With no mirror the path stays
            // relative and the request throws, which is recorded as that source's failure.
            string url = ResolveUrl(configured);
            try
            {
                // Progress restarts at 0 for each source attempted.
                progress?.Report(0);
                using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
                using HttpResponseMessage response =
                    await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                        .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                // Without a Content-Length header the table size is the denominator.
                long total = response.Content.Headers.ContentLength ?? source.Size;
                await using (Stream input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[81_920];
                    long done = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                        done += read;
                        // Reports the percentage downloaded, e.g. 8,315,653 of 16,631,306 bytes
                        // reports 50. The cap holds it at 100 if more bytes arrive than expected,
                        // and total > 0 avoids dividing by zero.
                        if (total > 0) progress?.Report(Math.Min(100, done * 100.0 / total));
                    }
                }

                // 校验大小（模型大，截断 = 不完整），不对就换下一个源，别把残缺文件装进去。
                long actual = new FileInfo(temp).Length;
                // The expected size comes from the table, not from the server's header.
                if (source.Size > 0 && actual != source.Size)
                {
                    TryDelete(temp);
                    failures.Add($"{Host(url)}：下载不完整（期望 {source.Size:N0} 字节，实际 {actual:N0}）");
                    continue;
                }

                // File.Move without overwrite throws if the target exists, so an old copy is
                // removed first.
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(temp, destination);
                progress?.Report(100);
                return;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // A cancel by the caller ends the download as a cancellation, even on the last
                // source; a timeout still counts as that source's failure below.
                TryDelete(temp);
                throw;
            }
            catch (Exception ex)
            {
                TryDelete(temp);
                failures.Add(Host(url) + "：" + ex.Message);
            }
        }

        // Reached only after every source has failed; each host's reason is listed on its own
        // line.
        throw new IOException(
            "模型文件 " + file + " 下载失败，已尝试的下载源都不行：\n· " + string.Join("\n· ", failures) +
            "\n\n可以稍后重试；也可以手动把该文件放到：" + _modelsDirectory);
    }

    /// <summary>镜像地址 + 站内路径；没配置镜像时保持原样。</summary>
    private string ResolveUrl(string url)
    {
        // Full URLs pass through unchanged; only MirrorPath-relative entries are rewritten.
        if (!url.StartsWith(MirrorPath, StringComparison.Ordinal)) return url;
        // Whitespace and trailing slashes are stripped so that joining with MirrorPath's leading
        // slash gives exactly one slash.
        string mirror = (_mirrorBaseUrlProvider?.Invoke() ?? "").Trim().TrimEnd('/');
        return mirror.Length == 0 ? url : mirror + url;
    }

    private static string Host(string url)
    {
        // Falls back to the whole string when it is not an absolute URI, such as a mirror path
        // that was never resolved.
        try { return new Uri(url).Host; } catch { return url; }
    }

    private static void TryDelete(string path)
    {
        // Errors are swallowed so that cleanup never replaces the failure being reported.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private string ResolvePath(string file)
    {
        // A bundled copy wins over a downloaded one. When neither exists, the download-directory
        // path is still returned, so callers must check that it exists.
        string bundled = Path.Combine(_bundledDirectory, file);
        return File.Exists(bundled) ? bundled : Path.Combine(_modelsDirectory, file);
    }
}
