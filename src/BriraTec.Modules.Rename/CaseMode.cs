/*
 * Defines the case modes, including a None option.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Win32;

namespace BriraTec.Modules.Rename;

public enum CaseMode
{
    None,
    Upper,
    Lower,
    Title
}
