using Mono.Cecil;
using System;
using System.Collections.Generic;
using Unity.IL2CPP;
using Unity.Options;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using AlreTro.Steps.Marking;
using AlreTro.Steps.Resolution;

namespace AlreTro.Steps
{
	/// <summary>
	/// Marking step with Unity-specific rules. Each hook is forwarded to every extension in list
	/// order.
	/// </summary>
	public class UnityMarkStep : MarkStep, IMarkStepCallbacks
	{
		public UnityMarkStep()
		{
		}

		private readonly List<BaseMarkStepExtension> _extensions = new List<BaseMarkStepExtension>();

		public UnityLinkContext Context => (UnityLinkContext)_context;
		public UnityAnnotationStore Annotations { get { return (UnityAnnotationStore)_context.Annotations; } }
		public UnityTracer Tracer => Context.Tracer;

		private void InitializeExtensions()
		{
			// The list is rebuilt on each Process so the extensions bind to the current context.
			// The order of additions is the order in which hooks run.
			_extensions.Clear();

			_extensions.Add(new UnresolvedStubMarking(this));
			_extensions.Add(new MonoBehaviourMarking(this));
			_extensions.Add(new ClassLibraryMarking(this));
			// Members needed by native code are marked through this extension only when stripping
			// is on. Otherwise the resolve step has already marked them.
			if (Context.EnableEngineModuleStripping)
				_extensions.Add(new RequiredByNativeMarking(this));
			_extensions.Add(new ComMarking(this));
			_extensions.Add(new WindowsRuntimeMarking(this));
			_extensions.Add(new PrimitiveMarking(this));
		}

		protected override void MarkMethods(TypeDefinition type)
		{
			using (Tracer.PushScoped(type))
			{
				base.MarkMethods(type);

				// For an interface, the methods of the interfaces it extends are marked as well.
				if (type.IsInterface)
				{
					foreach (var impl in type.Interfaces)
					{
						var td = ResolveTypeDefinition(impl.InterfaceType);
						if (td != null)
							MarkMethods(td);
					}
				}
			}
		}

		protected override bool ShouldParseMethodBody(MethodDefinition method)
		{
			// Force never parses the body. IfNotUsed parses only once the method has been marked.
			// Any unknown value throws.
			switch (Annotations.GetStubAction(method))
			{
				case StubAction.Force:
					return false;
				case StubAction.IfNotUsed:
					if (!Annotations.IsMarked(method))
						return false;
					break; // fall through to base processing
				case StubAction.None:
					break; // fall through to base processing
				default:
					throw new ArgumentException($"Unhandled {nameof(StubAction)} value of {Annotations.GetStubAction(method)}");
			}

			return base.ShouldParseMethodBody(method);
		}

		protected override void DoAdditionalProcessing()
		{
			foreach (var ext in _extensions)
				ext.DoAdditionalProcessing();
		}

		protected override void DoAdditionalTypeProcessing(TypeDefinition type)
		{
			foreach (var ext in _extensions)
				ext.DoAdditionalTypeProcessing(type);
		}

		protected override void DoAdditionalMethodProcessing(MethodDefinition method)
		{
			foreach (var ext in _extensions)
				ext.DoAdditionalMethodProcessing(method);
		}

		protected override void HandleUnresolvedType(TypeReference reference)
		{
			foreach (var ext in _extensions)
				ext.HandleUnresolvedType(reference);
		}

		protected override void HandleUnresolvedMethod(MethodReference reference)
		{
			foreach (var ext in _extensions)
				ext.HandleUnresolvedMethod(reference);
		}

		protected override void ProcessMethod(MethodDefinition method)
		{
			foreach (var ext in _extensions)
				ext.ProcessMethod(method);

			base.ProcessMethod(method);
		}

		public override void Process(LinkContext context)
		{
			// The tracer frame for this step is removed while marking runs and pushed back
			// afterwards.
			context.Tracer.Pop();
			_context = context;
			InitializeExtensions();
			base.Process(context);
			context.Tracer.Push(this, true);
		}

		protected override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider)
		{
			// This check comes first, so the KeepLinkTimeAttributes setting decides link-time
			// attributes before any later rule could keep them.
			if (Utilities.IsLinkTimeAttribute(ca))
				return Context.KeepLinkTimeAttributes;

			if (Utilities.IsWindowsRuntimeAttribute(ca))
				return true;

			if (Context.DotnetRuntime == DotnetRuntime.Il2Cpp)
			{
				// Always preserve the SetOption attribute
				if (CompilerServicesSupport.IsSetOptionAttribute(ca))
					return true;

				if (_context.KeepUsedAttributeTypesOnly)
				{
					// Under IL2CPP, when only used attribute types are kept, ContextStatic is
					// dropped.
					if (ca.AttributeType.FullName == "System.ContextStaticAttribute")
						return false;
				}
			}

			// Matching is by simple name, so a MonoPInvokeCallbackAttribute in any namespace is
			// kept.
			if (ca.AttributeType.Name == "MonoPInvokeCallbackAttribute")
				return true;

			return base.ShouldMarkCustomAttribute(ca, provider);
		}

		protected override bool ShouldMarkTopLevelCustomAttribute(AttributeProviderPair app, MethodDefinition resolvedConstructor)
		{
			var type = app.Attribute.AttributeType;
			// Preserve attributes are never kept as top-level attributes, while engine module
			// attributes always are.
			if (ResolveFromPreserveAttribute.IsPreserveAttribute(type))
				return false;

			if (AssemblyUtils.IsUnityEngineModuleAttributeType(type))
				return true;

			return base.ShouldMarkTopLevelCustomAttribute(app, resolvedConstructor);
		}

		protected override void MarkThingsUsedViaReflection(MethodBody body)
		{
			// Reflection calls in this one type are not used to find things to mark.
			if (body.Method.DeclaringType.Namespace == "UnityEngine.UI" && body.Method.DeclaringType.Name == "ReflectionMethodsCache")
				return;

			base.MarkThingsUsedViaReflection(body);
		}

		#region IMarkStepCallbacks implementation
		void IMarkStepCallbacks.MarkCustomAttribute(CustomAttribute attribute)
		{
			MarkCustomAttribute(attribute);
		}

		void IMarkStepCallbacks.MarkMethod(MethodReference method)
		{
			MarkMethod(method);
		}

		void IMarkStepCallbacks.MarkType(TypeReference type)
		{
			MarkType(type);
		}

		void IMarkStepCallbacks.MarkMethods(TypeDefinition type)
		{
			MarkMethods(type);
		}

		void IMarkStepCallbacks.MarkField(FieldReference reference)
		{
			MarkField(reference);
		}

		void IMarkStepCallbacks.MarkProperty(PropertyDefinition prop)
		{
			MarkProperty(prop);
		}

		void IMarkStepCallbacks.MarkDefaultConstructor(TypeDefinition type)
		{
			MarkDefaultConstructor(type);
		}

		void IMarkStepCallbacks.MarkMethodIfNotNull(MethodReference method)
		{
			// Unlike MarkMethod, a null method is accepted here and ignored.
			if (method == null)
				return;
			MarkMethod(method);
		}

		void IMarkStepCallbacks.HandleUnresolvedType(TypeReference reference)
		{
			HandleUnresolvedType(reference);
		}

		void IMarkStepCallbacks.HandleUnresolvedMethod(MethodReference reference)
		{
			HandleUnresolvedMethod(reference);
		}

		TypeDefinition IMarkStepCallbacks.ResolveTypeDefinition(TypeReference type)
		{
			return ResolveTypeDefinition(type);
		}

		#endregion
	} // end of UnityMarkStep
} // end of AlreTro.Steps
