using Mono.Cecil;
using Mono.Linker;
using AlreTro.Steps.Resolution;
using MethodDefinition = Mono.Cecil.MethodDefinition;
using TypeDefinition = Mono.Cecil.TypeDefinition;

namespace AlreTro.Steps
{
	public class SetupAndRegisterUnityEngineSteps : BaseUnityStep
	{
		public SetupAndRegisterUnityEngineSteps()
		{
		}

		protected override void Process()
		{
			// We want to find out if UnityEngine is in the graph... so we try to resolve it.
			AssemblyDefinition assembly;
			// A missing UnityEngine, whether thrown or returned as null, means no Unity steps are
			// registered.
			try
			{
				assembly = Context.Resolve(new AssemblyNameReference("UnityEngine", null));
			}
			catch (AssemblyResolutionException)
			{
				return;
			}

			if (assembly == null)
				return;


			if (!Context.DisableEngineModuleSupport)
			{
				// Stripping needs exported types to follow.
				if (Context.EnableEngineModuleStripping && assembly.MainModule.HasExportedTypes)
				{
					// This is early enough that the MB <=> Editor links still work for EnableEngineModuleStripping
					Context.Pipeline.AddStepAfter(typeof(SetupAndRegisterUnityEngineSteps), new ResolveForEngineModuleStrippingEnabledStep(assembly));
				}
				else
				{
					Context.Pipeline.AddStepAfter(typeof(SetupAndRegisterUnityEngineSteps), new ResolveForEngineModuleStrippingDisabledStep(assembly));
				}
			}

			// Each AddStepAfter inserts directly after this step, so ResolveUnityEngine, added
			// last, runs ahead of the module resolve step added above.
			if (Context.IncludeUnityEngine)
				Context.Pipeline.AddStepAfter(typeof(SetupAndRegisterUnityEngineSteps), new ResolveUnityEngine(assembly));
		}
	}
}
