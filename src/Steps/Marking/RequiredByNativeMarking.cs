/*
 * In the final processing pass, this walks every provider that the annotations list as
 * RequiredByNative. It skips providers already marked and marks the rest by kind, but only when
 * the provider's module is already marked. Fields and properties can be switched off by a context
 * flag. A property also brings its accessors, and a method can optionally bring all its overloads.
 * Events, modules, assemblies and any other provider kind throw, which ends the pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Portability;

namespace AlreTro.Steps.Marking
{
    public class RequiredByNativeMarking : BaseMarkStepExtension
    {
        public RequiredByNativeMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        /// <summary>
        /// Entries are only ever added. This keeps a property and its accessors from being marked
        /// twice by repeated entries or by a later call on the same instance.
        /// </summary>
        readonly HashSet<PropertyDefinition> _markedProperties = new HashSet<PropertyDefinition>();

        public override void DoAdditionalProcessing()
        {
            foreach (var provider in Annotations.RequiredByNative)
            {
                // Providers that are already marked are skipped, so no trace scope or mark is
                // created for them.
                if (Annotations.IsMarked(provider))
                    continue;

                // Every mark made for this provider is traced under this label. The using block
                // pops the scope even when a branch continues.
                using (Tracer.PushScoped($"RequiredByNative : {provider}"))
                {
                    FieldDefinition field;
                    PropertyDefinition property;
                    MethodDefinition method;
                    TypeDefinition type;
                    // The casts are tried in a fixed order: field, property, event, method, type.
                    // The first that succeeds decides the branch.
                    if ((field = provider as FieldDefinition) != null)
                    {
                        // continue skips only this provider. The remaining entries are still
                        // processed.
                        if (Context.DisableRequiredByNativeForFieldsAndProperties)
                            continue;

                        // A provider whose module is not marked stays unmarked, so the attribute
                        // alone never pulls in a module.
                        if (Annotations.IsMarked(field.Module))
                            MarkField(field);
                    }
                    else if ((property = provider as PropertyDefinition) != null)
                    {
                        if (Context.DisableRequiredByNativeForFieldsAndProperties)
                            continue;
                        if (Annotations.IsMarked(property.Module) && !_markedProperties.Contains(property))
                        {
                            _markedProperties.Add(property);
                            MarkProperty(property);
                            // The IfNotNull helper is used because a property may lack either a
                            // getter or a setter.
                            MarkMethodIfNotNull(property.GetMethod);
                            MarkMethodIfNotNull(property.SetMethod);
                        }
                    }
                    else if (provider is EventDefinition)
                    {
                        // Throwing here ends the whole pass, and no later providers are processed.
                        throw new NotSupportedException("RequiredByNativeCodeAttribute is not supported on events");
                    }
                    else if ((method = provider as MethodDefinition) != null)
                    {
                        if (Annotations.IsMarked(method.Module))
                        {
                            MarkMethod(method);

                            if (Context.KeepOverloadsOfRequiredByNative)
                            {
                                // The overloads are materialized so that emptiness can be checked.
                                // The nested trace scope is opened only when at least one overload
                                // exists.
                                var overloads = method.Overloads().ToArray();
                                if (overloads.Length > 0)
                                {
                                    using (Tracer.PushScoped($"RequiredByNative Overload : {provider}"))
                                    {
                                        foreach (var overloadedMethod in overloads)
                                            MarkMethod(overloadedMethod);
                                    }
                                }
                            }
                        }
                    }
                    else if ((type = provider as TypeDefinition) != null)
                    {
                        // Types follow the same rule as the others: marked only when their module
                        // is already marked.
                        if (Annotations.IsMarked(type.Module))
                            MarkType(type);
                    }
                    else if (provider is ModuleDefinition)
                        throw new NotSupportedException("RequiredByNativeCodeAttribute is not supported on modules");
                    else if (provider is AssemblyDefinition)
                        throw new NotSupportedException("RequiredByNativeCodeAttribute is not supported on assemblies");
                    else
                        throw new InvalidOperationException($"Unhandled ICustomAttributeProvider type during RequiredByNativeCodeAttribute processing : {provider}");
                }
            }
        }
    }
}
