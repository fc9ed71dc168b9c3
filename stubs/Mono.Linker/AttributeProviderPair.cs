// Stand-in for the old Mono linker library (Mono.Linker): written from its callers in src/, with only the members they use.
using Mono.Cecil;

namespace Mono.Linker
{
    public class AttributeProviderPair
    {
        public AttributeProviderPair(CustomAttribute attribute, ICustomAttributeProvider provider)
        {
            Attribute = attribute;
            Provider = provider;
        }

        public CustomAttribute Attribute { get; }

        public ICustomAttributeProvider Provider { get; }
    }
}
