// Stand-in for the old Mono linker library (Mono.Linker.Steps): written from its callers in src/, with only the members they use.
using System;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    [Flags]
    public enum I18nAssemblies
    {
        None = 0,
        Base = 1,
        CJK = 2,
        MidEast = 4,
        Other = 8,
        Rare = 16,
        West = 32,
        All = 63
    }

    // Copies I18N.dll (whenever any is asked for) and the selected I18N.<Name>.dll that the resolver finds; missing ones are skipped.
    public class LoadI18nAssemblies : BaseStep
    {
        static readonly I18nAssemblies[] s_parts = { I18nAssemblies.CJK, I18nAssemblies.MidEast, I18nAssemblies.Other, I18nAssemblies.Rare, I18nAssemblies.West };

        readonly I18nAssemblies _assemblies;

        public LoadI18nAssemblies(I18nAssemblies assemblies)
        {
            _assemblies = assemblies;
        }

        protected override bool ConditionToProcess()
        {
            return _assemblies != I18nAssemblies.None;
        }

        protected override void Process()
        {
            Load("I18N");
            foreach (var part in s_parts)
            {
                if ((_assemblies & part) != 0)
                    Load("I18N." + part);
            }
        }

        void Load(string name)
        {
            AssemblyDefinition assembly;
            try
            {
                assembly = Context.Resolve(new AssemblyNameReference(name, new Version()));
            }
            catch (AssemblyResolutionException)
            {
                return;
            }

            if (assembly != null)
                Annotations.SetAction(assembly, AssemblyAction.Copy);
        }
    }
}
