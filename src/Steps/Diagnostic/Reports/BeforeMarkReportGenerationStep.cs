/*
 * Writes plain-text snapshots of the linker annotations into the diagnostics output directory when
 * reporting is enabled, and does nothing otherwise. Process creates the directory and then writes
 * four logs in turn. Three of them list assembly actions, method actions and type preserves as
 * "value => name" lines taken from the annotation maps. The fourth lists the items already marked,
 * filtered by IsAssemblyLinked, formatted by GetFormatedName and then sorted, so its contents do
 * not depend on the order in which items were marked.
 */
using System.Linq;
using NiceIO;
using Mono.Cecil;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;
using Mono.Linker;

namespace AlreTro.Steps.Diagnostic.Reports
{
    public class BeforeMarkReportGenerationStep : BaseUnityStep
    {
        protected override void Process()
        {
            if (!LinkerOptions.EnableReport)
                return;

            // The directory must exist before the StreamWriter calls below open files inside it.
            // Each writer replaces any log left from an earlier run.
            Context.DiagnosticsOutputDirectory.EnsureDirectoryExists();

            WriteAssemblyActionsReport();
            WriteMethodActionReport();
            WriteTypePreserveReport();
            WriteRootsReport();
        }

        void WriteAssemblyActionsReport()
        {
            using (var writer = new System.IO.StreamWriter(Context.DiagnosticsOutputDirectory.Combine("AssemblyActions-BeforeMark.log")))
            {
                foreach (var kvp in Annotations.AssemblyActions.ItemsSortedByKey())
                {
                    // Writes one line per assembly, with the action first and the simple name
                    // second, for example "Link => Foo".
                    writer.WriteLine($"{kvp.Value} => {kvp.Key.Name.Name}");
                }
            }
        }

        void WriteMethodActionReport()
        {
            using (var writer = new System.IO.StreamWriter(Context.DiagnosticsOutputDirectory.Combine("MethodActions-BeforeMark.log")))
            {
                foreach (var kvp in Annotations.MethodActions.ItemsSortedByKey())
                {
                    writer.WriteLine($"{kvp.Value} => {kvp.Key.FullName}");
                }
            }
        }

        void WriteTypePreserveReport()
        {
            using (var writer = new System.IO.StreamWriter(Context.DiagnosticsOutputDirectory.Combine("TypePreserve-BeforeMark.log")))
            {
                foreach (var kvp in Annotations.TypePreserves.ItemsSortedByKey())
                    writer.WriteLine($"{kvp.Value} => {kvp.Key.FullName}");
            }
        }

        void WriteRootsReport()
        {
            // Unlike the other three logs, this one has no BeforeMark suffix in its name.
            using (var writer = new System.IO.StreamWriter(Context.DiagnosticsOutputDirectory.Combine("Roots.log")))
            {
                foreach (var item in GetSortedListOfMarkedItems())
                    writer.WriteLine(item);
            }
        }

        System.Collections.Generic.IEnumerable<string> GetSortedListOfMarkedItems()
        {
            var result = new System.Collections.Generic.List<string>();

            // The foreach casts each element of Marked to IMetadataTokenProvider before the
            // assembly filter is applied.
            foreach (IMetadataTokenProvider item in Annotations.Marked.Where(IsAssemblyLinked))
            {
                result.Add(GetFormatedName(item));
            }

            // The default string comparison orders lines by their "Assembly: " prefix first, so
            // entries from one assembly end up together.
            result.Sort();

            return result;
        }

        /// <summary>
        /// Finds the assembly that owns a marked item and accepts the item when that assembly has
        /// no recorded action or its action is Link. An item in an assembly with any other action,
        /// such as Copy, is left out of the roots log.
        /// </summary>
        bool IsAssemblyLinked(IMetadataTokenProvider provider)
        {
            AssemblyDefinition assemblyToCheck = null;

            switch (provider)
            {
                case AssemblyDefinition assembly:
                    assemblyToCheck = assembly;
                    break;
                case ModuleDefinition module:
                    assemblyToCheck = module.Assembly;
                    break;
                // This case also matches TypeDefinition, which derives from TypeReference; the
                // method, field, property and event cases likewise match their definitions.
                case TypeReference type:
                    assemblyToCheck = type.Module.Assembly;
                    break;
                case MethodReference method:
                    assemblyToCheck = method.DeclaringType.Module.Assembly;
                    break;
                case FieldReference field:
                    assemblyToCheck = field.DeclaringType.Module.Assembly;
                    break;
                case PropertyReference property:
                    assemblyToCheck = property.DeclaringType.Module.Assembly;
                    break;
                case EventReference @event:
                    assemblyToCheck = @event.DeclaringType.Module.Assembly;
                    break;
            }

            // Kinds the switch does not cover, such as ExportedType, leave the assembly null and
            // are always included.
            if (assemblyToCheck == null)
                return true;

            // HasAction is checked first, so GetAction is only asked about assemblies that have a
            // recorded action.
            return !Context.Annotations.HasAction(assemblyToCheck) || Context.Annotations.GetAction(assemblyToCheck) == AssemblyAction.Link;
        }

        /// <summary>
        /// Prefixes each member with its assembly's simple name, so a type Bar.Baz in assembly Foo
        /// becomes "Foo: Bar.Baz". Exported types get no prefix, and any other kind falls back to
        /// its ToString.
        /// </summary>
        string GetFormatedName(IMetadataTokenProvider provider)
        {
            switch (provider)
            {
                case AssemblyDefinition assembly:
                    return $"{assembly.Name.Name}";
                case ModuleDefinition module:
                    return $"{module.Assembly.Name.Name}: {module.FileName}";
                case TypeReference type:
                    return $"{type.Module.Assembly.Name.Name}: {type.FullName}";
                case MethodReference method:
                    return $"{method.DeclaringType.Module.Assembly.Name.Name}: {method.FullName}";
                case FieldReference field:
                    return $"{field.DeclaringType.Module.Assembly.Name.Name}: {field.FullName}";
                case PropertyReference property:
                    return $"{property.DeclaringType.Module.Assembly.Name.Name}: {property.FullName}";
                case EventReference @event:
                    return $"{@event.DeclaringType.Module.Assembly.Name.Name}: {@event.FullName}";
                case ExportedType exportedType:
                    return $"{exportedType.FullName}";
                default:
                    return $"{provider}";
            }
        }
    }
}
