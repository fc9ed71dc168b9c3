/*
 * Base for linker steps that keep metadata by marking it in the context's annotations. Every
 * method marked through these helpers also gets the Parse action, including property accessors;
 * fields are only marked.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps.Resolution
{
    public abstract class BaseResolveStep : IStep
    {
        public abstract void Process(LinkContext context);

        /// <summary>
        /// MarkMethods, MarkMethodsIf and MarkProperties all come through here, so each of them
        /// sets MethodAction.Parse with the mark.
        /// </summary>
        protected void MarkMethod(LinkContext context, MethodDefinition method)
        {
            context.Annotations.Mark(method);
            context.Annotations.SetAction(method, MethodAction.Parse);
        }

        protected void MarkMethods(LinkContext context, IEnumerable<MethodDefinition> methods)
        {
            foreach (var method in methods)
                MarkMethod(context, method);
        }

        protected void MarkMethodsIf(LinkContext context, IEnumerable<MethodDefinition> methods, Func<MethodDefinition, bool> predicate)
        {
            foreach (var method in methods)
            {
                if (predicate(method))
                    MarkMethod(context, method);
            }
        }

        protected void MarkFields(LinkContext context, IEnumerable<FieldDefinition> fields)
        {
            foreach (var field in fields)
                context.Annotations.Mark(field);
        }

        protected void MarkProperties(LinkContext context, IEnumerable<PropertyDefinition> properties)
        {
            foreach (var property in properties)
            {
                context.Annotations.Mark(property);
                // An absent accessor, as on a get-only property, is skipped; a present one is
                // marked and set to Parse.
                if (property.GetMethod != null)
                    MarkMethod(context, property.GetMethod);
                if (property.SetMethod != null)
                    MarkMethod(context, property.SetMethod);
            }
        }
    }
}
