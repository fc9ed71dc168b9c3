/*
 * Extends the linker's annotation store with three Unity records, each kept in its own collection:
 * a stub action per method, members required by native code, and Windows Runtime interfaces
 * flagged as overridable. A provider never given a stub action reports StubAction.None, and a
 * later SetStubbed on the same method replaces the earlier action.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Linker;
using Unity.IL2CPP.Common;

namespace AlreTro
{
    public class UnityAnnotationStore : AnnotationStore
    {
        private readonly Dictionary<IMetadataTokenProvider, StubAction> _stubbed = new Dictionary<IMetadataTokenProvider, StubAction>();
        private readonly HashSet<ICustomAttributeProvider> _requiredByNative = new HashSet<ICustomAttributeProvider>();
        private readonly HashSet<TypeDefinition> _overridableWindowsRuntimeInterfaces = new HashSet<TypeDefinition>();

        public UnityAnnotationStore(UnityLinkContext context) : base(context)
        {
        }

        /// <summary>
        /// Exposes the live dictionary as a sequence, so calling SetStubbed while a caller
        /// enumerates it throws InvalidOperationException.
        /// </summary>
        public IEnumerable<KeyValuePair<IMetadataTokenProvider, StubAction>> StubbedTokens => _stubbed;

        public IEnumerable<ICustomAttributeProvider> RequiredByNative => _requiredByNative;

        /// <summary>
        /// Copies MarkedItems into a new set on each access, so the result is a snapshot that later
        /// marks do not change, and each access costs a full copy.
        /// </summary>
        public ReadOnlyHashSet<IMetadataTokenProvider> Marked => new ReadOnlyHashSet<IMetadataTokenProvider>(new HashSet<IMetadataTokenProvider>(MarkedItems));

        public StubAction GetStubAction(IMetadataTokenProvider provider)
        {
            return _stubbed.TryGetValue(provider, out var action) ? action : StubAction.None;
        }

        public void SetStubbed(MethodDefinition method, StubAction action)
        {
            _stubbed[method] = action;
        }

        public void AddRequiredByNative(ICustomAttributeProvider provider)
        {
            _requiredByNative.Add(provider);
        }

        public void AddOverridableWindowsRuntimeInterface(TypeDefinition type)
        {
            _overridableWindowsRuntimeInterfaces.Add(type);
        }

        public bool IsOverridableWindowsRuntimeInterface(TypeDefinition type)
        {
            return _overridableWindowsRuntimeInterfaces.Contains(type);
        }
    }
}
