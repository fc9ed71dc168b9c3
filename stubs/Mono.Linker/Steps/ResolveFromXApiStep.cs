// Stand-in for the old Mono linker library (Mono.Linker.Steps): written from its callers in src/, with only the members they use.
using System;
using System.Linq;
using System.Xml.XPath;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    // Keeps what a mono-api-info file lists: assemblies/assembly[@name]/namespaces/namespace[@name]/classes/class[@name]
    // with methods/method, constructors/constructor, fields/field, properties/property and events/event by name.
    // Nested classes are either named "Outer+Inner" (or "Outer/Inner") or listed under classes/class of their outer class.
    public class ResolveFromXApiStep : BaseStep
    {
        readonly XPathDocument _document;

        public ResolveFromXApiStep(XPathDocument document)
        {
            _document = document;
        }

        protected override void Process()
        {
            var assemblies = _document.CreateNavigator().Select("/assemblies/assembly");
            while (assemblies.MoveNext())
            {
                var assemblyNav = assemblies.Current;
                var assembly = Context.Resolve(new AssemblyNameReference(GetName(assemblyNav), new Version()));
                if (assembly == null)
                    continue;

                var namespaces = assemblyNav.Select("namespaces/namespace");
                while (namespaces.MoveNext())
                {
                    var ns = GetName(namespaces.Current);
                    var classes = namespaces.Current.Select("classes/class");
                    while (classes.MoveNext())
                        ProcessClass(assembly, string.IsNullOrEmpty(ns) ? "" : ns + ".", classes.Current);
                }
            }
        }

        void ProcessClass(AssemblyDefinition assembly, string prefix, XPathNavigator nav)
        {
            var fullName = prefix + GetName(nav).Replace('+', '/');
            var type = assembly.Modules.Select(m => m.GetType(fullName)).FirstOrDefault(t => t != null);
            if (type == null)
            {
                Context.LogMessage("Type {0} listed for {1} was not found.", fullName, assembly.Name.Name);
                return;
            }

            Annotations.Mark(type);
            ProcessMethods(type, nav.Select("methods/method"));
            ProcessMethods(type, nav.Select("constructors/constructor"));

            var fields = nav.Select("fields/field");
            while (fields.MoveNext())
            {
                var name = GetName(fields.Current);
                foreach (var field in type.Fields.Where(f => f.Name == name))
                    Annotations.Mark(field);
            }

            var properties = nav.Select("properties/property");
            while (properties.MoveNext())
            {
                var name = GetName(properties.Current);
                foreach (var property in type.Properties.Where(p => p.Name == name))
                {
                    Annotations.Mark(property);
                    MarkIfPresent(property.GetMethod);
                    MarkIfPresent(property.SetMethod);
                }
            }

            var events = nav.Select("events/event");
            while (events.MoveNext())
            {
                var name = GetName(events.Current);
                foreach (var @event in type.Events.Where(e => e.Name == name))
                {
                    Annotations.Mark(@event);
                    MarkIfPresent(@event.AddMethod);
                    MarkIfPresent(@event.RemoveMethod);
                    MarkIfPresent(@event.InvokeMethod);
                }
            }

            var nested = nav.Select("classes/class");
            while (nested.MoveNext())
                ProcessClass(assembly, fullName + "/", nested.Current);
        }

        void ProcessMethods(TypeDefinition type, XPathNodeIterator methods)
        {
            while (methods.MoveNext())
            {
                // "Void Foo(Int32, String)", "Foo(Int32)" or "Foo": the name is the last word before '(',
                // and the parameters, when given, must match in number.
                var text = GetName(methods.Current);
                var open = text.IndexOf('(');
                var head = (open < 0 ? text : text.Substring(0, open)).Trim();
                var name = head.Substring(head.LastIndexOf(' ') + 1);
                var count = open < 0 ? -1 : CountParameters(text.Substring(open + 1));
                foreach (var method in type.Methods.Where(m => m.Name == name && (count < 0 || m.Parameters.Count == count)))
                    Annotations.Mark(method);
            }
        }

        static int CountParameters(string list)
        {
            var depth = 0;
            var count = 0;
            var any = false;
            foreach (var c in list)
            {
                if (c == ')' && depth == 0)
                    break;
                switch (c)
                {
                    case '<':
                    case '[':
                    case '(':
                        depth++;
                        break;
                    case '>':
                    case ']':
                    case ')':
                        depth--;
                        break;
                    case ',':
                        if (depth == 0)
                            count++;
                        break;
                }

                if (!char.IsWhiteSpace(c))
                    any = true;
            }

            return any ? count + 1 : 0;
        }

        void MarkIfPresent(MethodDefinition method)
        {
            if (method != null)
                Annotations.Mark(method);
        }

        static string GetName(XPathNavigator nav)
        {
            return nav.GetAttribute("name", string.Empty);
        }
    }
}
