/*
 * Opens a batch rename tool for the given files over an owner window.
 */
using System.Windows;

namespace BriraTec.Core.Modules;

public interface IBatchRenameService
{
    void Open(IEnumerable<string> filePaths, Window owner);
}
