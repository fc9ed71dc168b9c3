// Stand-in for the old Mono linker library (Mono.Linker): written from its callers in src/, with only the members they use.

namespace Mono.Linker
{
    public enum AssemblyAction
    {
        Skip,
        Copy,
        Link,
        Delete,
        Save,
        AddBypassNGen,
        AddBypassNGenUsed
    }

    public enum MethodAction
    {
        Nothing,
        Parse,
        ForceParse
    }

    public enum TypePreserve
    {
        Nothing,
        All,
        Fields,
        Methods
    }

    public enum MessageImportance
    {
        High,
        Normal,
        Low
    }
}
