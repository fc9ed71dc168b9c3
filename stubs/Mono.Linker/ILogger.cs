// Stand-in for the old Mono linker library (Mono.Linker): written from its callers in src/, with only the members they use.

namespace Mono.Linker
{
    public interface ILogger
    {
        void LogMessage(MessageImportance importance, string message, params object[] values);
    }
}
