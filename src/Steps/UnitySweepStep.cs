/*
 * Extends the base sweep in two ways: an element is kept when it has a stub action, and unmarked
 * methods of imported interfaces are replaced in place by abstract placeholder methods instead of
 * being deleted. The base sweep calls the ShouldRemove, ElementRemoved, ReferenceRemoved and
 * SweepMethods overrides as it runs. Those hooks fill per-assembly statistics, keyed by simple
 * assembly name, plus a table of other removed elements. After the sweep, Process writes that data
 * to a report file when reporting is enabled. The report data is cleared at the start of every
 * Process call.
 */
using Mono.Cecil;
using Mono.Collections.Generic;
using Mono.Linker.Steps;
using NiceIO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;


namespace AlreTro.Steps
{
    public class UnitySweepStep : SweepStep
    {
        public const string SweepReportFileName = "SweepReport.log";
        /// <summary>
        /// This prefix marks, in the report, types that were removed whole rather than only losing
        /// members.
        /// </summary>
        public const string EntireTypeRemovedLoggingPreFix = "# ENTIRELY # ";

        private readonly Dictionary<string, AssemblySweepStats> _assemblySweepStats = new Dictionary<string, AssemblySweepStats>();
        /// <summary>
        /// This table holds removed elements that are not types, methods or fields. They are
        /// grouped by the element's runtime CLR type and stored as their ToString text.
        /// </summary>
        private readonly Dictionary<Type, List<string>> _uncategorizedTable = new Dictionary<Type, List<string>>();

        public UnitySweepStep() : base(true)
        {
        }

        /// <summary>
        /// The cast assumes the base context is a UnityLinkContext; any other context type makes
        /// this throw InvalidCastException.
        /// </summary>
        public UnityLinkContext Context { get { return (UnityLinkContext)base.Context; } }
        public UnityAnnotationStore Annotations { get { return Context.Annotations; } }

        protected override void Process()
        {
            // Clearing comes before the no-sweep check, so data from an earlier Process call on
            // this instance is never kept.
            ClearReportData();

            if (Context.NoSweepMode)
                return;

            base.Process();

            WriteReport();
        }

        protected override bool ShouldRemove<T>(T element)
        {
            // The base decision alone is not enough: an element with a recorded stub action is
            // kept even when it is unmarked.
            return base.ShouldRemove(element) && Annotations.GetStubAction(element) == StubAction.None;
        }

        protected override void ReferenceRemoved(AssemblyDefinition assembly, AssemblyNameReference reference)
        {
            GetStats(assembly).ReferencesRemoved.Add(reference.Name);
        }

        protected override void ElementRemoved(IMetadataTokenProvider element)
        {
            // A removed type also records all of its methods and fields, so the method and field
            // totals include the members of types that were removed whole.
            var type = element as TypeDefinition;
            if (type != null)
            {
                GetStats(type).AddRemovedType(type);
                return;
            }
            var method = element as MethodDefinition;
            if (method != null)
            {
                GetStats(method).AddRemovedMethod(method);
                return;
            }
            var field = element as FieldDefinition;
            if (field != null)
            {
                GetStats(field).AddRemovedField(field);
                return;
            }
            List<string> removedElements = null;
            if (!_uncategorizedTable.TryGetValue(element.GetType(), out removedElements))
            {
                removedElements = new List<string>();
                _uncategorizedTable[element.GetType()] = removedElements;
            }
            removedElements.Add(element.ToString());
        }

        protected override void SweepMethods(Collection<MethodDefinition> methods)
        {
            // The declaring type is taken from the first method, so an empty collection makes
            // First throw. The base path sweeps that type's whole Methods collection.
            var declaringType = methods.First().DeclaringType;
            if (declaringType.IsInterface && declaringType.IsImport)
                SweepImportInterfaceMethods(declaringType);
            else
                base.SweepMethods(declaringType.Methods);
        }

        /// <summary>
        /// An unmarked method is overwritten at its own index instead of being removed. The
        /// interface therefore keeps the same method count, and every marked method keeps its
        /// position.
        /// </summary>
        private void SweepImportInterfaceMethods(TypeDefinition type)
        {
            var counter = 0;
            var stubParameters = false;
            var methods = type.Methods;
            var methodCount = methods.Count;

            // Stubbed signatures are used only for an overridable Windows Runtime interface that
            // still has at least one marked method; otherwise placeholders take no parameters and
            // return void.
            if (Annotations.IsOverridableWindowsRuntimeInterface(type))
            {
                for (var i = 0; i < methodCount; i++)
                {
                    if (Annotations.IsMarked(methods[i]))
                    {
                        stubParameters = true;
                        break;
                    }
                }
            }

            for (var i = 0; i < methodCount; i++)
            {
                var method = methods[i];
                if (!Annotations.IsMarked(method))
                {
                    ElementRemoved(method);
                    // The right side is evaluated before the assignment, so the name is still the
                    // original method's. The counter advances only for replaced methods: with A
                    // marked and B and C unmarked, the names are "$__Stripped0_B" and
                    // "$__Stripped1_C". ElementRemoved runs first so the report lists the original
                    // method.
                    methods[i] = GenerateStrippedMethod(type, method, $"$__Stripped{counter++}_{type.Methods[i].Name}", stubParameters);
                }
            }
        }

        private MethodDefinition GenerateStrippedMethod(TypeDefinition type, MethodDefinition originalMethod, string strippedMethodName, bool stubParameters)
        {
            // The placeholder has no body: it is public, virtual, abstract and in a new slot, and
            // it starts with a void return and no parameters.
            var newMethod = new MethodDefinition(strippedMethodName, MethodAttributes.Public | MethodAttributes.NewSlot | MethodAttributes.HideBySig | MethodAttributes.Virtual | MethodAttributes.Abstract, type.Module.TypeSystem.Void);

            if (stubParameters)
            {
                // Any non-void return becomes object, including primitive returns such as int,
                // unlike parameters.
                if (originalMethod.ReturnType.MetadataType != MetadataType.Void)
                    newMethod.ReturnType = type.Module.TypeSystem.Object;

                var originalMethodParameters = originalMethod.Parameters;
                var methodParameters = newMethod.Parameters;
                var originalParameterCount = originalMethod.Parameters.Count;

                for (var i = 0; i < originalParameterCount; i++)
                {
                    var originalParameter = originalMethodParameters[i];
                    var stubbedType = StubParameterType(originalMethodParameters[i].ParameterType);

                    // Each parameter keeps its name and attributes; only its type may be replaced.
                    methodParameters.Add(new ParameterDefinition(originalParameter.Name, originalParameter.Attributes, stubbedType));
                }
            }

            return newMethod;
        }

        private TypeReference StubParameterType(TypeReference parameterType)
        {
            // Parameters whose metadata type is a listed primitive, ValueType, IntPtr or UIntPtr
            // keep their type. Every other kind, such as a string or a class parameter, becomes
            // object from the reference's own module type system.
            switch (parameterType.MetadataType)
            {
                // Ensure that primitives and value types remain unchanged.
                case MetadataType.Boolean:
                case MetadataType.Char:
                case MetadataType.SByte:
                case MetadataType.Byte:
                case MetadataType.Int16:
                case MetadataType.UInt16:
                case MetadataType.Int32:
                case MetadataType.UInt32:
                case MetadataType.Int64:
                case MetadataType.UInt64:
                case MetadataType.Single:
                case MetadataType.Double:
                case MetadataType.ValueType:
                case MetadataType.IntPtr:
                case MetadataType.UIntPtr:
                    return parameterType;

                default:
                    return parameterType.Module.TypeSystem.Object;
            }
        }

        private void ClearReportData()
        {
            _assemblySweepStats.Clear();
            _uncategorizedTable.Clear();
        }

        /// <summary>
        /// All three overloads key on the simple assembly name, and a member is counted under its
        /// module's assembly. Stats are created on first use, so only assemblies that lost
        /// something get a report section.
        /// </summary>
        private AssemblySweepStats GetStats(AssemblyDefinition assemblyDefinition)
        {
            return GetStats(assemblyDefinition.Name.Name);
        }
        private AssemblySweepStats GetStats(MemberReference member)
        {
            return GetStats(member.Module.Assembly.Name.Name);
        }
        private AssemblySweepStats GetStats(string assemblyName)
        {
            AssemblySweepStats stats = null;
            if (!_assemblySweepStats.TryGetValue(assemblyName, out stats))
            {
                _assemblySweepStats[assemblyName] = stats = new AssemblySweepStats();
            }
            return stats;
        }

        private void WriteReport()
        {
            // With reporting disabled, the collected data is only dropped at the next Process
            // call.
            if (!LinkerOptions.EnableReport)
                return;

            // An empty relative path makes sure the diagnostics directory itself exists.
            var dir = Context.DiagnosticsOutputDirectory.EnsureDirectoryExists("");
            using (var writer = new StreamWriter(dir.Combine(SweepReportFileName).ToString()))
            {
                writer.WriteLine("---------------------------------------------------");
                writer.WriteLine("All Assemblies");
                writer.WriteLine("---------------------------------------------------");
                writer.WriteLine("Summary:");
                // Each summary line sums its counter over all assemblies. The per-assembly
                // sections follow, sorted by assembly name.
                writer.WriteLine($"  Total Type Removals = {_assemblySweepStats.Values.Select(s => s.TypeRemovals.Count).Sum()}");
                writer.WriteLine($"    Nested = {_assemblySweepStats.Values.Select(s => s.TypeRemovalCounterNested).Sum()}");
                writer.WriteLine($"    Interfaces = {_assemblySweepStats.Values.Select(s => s.TypeRemovalCounterInterfaces).Sum()}");
                writer.WriteLine($"    Abstract Classes = {_assemblySweepStats.Values.Select(s => s.TypeRemovalCounterAbstractClass).Sum()}");
                writer.WriteLine($"    Generic Types = {_assemblySweepStats.Values.Select(s => s.TypeRemovalCounterWithGenerics).Sum()}");
                writer.WriteLine($"    Generic Interfaces = {_assemblySweepStats.Values.Select(s => s.TypeRemovalCounterInterfacesWithGenerics).Sum()}");
                writer.WriteLine($"    Generic Abstract Classes = {_assemblySweepStats.Values.Select(s => s.TypeRemovalCounterAbstractClassWithGenerics).Sum()}");
                writer.WriteLine($"    Attributes = {_assemblySweepStats.Values.Select(s => s.TypeRemovalCounterAttributes).Sum()}");
                writer.WriteLine($"  Total Field Removals = {_assemblySweepStats.Values.Select(s => s.TotalFieldsRemoved).Sum()}");
                writer.WriteLine($"  Total Method Removals = {_assemblySweepStats.Values.Select(s => s.TotalMethodsRemoved).Sum()}");
                writer.WriteLine("---------------------------------------------------");

                foreach (var assemblyName in ToSortedList(_assemblySweepStats.Keys))
                {
                    WriteSectionForAssembly(writer, assemblyName);
                }

                // Uncategorized groups are written in dictionary order, and only the items within
                // each group are sorted.
                foreach (var type in _uncategorizedTable.Keys)
                {
                    writer.WriteLine("---------------------------------------------------");
                    writer.WriteLine($"{type} Removals:");
                    writer.WriteLine($"  Total: {_uncategorizedTable[type].Count}");
                    writer.WriteLine("---------------------------------------------------");
                    foreach (var item in ToSortedList(_uncategorizedTable[type]))
                        writer.WriteLine(item);
                }
            }
        }

        private void WriteSectionForAssembly(StreamWriter writer, string assemblyName)
        {
            var stats = _assemblySweepStats[assemblyName];
            // This covers every type that was removed whole or lost at least one member, each
            // listed once and sorted by full name.
            var allTypes = stats.AllTypes.ToList();
            allTypes.Sort();

            writer.WriteLine("---------------------------------------------------");
            writer.WriteLine($"Assembly: {assemblyName}");
            writer.WriteLine("---------------------------------------------------");
            writer.WriteLine("Summary:");
            writer.WriteLine($"  Total Type Removals = {stats.TypeRemovals.Count}");
            writer.WriteLine($"    Nested = {stats.TypeRemovalCounterNested}");
            writer.WriteLine($"    Interfaces = {stats.TypeRemovalCounterInterfaces}");
            writer.WriteLine($"    Abstract Classes = {stats.TypeRemovalCounterAbstractClass}");
            writer.WriteLine($"    Generic Types = {stats.TypeRemovalCounterWithGenerics}");
            writer.WriteLine($"    Generic Interfaces = {stats.TypeRemovalCounterInterfacesWithGenerics}");
            writer.WriteLine($"    Generic Abstract Classes = {stats.TypeRemovalCounterAbstractClassWithGenerics}");
            writer.WriteLine($"    Attributes = {stats.TypeRemovalCounterAttributes}");
            writer.WriteLine($"  Total Field Removals = {stats.TotalFieldsRemoved}");
            writer.WriteLine($"  Total Method Removals = {stats.TotalMethodsRemoved}");
            writer.WriteLine($"  References Removed = {stats.ReferencesRemoved.Count}");
            foreach (var item in ToSortedList(stats.ReferencesRemoved))
                writer.WriteLine($"    {item}");
            writer.WriteLine("---------------------------------------------------");

            foreach (var type in allTypes)
            {
                // Under each type, its removed fields and then its removed methods are written,
                // each sorted by short name.
                writer.WriteLine($"    {FormatTypeForLogging(stats, type)}");

                List<string> fields = null;
                if (stats.TypeToFields.TryGetValue(type, out fields))
                {
                    foreach (var item in ToSortedList(fields.Select(ShortName)))
                        writer.WriteLine($"        {item}");
                }

                List<string> methods = null;
                if (stats.TypeToMethods.TryGetValue(type, out methods))
                {
                    foreach (var item in ToSortedList(methods.Select(ShortName)))
                        writer.WriteLine($"        {item}");
                }
            }
        }

        private static string FormatTypeForLogging(AssemblySweepStats stats, string typeName)
        {
            // For example, a type "Foo.Bar" that was removed whole is written as "# ENTIRELY #
            // Foo.Bar".
            if (stats.TypeRemovals.Contains(typeName))
                return $"{EntireTypeRemovedLoggingPreFix}{typeName}";
            else
                return typeName;
        }

        private static string ShortName(string fullName)
        {
            // This keeps the text after the first "::". For example, the field name "System.Int32
            // Foo::x" becomes "x".
            return fullName.Substring(fullName.IndexOf("::") + 2);
        }

        private static ICollection<T> ToSortedList<T>(IEnumerable<T> collection)
        {
            // The sort runs on a new list, so the source collection is left unchanged.
            var list = collection.ToList();
            list.Sort();
            return list;
        }

        /// <summary>
        /// This holds the removal data for one assembly, and its tables are keyed by the declaring
        /// type's full name.
        /// </summary>
        class AssemblySweepStats
        {
            public readonly Dictionary<string, List<string>> TypeToMethods = new Dictionary<string, List<string>>();
            public readonly Dictionary<string, List<string>> TypeToFields = new Dictionary<string, List<string>>();

            /// <summary>
            /// ModifiedTypes holds every type that had a member recorded. A type that was removed
            /// whole and has members therefore appears in both sets, and AllTypes removes the
            /// duplicate.
            /// </summary>
            public readonly HashSet<string> ModifiedTypes = new HashSet<string>();
            public readonly HashSet<string> TypeRemovals = new HashSet<string>();
            public readonly HashSet<string> ReferencesRemoved = new HashSet<string>();
            public int TypeRemovalCounterNested;
            public int TypeRemovalCounterInterfaces;
            public int TypeRemovalCounterAbstractClass;
            public int TypeRemovalCounterWithGenerics;
            public int TypeRemovalCounterInterfacesWithGenerics;
            public int TypeRemovalCounterAbstractClassWithGenerics;
            public int TypeRemovalCounterAttributes;

            public IEnumerable<string> AllTypes { get { return ModifiedTypes.Concat(TypeRemovals).Distinct(); } }
            /// <summary>
            /// These totals count list entries, so they equal the number of member names recorded
            /// across all types.
            /// </summary>
            public int TotalMethodsRemoved { get { return TypeToMethods.Values.Select(m => m.Count).Sum(); } }
            public int TotalFieldsRemoved { get { return TypeToFields.Values.Select(f => f.Count).Sum(); } }

            public void AddRemovedType(TypeDefinition type)
            {
                TypeRemovals.Add(type.FullName);

                // Interfaces carry the abstract flag in metadata, so the else keeps an interface
                // from also being counted as an abstract class.
                if (type.IsInterface)
                    TypeRemovalCounterInterfaces++;
                else if (type.IsAbstract)
                    TypeRemovalCounterAbstractClass++;

                // A generic type is counted in the overall generic total and in at most one of the
                // interface and abstract generic subtotals. The attribute and nested counters are
                // independent of the others.
                if (type.HasGenericParameters)
                    TypeRemovalCounterWithGenerics++;
                if (type.IsInterface && type.HasGenericParameters)
                    TypeRemovalCounterInterfacesWithGenerics++;
                else if (type.IsAbstract && type.HasGenericParameters)
                    TypeRemovalCounterAbstractClassWithGenerics++;
                if (type.IsAttribute())
                    TypeRemovalCounterAttributes++;

                if (type.IsNested)
                    TypeRemovalCounterNested++;

                foreach (var method in type.Methods)
                    AddRemovedMethod(method);
                foreach (var field in type.Fields)
                    AddRemovedField(field);
            }

            public void AddRemovedMethod(MethodDefinition method)
            {
                AddMemberElementToTable(TypeToMethods, method, m => m.GetFullName());
            }

            public void AddRemovedField(FieldDefinition field)
            {
                AddMemberElementToTable(TypeToFields, field);
            }

            /// <summary>
            /// The first member recorded for a declaring type creates its list and marks that type
            /// as modified. The name comes from getName when one is given, otherwise from FullName.
            /// </summary>
            private void AddMemberElementToTable<T>(Dictionary<string, List<string>> table, T member, Func<T, string> getName = null)
                where T : MemberReference
            {
                List<string> elements;
                if (!table.TryGetValue(member.DeclaringType.FullName, out elements))
                {
                    table[member.DeclaringType.FullName] = elements = new List<string>();
                    ModifiedTypes.Add(member.DeclaringType.FullName);
                }

                elements.Add(getName != null ? getName(member) : member.FullName);
            }
        }
    }
}
