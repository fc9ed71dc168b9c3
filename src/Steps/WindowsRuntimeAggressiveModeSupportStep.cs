/*
 * When any input assembly is a Windows Runtime assembly, or its main module references one, this
 * step changes the link setup. It keeps type-forwarder-only assemblies and inserts a step before
 * LoadReferencesStep to resolve four default descriptor files. It also re-enables the "com"
 * feature if it was excluded. When no such assembly is found, nothing changes.
 */
using Mono.Cecil;
using Mono.Linker.Steps;
using NiceIO;
using System.Linq;
using AlreTro.Steps.Resolution;

namespace AlreTro.Steps
{
    public class WindowsRuntimeAggressiveModeSupportStep : BaseUnityStep
    {
        protected override void Process()
        {
            if (WindowsRuntimeAssembliesInUse())
            {
                Context.KeepTypeForwarderOnlyAssemblies = true;
                AddStepForDefaultDescriptor("System.Runtime.WindowsRuntime.xml");
                AddStepForDefaultDescriptor("Windows.xml");
                AddStepForDefaultDescriptor("mscorlib.xml");
                // This entry names a file in the "45" subfolder of the default descriptor
                // directory.
                AddStepForDefaultDescriptor("45/mscorlib.xml");

                // WindowsRuntimeProjections for COM are in the descriptor files, so we need to resolve them.
                if (Context.IsFeatureExcluded("com"))
                {
                    // Only "com" is taken out of the excluded list, and any other excluded
                    // features stay.
                    Context.ExcludedFeatures = Context.ExcludedFeatures.Where(f => f != "com").ToArray();
                }
            }
        }

        private void AddStepForDefaultDescriptor(string name)
        {
            // FileMustExist throws when the descriptor file is missing, so the pipeline is never
            // given a step for a file that does not exist.
            Context.Pipeline.AddStepBefore(typeof(LoadReferencesStep), new UnityResolveFromXmlStep(DescriptorDirectoryUtils.DefaultDirectory.Combine(name).FileMustExist()));
        }

        private bool WindowsRuntimeAssembliesInUse()
        {
            // The search stops at the first Windows Runtime assembly name or reference, and only
            // main module references are checked.
            foreach (var assembly in Context.GetAssemblies())
            {
                if (assembly.Name.IsWindowsRuntime)
                    return true;

                foreach (var assemblyNameReference in assembly.MainModule.AssemblyReferences)
                {
                    if (assemblyNameReference.IsWindowsRuntime)
                        return true;
                }
            }

            return false;
        }
    }
}
