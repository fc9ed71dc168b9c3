// Stand-in for the old Mono linker library (Mono.Linker.Steps): written from its callers in src/, with only the members they use.
using System;

namespace Mono.Linker.Steps
{
    public class XmlResolutionException : Exception
    {
        public XmlResolutionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
