/*
 * Local OCR engine state: readiness, missing model files and their folder, and language selection.
 * An async model download reports each file as it starts and the overall progress.
 */
using System.Collections.Generic;

namespace BriraTec.Core.Modules;

public interface IOcrService
{
    bool IsReady { get; }
    IReadOnlyList<string> MissingModelFiles { get; }
    string ModelsDirectory { get; }
    string LanguageName { get; }
    IReadOnlyList<string> SupportedLanguages { get; }
    bool TrySetLanguage(string languageName);
    Task<bool> DownloadModelsAsync(Action<string>? onFileStarted = null, IProgress<double>? progress = null);
}
