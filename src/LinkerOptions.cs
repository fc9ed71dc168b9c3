/*
 * Holds the linker's command-line settings as static fields, which Unity.Options fills through the
 * ProgramOptions attribute, and then checks and expands them. InitAndSetup resets every field and
 * parses the arguments, with CustomOptionParser building profile, path, architecture and platform
 * values. It then rejects the retired options, validates combinations, and applies the editor
 * presets before the profile-based additions, so flags switched on by the presets take effect in
 * the profile step. The state is static and shared by the whole process, so code such as Pauser
 * reads these fields after InitAndSetup returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Linker;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;
using Unity.Options;

namespace AlreTro
{
    [ProgramOptions]
    public static class LinkerOptions
    {
        /// <summary>
        /// When both IncludeProfileSearchDirs and a profile are given, the profile's
        /// SearchDirectories are appended to whatever the user listed here.
        /// </summary>
        [HelpDetails("Add a directory where the linker will look for assemblies")]
        [OptionAlias("d")]
        public static List<NPath> SearchDirectory;

        /// <summary>
        /// When IncludeProfileDescriptors is set, directories from
        /// DescriptorDirectoryUtils.DirectoriesFor are appended here, and the list is created if
        /// the user passed none.
        /// </summary>
        [HelpDetails("Add a directory where the linker will look for descriptor files")]
        [OptionAlias("f")]
        public static List<NPath> DescriptorDirectory;

        [HelpDetails("Specify the output directory, default to `output'")]
        [OptionAlias("o")]
        public static NPath Out;

        /// <summary>
        /// Defaults to Skip in SetToDefaults, and UseEditorOptions forces it to Link whatever was
        /// passed.
        /// </summary>
        [HelpDetails("Action on the core assemblies, skip, copy or link, default to skip")]
        [OptionAlias("c")]
        public static AssemblyAction CoreAction;

        [HelpDetails("Action per assembly")]
        [OptionAlias("p")]
        public static string[] AdditionalAction;

        [HelpDetails("Add a new step to the pipeline.")]
        [OptionAlias("s")]
        public static string[] CustomStep;

        [HelpDetails("Link from an XML descriptor")]
        [OptionAlias("x")]
        public static List<NPath> IncludeLinkXml;

        [HelpDetails("Link from a list of assemblies")]
        [OptionAlias("a")]
        public static NPath[] IncludeAssembly;

        [HelpDetails("Link public and family members from a list of assemblies")]
        [OptionAlias("r")]
        public static NPath[] IncludePublicAssembly;

        [HelpDetails("Link from an mono-api-info descriptor")]
        [OptionAlias("i")]
        public static string[] IncludeXApi;

        /// <summary>
        /// UseEditorOptions replaces a null or empty value with "none" but keeps any value the user
        /// supplied.
        /// </summary>
        [HelpDetails("List of i18n assemblies to copy to the output directory.  Separated with a comma: none,all,cjk,mideast,other,rare,west.  Default is all")]
        [OptionAlias("l")]
        public static string I18n;

        /// <summary>
        /// Rejected with NotSupportedException for profiles where IsProfileForNewMono is false.
        /// Under UseEditorOptions it also requires Platform, and it requires Architecture unless
        /// the platform is an AndroidRuntimePlatform.
        /// </summary>
        [HelpDetails("Flag to indicate a more aggressive approach to stripping.")]
        public static bool Aggressive;

        [OptionAlias("m")]
        [HideFromHelp]
        public static string[] Parameter;

        [HelpDetails("Enables generation of debug symbols for each linked module")]
        public static bool LinkSymbols;

        [HelpDetails("Enables preservation of members used via debugging attributes such as DebuggerDisplayAttribute")]
        public static bool KeepDebugMembers;

        [HelpDetails("Disables generation of a new unique guid for each linked module")]
        public static bool DisableRegenGuid;

        [HelpDetails("Disables keeping facade assemblies")]
        public static bool DisableKeepFacades;

        [HelpDetails("Disable processing of link xml files embedded in the assemblies being processed")]
        public static bool DisableEmbeddedLinkXml;

        [OptionAlias("v")][HelpDetails("Print the version number")]
        public static bool Version;

        /// *** NOTE: These are left for backwards compatibility ***
        [HideFromHelp]
        public static string G;
        [HideFromHelp]
        public static string B;
        [HideFromHelp]
        public static string T;

        [HelpDetails("Enables generation of a preservation report.")]
        public static bool EnableReport;

        [HelpDetails("Enables the reduced tracing feature.  This will result in less verbose tracing output")]
        public static bool ReducedTracing;

        [HelpDetails("Specify the dependencies file path, if unset the default path is used: <output directory>/linker-dependencies.xml.gz")]
        public static string DependenciesFile;

        [HideFromHelp]
        public static bool DumpDependencies;

        [HelpDetails("A copy of the inputs to and outputs of the linker will be copied into a unique directory under --snapshot-out")]
        public static bool EnableSnapshot;

        [HelpDetails("The directory where snapshots should be placed.  Defaults to %TEMP%\\AlreTro//Snapshots")]
        public static string SnapshotOut;

        [HelpDetails("AlreTro will pause at start up until the DeleteToResume.txt file in the output directory is deleted")]
        public static bool EnablePause;

        [HelpDetails("AlreTro will pause before exiting until the DeleteToResume.txt file in the output directory is deleted")]
        public static bool EnableExitPause;

        [HelpDetails("Attributes on types, methods, etc will be removed if the attribute type is not used")]
        public static bool UsedAttrsOnly;

        [HelpDetails("In linked assemblies, attributes on assemblies, types, and methods related to security will be removed")]
        public static bool StripSecurity;

        [HelpDetails("Disables stripping of embedded link xml resources after they have been processed")]
        public static bool DisableStripResources;

        [HideFromHelp]
        public static bool SkipUnresolved;

        /// <summary>
        /// Parsed from text by Profile.GetRuntimeProfile in CustomOptionParser. UseEditorOptions,
        /// IncludeProfileSearchDirs and IncludeProfileDescriptors each require it.
        /// </summary>
        [HelpDetails("The class library profile to link against")]
        public static RuntimeProfile Dotnetprofile;

        /// <summary>
        /// Undefined is the unset marker, and ValidateArguments treats it as missing when
        /// UseEditorOptions is given.
        /// </summary>
        [HelpDetails("The runtime the code will be ran on.  `il2cpp` or `mono`")]
        public static DotnetRuntime Dotnetruntime;

        [HelpDetails("The target architecture")]
        public static Architecture Architecture;

        /// <summary>
        /// The value "current", in any letter case, selects RuntimePlatform.Current. Other values
        /// are matched against platform names.
        /// </summary>
        [HelpDetails("The platform being targeted")]
        public static RuntimePlatform Platform;

        [HelpDetails("Enables searching of the profile directories for assemblies")]
        public static bool IncludeProfileSearchDirs;

        [HelpDetails("Enables inclusion of linker descriptors for the specified dotnetprofile")]
        public static bool IncludeProfileDescriptors;

        [HelpDetails("Removes the default search directories of `.` and `bin`")]
        public static bool NoDefaultSearchDirs;

        [HelpDetails("Enables the same set of options that the unity editor would use")]
        public static bool UseEditorOptions;

        [HelpDetails("Disables output to stdout")]
        public static bool Silent;

        /// <summary>
        /// Under UseEditorOptions with Aggressive, entries such as "remoting", "sre" and "com" are
        /// appended to the user's list depending on runtime, profile and platform.
        /// </summary>
        [HelpDetails("Disables processing of elements in link xml files tagged with the specified `feature` attribute")]
        public static List<string> DisablePreserveFeature;

        [HideFromHelp]
        public static List<Feature> EnableFeature;

        /// <summary>
        /// Under UseEditorOptions with Aggressive, ten optimisation features are appended to any
        /// features the user requested here.
        /// </summary>
        [HideFromHelp]
        public static List<Feature> EnableFeatureForCore;

        [HideFromHelp]
        public static List<Feature> EnableFeatureForUser;

        [HideFromHelp]
        public static List<Feature> EnableFeatureForUnity;

        [HideFromHelp]
        public static bool SkipModificationExceptions;

        [HelpDetails("Allows visibility changes in order to make modifications")]
        public static bool AllowVisibilityChanges;

        [HelpDetails("Used to pass along bool settings from UnityEditor's `EditorUserBuildSettings`")]
        public static EditorSettingsFlags EditorSettingsFlag;

        [HelpDetails("Enables removal of entire unused UnityEngine modules")]
        public static bool EnableEngineModuleStripping;

        public static bool DisableEngineModuleSupport;

        public static bool KeepOverloadsOfRequiredByNative;
        public static bool DisableRequiredByNativeForFieldsAndProperties;

        public static bool IncludeUnityEngine;

        [HelpDetails("Assemblies to process for roots, applying unity specific root resolution logic")]
        public static NPath[] IncludeUnityRootAssembly;

        /// <summary>
        /// Starts as UltraConservative, and only UseEditorOptions with Aggressive lowers it to
        /// LessConservative. MonoBehaviorUtilities marks empty methods only under
        /// UltraConservative.
        /// </summary>
        [HideFromHelp]
        public static UnityRootResolutionStrategy UnityRootStrategy;

        public static bool NoSweep;

        public static bool KeepLinkTimeAttributes;

        /// <summary>
        /// Every field is static and outlives a call, so this runs first in InitAndSetup to keep
        /// values from an earlier parse from leaking into the next one.
        /// </summary>
        private static void SetToDefaults()
        {
            SearchDirectory = null;
            DescriptorDirectory = null;
            Out = null;
            CoreAction = AssemblyAction.Skip;
            AdditionalAction = null;
            CustomStep = null;
            IncludeLinkXml = null;
            IncludeAssembly = null;
            IncludePublicAssembly = null;
            IncludeXApi = null;
            I18n = null;
            Aggressive = false;
            Parameter = null;

            LinkSymbols = false;
            KeepDebugMembers = false;
            DisableRegenGuid = false;
            DisableKeepFacades = false;
            DisableEmbeddedLinkXml = false;
            Version = false;

            EnableReport = false;
            ReducedTracing = false;
            DependenciesFile = null;
            DumpDependencies = false;

            EnableSnapshot = false;
            SnapshotOut = null;
            EnablePause = false;
            EnableExitPause = false;
            UsedAttrsOnly = false;
            StripSecurity = false;

            SkipUnresolved = false;
            DisableStripResources = false;

            Dotnetprofile = null;
            Dotnetruntime = DotnetRuntime.Undefined;
            Architecture = null;
            Platform = null;

            IncludeProfileSearchDirs = false;
            IncludeProfileDescriptors = false;

            UseEditorOptions = false;
            Silent = false;

            NoDefaultSearchDirs = false;

            DisablePreserveFeature = null;
            EnableFeature = null;
            EnableFeatureForCore = null;
            EnableFeatureForUser = null;
            EnableFeatureForUnity = null;

            SkipModificationExceptions = false;
            AllowVisibilityChanges = false;

            EditorSettingsFlag = EditorSettingsFlags.None;

            EnableEngineModuleStripping = false;
            DisableEngineModuleSupport = false;
            KeepOverloadsOfRequiredByNative = false;
            DisableRequiredByNativeForFieldsAndProperties = false;

            IncludeUnityEngine = false;
            IncludeUnityRootAssembly = null;
            UnityRootStrategy = UnityRootResolutionStrategy.UltraConservative;

            NoSweep = false;

            KeepLinkTimeAttributes = false;

            G = null;
            B = null;
            T = null;
        }

        /// <summary>
        /// Returns false after printing help when help is requested or no arguments are given, and
        /// also after listing any unrecognised arguments. It throws ArgumentException or
        /// NotSupportedException for retired or conflicting options, and returns true when the
        /// fields are ready to use.
        /// </summary>
        public static bool InitAndSetup(string[] args)
        {
            SetToDefaults();

            if (OptionsParser.HelpRequested(args) || args.Length == 0)
            {
                OptionsParser.DisplayHelp(typeof(LinkerOptions).Assembly, false);
                return false;
            }

            var unknownArgs = OptionsParser.Prepare(args, typeof(LinkerOptions).Assembly, false, CustomOptionParser).ToList();
            if (unknownArgs.Count > 0)
            {
                Console.WriteLine("Unknown arguments : ");
                foreach (var arg in unknownArgs)
                {
                    Console.WriteLine("\t {0}", arg);
                }
                return false;
            }

            // Validation runs on the values the user gave, before the presets below change them.
            // For example, IncludeProfileDescriptors set by the presets never trips the profile
            // check, because UseEditorOptions already demanded a profile.
            BlockLegacyOptionsIfUsed();
            ValidateArguments();

            // Editor presets must come before the profile step because they set
            // IncludeProfileDescriptors, which that step reads.
            if (UseEditorOptions)
                SetupOtherArgumentsForUseEditorOptions();

            if (Dotnetprofile != null)
                SetupOtherArgumentsBasedOnProfile();

            return true;
        }

        /// <summary>
        /// Builds values for the field types that need custom construction and returns null for
        /// every other type. Architecture and platform are matched by their Name property through
        /// OptionsHelpers.CreateInstanceWithName.
        /// </summary>
        private static object CustomOptionParser(Type fieldType, string value)
        {
            if (fieldType == typeof(Unity.IL2CPP.Common.Profiles.RuntimeProfile))
                return Profile.GetRuntimeProfile(value);
            if (fieldType == typeof(NPath))
                return value.ToNPath();
            if (fieldType == typeof(Unity.IL2CPP.Common.Architecture))
                return OptionsHelpers.CreateInstanceWithName<Architecture>(value, a => a.Name);
            if (fieldType == typeof(Unity.IL2CPP.Common.RuntimePlatform))
            {
                // ToLower makes the match case-insensitive, so "Current" and "CURRENT" both select
                // the running platform.
                if (value.ToLower() == "current")
                    return RuntimePlatform.Current;
                return OptionsHelpers.CreateInstanceWithName<Unity.IL2CPP.Common.RuntimePlatform>(value, p => p.Name);
            }
            return null;
        }

        public static string NameFor(string fieldName)
        {
            return OptionsParser.OptionNameFor(typeof(LinkerOptions), fieldName);
        }

        /// <summary>
        /// Produces "name=value" using the option's command-line spelling from NameFor rather than
        /// the field name.
        /// </summary>
        public static string FormatArgument(string fieldName, object value)
        {
            return string.Format("{0}={1}", NameFor(fieldName), value);
        }

        /// <summary>
        /// Any non-empty value in the retired fields stops the run with a message naming the option
        /// that replaced it.
        /// </summary>
        static void BlockLegacyOptionsIfUsed()
        {
            if (!string.IsNullOrEmpty(G))
            {
                throw new ArgumentException(string.Format("The -g <bool> argument has changed.  Please use {0} to disable to the guid regeneration step", NameFor("DisableRegenGuid")));
            }

            if (!string.IsNullOrEmpty(B))
            {
                throw new ArgumentException(string.Format("The -b <bool> argument has changed.  Please use {0} to enable symbol linking", NameFor("LinkSymbols")));
            }

            if (!string.IsNullOrEmpty(T))
            {
                throw new ArgumentException(string.Format("The -t <bool> argument has changed.  Please use {0} to disable keeping facade assemblies", NameFor("DisableKeepFacades")));
            }
        }

        static void ValidateArguments()
        {
            if (UseEditorOptions)
            {
                if (Dotnetprofile == null)
                    throw new ArgumentException(string.Format("The {0} is required when {1} is used", NameFor("Dotnetprofile"), NameFor("UseEditorOptions")));
                if (Dotnetruntime == DotnetRuntime.Undefined)
                    throw new ArgumentException(string.Format("The {0} is required when {1} is used", NameFor("Dotnetruntime"), NameFor("UseEditorOptions")));

                if (Aggressive)
                {
                    // An Android platform lets Architecture be omitted. A null Platform fails this
                    // test first, so with neither given the Architecture message is the one
                    // reported.
                    if (Architecture == null && !(Platform is Unity.IL2CPP.Common.AndroidRuntimePlatform))
                        throw new ArgumentException(string.Format("The {0} is required when {1} and {2} are used", NameFor("Architecture"), NameFor("UseEditorOptions"), NameFor("Aggressive")));
                    if (Platform == null)
                        throw new ArgumentException(string.Format("The {0} is required when {1} and {2} are used", NameFor("Platform"), NameFor("UseEditorOptions"), NameFor("Aggressive")));
                }
            }

            // These checks apply with or without UseEditorOptions.
            if (Dotnetprofile != null && !Dotnetprofile.IsProfileForNewMono && Aggressive)
                throw new NotSupportedException(string.Format("The {0} option is not supported with the legacy mono profile `{1}`", NameFor("Aggressive"), Dotnetprofile));
            if (Dotnetprofile == null && IncludeProfileSearchDirs)
                throw new ArgumentException(string.Format("The {0} can only be used when the {1} option is used", NameFor("IncludeProfileSearchDirs"), NameFor("Dotnetprofile")));
            if (Dotnetprofile == null && IncludeProfileDescriptors)
                throw new ArgumentException(string.Format("The {0} can only be used when the {1} option is used", NameFor("IncludeProfileDescriptors"), NameFor("Dotnetprofile")));
        }

        private static void SetupOtherArgumentsBasedOnProfile()
        {
            if (IncludeProfileDescriptors)
            {
                if (DescriptorDirectory == null) DescriptorDirectory = new List<NPath>();
                DescriptorDirectory.AddRange(DescriptorDirectoryUtils.DirectoriesFor(Dotnetprofile, Dotnetruntime, Aggressive));
            }

            // IncludeLinkXml is always non-null once a profile is set, even if no XML was passed,
            // so later code can use it without a null check.
            if (IncludeLinkXml == null) IncludeLinkXml = new List<NPath>();

            if (IncludeProfileSearchDirs)
            {
                if (SearchDirectory == null) SearchDirectory = new List<NPath>();
                SearchDirectory.AddRange(Dotnetprofile.SearchDirectories);
            }
        }

        /// <summary>
        /// Overwrites many flags whatever the user passed, so explicit settings for these options
        /// have no effect under UseEditorOptions.
        /// </summary>
        private static void SetupOtherArgumentsForUseEditorOptions()
        {
            if (string.IsNullOrEmpty(I18n)) I18n = "none";
            CoreAction = AssemblyAction.Link;
            IncludeProfileDescriptors = true;
            LinkSymbols = true;
            StripSecurity = true;
            SkipUnresolved = true;
            IncludeUnityEngine = true;
            KeepLinkTimeAttributes = true;
            KeepOverloadsOfRequiredByNative = true;
            DisableRequiredByNativeForFieldsAndProperties = true;

            DisableEngineModuleSupport = true;

            // ValidateArguments already required a non-null Platform for this branch, which keeps
            // the Platform.SupportsCom access below from failing on null.
            if (Aggressive)
            {
                DisableKeepFacades = true;
                UsedAttrsOnly = true;
                UnityRootStrategy = UnityRootResolutionStrategy.LessConservative;

                if (EnableFeatureForCore == null) EnableFeatureForCore = new List<Feature>();
                EnableFeatureForCore.AddRange(new[]
                {
                    Feature.EmptyNonReturningMethodRemoval,
                    Feature.Inlining,
                    Feature.InlineGetters,
                    Feature.InlineSetters,
                    Feature.ConstantCompareReduction,
                    Feature.PlatformFixing,
                    Feature.UnreachableBranchRemoval,
                    Feature.CleanupStrandedUnusedStores,
                    Feature.CleanupEmptyBranches,
                    Feature.EmptyScopeRemoval
                });

                if (DisablePreserveFeature == null) DisablePreserveFeature = new List<string>();
                // For example, the Il2Cpp runtime on a platform without COM support adds
                // "remoting", "sre" and "com". Mono with a UnityAotProfile on a COM platform adds
                // only "sre".
                if (Dotnetruntime == DotnetRuntime.Il2Cpp) DisablePreserveFeature.Add("remoting");
                if (Dotnetruntime == DotnetRuntime.Il2Cpp || Dotnetprofile is Unity.IL2CPP.Common.Profiles.UnityAotProfile) DisablePreserveFeature.Add("sre");
                if (!Platform.SupportsCom) DisablePreserveFeature.Add("com");
            }
            else
            {
                // Without Aggressive, debug members are kept when either the AllowDebugging or the
                // Development editor flag is present.
                if (EditorSettingsFlag.HasFlag(EditorSettingsFlags.AllowDebugging) || EditorSettingsFlag.HasFlag(EditorSettingsFlags.Development))
                    KeepDebugMembers = true;
            }
        }
    }
}
