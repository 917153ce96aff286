/*
 * Loads the onnxruntime native library before recognition starts. It tries the copies bundled next
 * to the app first, then falls back to the system's default library search. Callers call TryEnsure
 * before using the engine. A shared lock and ready flag mean the library is loaded at most once,
 * and later calls return immediately. A failed attempt leaves the flag false, so the next call
 * tries every location again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace BriraTec.Modules.Ocr;

/// <summary>
/// 先把文字引擎的 onnxruntime 运行库加载进来，再让引擎开始识别。
/// 优先加载程序目录（及其 runtimes/win-x64/native）里随应用打包的 onnxruntime.dll，
/// 都不行时再按系统默认的搜索路径加载。
/// </summary>
internal static class OnnxRuntimeBootstrap
{
    /// <summary>
    /// Guards the whole load attempt so two threads never load at the same time.
    /// </summary>
    private static readonly object Sync = new();
    private static bool _ready;
    private static string? _loadedFrom;
    private static string? _error;

    /// <summary>保证 onnxruntime 已经加载；失败时 error 里是能直接放进日志的原因。</summary>
    public static bool TryEnsure(out string error)
    {
        // Fast path that skips the lock once a load has succeeded.
        if (_ready)
        {
            error = "";
            return true;
        }

        lock (Sync)
        {
            // Checked again inside the lock because another thread may have finished loading while
            // this one waited.
            if (_ready)
            {
                error = "";
                return true;
            }

            string[] candidates =
            [
                Path.Combine(AppContext.BaseDirectory, "onnxruntime.dll"),
                Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64", "native", "onnxruntime.dll")
            ];

            var reasons = new List<string>();
            // Distinct keeps a path from being tried twice if both entries compare equal ignoring
            // case.
            foreach (string path in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // A missing file is skipped silently, and only real load errors go into the
                // reasons.
                if (!File.Exists(path)) continue;
                try
                {
                    NativeLibrary.Load(path);
                    _ready = true;
                    _loadedFrom = path;
                    error = "";
                    return true;
                }
                catch (Exception ex)
                {
                    reasons.Add(path + "：" + ex.Message);
                }
            }

            // A bare library name lets NativeLibrary use the platform's default search order.
            try
            {
                NativeLibrary.Load("onnxruntime");
                _ready = true;
                // Records the bare name, not a resolved path, because the default search does not
                // report where it found the file.
                _loadedFrom = "onnxruntime.dll";
                error = "";
                return true;
            }
            catch (Exception ex)
            {
                reasons.Add("onnxruntime.dll：" + ex.Message);
            }

            // Joins every attempt's reason so the log shows why each location failed.
            _error = reasons.Count == 0 ? "未找到 onnxruntime.dll" : string.Join("；", reasons);
            error = _error;
            return false;
        }
    }

    public static string LoadedFrom => _loadedFrom ?? "";
}
