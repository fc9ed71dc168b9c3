// Stand-in for the old Mono linker library (Mono.Linker.Steps): written from its callers in src/, with only the members they use.
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    // Roots an assembly: a library keeps everything and is copied; an exe keeps its entry point and is linked;
    // with publicAndFamilyOnly the public and family types and members are kept and the assembly is linked.
    // An action given for the assembly by name (LinkContext.Actions) wins over Copy/Link.
    public class ResolveFromAssemblyStep : BaseStep
    {
        readonly string _file;
        readonly AssemblyDefinition _assembly;
        readonly bool _publicAndFamilyOnly;

        public ResolveFromAssemblyStep(string file, bool publicAndFamilyOnly = false)
        {
            _file = file;
            _publicAndFamilyOnly = publicAndFamilyOnly;
        }

        public ResolveFromAssemblyStep(AssemblyDefinition assembly, bool publicAndFamilyOnly = false)
        {
            _assembly = assembly;
            _publicAndFamilyOnly = publicAndFamilyOnly;
        }

        protected override void Process()
        {
            var assembly = _assembly ?? Context.Resolve(_file);
            if (assembly == null)
                return;

            // This option is checked before the module kind, so an exe given publicAndFamilyOnly
            // is rooted by its public and family members and not by its entry point. Mono's step
            // applies the visibility option to libraries only and always roots an exe at its entry
            // point.
            if (_publicAndFamilyOnly)
            {
                SetAction(assembly, AssemblyAction.Link);
                foreach (var module in assembly.Modules)
                {
                    foreach (var type in module.Types)
                    {
                        if (type.IsPublic)
                            MarkPublicAndFamily(type);
                    }
                }
            }
            else if (assembly.MainModule.Kind == ModuleKind.Dll)
            {
                SetAction(assembly, AssemblyAction.Copy);
                foreach (var module in assembly.Modules)
                {
                    foreach (var type in module.Types)
                        MarkEverything(type);
                }
            }
            else
            {
                SetAction(assembly, AssemblyAction.Link);
                var entryPoint = assembly.EntryPoint;
                if (entryPoint != null)
                {
                    Annotations.Mark(entryPoint.DeclaringType);
                    Annotations.Mark(entryPoint);
                    Annotations.SetAction(entryPoint, MethodAction.Parse);
                }
            }
        }

        void SetAction(AssemblyDefinition assembly, AssemblyAction action)
        {
            if (Context.Actions.TryGetValue(assembly.Name.Name, out var given))
                action = given;
            Annotations.SetAction(assembly, action);
        }

        void MarkEverything(TypeDefinition type)
        {
            Annotations.Mark(type);
            Annotations.SetPreserve(type, TypePreserve.All);
            foreach (var method in type.Methods)
                Annotations.Mark(method);
            foreach (var field in type.Fields)
                Annotations.Mark(field);
            foreach (var property in type.Properties)
                Annotations.Mark(property);
            foreach (var @event in type.Events)
                Annotations.Mark(@event);
            foreach (var nested in type.NestedTypes)
                MarkEverything(nested);
        }

        void MarkPublicAndFamily(TypeDefinition type)
        {
            Annotations.Mark(type);
            foreach (var method in type.Methods)
            {
                if (IsVisible(method))
                    Annotations.Mark(method);
            }

            foreach (var field in type.Fields)
            {
                if (field.IsPublic || field.IsFamily || field.IsFamilyOrAssembly)
                    Annotations.Mark(field);
            }

            foreach (var property in type.Properties)
            {
                if (IsVisible(property.GetMethod) || IsVisible(property.SetMethod))
                    Annotations.Mark(property);
            }

            foreach (var @event in type.Events)
            {
                if (IsVisible(@event.AddMethod) || IsVisible(@event.RemoveMethod))
                    Annotations.Mark(@event);
            }

            foreach (var nested in type.NestedTypes)
            {
                if (nested.IsNestedPublic || nested.IsNestedFamily || nested.IsNestedFamilyOrAssembly)
                    MarkPublicAndFamily(nested);
            }
        }

        static bool IsVisible(MethodDefinition method)
        {
            return method != null && (method.IsPublic || method.IsFamily || method.IsFamilyOrAssembly);
        }
    }
}
