/*
 * Records which linker features are switched on, either for every assembly or separately for core,
 * Unity and user assemblies. Lookups for a method or assembly first sort it into one of those
 * three categories using the AssemblyUtils extensions. The sets are filled by the constructor or
 * from LinkerOptions. Feature.All in a set stands for every feature in that scope, and every
 * per-category check also consults the global set.
 */
using System.Collections.Generic;
using Mono.Cecil;

namespace AlreTro
{
    public class Features
    {
        // Allow a Feature to be set for multiple groups, and
        // have 'all' also be a valid value.
        private readonly HashSet<Feature> _enabledFeatures = new HashSet<Feature>();
        /// <summary>
        /// Per-category sets. A feature here applies only to assemblies of that category, in
        /// addition to anything in the global set.
        /// </summary>
        private readonly HashSet<Feature> _enabledFeaturesForCore = new HashSet<Feature>();
        private readonly HashSet<Feature> _enabledFeaturesForUnity = new HashSet<Feature>();
        private readonly HashSet<Feature> _enabledFeaturesForUser = new HashSet<Feature>();

        public Features()
        {
        }

        public Features(
            IEnumerable<Feature> enabledFeatures,
            IEnumerable<Feature> enabledFeaturesForCore,
            IEnumerable<Feature> enabledFeaturesForUnity,
            IEnumerable<Feature> enabledFeaturesForUser)
        {
	        PopulateGroup(_enabledFeatures, enabledFeatures);
            PopulateGroup(_enabledFeaturesForCore, enabledFeaturesForCore);
            PopulateGroup(_enabledFeaturesForUnity, enabledFeaturesForUnity);
            PopulateGroup(_enabledFeaturesForUser, enabledFeaturesForUser);
        }

        public bool AnyEnabled
        {
            get
            {
                if (AnyEnabledInGroup(_enabledFeatures))
                    return true;
                if (AnyEnabledInGroup(_enabledFeaturesForCore))
                    return true;
                if (AnyEnabledInGroup(_enabledFeaturesForUnity))
                    return true;
                if (AnyEnabledInGroup(_enabledFeaturesForUser))
                    return true;
                return false;
            }
        }

        /// <summary>
        /// This adds to whatever the sets already hold rather than replacing it. Calling it after
        /// the argument-taking constructor therefore merges both sources.
        /// </summary>
        public void PopulateFromOptions()
        {
            PopulateGroup(_enabledFeatures, LinkerOptions.EnableFeature);
            PopulateGroup(_enabledFeaturesForCore, LinkerOptions.EnableFeatureForCore);
            PopulateGroup(_enabledFeaturesForUnity, LinkerOptions.EnableFeatureForUnity);
            PopulateGroup(_enabledFeaturesForUser, LinkerOptions.EnableFeatureForUser);
        }

        public bool IsEnabledForCore(Feature feature) => IsEnabledForGroup(_enabledFeaturesForCore, feature);

        public bool IsEnabledForUser(Feature feature) => IsEnabledForGroup(_enabledFeaturesForUser, feature);

        public bool IsEnabledForUnity(Feature feature) => IsEnabledForGroup(_enabledFeaturesForUnity, feature);

        /// <summary>
        /// Only checks for enablement for all
        /// </summary>
        public bool IsEnabledForAll(Feature feature)
        {
            if (_enabledFeatures.Contains(Feature.All))
                return true;
            return _enabledFeatures.Contains(feature);
        }

        /// <summary>
        /// Checks for enablement for all, and others
        /// </summary>
        public bool IsEnabledForAny(Feature feature)
        {
            if (IsEnabledForAll(feature) || IsEnabledForCore(feature) ||
                IsEnabledForUnity(feature) || IsEnabledForUser(feature))
                return true;

            return false;
        }

        public bool IsEnabledFor(Feature feature, MethodDefinition method)
        {
            // Core is tested before Unity, so an assembly that passes both tests is treated as
            // core. Anything that is neither falls to the user set.
            if (method.IsDefinedInCore()) return IsEnabledForCore(feature);
            if (method.IsDefinedInUnity()) return IsEnabledForUnity(feature);
            return IsEnabledForUser(feature);
        }

        public bool AnyEnabledFor(MethodDefinition method)
        {
            // Any entry in the global set counts, even one for an unrelated feature. Once anything
            // is enabled globally, this reports true for every method.
            if (_enabledFeatures.Count > 0)
                return true;

            if (method.IsDefinedInCore())
                return _enabledFeaturesForCore.Count > 0;

            if (method.IsDefinedInUnity())
                return _enabledFeaturesForUnity.Count > 0;

            return _enabledFeaturesForUser.Count > 0;
        }

        public bool AnyEnabledFor(AssemblyDefinition assembly)
        {
            if (_enabledFeatures.Count > 0)
                return true;

            // Uses the same core-before-Unity order as the method overload, so both overloads
            // classify an assembly the same way.
            if (assembly.IsCore())
                return _enabledFeaturesForCore.Count > 0;

            if (assembly.IsUnity())
                return _enabledFeaturesForUnity.Count > 0;

            return _enabledFeaturesForUser.Count > 0;
        }

        private bool IsEnabledForGroup(HashSet<Feature> group, Feature feature)
        {
            // The checks run in order: All in this group, then the global set (which also honours
            // All), then the feature itself. Enabling X globally therefore makes
            // IsEnabledForCore(X) true.
            if (group.Contains(Feature.All))
                return true;

            if (IsEnabledForAll(feature))
                return true;

            return group.Contains(feature);
        }

        private static void PopulateGroup(HashSet<Feature> group, IEnumerable<Feature> values)
        {
            // Null sequences are ignored, and repeated values collapse in the set, so a feature
            // passed twice is stored once.
            if (values != null)
            {
                foreach (var value in values)
                    group.Add(value);
            }
        }

        private static bool AnyEnabledInGroup(HashSet<Feature> group) => group != null && group.Count > 0;
    }
}
