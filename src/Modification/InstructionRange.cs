/*
 * Describes a stretch of instructions by its first and last instruction plus the instructions
 * between them. The default constructor makes the only empty range, with both ends null.
 * Positional checks compare ends with OccursBefore and OccursAfter, and equality looks only at the
 * two ends.
 */
using System;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification
{
	public class InstructionRange
	{
		readonly Instruction _start;
		readonly Instruction _end;
		readonly Instruction[] _sequence;

		public InstructionRange()
		{
			_start = null;
			_end = null;
			_sequence = null;
		}

		public InstructionRange(Instruction instruction) : this(instruction, instruction)
		{
		}

		public InstructionRange(Instruction start, Instruction end)
		{
			if (start == null)
				throw new ArgumentNullException(nameof(start));
			if (end == null)
				throw new ArgumentNullException(nameof(end));

			_start = start;
			_end = end;
			// The sequence is collected once here, so later edits to the body are not reflected in
			// it.
			_sequence = start.CollectForwardUntil(end).ToArray();
		}

		public InstructionRange(Instruction[] sequence)
		{
			if (sequence == null)
				throw new ArgumentNullException(nameof(sequence));

			// The ends are taken from the array as given, so the caller's order decides Start and
			// End.
			_start = sequence[0];
			_end = sequence[sequence.Length - 1];
			_sequence = sequence;
		}

		public Instruction Start => _start;

		public Instruction End => _end;

		public bool IsSingle => Start != null && Start == End;

		public bool IsWithin(Instruction otherStart, Instruction otherEnd)
		{
			if (Empty)
				return false;

			// Bounds are inclusive: a range sharing an end with the other still counts as within
			// it.
			return (Start == otherStart || Start.OccursAfter(otherStart)) && (End == otherEnd || End.OccursBefore(otherEnd));
		}

		public bool IsWithin(InstructionRange other)
		{
			if (other.Empty)
				return false;

			return IsWithin(other.Start, other.End);
		}

		public bool Contains(Instruction otherStart, Instruction otherEnd)
		{
			if (Empty)
				return false;

			return (Start == otherStart || Start.OccursBefore(otherStart)) && (End == otherEnd || End.OccursAfter(otherEnd));
		}

		public bool Contains(InstructionRange other)
		{
			if (other.Empty)
				return false;

			return Contains(other.Start, other.End);
		}

		public bool Contains(Instruction ins)
		{
			if (Empty)
				return false;

			// A linear scan of the stored sequence rather than a positional test, so it answers
			// from what was collected at construction.
			return Sequence.Any(i => i == ins);
		}

		public Instruction[] Sequence
		{
			get
			{
				if (Empty)
					return null;

				return _sequence;
			}
		}

		public bool Empty => _start == null && _end == null;

		public override string ToString()
		{
			if (Empty)
				return "Empty";

			return $"{Start} ... {End}";
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;

			var other = obj as InstructionRange;
			if (other == null)
				return false;

			// Two ranges with the same ends are equal even if their sequence arrays differ; two
			// empty ranges are equal because both ends are null.
			return Start == other.Start && End == other.End;
		}

		public override int GetHashCode()
		{
			// Empty ranges hash the text "Empty", which keeps them consistent with their equality.
			if (Empty)
				return ToString().GetHashCode();

			unchecked
			{
				int hash = 17;
				hash = hash * 23 + Start.GetHashCode();
				hash = hash * 23 + End.GetHashCode();
				return hash;
			}
		}

		public static bool operator ==(InstructionRange left, InstructionRange right)
		{
			if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
				return ReferenceEquals(left, right);
			return left.Start == right.Start && left.End == right.End;
		}

		public static bool operator !=(InstructionRange left, InstructionRange right)
		{
			return !(left == right);
		}
	}
}
