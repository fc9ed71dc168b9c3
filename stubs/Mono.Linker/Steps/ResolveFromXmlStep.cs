// Stand-in for the old Mono linker library (Mono.Linker.Steps): written from its callers in src/, with only the members they use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    // Applies a link.xml descriptor:
    //   <linker>
    //     <assembly fullname="A" [preserve="all"] [feature="X"]>           no children and no preserve: all of A is kept
    //       <type fullname="N.T" [preserve="all|fields|methods|nothing"] [required="false"] [feature="X"]>
    //         <method signature="System.Void Foo(System.Int32)"/> | <method name="Foo"/>
    //         <field signature="System.Int32 f"/> | <field name="f"/>
    //         <property signature="System.Int32 P"/> | <property name="P"/>   (with its accessors)
    //         <event signature="System.EventHandler E"/> | <event name="E"/>  (with its accessors)
    //       </type>
    //       <namespace fullname="N"/>                                        every type of N, preserve all
    //     </assembly>
    //   </linker>
    // A type's fullname may hold '*' wildcards (nested types are written Outer/Inner). A <type> without children and
    // without preserve keeps everything; with children and no preserve, only the type and those members.
    // required="false": the type is not marked; its preservation and members apply only if something else keeps it.
    // Elements whose feature is excluded (LinkContext.IsFeatureExcluded) are skipped.
    public class ResolveFromXmlStep : BaseStep
    {
        readonly XPathDocument _document;
        readonly string _xmlDocumentLocation;
        bool _required = true;

        public ResolveFromXmlStep(XPathDocument document, string xmlDocumentLocation)
        {
            _document = document;
            _xmlDocumentLocation = xmlDocumentLocation;
        }

        // A descriptor embedded in resourceAssembly: xmlDocumentLocation names it in messages (removing the resource
        // from the output is BlacklistStep's work).
        public ResolveFromXmlStep(XPathDocument document, string resourceName, AssemblyDefinition resourceAssembly, string xmlDocumentLocation)
            : this(document, xmlDocumentLocation)
        {
        }

        protected override void Process()
        {
            var nav = _document.CreateNavigator();
            if (!nav.MoveToChild("linker", ""))
            {
                Context.LogMessage("{0} is not a linker descriptor (no <linker> root): ignored", _xmlDocumentLocation);
                return;
            }

            try
            {
                ProcessAssemblies(Context, nav.SelectChildren("assembly", ""));
            }
            catch (Exception e) when (!(e is XmlResolutionException))
            {
                throw new XmlResolutionException($"Error while processing the linker descriptor {_xmlDocumentLocation}: {e.Message}", e);
            }
        }

        protected virtual void ProcessAssemblies(LinkContext context, XPathNodeIterator iterator)
        {
            while (iterator.MoveNext())
            {
                if (IsExcluded(iterator.Current))
                    continue;

                var assembly = GetAssembly(context, GetAssemblyName(iterator.Current));
                if (assembly != null)
                    ProcessAssembly(assembly, iterator);
            }
        }

        protected virtual AssemblyNameReference GetAssemblyName(XPathNavigator nav)
        {
            return AssemblyNameReference.Parse(GetAttribute(nav, "fullname"));
        }

        protected AssemblyDefinition GetAssembly(LinkContext context, AssemblyNameReference assemblyName)
        {
            return context.Resolve(assemblyName);
        }

        protected void ProcessAssembly(AssemblyDefinition assembly, XPathNodeIterator iterator)
        {
            var nav = iterator.Current;
            if (IsExcluded(nav))
                return;

            var preserve = GetAttribute(nav, "preserve");
            if (string.Equals(preserve, "all", StringComparison.OrdinalIgnoreCase) || preserve.Length == 0 && !HasElementChildren(nav))
            {
                foreach (var type in assembly.Modules.SelectMany(m => m.GetTypes()))
                    MarkAndPreserve(type, TypePreserve.All, true);
                return;
            }

            var types = nav.SelectChildren("type", "");
            while (types.MoveNext())
            {
                if (!IsExcluded(types.Current))
                    ProcessTypes(assembly, types);
            }

            var namespaces = nav.SelectChildren("namespace", "");
            while (namespaces.MoveNext())
            {
                if (IsExcluded(namespaces.Current))
                    continue;

                var name = GetAttribute(namespaces.Current, "fullname");
                var found = false;
                foreach (var type in assembly.Modules.SelectMany(m => m.GetTypes()).Where(t => GetNamespace(t) == name))
                {
                    MarkAndPreserve(type, TypePreserve.All, true);
                    found = true;
                }

                if (!found)
                    AddUnresolveMarker($"N: {name} in {assembly.Name.Name}");
            }
        }

        void ProcessTypes(AssemblyDefinition assembly, XPathNodeIterator iterator)
        {
            var fullname = GetAttribute(iterator.Current, "fullname").Replace('+', '/');
            if (fullname.Contains("*"))
            {
                var regex = new Regex("^" + Regex.Escape(fullname).Replace(@"\*", ".*") + "$");
                var matched = false;
                foreach (var type in assembly.Modules.SelectMany(m => m.GetTypes()).Where(t => regex.IsMatch(t.FullName)).ToList())
                {
                    ProcessType(type, iterator);
                    matched = true;
                }

                if (!matched)
                    AddUnresolveMarker($"T: {fullname} in {assembly.Name.Name}");
                return;
            }

            var found = FindType(assembly, fullname);
            if (found == null)
            {
                AddUnresolveMarker($"T: {fullname} in {assembly.Name.Name}");
                return;
            }

            ProcessType(found, iterator);
        }

        void ProcessType(TypeDefinition type, XPathNodeIterator iterator)
        {
            var nav = iterator.Current;
            var required = GetAttribute(nav, "required");
            _required = !(string.Equals(required, "false", StringComparison.OrdinalIgnoreCase) || required == "0");

            var preserveText = GetAttribute(nav, "preserve");
            TypePreserve preserve;
            if (preserveText.Length == 0)
            {
                preserve = HasElementChildren(nav) ? TypePreserve.Nothing : TypePreserve.All;
            }
            else if (!Enum.TryParse(preserveText, true, out preserve))
            {
                // An unknown preserve value keeps the whole type in this stub, while Mono's step
                // treats a value it cannot parse as preserve nothing.
                Context.LogMessage(MessageImportance.High, "Unknown preserve value \"{0}\" for {1} in {2}: all of it is kept", preserveText, type.FullName, _xmlDocumentLocation);
                preserve = TypePreserve.All;
            }

            MarkAndPreserve(type, preserve, _required);

            ProcessMembers(type, nav, "method", ProcessMethod);
            ProcessMembers(type, nav, "field", ProcessField);
            ProcessMembers(type, nav, "property", ProcessProperty);
            ProcessMembers(type, nav, "event", ProcessEvent);
            _required = true;
        }

        void ProcessMembers(TypeDefinition type, XPathNavigator nav, string element, Action<TypeDefinition, XPathNodeIterator> process)
        {
            var members = nav.SelectChildren(element, "");
            while (members.MoveNext())
            {
                if (!IsExcluded(members.Current))
                    process(type, members);
            }
        }

        protected virtual void ProcessMethod(TypeDefinition type, XPathNodeIterator iterator)
        {
            var signature = GetSignature(iterator.Current);
            if (!string.IsNullOrEmpty(signature))
            {
                var method = GetMethod(type, signature);
                if (method != null)
                    MarkMember(type, method);
                else
                    AddUnresolveMarker($"T: {type}; M: {signature}");
            }

            var name = GetAttribute(iterator.Current, "name");
            if (!string.IsNullOrEmpty(name))
            {
                var methods = type.Methods.Where(m => m.Name == name).ToList();
                foreach (var method in methods)
                    MarkMember(type, method);
                if (methods.Count == 0)
                    AddUnresolveMarker($"T: {type}; M: {name}");
            }
        }

        void ProcessField(TypeDefinition type, XPathNodeIterator iterator)
        {
            ProcessMember(type, iterator, "F", type.Fields, f => f.FieldType.FullName + " " + f.Name);
        }

        void ProcessProperty(TypeDefinition type, XPathNodeIterator iterator)
        {
            ProcessMember(type, iterator, "P", type.Properties, p => p.PropertyType.FullName + " " + p.Name);
        }

        void ProcessEvent(TypeDefinition type, XPathNodeIterator iterator)
        {
            ProcessMember(type, iterator, "E", type.Events, e => e.EventType.FullName + " " + e.Name);
        }

        void ProcessMember<T>(TypeDefinition type, XPathNodeIterator iterator, string kind, IEnumerable<T> members, Func<T, string> getSignature) where T : IMemberDefinition
        {
            var signature = GetSignature(iterator.Current);
            var name = GetAttribute(iterator.Current, "name");
            var key = string.IsNullOrEmpty(signature) ? name : Normalize(signature);
            var found = members.Where(m => string.IsNullOrEmpty(signature) ? m.Name == name : getSignature(m) == key).ToList();
            foreach (var member in found)
                MarkMember(type, member);
            if (found.Count == 0)
                AddUnresolveMarker($"T: {type}; {kind}: {key}");
        }

        // With required="false" a member is only recorded, for MarkStep to mark if the type gets kept.
        void MarkMember(TypeDefinition type, IMemberDefinition member)
        {
            if (!_required)
            {
                ConditionalMembers.Add(Annotations, type, member);
                return;
            }

            switch (member)
            {
                case MethodDefinition method:
                    MarkMethod(method);
                    break;
                case FieldDefinition field:
                    Annotations.Mark(field);
                    break;
                case PropertyDefinition property:
                    Annotations.Mark(property);
                    MarkMethod(property.GetMethod);
                    MarkMethod(property.SetMethod);
                    break;
                case EventDefinition @event:
                    Annotations.Mark(@event);
                    MarkMethod(@event.AddMethod);
                    MarkMethod(@event.RemoveMethod);
                    MarkMethod(@event.InvokeMethod);
                    break;
            }
        }

        void MarkMethod(MethodDefinition method)
        {
            if (method == null)
                return;

            Annotations.Mark(method);
            if (Annotations.GetAction(method) == MethodAction.Nothing)
                Annotations.SetAction(method, MethodAction.Parse);
        }

        void MarkAndPreserve(TypeDefinition type, TypePreserve preserve, bool mark)
        {
            if (mark)
                Annotations.Mark(type);
            if (preserve != TypePreserve.Nothing)
                Annotations.SetPreserve(type, preserve);
        }

        protected void AddUnresolveMarker(string signature)
        {
            Context.LogMessage("Unresolved entry in {0}: {1}", _xmlDocumentLocation, signature);
        }

        protected static string GetAttribute(XPathNavigator nav, string attribute)
        {
            return nav.GetAttribute(attribute, "");
        }

        protected static string GetSignature(XPathNavigator nav)
        {
            return GetAttribute(nav, "signature");
        }

        // signature: "ReturnType Name(ParameterType,ParameterType)" with full type names, e.g. "System.Void Foo(System.Int32)".
        protected static MethodDefinition GetMethod(TypeDefinition type, string signature)
        {
            var wanted = Normalize(signature);
            return type.Methods.FirstOrDefault(m => m.ReturnType.FullName + " " + m.Name + "(" + string.Join(",", m.Parameters.Select(p => p.ParameterType.FullName)) + ")" == wanted);
        }

        static string Normalize(string signature)
        {
            signature = Regex.Replace(signature.Trim(), @"\s*,\s*", ",");
            signature = Regex.Replace(signature, @"\s*\(\s*", "(");
            return Regex.Replace(signature, @"\s*\)", ")");
        }

        static TypeDefinition FindType(AssemblyDefinition assembly, string fullname)
        {
            foreach (var module in assembly.Modules)
            {
                var type = module.GetType(fullname);
                if (type != null)
                    return type;

                var exported = module.ExportedTypes.FirstOrDefault(e => e.FullName == fullname);
                if (exported != null)
                {
                    try
                    {
                        return exported.Resolve();
                    }
                    catch (AssemblyResolutionException)
                    {
                        return null;
                    }
                }
            }

            return null;
        }

        static string GetNamespace(TypeDefinition type)
        {
            while (type.DeclaringType != null)
                type = type.DeclaringType;
            return type.Namespace;
        }

        static bool HasElementChildren(XPathNavigator nav)
        {
            return nav.SelectChildren(XPathNodeType.Element).Count > 0;
        }

        bool IsExcluded(XPathNavigator nav)
        {
            var feature = GetAttribute(nav, "feature");
            return !string.IsNullOrEmpty(feature) && Context.IsFeatureExcluded(feature);
        }

        public override string ToString()
        {
            return $"ResolveFromXmlStep ({_xmlDocumentLocation})";
        }
    }

    // Members named in link.xml under a type given with required="false": MarkStep marks them when it keeps the type.
    internal static class ConditionalMembers
    {
        static readonly ConditionalWeakTable<AnnotationStore, Dictionary<TypeDefinition, List<IMemberDefinition>>> Table =
            new ConditionalWeakTable<AnnotationStore, Dictionary<TypeDefinition, List<IMemberDefinition>>>();

        public static void Add(AnnotationStore annotations, TypeDefinition type, IMemberDefinition member)
        {
            var members = Table.GetOrCreateValue(annotations);
            if (!members.TryGetValue(type, out var list))
                members[type] = list = new List<IMemberDefinition>();
            if (!list.Contains(member))
                list.Add(member);
        }

        public static List<IMemberDefinition> Get(AnnotationStore annotations, TypeDefinition type)
        {
            return Table.TryGetValue(annotations, out var members) && members.TryGetValue(type, out var list) ? list : null;
        }
    }
}
