using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Win32;
using BriraTec.Core.Messaging;
using BriraTec.Core.ScanReports;

namespace BriraTec.Modules.Rename;

/// <summary>
/// None leaves the letter case unchanged.
/// </summary>
public enum CaseMode
{
    None,
    Upper,
    Lower,
    Title
}

public enum RenameStatus
{
    Ready,
    NoChange,
    InvalidName,
    TargetExists,
    DuplicateTarget,
    SourceMissing
}
