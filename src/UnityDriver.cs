/*
 * Command-line entry for the linker. RunDriver parses the options and turns every failure into
 * exit code 1. Run builds the step pipeline from the options and processes it against a Unity link
 * context. SetupContext runs before any step is appended, because Run reads the Features and
 * Architecture it fills. After the pipeline, the tracer is finished, and the final report and
 * optional output snapshot are produced outside the pipeline, after every step including custom
 * ones.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml.XPath;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.Options;
using AlreTro.Logging;
using AlreTro.Modification;
using AlreTro.Steps;
using AlreTro.Steps.Diagnostic;
using AlreTro.Steps.Diagnostic.Reports;
using AlreTro.Steps.Modification;
using AlreTro.Steps.Resolution;

namespace AlreTro
{
    public class UnityDriver
    {
        private readonly string[] _args;

        public UnityDriver(string[] args) => _args = args;

        public int RunDriver()
        {
            try
            {
                // InitAndSetup returning false without throwing ends the run: exit code 0 when
                // help was asked for or no arguments were given, otherwise 1.
                if (!LinkerOptions.InitAndSetup(_args))
                    return OptionsParser.HelpRequested(_args) || _args.Length == 0 ? 0 : 1;
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException)
            {
                // Option errors print only their message, without a stack trace.
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            // A version request prints the assembly version and exits before the startup pause or
            // any linking.
            if (LinkerOptions.Version)
            {
                Console.WriteLine($"AlreTro {typeof(UnityDriver).Assembly.GetName().Version}");
                return 0;
            }

            Pauser.StartupPauseIfEnabled();
            try
            {
                Run();
                return 0;
            }
            catch (Exception e) when (e is ArgumentException || e is AssemblyResolutionException || e is XmlResolutionException || e is StrippingResolutionException)
            {
                // Expected failures from bad arguments, assembly or XML resolution, or stripping
                // resolution print only their message.
                Console.Error.WriteLine($"Error: {e.Message}");
                return 1;
            }
            catch (Exception e)
            {
                // Any other exception prints in full, with its type and stack trace.
                Console.Error.WriteLine($"Error: {e}");
                return 1;
            }
            finally
            {
                // Runs on every exit after the startup pause, including both error paths.
                Pauser.ExitPauseIfEnabled();
            }
        }

        private void Run()
        {
            var pipeline = new Pipeline();
            // The same resolver goes to the context and to SetupContext, so the search directories
            // set there apply to all resolution during the pipeline.
            var resolver = new UnityAssemblyResolver();
            var context = new UnityLinkContext(pipeline, resolver, new TypeReferenceEqualityComparer(), new MethodReferenceComparer());
            SetupContext(context, resolver);

            // Steps run in append order: early report, explicit inputs, Unity roots and engine
            // setup, reference and I18n loading, XML and attribute resolution, optional code
            // modification, then mark, stub, sweep and output.
            pipeline.AppendStep(new EarlyReportGenerationStep(_args));
            // Each of these option lists may be null when not given, so an empty fallback stands
            // in and nothing is appended.
            foreach (var assembly in LinkerOptions.IncludeAssembly ?? new NPath[0])
                pipeline.AppendStep(new ResolveFromAssemblyStep(assembly.ToString()));
            foreach (var assembly in LinkerOptions.IncludePublicAssembly ?? new NPath[0])
                pipeline.AppendStep(new ResolveFromAssemblyStep(assembly.ToString(), true));
            foreach (var xml in LinkerOptions.IncludeLinkXml ?? Enumerable.Empty<NPath>())
                pipeline.AppendStep(new UnityResolveFromXmlStep(xml.ToString()));
            foreach (var xapi in LinkerOptions.IncludeXApi ?? new string[0])
                pipeline.AppendStep(new ResolveFromXApiStep(new XPathDocument(xapi)));
            pipeline.AppendStep(new SetupAndRegisterUnityRootsSteps(LinkerOptions.IncludeUnityRootAssembly));
            pipeline.AppendStep(new SetupAndRegisterUnityEngineSteps());
            if (LinkerOptions.Aggressive)
                pipeline.AppendStep(new WindowsRuntimeAggressiveModeSupportStep());
            pipeline.AppendStep(new LoadReferencesStep());
            pipeline.AppendStep(new LoadI18nAssemblies(ParseI18n(LinkerOptions.I18n)));
            // This step inserts further XML steps before ResolveFromPreserveAttribute, which is
            // appended after it, so descriptor XML is resolved ahead of attribute resolution.
            pipeline.AppendStep(new ResolveFromDescriptorDirectoriesStep());
            if (!LinkerOptions.DisableEmbeddedLinkXml)
                pipeline.AppendStep(new UnityBlacklistStep());
            if (LinkerOptions.EnableSnapshot)
                pipeline.AppendStep(new CaptureInputSnapshot());
            pipeline.AppendStep(new ResolveFromPreserveAttribute());
            pipeline.AppendStep(new TypeMapStep());
            pipeline.AppendStep(new BeforeMarkReportGenerationStep());
            // Modification runs only if some feature is enabled and always before UnityMarkStep,
            // so marking sees the modified method bodies.
            if (context.Features.AnyEnabled)
                pipeline.AppendStep(new ModificationStep(CreateModificationPipeline(context)));
            pipeline.AppendStep(new UnityMarkStep());
            pipeline.AppendStep(new StubifyStep());
            pipeline.AppendStep(new UnitySweepStep());
            if (LinkerOptions.StripSecurity)
                pipeline.AppendStep(new RemoveSecurityStep());
            if (!LinkerOptions.DisableRegenGuid)
                pipeline.AppendStep(new RegenerateGuidStep());
            if (LinkerOptions.SkipUnresolved)
                pipeline.AppendStep(new AddUnresolvedStubsStep());
            pipeline.AppendStep(new UnityOutputStep());
            // Custom steps are added after every built-in step is appended, so a +/- target may
            // name any of them; without a target each lands before UnityOutputStep.
            foreach (var customStep in LinkerOptions.CustomStep ?? new string[0])
                AddCustomStep(pipeline, customStep);

            pipeline.Process(context);

            // The report and output snapshot run after pipeline.Process returns, not as pipeline
            // steps.
            context.Tracer.Finish();
            new ReportGenerationStep().Process(context);
            if (LinkerOptions.EnableSnapshot)
                new CaptureOutputSnapshot().Process(context);
        }

        private static void SetupContext(UnityLinkContext context, UnityAssemblyResolver resolver)
        {
            // Without an Out option, output goes to a directory named output relative to the
            // working directory.
            context.OutputDirectory = (LinkerOptions.Out ?? "output".ToNPath()).ToString();
            context.CoreAction = LinkerOptions.CoreAction;
            foreach (var action in LinkerOptions.AdditionalAction ?? new string[0])
            {
                // Each entry is ACTION,ASSEMBLY: link,Foo sets Actions["Foo"] to
                // AssemblyAction.Link. The action name is case-insensitive, and a later entry for
                // the same assembly overwrites an earlier one. An unknown action makes Enum.Parse
                // throw ArgumentException, which RunDriver prints as a plain error.
                var parts = action.Split(',');
                if (parts.Length != 2)
                    throw new ArgumentException($"Expected ACTION,ASSEMBLY for {LinkerOptions.NameFor("AdditionalAction")} but got `{action}`");
                context.Actions[parts[1]] = (AssemblyAction)Enum.Parse(typeof(AssemblyAction), parts[0], true);
            }
            foreach (var parameter in LinkerOptions.Parameter ?? new string[0])
            {
                // Splits on the first '=' only, so a=b=c sets key a to b=c; "a=" gives an empty
                // value, while a missing '=' throws.
                var index = parameter.IndexOf('=');
                if (index < 0)
                    throw new ArgumentException($"Expected KEY=VALUE for {LinkerOptions.NameFor("Parameter")} but got `{parameter}`");
                context.SetParameter(parameter.Substring(0, index), parameter.Substring(index + 1));
            }

            // Defaults are removed before explicit directories are added, so "." or "bin" given as
            // a SearchDirectory is still searched.
            if (LinkerOptions.NoDefaultSearchDirs)
            {
                resolver.RemoveSearchDirectory(".");
                resolver.RemoveSearchDirectory("bin");
            }
            foreach (var directory in LinkerOptions.SearchDirectory ?? Enumerable.Empty<NPath>())
                resolver.AddSearchDirectory(directory.ToString());
            // Stays null when no descriptor directory was given.
            context.DescriptorDirectories = LinkerOptions.DescriptorDirectory?.ToArray();

            context.LinkSymbols = LinkerOptions.LinkSymbols;
            context.KeepTypeForwarderOnlyAssemblies = !LinkerOptions.DisableKeepFacades;
            context.KeepMembersForDebugger = LinkerOptions.KeepDebugMembers;
            context.KeepUsedAttributeTypesOnly = LinkerOptions.UsedAttrsOnly;
            context.IgnoreUnresolved = LinkerOptions.SkipUnresolved;
            context.StripResources = !LinkerOptions.DisableStripResources;
            context.EnableReducedTracing = LinkerOptions.ReducedTracing;
            // Never null: an empty array stands in when no feature is excluded.
            context.ExcludedFeatures = LinkerOptions.DisablePreserveFeature?.ToArray() ?? new string[0];

            context.DotnetRuntime = LinkerOptions.Dotnetruntime;
            context.DotnetProfile = LinkerOptions.Dotnetprofile;
            context.Architecture = LinkerOptions.Architecture;
            context.Platform = LinkerOptions.Platform;
            context.EnableEngineModuleStripping = LinkerOptions.EnableEngineModuleStripping;
            context.DisableEngineModuleSupport = LinkerOptions.DisableEngineModuleSupport;
            context.KeepOverloadsOfRequiredByNative = LinkerOptions.KeepOverloadsOfRequiredByNative;
            context.DisableRequiredByNativeForFieldsAndProperties = LinkerOptions.DisableRequiredByNativeForFieldsAndProperties;
            context.IncludeUnityEngine = LinkerOptions.IncludeUnityEngine;
            context.NoSweepMode = LinkerOptions.NoSweep;
            context.KeepLinkTimeAttributes = LinkerOptions.KeepLinkTimeAttributes;
            context.UnityRootStrategy = LinkerOptions.UnityRootStrategy;

            // The diagnostics directory is created before the diagnostic logger that writes there;
            // without reports, messages go to the console.
            if (LinkerOptions.EnableReport)
            {
                context.DiagnosticsOutputDirectory.EnsureDirectoryExists();
                context.Logger = new DiagnosticLogger(context);
            }
            else
                context.Logger = new ConsoleLogger();

            // Must follow the option reads above; Run then checks Features.AnyEnabled to decide on
            // the modification step.
            context.Features.PopulateFromOptions();

            if (LinkerOptions.EnableSnapshot)
                context.SetupSnapshotOutput(LinkerOptions.SnapshotOut);

            // Tracing starts for either reports or dependency dumps; without an explicit file it
            // writes linker-dependencies.xml.gz in the output directory, which is why
            // OutputDirectory is set first.
            if (LinkerOptions.EnableReport || LinkerOptions.DumpDependencies)
                context.Tracer.Start(LinkerOptions.DependenciesFile?.ToNPath() ?? context.OutputDirectory.ToNPath().Combine("linker-dependencies.xml.gz"));
        }

        private static I18nAssemblies ParseI18n(string value)
        {
            // Null or empty selects all I18n assemblies. Otherwise each comma-separated name is
            // trimmed, parsed case-insensitively and OR-ed in: "West, CJK" gives West | CJK. An
            // unknown name throws ArgumentException.
            if (string.IsNullOrEmpty(value))
                return I18nAssemblies.All;

            return value.Split(',').Aggregate(I18nAssemblies.None, (assemblies, name) => assemblies | (I18nAssemblies)Enum.Parse(typeof(I18nAssemblies), name.Trim(), true));
        }

        private static ModificationPipeline CreateModificationPipeline(UnityLinkContext context)
        {
            var pipeline = new ModificationPipeline();
            // Every modification step, in the order they run
            var stepTypes = new[]
            {
                typeof(InlineDeterminableCallsStep), typeof(ConstantCompareReductionStep), typeof(EmptyNonReturningMethodRemovalStep),
                typeof(EmptyScopeRemovalStep), typeof(InlineGettersStep), typeof(InlineSettersStep), typeof(UnreachableBranchRemovalStep),
                typeof(ArchitectureFixingStep), typeof(CleanupEmptyBranchesStep), typeof(CleanupStrandedUnusedStoresStep), typeof(CleanupUnusedLocalsStep)
            };
            foreach (var stepType in stepTypes)
            {
                // ArchitectureFixingStep is left out when no architecture was given; every other
                // step is always appended.
                if (stepType == typeof(ArchitectureFixingStep) && context.Architecture == null)
                    continue;
                // The true argument lets a non-public parameterless constructor be used; a step
                // type without one makes this throw.
                pipeline.AppendStep((BaseMethodModificationStep)Activator.CreateInstance(stepType, true));
            }

            return pipeline;
        }

        // [+|-STEPNAME:]TYPE[,ASSEMBLY]: after (+) or before (-) the named step, else right before the output step
        private static void AddCustomStep(Pipeline pipeline, string value)
        {
            string target = null;
            var after = value.StartsWith("+");
            if (after || value.StartsWith("-"))
            {
                // A +/- prefix needs a colon, and the step name is what lies between them:
                // "-UnityMarkStep:Ns.MyStep,steps.dll" gives target UnityMarkStep, placed before
                // it, with type Ns.MyStep loaded from steps.dll.
                var colon = value.IndexOf(':');
                if (colon < 0)
                    throw new ArgumentException($"Expected [+|-STEPNAME:]TYPE[,ASSEMBLY] for {LinkerOptions.NameFor("CustomStep")} but got `{value}`");
                target = value.Substring(1, colon - 1);
                value = value.Substring(colon + 1);
            }

            // Splits at the first comma only, so anything after it is taken as the assembly path;
            // without a comma the type is looked up in this linker's own assembly.
            var parts = value.Split(new[] { ',' }, 2);
            var assembly = parts.Length == 2 ? Assembly.LoadFrom(parts[1].Trim()) : typeof(UnityDriver).Assembly;
            var type = assembly.GetType(parts[0].Trim());
            // Assembly.GetType returns null for an unknown name, so this check turns it into an
            // ArgumentException.
            if (type == null)
                throw new ArgumentException($"Unable to find the custom step type `{parts[0]}` in {assembly.GetName().Name}");
            var step = (IStep)Activator.CreateInstance(type, true);

            if (target == null)
            {
                pipeline.AddStepBefore(typeof(UnityOutputStep), step);
                return;
            }

            // Matches the target against each step's short or full type name and takes the first
            // match; an unknown name throws instead of the step being dropped.
            var targetType = pipeline.GetSteps().Select(s => s.GetType()).FirstOrDefault(t => t.Name == target || t.FullName == target);
            if (targetType == null)
                throw new ArgumentException($"Unable to find the step `{target}` in the pipeline");
            if (after)
                pipeline.AddStepAfter(targetType, step);
            else
                pipeline.AddStepBefore(targetType, step);
        }
    }
}
