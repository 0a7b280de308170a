/*
 * Severity levels ordered from least to most severe, Trace through Critical.
 */
namespace NorbeRex.Helpers
{
    public enum LogLevel
    {
        Trace,
        Debug,
        Information,
        Warning,
        Error,
        Critical
    }
}
