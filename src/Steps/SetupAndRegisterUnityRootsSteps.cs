/*
 * Uses the configured root strategy to decide which resolution steps to insert into the linker
 * pipeline and which assemblies to root, before those steps run. The root assemblies come from the
 * constructor's paths and are split into core and non-core sets. Each strategy handles the
 * non-core assemblies in its own way. Core assemblies are always rooted by a
 * ResolveFromAssemblyStep placed before LoadReferencesStep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using NiceIO;
using AlreTro.Steps.Resolution;

namespace AlreTro.Steps
{
	public class SetupAndRegisterUnityRootsSteps : BaseUnityStep
	{
		private readonly NPath[] _unityRootAssemblyPaths;

		public SetupAndRegisterUnityRootsSteps(NPath[] unityRootAssemblyPaths) => _unityRootAssemblyPaths = unityRootAssemblyPaths;

		protected override void Process()
		{
			// Has to be partially done early: The resolution step of unused features requires us to already have settled
			// on the assembly action for each module, and this determination of the unityroot requires that to some extent.
			switch (Context.UnityRootStrategy)
			{
				// Roots every non-core assembly whole and also resolves from all user
				// MonoBehaviours.
				case UnityRootResolutionStrategy.UltraConservative:
					ProcessForUltraConservative();
					break;
				// Sets non-core assemblies to Link and marks only their entry points, instead of
				// rooting them whole.
				case UnityRootResolutionStrategy.LessConservative:
					ProcessForLessConservative();
					break;
				case UnityRootResolutionStrategy.RootMonoBehaviours:
					ProcessForMonoBehaviours();
					break;
				default:
					throw new ArgumentException($"Unhandled strategy : {Context.UnityRootStrategy}");
			}

			ProcessClassLibraryAssemblies();
		}

		private IEnumerable<AssemblyDefinition> GetCoreAssemblies() => GetAssemblies().Where(a => AssemblyUtils.IsCore(a));

		private IEnumerable<AssemblyDefinition> GetNonCoreAssemblies() => GetAssemblies().Where(a => !AssemblyUtils.IsCore(a));

		private IEnumerable<AssemblyDefinition> GetAssemblies()
		{
			// Lazy: each enumeration by a caller resolves the paths again, and null paths yield no
			// assemblies.
			if (_unityRootAssemblyPaths != null)
			{
				foreach (var assemblyPath in _unityRootAssemblyPaths)
				{
					yield return ResolvePath(assemblyPath);
				}
			}
		}

		private void ProcessClassLibraryAssemblies()
		{
			foreach (var a in GetCoreAssemblies())
			{
				Context.Pipeline.AddStepBefore(typeof(LoadReferencesStep), new ResolveFromAssemblyStep(a));
			}
		}

		private void ProcessForUltraConservative()
		{
			AddStepToStartOfResolvePhase(new ResolveMonoBehaviourItselfStep());

			foreach (var a in GetNonCoreAssemblies())
				Context.Pipeline.AddStepBefore(typeof(LoadReferencesStep), new ResolveFromAssemblyStep(a));
			AddStepToStartOfResolvePhase(new ResolveFromAllUserMonoBehaviours());
		}

		private void ProcessForLessConservative()
		{
			AddStepToStartOfResolvePhase(new ResolveMonoBehaviourItselfStep());

			foreach (var a in GetNonCoreAssemblies())
			{
				Context.Annotations.SetAction(a, AssemblyAction.Link);
				MarkEntryPointIfPresent(a);
			}

			AddStepToStartOfResolvePhase(new ResolveFromAllUserMonoBehaviours());
		}

		private void ProcessForMonoBehaviours()
		{
			AddStepToStartOfResolvePhase(new ResolveMonoBehaviourItselfStep());

			// One set is passed to every ResolveFromMonoBehaviours step created below.
			var resolved = new HashSet<TypeDefinition>();

			foreach (var a in GetNonCoreAssemblies())
			{
				Context.Annotations.SetAction(a, AssemblyAction.Link);
				MarkEntryPointIfPresent(a);
				AddStepToStartOfResolvePhase(new ResolveFromMonoBehaviours(a, resolved));
			}
		}

		private void MarkEntryPointIfPresent(AssemblyDefinition assembly)
		{
			var entryPoint = assembly.EntryPoint;
			if (entryPoint == null)
				return;

			Annotations.Mark(entryPoint.DeclaringType);
			Annotations.Mark(entryPoint);
			// ForceParse makes the linker process the entry point's body, so the code it uses gets
			// marked as well.
			Annotations.SetAction(entryPoint, MethodAction.ForceParse);
		}

		private void AddStepToStartOfResolvePhase(IStep newStep)
		{
			Context.Pipeline.AddStepBefore(typeof(ResolveFromPreserveAttribute), newStep);
		}

		private AssemblyDefinition ResolvePath(NPath assemblyPath)
		{
			// An absolute path resolves the file directly; a bare file name such as Foo.dll
			// resolves by the assembly name Foo; a deeper relative path such as lib/Foo.dll
			// throws.
			if (!assemblyPath.IsRelative)
				return Context.Resolve(assemblyPath.ToString());

			if (assemblyPath.Depth == 1)
				return Context.Resolve(new AssemblyNameReference(assemblyPath.FileNameWithoutExtension, null));

			throw new NotImplementedException($"Resolving a relative path has not been implemented : {assemblyPath}");
		}
	}
}
