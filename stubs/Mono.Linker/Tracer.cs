// Stand-in for the old Mono linker library (Mono.Linker): written from its callers in src/, with only the members they use.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using Mono.Cecil;

namespace Mono.Linker
{
    // Records "FROM needs TO" edges: FROM is the object on top of the stack when TO is added.
    public class Tracer
    {
        readonly Stack<object> _stack = new Stack<object>();
        List<KeyValuePair<string, string>> _edges;

        public Tracer(LinkContext context)
        {
            Context = context;
            DependenciesFileName = "linker-dependencies.xml.gz";
        }

        protected LinkContext Context { get; }

        public string DependenciesFileName { get; set; }

        public bool IsRecording => _edges != null;

        public void Start()
        {
            _edges = new List<KeyValuePair<string, string>>();
        }

        public void Push(object o, bool addDependency = true)
        {
            if (addDependency)
                AddDependency(o);
            _stack.Push(o);
        }

        public void Pop()
        {
            _stack.Pop();
        }

        public void AddDependency(object o)
        {
            if (!IsRecording || _stack.Count == 0)
                return;

            var from = _stack.Peek();
            if (from == null)
                return;

            if (Context.EnableReducedTracing && (!IsInLinkedAssembly(from) || !IsInLinkedAssembly(o)))
                return;

            _edges.Add(new KeyValuePair<string, string>(NameOf(from), NameOf(o)));
        }

        public void Finish()
        {
            if (!IsRecording)
                return;

            var directory = Path.GetDirectoryName(Path.GetFullPath(DependenciesFileName));
            Directory.CreateDirectory(directory);

            using (var file = File.Create(DependenciesFileName))
            using (var stream = DependenciesFileName.EndsWith(".gz") ? new GZipStream(file, CompressionMode.Compress) : (Stream)file)
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) }))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("dependencies");
                foreach (var edge in _edges)
                {
                    writer.WriteStartElement("edge");
                    writer.WriteAttributeString("b", edge.Key);
                    writer.WriteAttributeString("e", edge.Value);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        static string NameOf(object o)
        {
            switch (o)
            {
                case MemberReference member:
                    return member.FullName;
                case AssemblyDefinition assembly:
                    return assembly.FullName;
                case ModuleDefinition module:
                    return module.Name;
                default:
                    return o?.ToString() ?? "null";
            }
        }

        bool IsInLinkedAssembly(object o)
        {
            AssemblyDefinition assembly;
            switch (o)
            {
                case MemberReference member:
                    assembly = member.Module?.Assembly;
                    break;
                case AssemblyDefinition definition:
                    assembly = definition;
                    break;
                case ModuleDefinition module:
                    assembly = module.Assembly;
                    break;
                case IMetadataTokenProvider _:
                    return false;
                default:
                    return true;
            }

            return assembly != null && Context.Annotations.HasAction(assembly) && Context.Annotations.GetAction(assembly) == AssemblyAction.Link;
        }
    }
}
