// Stand-in for Unity's Unity.IL2CPP library (Unity.IL2CPP.ILPreProcessor.TypeResolver): written from its callers
// in src/, with only the members they use. Cecil has a TypeResolver of its own, but it is internal.
using Mono.Cecil;

namespace Unity.IL2CPP.ILPreProcessor
{
    public class TypeResolver
    {
        readonly IGenericInstance _typeInstance;
        readonly IGenericInstance _methodInstance;

        public TypeResolver(GenericInstanceType typeInstance, GenericInstanceMethod methodInstance)
        {
            _typeInstance = typeInstance;
            _methodInstance = methodInstance;
        }

        // Substitutes the generic arguments of the given declaring type instance and generic method instance.
        public static TypeResolver For(TypeReference typeReference, MethodReference methodReference = null)
        {
            return new TypeResolver(typeReference as GenericInstanceType, methodReference as GenericInstanceMethod);
        }

        public TypeReference Resolve(TypeReference typeReference)
        {
            if (typeReference == null || !typeReference.ContainsGenericParameter)
                return typeReference;

            switch (typeReference)
            {
                case GenericParameter parameter:
                {
                    var instance = parameter.Type == GenericParameterType.Type ? _typeInstance : _methodInstance;
                    if (instance == null || parameter.Position >= instance.GenericArguments.Count)
                        return parameter;
                    return instance.GenericArguments[parameter.Position];
                }
                case ArrayType array:
                {
                    var result = new ArrayType(Resolve(array.ElementType));
                    if (!array.IsVector)
                    {
                        result.Dimensions.Clear();
                        foreach (var dimension in array.Dimensions)
                            result.Dimensions.Add(dimension);
                    }
                    return result;
                }
                case ByReferenceType byReference:
                    return new ByReferenceType(Resolve(byReference.ElementType));
                case PointerType pointer:
                    return new PointerType(Resolve(pointer.ElementType));
                case PinnedType pinned:
                    return new PinnedType(Resolve(pinned.ElementType));
                case SentinelType sentinel:
                    return new SentinelType(Resolve(sentinel.ElementType));
                case RequiredModifierType required:
                    return new RequiredModifierType(Resolve(required.ModifierType), Resolve(required.ElementType));
                case OptionalModifierType optional:
                    return new OptionalModifierType(Resolve(optional.ModifierType), Resolve(optional.ElementType));
                case GenericInstanceType genericInstance:
                {
                    var result = new GenericInstanceType(genericInstance.ElementType);
                    foreach (var argument in genericInstance.GenericArguments)
                        result.GenericArguments.Add(Resolve(argument));
                    return result;
                }
                default:
                    return typeReference;
            }
        }
    }
}
