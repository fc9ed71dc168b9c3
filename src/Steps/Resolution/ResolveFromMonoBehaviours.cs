/*
 * Marks, within one assembly, each type the utilities judge a MonoBehaviour or ScriptableObject,
 * along with its parameterless instance constructor, the methods the utilities say to preserve,
 * and its fields. Each marked field is queued, and the queue is then drained by walking that
 * field's type for further fields, which are marked and queued in turn, so nested field types are
 * followed breadth-first until nothing new turns up. The processed-type set, which callers may
 * share between instances, is passed to the field utilities so that a type is not walked twice.
 * Process must store the context before any other member runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using Unity.IL2CPP.Common;
using Mono.Cecil;
using FieldDefinition = Mono.Cecil.FieldDefinition;
using MethodDefinition = Mono.Cecil.MethodDefinition;
using TypeDefinition = Mono.Cecil.TypeDefinition;

namespace AlreTro.Steps.Resolution
{
    public class ResolveFromMonoBehaviours : BaseResolveStep
    {
        readonly AssemblyDefinition _assembly;
        /// <summary>
        /// Passed to every field walk; sharing one set across steps stops a type already walked by
        /// another step from being walked again.
        /// </summary>
        HashSet<TypeDefinition> _processed;
        readonly Queue<FieldDefinition> _queuedSerializableFields = new Queue<FieldDefinition>();

        /// <summary>
        /// Protected so that a subclass can store the context from its own Process override.
        /// </summary>
        protected UnityLinkContext _context;

        /// <summary>
        /// Leaves _assembly null, so a subclass using this constructor has to replace Process
        /// rather than call it.
        /// </summary>
        protected ResolveFromMonoBehaviours()
        {
            _processed = new HashSet<TypeDefinition>();
        }

        public ResolveFromMonoBehaviours(AssemblyDefinition assembly, HashSet<TypeDefinition> sharedProcessedSet)
        {
            _assembly = assembly;
            // A null shared set falls back to a private one, so deduplication then covers only
            // this instance.
            _processed = sharedProcessedSet ?? new HashSet<TypeDefinition>();
        }

        /// <summary>
        /// Reads _context, so it is usable only after Process has stored the context.
        /// </summary>
        public UnityTracer Tracer => _context.Tracer;

        public override void Process(Mono.Linker.LinkContext context)
        {
            _context = (UnityLinkContext)context;

            foreach (var type in _assembly.MainModule.AllDefinedTypes().Where(t => MonoBehaviorUtilities.IsMonoBehaviourOrScriptableObject(_context, t)))
                ProcessType(type);

            // Runs after all types, so the queue holds the fields of every matching type before
            // nested types are walked.
            ProcessQueuedFields();
        }

        protected void ProcessType(TypeDefinition typeDefinition)
        {
            _context.Annotations.Mark(typeDefinition);
            using (Tracer.PushScoped(typeDefinition))
            {
                MarkDefaultConstructor(typeDefinition);

                EnqueueAllFieldsOf(typeDefinition);

                foreach (var method in typeDefinition.Methods)
                {
                    if (MonoBehaviorUtilities.IsMonoBehaviourMethodThatShouldBePreserved(_context, method))
                        MarkMethod(_context,method);
                }
            }
        }

        protected void ProcessQueuedFields()
        {
            // The queue grows while it is drained, because each walked field type can enqueue more
            // fields.
            while (_queuedSerializableFields.Any())
            {
                var field = _queuedSerializableFields.Dequeue();
                EnqueueAllFieldsOfPossibleNestedType(field.FieldType);
            }
        }

        void MarkDefaultConstructor(TypeDefinition typeDefinition)
        {
            var constructor = typeDefinition.Methods.SingleOrDefault(m => m.IsConstructor && !m.IsStatic && !m.HasParameters);
            if (constructor != null)
                _context.Annotations.Mark(constructor);
        }

        private void EnqueueAllFieldsOfPossibleNestedType(TypeReference fieldType)
        {
            foreach (var serializableField in Utilities.AllFieldsOfPossibleNestedType(_context, fieldType, _processed))
            {
                MarkAndQueueField(serializableField);
            }
        }

        private void EnqueueAllFieldsOf(TypeDefinition typeDefinition)
        {
            foreach (var field in Utilities.AllFieldsOf(_context, typeDefinition, _processed))
                MarkAndQueueField(field);
        }

        private void MarkAndQueueField(FieldDefinition field)
        {
            _context.Annotations.Mark(field.DeclaringType);
            _context.Annotations.Mark(field);
            // Marks the field's type as well, so that a type reached only through a serialized
            // field is kept.
            _context.Annotations.Mark(field.FieldType.Resolve());
            _queuedSerializableFields.Enqueue(field);
        }
    }
}
