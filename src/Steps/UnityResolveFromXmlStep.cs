/*
 * Extends XML-descriptor resolution with Unity attributes: an ignoreIfUnreferenced assembly waits
 * until references have loaded and is skipped if absent, ignoreIfMissing tolerates an assembly
 * that cannot be found, windowsruntime flags a Windows Runtime reference, and stub stubs methods
 * instead of preserving them. To wait, the step adds this same instance to the pipeline after
 * LoadReferencesStep and sets a flag, so its second run can check which assemblies exist. A
 * missing assembly without ignoreIfMissing raises an XmlResolutionException whose message names
 * the link file when one is known.
 */
using Mono.Cecil;
using Mono.Linker.Steps;
using System.Xml.XPath;
using System;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps
{
    public class UnityResolveFromXmlStep : ResolveFromXmlStep
    {
        /// <summary>
        /// Set only by the file-path constructor; when null, the error message omits the link file.
        /// </summary>
        string _file;
        /// <summary>
        /// When true, the ignoreIfUnreferenced check is bypassed and the assembly is always
        /// processed.
        /// </summary>
        bool _forceIncludeEvenIfUnreferenced;
        /// <summary>
        /// Set once, after this step has added itself to the pipeline again; later entries then go
        /// straight to the existence check.
        /// </summary>
        bool _processingWasDeferred;

        public UnityResolveFromXmlStep(string file)
            : base(new XPathDocument(file), file)
        {
            _file = file;
        }

        public UnityResolveFromXmlStep(XPathDocument document, string xmlDocumentLocation, bool forceInclude)
            : base(document, xmlDocumentLocation)
        {
            _forceIncludeEvenIfUnreferenced = forceInclude;
        }

        public UnityResolveFromXmlStep(XPathDocument document, string resourceName, AssemblyDefinition resourceAssembly)
            : base(document, resourceName, resourceAssembly, $"{resourceAssembly.Name.Name} Resource: {resourceName}")
        {
        }

        /// <summary>
        /// Casts the base context, so this step requires a UnityLinkContext.
        /// </summary>
        public new UnityLinkContext Context => (UnityLinkContext) base.Context;
        public new UnityAnnotationStore Annotations => Context.Annotations;

        protected override void ProcessAssemblies(Mono.Linker.LinkContext context, XPathNodeIterator iterator)
        {
            while (iterator.MoveNext())
            {
                AssemblyNameReference reference = GetAssemblyName(iterator.Current);

                try
                {
                    if (!_forceIncludeEvenIfUnreferenced)
                    {
                        if (GetIgnoreIfUnreferenced(iterator.Current))
                        {
                            // On the first run, the first ignoreIfUnreferenced entry schedules
                            // this step again after LoadReferencesStep and is itself skipped.
                            if (!_processingWasDeferred)
                            {
                                //to be able to check for existence of an assembly, we need to wait until references to all assemblies have been loaded, which happens in the
                                //		LoadReferencesStep step.  So, as a workaround, we defer processing these until
                                Context.Pipeline.AddStepAfter(typeof(LoadReferencesStep), this);
                                _processingWasDeferred = true;
                                continue;
                            }

                            // Assemblies not loaded from any reference are skipped instead of
                            // being resolved.
                            if (!Context.HasAssembly(reference.Name))
                            {
                                continue;
                            }
                        }
                    }

                    // Resolution failures surface as AssemblyResolutionException and are handled
                    // below.
                    AssemblyDefinition assembly = GetAssembly(context, reference);
                    if (assembly != null)
                        ProcessAssembly(assembly, iterator);
                }
                catch (AssemblyResolutionException e)
                {
                    // With ignoreIfMissing set, the missing assembly is skipped and the remaining
                    // entries are still processed.
                    if (GetIgnoreIfMissing(iterator.Current))
                    {
                        //this is normal, this may occur if the file specified in the link file does not exist.			
                        continue;
                    }

                    string msg = _file == null ?
                        $"Unable to find the file for the assembly named '{reference}'. Should this assembly be in the project? Use the 'ignoreIfMissing=\"1\"' attribute if this assembly may not always exist." :
                        $"Unable to find the file for the assembly named '{reference}' specified in link file '{_file}'. Should this assembly be in the project? Use the 'ignoreIfMissing=\"1\"' attribute if this assembly may not always exist.";

                    throw new XmlResolutionException(msg, e);
                }
            }
        }
        static readonly string _windowsruntime = "windowsruntime";
        readonly static string _ignoreIfMissing = "ignoreIfMissing";
        readonly static string _ignoreIfUnreferenced = "ignoreIfUnreferenced";
        readonly static string _stub = "stub";

        static bool GetIgnoreIfMissing(XPathNavigator nav)
        {
            string attribute = GetAttribute(nav, _ignoreIfMissing);

            // Only a nonzero integer counts as set: "1" or "2" gives true, while "0", an empty
            // value or non-numeric text gives false.
            int value = 0;
            int.TryParse(attribute, out value);
            return value != 0;
        }

        static bool GetIgnoreIfUnreferenced(XPathNavigator nav)
        {
            string attribute = GetAttribute(nav, _ignoreIfUnreferenced);

            int value = 0;
            int.TryParse(attribute, out value);
            return value != 0;
        }

        protected override void ProcessMethod(TypeDefinition type, XPathNodeIterator iterator)
        {
            string attribute = GetAttribute(iterator.Current, _stub);
            // Enum.Parse ignores case, so "always" gives Always; a value that is not a StubAction
            // name makes it throw.
            var stub = string.IsNullOrEmpty(attribute) ? StubAction.None : (StubAction)Enum.Parse(typeof(StubAction), attribute, true);

            if (stub == StubAction.None)
                base.ProcessMethod(type, iterator);
            else
                ProcessStubbedMethod(type, iterator, stub);
        }

        void ProcessStubbedMethod(TypeDefinition type, XPathNodeIterator iterator, StubAction stub)
        {
            string signature = GetSignature(iterator.Current);
            if (!string.IsNullOrEmpty(signature))
            {
                // A signature stubs the one matching method, and records an unresolved marker when
                // nothing matches.
                MethodDefinition method = GetMethod(type, signature);
                if (method != null)
                    Annotations.SetStubbed(method, stub);
                else
                    AddUnresolveMarker($"T: {type}; M: {signature}");
            }

            // A name stubs every method with that name, overloads included, and may apply
            // alongside a signature.
            var name = GetAttribute(iterator.Current, "name");
            if (!string.IsNullOrEmpty(name) && type.HasMethods) {
                foreach (var m in type.Methods)
                    if (m.Name == name)
                        Annotations.SetStubbed(m, stub);
            }
        }

        protected override AssemblyNameReference GetAssemblyName(XPathNavigator nav)
        {
            var reference = base.GetAssemblyName(nav);
            string attribute = GetAttribute(nav, _windowsruntime);
            // Accepts "true" in any letter case; any other value, such as "1", leaves the flag
            // unchanged.
            if (string.Equals(attribute, "true", StringComparison.CurrentCultureIgnoreCase))
                reference.IsWindowsRuntime = true;

            return reference;
        }

        public override string ToString()
        {
            // Prefixes the base description so that this step can be told apart from the plain XML
            // step.
            return $"Unity{base.ToString()}";
        }
    }
}
