/*
 * Logging sink with info, warning and error levels; an error may carry an exception.
 */
namespace BriraTec.Core.Modules;

public interface ILogger
{
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? ex = null);
}
