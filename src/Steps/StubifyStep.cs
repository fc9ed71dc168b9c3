using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Cecil.Cil;

namespace AlreTro.Steps
{
	/// <summary>
	/// Replaces the body of each link-xml stubbed method with a throw, unless it was marked,
	/// handled as Always, or preserved by its type.
	/// </summary>
	internal class StubifyStep : BaseUnityStep
	{
		private Dictionary<ModuleDefinition, MethodReference> _importedExceptionCtors;

		public StubifyStep()
		{
		}

		protected override void Process()
		{
			Initialize();
			ProcessStubbedMethods();
		}

		private void Initialize()
		{
			// The cache is reset on each run, so constructor references from an earlier run are
			// not reused.
			_importedExceptionCtors = new Dictionary<ModuleDefinition, MethodReference>();
		}

		private void ProcessStubbedMethods()
		{
			foreach (var stubbedToken in Annotations.StubbedTokens.Where(token => token.Key is MethodDefinition))
			{
				if (Annotations.IsMarked(stubbedToken.Key) && stubbedToken.Value == StubAction.IfNotUsed)
				{
					// if the method was marked, it will be processed normally
					// its marked status will get checked during the modification step
					continue;
				}

				if (stubbedToken.Value == StubAction.Always)
				{
					// already processed in AddStubsStep
					continue;
				}

				var stubMethod = (MethodDefinition)stubbedToken.Key;
				var effectivePreservation = GetFirstPreservation(stubMethod.DeclaringType);
				// A Methods or All preserve on the type, or on any enclosing type, keeps the real
				// body.
				if (effectivePreservation == TypePreserve.Methods || effectivePreservation == TypePreserve.All)
				{
					continue;
				}

				StubifyMethod(stubMethod);
			}
		}

		private void StubifyMethod(MethodDefinition method)
		{
			// Methods without a body are left as they are.
			if (method.HasBody)
			{
				// Immediately clear the body, to avoid walking a body we know will be replaced with a stub. We can
				// just reference ldnull + throw or something if a method doesn't return a value, but that gets much
				// more complicated and can/will greatly impact the performance of references discovery. We don't care
				// about trimming the internals of stubbed methods to the same degree, so we stub the method
				// immediately to avoid the extra pass of Mark/Sweep entirely.
				method.Body.Instructions.Clear();
				method.Body.ExceptionHandlers.Clear();
				method.Body.Variables.Clear();
				// Debug info is cleared as well, so no sequence point or scope entry refers to a
				// removed instruction or local.
				if (method.DebugInformation != null)
				{
					method.DebugInformation.SequencePoints.Clear();
					if (method.DebugInformation.Scope != null)
					{
						method.DebugInformation.Scope.Variables.Clear();
						method.DebugInformation.Scope.Constants.Clear();
						method.DebugInformation.Scope = null;
					}
				}

				var il = method.Body.GetILProcessor();
				method.Body.Instructions.Add(il.Create(OpCodes.Ldstr, "Error: called method that was explicitly stubbed by a link xml file"));
				// The stub body is: push the message, construct System.Exception from it, and
				// throw. No locals or return value are needed.
				method.Body.Instructions.Add(il.Create(OpCodes.Newobj, GetImportedExceptionCtor(method.DeclaringType)));
				method.Body.Instructions.Add(il.Create(OpCodes.Throw));
			}
		}

		private MethodReference GetImportedExceptionCtor(TypeDefinition type)
		{
			// One constructor reference is cached per module, because a reference must belong to
			// the module that uses it.
			if (_importedExceptionCtors.TryGetValue(type.Module, out var ctor))
				return ctor;

			var mscorlib = Context.Resolve(type.Module.TypeSystem.CoreLibrary);
			var exceptionDefinition = mscorlib.MainModule.GetType("System.Exception");
			if (exceptionDefinition == null)
				throw new InvalidOperationException($"Unable to resolve System.Exception in {mscorlib.Name.Name}");
			// System.Exception has only one single-parameter constructor, the string overload.
			var ctorDefinition = exceptionDefinition.Methods.First(m => m.Name == ".ctor" && m.Parameters.Count == 1);

			// Inside the core library itself, the definition is used directly without importing.
			if (ctorDefinition.DeclaringType.Module == type.Module)
			{
				_importedExceptionCtors.Add(type.Module, ctorDefinition);
				return ctorDefinition;
			}

			ctor = type.Module.ImportReference(ctorDefinition);
			_importedExceptionCtors.Add(type.Module, ctor);
			return ctor;
		}

		private TypePreserve GetFirstPreservation(TypeDefinition type)
		{
			if (Annotations.IsPreserved(type))
				return Annotations.GetPreserve(type);

			// The walk goes outward through declaring types. The first type with any preserve
			// setting wins, even if an outer type has a broader one.
			if (type.DeclaringType == null)
				return TypePreserve.Nothing;

			return GetFirstPreservation(type.DeclaringType);
		}
	}
}
