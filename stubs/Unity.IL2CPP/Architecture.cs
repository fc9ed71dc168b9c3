// Stand-in for Unity's Unity.IL2CPP.Common library (target architectures): written from its callers in src/,
// with only the members they use. The concrete classes are found by reflection (OptionsHelpers.CreateInstanceWithName),
// so their Name is what a user passes to --architecture.
namespace Unity.IL2CPP.Common
{
    public abstract class Architecture
    {
        public abstract string Name { get; }

        public abstract int Bits { get; }

        public override string ToString() => Name;
    }

    public class x86Architecture : Architecture
    {
        public override string Name => "x86";

        public override int Bits => 32;
    }

    public class x64Architecture : Architecture
    {
        public override string Name => "x64";

        public override int Bits => 64;
    }

    public class ARMv7Architecture : Architecture
    {
        public override string Name => "ARMv7";

        public override int Bits => 32;
    }

    public class ARM64Architecture : Architecture
    {
        public override string Name => "ARM64";

        public override int Bits => 64;
    }
}
