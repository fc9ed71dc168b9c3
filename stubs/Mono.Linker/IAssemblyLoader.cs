// Stand-in for the old Mono linker library (Mono.Linker): written from its callers in src/, with only the members they use.
using Mono.Cecil;

namespace Mono.Linker
{
    public interface IAssemblyLoader
    {
        AssemblyDefinition Load(string name);
    }
}
