// Stand-in for Unity's Unity.IL2CPP library (its Portability layer): written from its callers in src/,
// with only the members they use.
using System.Collections.ObjectModel;

namespace Unity.IL2CPP.Portability
{
    public static class PortabilityExtensions
    {
        public static ReadOnlyCollection<T> AsReadOnlyPortable<T>(this T[] array)
        {
            return new ReadOnlyCollection<T>(array);
        }
    }

    public class StreamWriter : System.IO.StreamWriter
    {
        public StreamWriter(string path, bool append) : base(path, append)
        {
        }
    }
}
