// Stand-in for the old Mono linker library (Mono.Linker.Steps): written from its callers in src/, with only the members they use.
using System;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    // Applies the link descriptors embedded in the assemblies: each embedded "*.xml" resource whose root element is
    // <linker>. Its resolve step runs right after this step; the resource is removed from the written assembly
    // when Context.StripResources. Other xml resources are left alone.
    public class BlacklistStep : BaseStep
    {
        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            var resources = assembly.Modules.SelectMany(m => m.Resources).OfType<EmbeddedResource>()
                .Where(r => r.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var resource in resources)
            {
                IStep step;
                try
                {
                    if (GetExternalDescriptor(resource).CreateNavigator().SelectSingleNode("/linker") == null)
                        continue;
                    step = GetExternalResolveStep(resource, assembly);
                }
                catch (XmlException e)
                {
                    Context.LogMessage("Ignoring embedded resource {0} of {1}: {2}", resource.Name, assembly.Name.Name, e.Message);
                    continue;
                }

                Context.LogMessage("Processing embedded link xml {0} of {1}", resource.Name, assembly.Name.Name);
                if (Context.StripResources)
                    Annotations.AddResourceToRemove(assembly, resource.Name);
                Context.Pipeline.AddStepAfter(this, step);
            }
        }

        protected virtual IStep GetExternalResolveStep(EmbeddedResource resource, AssemblyDefinition assembly)
        {
            return new ResolveFromXmlStep(GetExternalDescriptor(resource), resource.Name, assembly, $"{assembly.Name.Name} Resource: {resource.Name}");
        }

        protected static XPathDocument GetExternalDescriptor(EmbeddedResource resource)
        {
            using (var stream = resource.GetResourceStream())
                return new XPathDocument(stream);
        }
    }
}
