/*
 * Rebuilds the stack item formed by the instructions that feed a given instruction, walking
 * backward from that instruction through a method body. Evaluate and EvaluateForCall create a
 * CollectionStack whose CollectionNeedle steps to earlier instructions, while Collect, Dup or Skip
 * collectors gather the operands each instruction pops. Branches, multi-push instructions other
 * than dup, and later loads that are branch targets make evaluation fail, which is reported as a
 * failed or unknown result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Mono.Cecil.Cil;
using Unity.IL2CPP;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
    class BetterStackEvaluator
    {
        readonly IBodyInspector _inspector;

        public BetterStackEvaluator(IBodyInspector inspector)
        {
            _inspector = inspector;
        }

        /// <summary>
        /// A failed walk comes back as a failed result object rather than null or an exception.
        /// </summary>
        public StackEvaluationResult Evaluate(Instruction instruction)
        {
            if (!Evaluate(instruction, out var stackItem))
                return StackEvaluationResult.CreateFailed(_inspector, instruction);

            return new StackEvaluationResult(_inspector, instruction, stackItem);
        }

        public StackEvaluationResultForCall EvaluateForCall(KnowableCallInstruction knowableCall)
        {
            return EvaluateForCall(knowableCall.CallInstruction);
        }

        /// <summary>
        /// Only call and callvirt are accepted; anything else throws. An evaluation failure and a
        /// stack count that does not fit the call both yield the unknown result.
        /// </summary>
        public StackEvaluationResultForCall EvaluateForCall(CallInstruction call)
        {
            var instruction = call.Instruction;
            var method = call.Method;

            if (!instruction.IsCallOrCallVirt())
                throw new ArgumentException($"{instruction} was not a call instruction");

            if (!Evaluate(instruction, out var stackItem))
                return GetUnknownCallResult(call);

            var thisType = StackItemTypeEvaluator.EvaluateThisOfCall(call, stackItem);

            var callResult = new StackEvaluationResultForCall(_inspector, call, stackItem, thisType);

            var netStackCount = StackCountUtils.NetStackCountFor(callResult);

            // A call returning a value must net 1 item and a void call 0; any other net count
            // gives the unknown result.
            var expectedCountForCall = method.ReturnType.IsVoid() ? 0 : 1;
            if (netStackCount != expectedCountForCall)
            {
                // the stack count can never not match, assuming a properly written IL instruction
                // sequence, unless something went really wrong.
                return GetUnknownCallResult(call);
            }

            return callResult;
        }

        StackEvaluationResultForCall GetUnknownCallResult(CallInstruction call)
        {
            return StackEvaluationResultForCall.GetUnknown(_inspector, call);
        }

        /// <summary>
        /// Builds a CollectionStack rooted at the instruction and, on success, takes its
        /// FinalResult; on failure the out item is null.
        /// </summary>
        bool Evaluate(Instruction originalStart, out StackItem stackItem)
        {
            var collectionStack = new CollectionStack(_inspector.Body, originalStart);
            if (!Evaluate(collectionStack))
            {
                stackItem = null;
                return false;
            }

            stackItem = collectionStack.FinalResult;

            // check result loads
            if (stackItem.HasLoads &&
                stackItem.LoadInstructions.Skip(1).Any(ins => _inspector.Scan.IsTargeted(ins)))
            {
                // bail if anything but the first instruction to be evaluated is a branch destination.
                // the generated code is immensely more difficult to recognize otherwise.
                stackItem = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each pass either finishes a collector, bails, fakes an exception item, ends a zero-pop
        /// leaf, or opens a collector for the operands the current instruction pops. It returns
        /// true once collecting is done and false when the sequence cannot be evaluated.
        /// </summary>
        bool Evaluate(CollectionStack collectionStack)
        {
            while (true)
            {
                var needle = collectionStack.Needle;

                if (needle.Current == null)
                    throw new ArgumentNullException(nameof(needle.Current));

                var popCount = collectionStack.Needle.PopCount;
                var pushCount = collectionStack.Needle.PushCount;
                if (collectionStack.ReadyToComplete)
                {
                    // A true return means an outer collector still needs items, so the walk goes
                    // on.
                    if (collectionStack.CompleteCurrentCollector()) 
                        continue;
                    return true;
                }

                collectionStack.ProcessMeta();

                // not evaluatable.
                if (NeedToBail(collectionStack, pushCount))
                {
                    return false;
                }

                // catch() does an implicit ldloc, which doesn't show up as anything.
                // we do a bit of cheating here and just fake a ldloc node.
                if (NeedExceptionStackItem(needle, out var handlerStart))
                {
                    if (collectionStack.CompleteException(handlerStart))
                        continue;
                    return true;
                }

                // Instructions that pop nothing, such as ldloc or ldc, are leaves of the operand
                // tree.
                if (popCount == 0)
                {
                    if (HandleNoPop(collectionStack, pushCount))
                        continue;

                    return true;
                }

                // dup collects its one source item. The original start collects all of its pops;
                // for a call with two arguments that is a Collect of 2.
                if (needle.Current.IsDup())
                {
                    collectionStack.BeginCollector(CollectorType.Dup, 1);
                }
                else if (needle.Current == collectionStack.OriginalStart)
                {
                    collectionStack.BeginCollector(CollectorType.Collect, popCount);
                    continue;
                }
                else if (pushCount == 0)
                {
                    // An instruction that pushes nothing contributes no value, so its own pops are
                    // skipped rather than collected.
                    collectionStack.BeginCollector(CollectorType.Skip, popCount);
                }
                else
                {
                    collectionStack.BeginCollector(CollectorType.Collect, popCount);
                }
            }
        }

        bool HandleNoPop(CollectionStack collectionStack, int pushCount)
        {
            var needle = collectionStack.Needle;

            // A single push with no pops is a concrete value, such as a constant or a local load.
            if (pushCount == 1)
            {
                return collectionStack.CompleteConcrete();
            }

            if (pushCount == 0)
            {
                if (needle.Current.IsCallAny())
                {
                    // A zero-argument void call at the start completes and stops the walk;
                    // elsewhere it is skipped because it adds nothing to the stack.
                    if (needle.Current == collectionStack.OriginalStart)
                    {
                        collectionStack.CompleteConcrete();
                        return false;
                    }

                    collectionStack.SkipAndContinue();
                    return true;
                }

                throw new NonFatalNotImplementedEditException(
                    $"Unhandled push & pop count of 0 for {needle.Current}");
            }

            throw new NonFatalNotImplementedEditException(
                $"Push count was {pushCount} for {needle.Current}");
        }

        /// <summary>
        /// Looks up the first handler in the body's list whose HandlerStart is the instruction
        /// right after the needle; the last instruction of the body never matches.
        /// </summary>
        bool NeedExceptionStackItem(CollectionNeedle needle, out ExceptionHandler matchingHandlerStart)
        {
            if (needle.Current.Next != null
                && _inspector.Body.HasExceptionHandlers)
            {
                // catch()'s implicit exception item shows up as a ldloc, so we fake it.
                // we need to double check that the next instruction following the needle was a handler 'head' of some kind
                // (either catch or filter)
                matchingHandlerStart = _inspector.Body.ExceptionHandlers.FirstOrDefault(h => h.HandlerStart == needle.Current.Next);
                if (matchingHandlerStart != null)
                    return true;
            }

            matchingHandlerStart = null;
            return false;
        }

        /// <summary>
        /// Branches at the current or shifted instruction, and any instruction pushing more than
        /// one item other than dup, make the walk give up.
        /// </summary>
        bool NeedToBail(CollectionStack collectionStack, int pushCount)
        {
            if (collectionStack.Needle.Current.IsBranch() ||
                collectionStack.Needle.Shifted.IsBranch())
                return true;

            if (pushCount > 1 && !collectionStack.Needle.Current.IsDup())
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// A CollectionNeedles' job is to walk the "stack" from the last
    /// pushed or nutralled instruction, to the first.
    /// </summary>
    [DebuggerDisplay("{Current}")]
    public class CollectionNeedle
    {
        Instruction _current;
        /// <summary>
        /// When set, Advance continues from the instruction before this one instead of before the
        /// current one; SetCurrent clears it.
        /// </summary>
        Instruction _shifted;

        public CollectionNeedle(Instruction start)
        {
            _current = start;
        }

        public Instruction Current => _current;

        public Instruction Shifted => _shifted;

        public int PopCount => StackCountUtils.PopCountFor(_current);
        public int PushCount => StackCountUtils.PushCountFor(_current);

        public void SetShifted(Instruction shifted)
        {
            _shifted = shifted;
        }

        /// <summary>
        /// For example, with current at instruction 10 and shifted at 5, Advance moves current to 4
        /// and clears shifted; with no shift it moves to 9.
        /// </summary>
        public void Advance()
        {
            var next = _shifted ?? _current;
            SetCurrent(next.Previous);
        }

        /// <summary>
        /// Stepping past the first instruction of the body passes null here and throws
        /// ArgumentNullException.
        /// </summary>
        public void SetCurrent(Instruction ins)
        {
            if (ins == null)
            {
                throw new ArgumentNullException(nameof(ins));
            }

            _current = ins;
            _shifted = null;
        }
    }
}
