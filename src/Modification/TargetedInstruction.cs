/*
 * Records one reference from a branching instruction to its target, so that the reference can
 * later be redirected. Create uses switchIndex -1 for a plain operand. Any other value selects one
 * slot in a switch's target array.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
	public class TargetedInstruction
	{
		public readonly Instruction TargetedBy;
		public readonly Instruction Target;

		private TargetedInstruction(Instruction targetedBy, Instruction target)
		{
			TargetedBy = targetedBy;
			Target = target;
		}

		public static TargetedInstruction Create(Instruction targetedBy, Instruction target, int switchIndex,
			Instruction[] bySwitchTargets)
		{
			if (switchIndex == -1)
				return new TargetedInstruction(targetedBy, target);

			return new SwitchTargetedInstruction(targetedBy, target, switchIndex, bySwitchTargets);
		}

		public virtual void Update(Instruction newTarget)
		{
			TargetedBy.Operand = newTarget;
		}

		private class SwitchTargetedInstruction : TargetedInstruction
		{
			private readonly int _switchIndex;
			private readonly Instruction[] _switchTargets;

			public SwitchTargetedInstruction(Instruction targetedBy, Instruction target, int switchIndex,
				Instruction[] bySwitchTargets) : base(targetedBy, target)
			{
				_switchIndex = switchIndex;
				_switchTargets = bySwitchTargets;
			}

			public override void Update(Instruction newTarget)
			{
				// Only the slot at _switchIndex is written, so the switch's other targets are
				// kept. Replacing the whole Operand, as the base Update does, would discard them.
				_switchTargets[_switchIndex] = newTarget;
			}
		}
	}
}
