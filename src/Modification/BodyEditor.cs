/*
 * Queues edits to one method body and applies them as a batch. Each public edit method only wraps
 * its arguments in an action object and appends it to a pending list; the IL is untouched until
 * Apply runs. Apply executes the actions in queue order, records them with the modification
 * tracker under the step's feature, checks the result for dangling branch, switch and
 * exception-handler references, then clears the queue and notifies the owning context. If an
 * action throws AbortedEditException, the running action is recorded as aborted and the exception
 * is rethrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Actions;
using AlreTro.Modification.Extensions;
using AlreTro.Steps.Modification;

namespace AlreTro.Modification
{
    public class BodyEditor : IDisposable
    {
        /// <summary>
        /// Taken once at construction; Apply hands this body's method to every action and
        /// ValidateBody walks this same body.
        /// </summary>
        private readonly MethodBody _body;
        private readonly UnityLinkContext _context;
        private readonly BaseMethodModificationStep _step;
        private readonly MethodModificationContext.IPrivateContextCallbacks _modificationContextCallbacks;
        /// <summary>
        /// Actions run in the order they were queued, so each one sees the body as already changed
        /// by those before it.
        /// </summary>
        private readonly List<IModificationAction> _pendingModifications = new List<IModificationAction>();

        public BodyEditor(MethodModificationContext modificationContext, BaseMethodModificationStep step, MethodModificationContext.IPrivateContextCallbacks callbacks)
        {
            _body = modificationContext.Method.Body;
            _context = modificationContext.Context;
            _step = step;
            _modificationContextCallbacks = callbacks;
        }

        /// <summary>
        /// The instructions are split into ranges with ToRanges, and each range is queued as its
        /// own RemoveRange sharing the same new branch target.
        /// </summary>
        public void RemoveInstructionCollection(IEnumerable<Instruction> collection, Instruction newBranchTarget = null)
        {
            RemoveRangeCollection(collection.ToArray().ToRanges(), newBranchTarget);
        }

        public void RemoveRangeCollection(IEnumerable<InstructionRange> collection, Instruction newBranchTarget = null)
        {
            foreach (var range in collection)
                RemoveRange(range, newBranchTarget);
        }

        /// <summary>
        /// The start/end overloads throughout build a range with CreateRange and defer to the
        /// range-based form.
        /// </summary>
        public void RemoveRange(Instruction start, Instruction end, Instruction newBranchTarget = null)
        {
            RemoveRange(InstructionExtensions.CreateRange(start, end), newBranchTarget);
        }

        public void RemoveRange(InstructionRange range, Instruction newBranchTarget = null)
        {
            _pendingModifications.Add(Actions.RemoveRange.Create(range, newBranchTarget));
        }

        public void Remove(Instruction ins, Instruction newBranchTarget = null)
        {
            _pendingModifications.Add(Actions.Remove.Create(ins, newBranchTarget));
        }

        public void Remove(VariableDefinition variable)
        {
            _pendingModifications.Add(RemoveLocal.Create(variable));
        }

        /// <summary>
        /// The ReduceRange overloads differ only in how the single replacement is given: opcode
        /// plus optional operand, a ReplacementInstruction, or an existing Instruction.
        /// </summary>
        public void ReduceRange(Instruction start, Instruction end, OpCode replacementOpCode, object replacementOperand = null)
        {
            ReduceRange(InstructionExtensions.CreateRange(start, end), replacementOpCode, replacementOperand);
        }

        public void ReduceRange(InstructionRange range, OpCode replacementOpCode, object replacementOperand = null)
        {
            _pendingModifications.Add(Actions.ReduceRange.Create(range, replacementOpCode, replacementOperand));
        }

        public void ReduceRange(Instruction start, Instruction end, ReplacementInstruction replacement)
        {
            ReduceRange(InstructionExtensions.CreateRange(start, end), replacement);
        }

        public void ReduceRange(InstructionRange range, ReplacementInstruction replacement)
        {
            _pendingModifications.Add(Actions.ReduceRange.Create(range, replacement));
        }

        public void ReduceRange(Instruction start, Instruction end, Instruction replacement)
        {
            ReduceRange(InstructionExtensions.CreateRange(start, end), replacement);
        }

        public void ReduceRange(InstructionRange range, Instruction replacement)
        {
            _pendingModifications.Add(Actions.ReduceRange.Create(range, replacement));
        }

        /// <summary>
        /// Replace targets either a range or one instruction; the single-instruction forms accept
        /// one or several opcodes or ReplacementInstructions.
        /// </summary>
        public void Replace(Instruction start, Instruction end, ReplacementInstruction[] replacementSequence)
        {
            Replace(InstructionExtensions.CreateRange(start, end), replacementSequence);
        }

        public void Replace(InstructionRange range, ReplacementInstruction[] replacementSequence)
        {
            _pendingModifications.Add(Actions.Replace.Create(range, replacementSequence));
        }

        public void Replace(Instruction instruction, OpCode replacement)
        {
            _pendingModifications.Add(Actions.Replace.Create(instruction, replacement));
        }

        public void Replace(Instruction instruction, OpCode[] replacementSequence)
        {
            _pendingModifications.Add(Actions.Replace.Create(instruction, replacementSequence));
        }

        public void Replace(Instruction instruction, ReplacementInstruction replacement)
        {
            _pendingModifications.Add(Actions.Replace.Create(instruction, replacement));
        }

        public void Replace(Instruction instruction, ReplacementInstruction[] replacementSequence)
        {
            _pendingModifications.Add(Actions.Replace.Create(instruction, replacementSequence));
        }

        /// <summary>
        /// The action receives the whole body instead of a range, since every instruction is
        /// replaced.
        /// </summary>
        public void ReplaceBody(ReplacementInstruction[] replacementSequence)
        {
            _pendingModifications.Add(Actions.ReplaceBody.Create(_body, replacementSequence));
        }

        /// <summary>
        /// Not an IL edit, but it is queued like one so it is applied and recorded in the same
        /// batch.
        /// </summary>
        public void MakePublic(FieldDefinition field)
        {
            _pendingModifications.Add(Actions.MakePublic.Create(field));
        }

        public PassResult Apply()
        {
            // An empty queue returns NoneAvailable without recording, validating or notifying
            // anything.
            if (_pendingModifications.Count == 0)
                return PassResult.NoneAvailable;

            // Declared outside the try so the catch block can report which action was running and
            // what was captured for it.
            IModificationAction currentAction = null;
            Stats.BaseAppliedAction capturedAction = null;
            try
            {
                var appliedActions = new List<Stats.BaseAppliedAction>();
                var madeChanges = false;
                foreach (var action in _pendingModifications)
                {
                    currentAction = action;
                    // Captured before the action runs, so the record exists even if Apply throws
                    // partway.
                    capturedAction = action.CaptureAction();
                    action.Apply(_body.Method);
                    appliedActions.Add(capturedAction);
                    // Any queued action sets this, so once the loop finishes a non-empty queue
                    // always yields Modified.
                    madeChanges = true;
                }

                // Recorded before validation, so a batch that then fails ValidateBody still has
                // its edits logged.
                _context.ModificationTracker.Record(new Stats.AppliedBodyEdit(_body, _step.AssociatedFeature, appliedActions.ToArray()));

                ValidateBody();

                // Cleared only on success; if an exception escapes, the queued actions stay in the
                // list.
                _pendingModifications.Clear();
                // Fires only after validation passed, telling the owning context the body has
                // changed.
                _modificationContextCallbacks.ChangesApplied();
                return madeChanges ? PassResult.Modified : PassResult.NoneAvailable;
            }
            catch (AbortedEditException ex)
            {
                // currentAction is the action whose capture or apply raised the exception; the
                // tracker gets it with the step's feature before the exception propagates.
                _context.ModificationTracker.RecordAborted(new Stats.AbortedAction(_body, currentAction, _step.AssociatedFeature, capturedAction, ex));
                throw;
            }
        }

        /// <summary>
        /// Nothing to release; disposing neither applies nor discards pending edits.
        /// </summary>
        public void Dispose()
        {}

        /// <summary>
        /// Throws BadEditException at the first problem, checking every instruction before any
        /// exception handler.
        /// </summary>
        private void ValidateBody()
        {
            foreach (var instruction in _body.Instructions)
            {
                // Make sure we don't have any branch that ended up with a null target
                if (instruction.IsBranch() && instruction.Operand == null)
                    throw new BadEditException($"Null operand on branch {instruction} after editing {_body.Method}");

                // The cast relies on a switch operand being an Instruction array, the form Cecil
                // uses for switch targets.
                if (instruction.IsSwitch())
                {
                    var operand = (Instruction[])instruction.Operand;
                    foreach (var o in operand)
                    {
                        // A target with no previous and no next instruction is treated as detached
                        // from the body, meaning an edit removed it while the switch still points
                        // at it.
                        if (o.Next == null && o.Previous == null)
                            throw new BadEditException(
                                $"Switch instruction `{instruction}` is still targeting an instrucion that was removed `{o}` after editing {_body.Method}");
                    }
                }
            }

            foreach (var exceptionHandler in _body.ExceptionHandlers)
            {
                if (exceptionHandler.TryStart == null)
                    throw new BadEditException($"Null TryStart after editing {_body.Method}");

                if (exceptionHandler.TryEnd == null)
                    throw new BadEditException($"Null TryEnd after editing {_body.Method}");

                if (exceptionHandler.HandlerStart == null)
                    throw new BadEditException($"Null HandlerStart after editing {_body.Method}");

                // Requires an instruction before the handler start, so a handler beginning at the
                // very first instruction is rejected.
                if (exceptionHandler.HandlerStart.Previous == null)
                    throw new BadEditException($"Null HandlerStart.Previous after editing {_body.Method}");

                // A missing HandlerEnd is accepted for finally handlers and for the last handler
                // in the list; any other handler must have one.
                if (exceptionHandler.HandlerEnd == null && exceptionHandler.HandlerType != ExceptionHandlerType.Finally &&
                    exceptionHandler != _body.ExceptionHandlers.Last())
                    throw new BadEditException($"Null HandlerEnd after editing {_body.Method}");
            }
        }
    }
}
