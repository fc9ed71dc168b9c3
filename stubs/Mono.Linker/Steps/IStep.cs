// Stand-in for the old Mono linker library (Mono.Linker.Steps): written from its callers in src/, with only the members they use.

namespace Mono.Linker.Steps
{
    public interface IStep
    {
        void Process(LinkContext context);
    }
}
