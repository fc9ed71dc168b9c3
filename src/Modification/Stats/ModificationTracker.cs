/*
 * Collects per-method reports of linker modifications while LinkerOptions.EnableReport is on.
 * Recording calls silently do nothing when the option is off, while query calls throw
 * NotSupportedException. Edits are stored by assembly and then by method, and each one is logged
 * as it is recorded. Pass results are stored per method, and aborted actions are only logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Unity.IL2CPP.Common;

namespace AlreTro.Modification.Stats
{
    public class ModificationTracker
    {
        readonly UnityLinkContext _context;

        /// <summary>
        /// Keyed by the assembly that owns the edited method's module, then by method. Each list
        /// gets its first entry at the moment it is created, so no stored list is ever empty.
        /// </summary>
        readonly Dictionary<AssemblyDefinition, Dictionary<MethodDefinition, List<AppliedBodyEdit>>> _methodsEdited = new Dictionary<AssemblyDefinition, Dictionary<MethodDefinition, List<AppliedBodyEdit>>>();
        readonly Dictionary<MethodDefinition, List<PassResult>> _processingResults = new Dictionary<MethodDefinition, List<PassResult>>();

        public ModificationTracker(UnityLinkContext context)
        {
            _context = context;
        }

        internal void RecordMethodProcessed(MethodDefinition method, PassResult result)
        {
            if (!LinkerOptions.EnableReport)
                return;

            List<PassResult> results;
            if (!_processingResults.TryGetValue(method, out results))
                _processingResults[method] = results = new List<PassResult>();
            results.Add(result);
        }

        internal void Record(AppliedBodyEdit appliedEdit)
        {
            if (!LinkerOptions.EnableReport)
                return;

            Dictionary<MethodDefinition, List<AppliedBodyEdit>> methodsForAssembly;
            if (!_methodsEdited.TryGetValue(appliedEdit.Method.Module.Assembly, out methodsForAssembly))
                _methodsEdited[appliedEdit.Method.Module.Assembly] = methodsForAssembly = new Dictionary<MethodDefinition, List<AppliedBodyEdit>>();

            List<AppliedBodyEdit> editsForMethod;
            if (!methodsForAssembly.TryGetValue(appliedEdit.Method, out editsForMethod))
                methodsForAssembly[appliedEdit.Method] = editsForMethod = new List<AppliedBodyEdit>();

            editsForMethod.Add(appliedEdit);
            // Each edit is logged at Low importance with its method name included.
            _context.Logger.LogMessage(MessageImportance.Low, appliedEdit.FormatForLogging());
        }

        internal void RecordAborted(AbortedAction abortedAction)
        {
            if (!LinkerOptions.EnableReport)
                return;

            // Aborted actions are logged at Normal importance and are not stored, so they do not
            // affect WasModified or the instruction totals.
            _context.Logger.LogMessage(MessageImportance.Normal, abortedAction.FormatForLogging());
        }

        internal bool WasModified(MethodDefinition method)
        {
            if (!LinkerOptions.EnableReport)
                throw new NotSupportedException($"This method is only supported when {LinkerOptions.NameFor(nameof(LinkerOptions.EnableReport))} is used");

            // Searches every assembly's map, because the caller passes only the method.
            return _methodsEdited.Values.Any(v => v.ContainsKey(method));
        }

        internal Dictionary<MethodDefinition, List<AppliedBodyEdit>> EditsInAssembly(AssemblyDefinition assembly)
        {
            if (!LinkerOptions.EnableReport)
                throw new NotSupportedException($"This method is only supported when {LinkerOptions.NameFor(nameof(LinkerOptions.EnableReport))} is used");

            Dictionary<MethodDefinition, List<AppliedBodyEdit>> result;
            // Returns null, not an empty map, when nothing in the assembly was edited.
            return _methodsEdited.TryGetValue(assembly, out result) ? result : null;
        }

        internal Dictionary<MethodDefinition, List<PassResult>> GetProcessingResults()
        {
            if (!LinkerOptions.EnableReport)
                throw new NotSupportedException($"This method is only supported when {LinkerOptions.NameFor(nameof(LinkerOptions.EnableReport))} is used");

            // Returns the live dictionary, so later records are visible to the caller and changes
            // made by the caller affect this tracker.
            return _processingResults;
        }

        public int CalculateNetInstructionsRemoved(bool linkedMethodsOnly = true)
        {
            if (!LinkerOptions.EnableReport)
                throw new NotSupportedException($"This method is only supported when {LinkerOptions.NameFor(nameof(LinkerOptions.EnableReport))} is used");

            var removedCount = 0;
            foreach (var assemblyMethods in _methodsEdited.Values)
            {
                foreach (var edits in assemblyMethods.Values)
                {
                    // First() is safe because stored lists are never empty. Methods that the
                    // annotations do not mark are skipped unless linkedMethodsOnly is false.
                    if (linkedMethodsOnly && !_context.Annotations.IsMarked(edits.First().Method))
                        continue;

                    // Net is negated so that removals count as positive. For example, edits with
                    // nets -3 and +1 add 2 to the total.
                    removedCount -= edits.Sum(item => item.Net);
                }
            }
            return removedCount;
        }
    }
}
