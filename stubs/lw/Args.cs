// Replacement of the maker's lw.arg_parser: command words, /Name value switches and arg files.
#nullable enable

using lw.log;
using lw.system.reflection;
using lw.system.security.cryptography;
using lw.system.text.json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace lw.arg_parser
{
    /// <summary>
    /// Marks an enum property filled, in declaration order, from the positional command words.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ArgCommandAttribute : Attribute
    {
    }

    /// <summary>
    /// Other switch names for a property, e.g. [Arg("?", "h")].
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ArgAttribute : Attribute
    {
        public ArgAttribute(params string[] aliases)
        {
            Aliases = aliases;
        }
        public string[] Aliases { get; }
    }

    public static class Args
    {
        /// <summary>
        /// Parses args into a new T. With ignoreUnknown, switches and words that T has no property
        /// for are skipped; without it they throw.
        /// </summary>
        public static T Parse<T>(string[] args, bool ignoreUnknown = true) where T : new()
        {
            return Apply(new T(), args, ignoreUnknown);
        }

        /// <summary>
        /// Sets the properties of target that args name; names are case-insensitive and a repeated
        /// switch keeps its last value.
        /// </summary>
        public static T Apply<T>(T target, string[] args, bool ignoreUnknown = true)
        {
            var properties = target!.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite).ToList();
            var commands = new Queue<PropertyInfo>(properties.Where(p => p.IsDefined(typeof(ArgCommandAttribute), true))
                .OrderBy(p => Depth(p.DeclaringType!)).ThenBy(p => p.MetadataToken));
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (!arg.StartsWith("/"))
                {
                    if (commands.Count > 0)
                    {
                        var command = commands.Dequeue();
                        command.SetValue(target, Convert(arg, command));
                    }
                    else if (!ignoreUnknown)
                    {
                        throw new ArgumentException($"unexpected argument '{arg}'");
                    }
                    continue;
                }
                var property = Find(properties, arg);
                var next = i + 1 < args.Length ? args[i + 1] : null;
                if (property == null)
                {
                    if (!ignoreUnknown)
                        throw new ArgumentException($"unknown argument '{arg}'");
                    if (next != null && !next.StartsWith("/"))
                        i++;
                    continue;
                }
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                if (type == typeof(bool))
                {
                    // A bare /Flag is true; a following true or false is its value.
                    var isValue = next != null && bool.TryParse(Unquote(next), out _);
                    property.SetValue(target, isValue ? Convert(next!, property) : true);
                    i += isValue ? 1 : 0;
                }
                else if (next != null && (!next.StartsWith("/") || (type == typeof(string) && Find(properties, next) == null)))
                {
                    property.SetValue(target, Convert(next, property));
                    i++;
                }
            }
            return target;
        }

        private static int Depth(Type type) => type.BaseType == null ? 0 : Depth(type.BaseType) + 1;

        private static PropertyInfo? Find(List<PropertyInfo> properties, string arg)
        {
            var name = arg.Substring(1);
            return properties.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ??
                   properties.FirstOrDefault(p => p.GetCustomAttribute<ArgAttribute>(true)?.Aliases.Contains(name, StringComparer.OrdinalIgnoreCase) == true);
        }

        private static string Unquote(string value)
        {
            return value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\"") ? value.Substring(1, value.Length - 2) : value;
        }

        private static object? Convert(string text, PropertyInfo property)
        {
            var value = Unquote(text);
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (type == typeof(string))
                return value;
            if (value.Length == 0)
                return null;
            try
            {
                if (type.IsEnum)
                    return Enum.Parse(type, value, true);
                if (type == typeof(Guid))
                    return Guid.Parse(value);
                return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is OverflowException)
            {
                throw new ArgumentException($"unexpected value '{value}' for '{property.Name}'", exception);
            }
        }
    }

    /// <summary>
    /// Arguments kept in a JSON file; [Crypted] values are stored encrypted when an encryptor is given.
    /// </summary>
    public static class ArgFile
    {
        /// <summary>
        /// Parses args; when getArgFile names a file, the file is loaded and the command line is
        /// applied over it, so what the command line gives wins.
        /// </summary>
        public static T Load<T>(string[] args, Func<object, string> getArgFile, Func<object, Func<string, string>?> getDecryptor,
            out T? fileArguments, out T commandLineArguments) where T : new()
        {
            commandLineArguments = Args.Parse<T>(args);
            fileArguments = default;
            var file = getArgFile(commandLineArguments!);
            if (string.IsNullOrEmpty(file))
                return commandLineArguments;
            Log.Debug($"loading arg file '{file}'");
            var decryptor = getDecryptor(commandLineArguments!);
            fileArguments = Read<T>(file, decryptor);
            // The file's values, with the command line applied over a copy of them.
            return Args.Apply(fileArguments == null ? new T() : Copier.ShallowClone(fileArguments), args)!;
        }

        public static void Save(object arguments, Func<object, string> getArgFile, Func<object, Func<string, string>?> getEncryptor)
        {
            Write(arguments, getArgFile(arguments), getEncryptor(arguments));
        }

        public static T? Read<T>(string file, Func<string, string>? decryptor)
        {
            var result = JsonSerializerUtil.DeserializeString<T>(File.ReadAllText(file));
            if (result != null && decryptor != null)
            {
                foreach (var property in CryptedProperties(result.GetType()))
                {
                    if (property.GetValue(result) is string value)
                        property.SetValue(result, decryptor(value));
                }
            }
            return result;
        }

        public static void Write(object arguments, string file, Func<string, string>? encryptor)
        {
            var node = JsonSerializer.SerializeToNode(arguments, arguments.GetType(), JsonSerializerUtil.Options)!.AsObject();
            if (encryptor != null)
            {
                foreach (var property in CryptedProperties(arguments.GetType()))
                {
                    if (property.GetValue(arguments) is string value && node.ContainsKey(property.Name))
                        node[property.Name] = encryptor(value);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            File.WriteAllText(file, node.ToJsonString(JsonSerializerUtil.Options));
            Log.Debug($"saved arg file '{file}'");
        }

        private static IEnumerable<PropertyInfo> CryptedProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.PropertyType == typeof(string) && p.CanWrite && Attribute.IsDefined(p, typeof(CryptedAttribute), true));
        }
    }
}
