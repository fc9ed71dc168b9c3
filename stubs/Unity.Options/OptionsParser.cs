// Stand-in for Unity's Unity.Options library: written from its callers in src/, with only the members they use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Unity.Options
{
    public static class OptionsParser
    {
        static readonly string[] HelpArguments = { "--help", "-h", "-?" };

        public static bool HelpRequested(string[] args)
        {
            return args.Any(a => HelpArguments.Contains(a));
        }

        public static void DisplayHelp(Assembly assembly, bool includeBaseOptions)
        {
            var exeName = string.IsNullOrEmpty(assembly.Location) ? assembly.GetName().Name : Path.GetFileName(assembly.Location);
            Console.WriteLine("Usage: {0} [options]", exeName);
            Console.WriteLine();
            Console.WriteLine("Options:");

            var lines = new List<KeyValuePair<string, string>>();
            foreach (var field in OptionTypes(assembly).SelectMany(OptionFields))
            {
                if (field.IsDefined(typeof(HideFromHelpAttribute), false))
                    continue;

                var details = field.GetCustomAttribute<HelpDetailsAttribute>();
                var names = string.Join(", ", AliasesFor(field).Concat(new[] { OptionName(field) }));
                var valueType = ElementType(field.FieldType) ?? field.FieldType;
                if (valueType != typeof(bool))
                    names += "=" + (details?.CustomValueDescription ?? ValueDescription(valueType));

                var summary = details?.Summary ?? "";
                if (ElementType(field.FieldType) != null)
                    summary = (summary + " (can be repeated)").Trim();
                lines.Add(new KeyValuePair<string, string>(names, summary));
            }

            var width = lines.Count == 0 ? 0 : lines.Max(l => l.Key.Length);
            foreach (var line in lines)
                Console.WriteLine(("  " + line.Key.PadRight(width) + "  " + line.Value).TrimEnd());
        }

        public static IEnumerable<string> Prepare(string[] args, Assembly assembly, bool includeBaseOptions, Func<Type, string, object> customValueParser)
        {
            var options = new Dictionary<string, FieldInfo>();
            foreach (var field in OptionTypes(assembly).SelectMany(OptionFields))
            {
                foreach (var name in new[] { OptionName(field) }.Concat(AliasesFor(field)))
                {
                    if (!options.ContainsKey(name))
                        options.Add(name, field);
                }
            }

            var unknown = new List<string>();
            var collected = new Dictionary<FieldInfo, List<object>>();
            for (var i = 0; i < args.Length; i++)
            {
                var token = args[i];
                var equals = token.IndexOf('=');
                var name = equals >= 0 ? token.Substring(0, equals) : token;
                if (!token.StartsWith("-") || !options.TryGetValue(name, out var field))
                {
                    unknown.Add(token);
                    continue;
                }

                var elementType = ElementType(field.FieldType);
                var valueType = elementType ?? field.FieldType;
                string value;
                if (equals >= 0)
                    value = token.Substring(equals + 1);
                else if (valueType == typeof(bool))
                    value = "true";
                else if (i + 1 < args.Length)
                    value = args[++i];
                else
                    throw new ArgumentException($"The option {name} needs a value");

                var converted = ConvertValue(valueType, value, name, customValueParser);
                if (elementType == null)
                {
                    field.SetValue(null, converted);
                    continue;
                }

                if (!collected.TryGetValue(field, out var values))
                    collected.Add(field, values = new List<object>());
                values.Add(converted);
            }

            foreach (var pair in collected)
            {
                var elementType = ElementType(pair.Key.FieldType);
                IList collection;
                if (pair.Key.FieldType.IsArray)
                    collection = Array.CreateInstance(elementType, pair.Value.Count);
                else
                    collection = (IList)Activator.CreateInstance(pair.Key.FieldType);

                for (var i = 0; i < pair.Value.Count; i++)
                {
                    if (collection.IsFixedSize)
                        collection[i] = pair.Value[i];
                    else
                        collection.Add(pair.Value[i]);
                }
                pair.Key.SetValue(null, collection);
            }

            return unknown;
        }

        public static string OptionNameFor(Type type, string fieldName)
        {
            return "--" + DashedName(fieldName);
        }

        public static string[] RecreateArgumentsFromCurrentState(Type type)
        {
            var result = new List<string>();
            foreach (var field in OptionFields(type))
            {
                var name = OptionName(field);
                var value = field.GetValue(null);
                if (value == null)
                    continue;

                if (ElementType(field.FieldType) != null)
                {
                    foreach (var element in (IEnumerable)value)
                    {
                        if (element != null)
                            result.Add(name + "=" + FormatValue(element));
                    }
                    continue;
                }

                if (value is string text)
                {
                    if (text.Length > 0)
                        result.Add(name + "=" + text);
                    continue;
                }

                if (field.FieldType.IsValueType && value.Equals(Activator.CreateInstance(field.FieldType)))
                    continue;

                result.Add(value is bool ? name : name + "=" + FormatValue(value));
            }
            return result.ToArray();
        }

        static object ConvertValue(Type type, string value, string option, Func<Type, string, object> customValueParser)
        {
            if (type == typeof(string))
                return value;

            if (type == typeof(bool))
            {
                if (bool.TryParse(value, out var flag))
                    return flag;
                throw new ArgumentException($"Invalid value `{value}` for {option}: expected true or false");
            }

            if (type.IsEnum)
            {
                var isFlags = type.IsDefined(typeof(FlagsAttribute), false);
                try
                {
                    if (isFlags || !value.Contains(","))
                    {
                        var parsed = Enum.Parse(type, value, true);
                        if (isFlags || Enum.IsDefined(type, parsed))
                            return parsed;
                    }
                }
                catch (ArgumentException)
                {
                }
                throw new ArgumentException($"Invalid value `{value}` for {option}: expected {(isFlags ? "a comma separated list of " : "one of ")}{string.Join(", ", Enum.GetNames(type))}");
            }

            var custom = customValueParser?.Invoke(type, value);
            if (custom == null)
                throw new ArgumentException($"Cannot parse `{value}` for {option}: no parser for type {type.FullName}");
            return custom;
        }

        static string FormatValue(object value)
        {
            return value is Enum ? value.ToString().Replace(", ", ",") : value.ToString();
        }

        static Type ElementType(Type fieldType)
        {
            if (fieldType.IsArray)
                return fieldType.GetElementType();
            if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(List<>))
                return fieldType.GetGenericArguments()[0];
            return null;
        }

        static string ValueDescription(Type type)
        {
            return type.IsEnum ? string.Join("|", Enum.GetNames(type).Select(n => n.ToLowerInvariant())) : "VALUE";
        }

        static IEnumerable<Type> OptionTypes(Assembly assembly)
        {
            return assembly.GetTypes().Where(t => t.IsDefined(typeof(ProgramOptionsAttribute), false));
        }

        static IEnumerable<FieldInfo> OptionFields(Type type)
        {
            return type.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => !f.IsLiteral && !f.IsInitOnly);
        }

        static string OptionName(FieldInfo field) => "--" + DashedName(field.Name);

        static IEnumerable<string> AliasesFor(FieldInfo field)
        {
            return field.GetCustomAttributes<OptionAliasAttribute>().Select(a => (a.Name.Length == 1 ? "-" : "--") + a.Name);
        }

        static string DashedName(string name)
        {
            var builder = new StringBuilder();
            for (var i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i]))
                    builder.Append('-');
                builder.Append(char.ToLowerInvariant(name[i]));
            }
            return builder.ToString();
        }
    }

    public static class OptionsHelpers
    {
        public static T CreateInstanceWithName<T>(string name, Func<T, string> getName)
        {
            var instances = typeof(T).Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(T)) && !t.IsAbstract && !t.ContainsGenericParameters && t.GetConstructor(Type.EmptyTypes) != null)
                .Select(t => (T)Activator.CreateInstance(t))
                .ToList();

            var matches = instances.Where(i => string.Equals(getName(i), name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0)
                throw new ArgumentException($"Unknown {typeof(T).Name} `{name}`. Known names: {string.Join(", ", instances.Select(getName))}");
            return matches[0];
        }
    }
}
