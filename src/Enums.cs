/*
 * Enumerations shared across the linker: editor flag bits, the target runtime, how a method is
 * stubbed, strategies for choosing Unity roots, symbol file formats, and named optimisation
 * features.
 */
using System;

namespace AlreTro
{
    [Flags]
    public enum EditorSettingsFlags
    {
        None             = 0,
        /// <summary>
        /// Bit 0 is left unused, so AllowDebugging is 2, Development is 4, and both together make
        /// 6.
        /// </summary>
        AllowDebugging   = 1 << 1,
        // bit 2
        Development      = 1 << 2,
    }

    public enum DotnetRuntime
    {
        Undefined,
        Il2Cpp,
        Mono
    };

    public enum StubAction
    {
        /// <summary>
        /// Parsed case-insensitively from an XML "stub" attribute, so "force" gives Force.
        /// </summary>
        None, IfNotUsed, Force, Always
    }

    public enum UnityRootResolutionStrategy
    {
        UltraConservative = 0,
        LessConservative = 1,
        RootMonoBehaviours = 2
    }

    public enum SymbolType
    {
        Mdb, Pdb
    }

    public enum Feature
    {
        All,

        EmptyNonReturningMethodRemoval,
        EmptyScopeRemoval,
        UnreachableBranchRemoval,
        PlatformFixing,
        ArchitectureFixing,
        Inlining,
        InlineGetters,
        InlineSetters,
        ConstantCompareReduction,
        CleanupStrandedUnusedStores,
        CleanupEmptyBranches,
        CleanupUnusedLocals
    }
}
