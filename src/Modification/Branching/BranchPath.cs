using System.Diagnostics;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Branching
{
    [DebuggerDisplay("{Branch}=>{Next}")]
    public class BranchPath
    {
        /// <summary>
        /// The branch instruction
        /// </summary>
        public readonly Instruction Branch;

        /// <summary>
        /// The instruction control goes to from the branch instruction on this path: a target it branches to, or the
        /// instruction that immediately follows it if it doesn't branch.
        /// </summary>
        public readonly Instruction Next;

        public BranchPath(Instruction branch, Instruction next)
        {
            Branch = branch;
            Next = next;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var other = obj as BranchPath;
            if (other == null)
                return false;

            // Instructions are compared by reference, so paths are equal only when they join the
            // same instruction objects.
            return Branch == other.Branch && Next == other.Next;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                // Combines both ends so equal paths hash alike. Unlike Equals, this requires
                // Branch and Next to be non-null.
                hash = hash * 23 + Branch.GetHashCode();
                hash = hash * 23 + Next.GetHashCode();
                return hash;
            }
        }

        public static bool operator ==(BranchPath left, BranchPath right)
        {
            // Two nulls are equal and one null is unequal, checked without dereferencing either
            // side.
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
                return ReferenceEquals(left, right);

            return left.Branch == right.Branch && left.Next == right.Next;
        }

        public static bool operator !=(BranchPath left, BranchPath right)
        {
            return !(left == right);
        }
    }
}
