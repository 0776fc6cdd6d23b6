// Replacement of the maker's lw.system.reflection: printing with masks, copying and masking objects.
#nullable enable

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace lw.system.reflection
{
    /// <summary>
    /// A secret: printed as ****, and replaced by Masker.Mask.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PrintMaskAttribute : Attribute
    {
    }

    public static class Printer
    {
        public const string Mask = "****";

        public static void Print(object? obj, TextWriter writer, string? name)
        {
            writer.WriteLine($"{name} :");
            if (obj == null)
            {
                writer.WriteLine("   <null>");
                return;
            }
            foreach (var property in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                var value = property.GetValue(obj);
                if (value != null && Attribute.IsDefined(property, typeof(PrintMaskAttribute), true))
                    value = Mask;
                writer.WriteLine($"   {property.Name,-30} : {value}");
            }
        }
    }

    public static class PrinterExtensions
    {
        /// <summary>
        /// Prints obj under its type's name.
        /// </summary>
        public static void Print(this object obj, TextWriter writer)
        {
            Printer.Print(obj, writer, obj.GetType().Name);
        }
    }

    public static class Copier
    {
        /// <summary>
        /// Copies every readable property of source to the writable property of dest with the same name and type.
        /// </summary>
        public static TDest Copy<TSource, TDest>(TSource source, TDest dest) where TDest : notnull
        {
            foreach (var (from, to) in Pairs(source, dest))
                to.SetValue(dest, from.GetValue(source));
            return dest;
        }

        /// <summary>
        /// Fills the properties of dest that are still null from source.
        /// </summary>
        public static void Coalesce<TSource, TDest>(TSource? source, TDest dest) where TDest : notnull
        {
            if (source == null)
                return;
            foreach (var (from, to) in Pairs(source, dest))
            {
                if (to.GetValue(dest) == null)
                    to.SetValue(dest, from.GetValue(source));
            }
        }

        public static T ShallowClone<T>(T obj) where T : notnull
        {
            return (T)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(obj, null)!;
        }

        private static IEnumerable<(PropertyInfo, PropertyInfo)> Pairs(object? source, object dest)
        {
            if (source == null)
                yield break;
            var sourceProperties = source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var to in dest.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite))
            {
                var from = sourceProperties.FirstOrDefault(p => p.Name == to.Name && p.CanRead && to.PropertyType.IsAssignableFrom(p.PropertyType));
                if (from != null)
                    yield return (from, to);
            }
        }
    }

    public static class Masker
    {
        /// <summary>
        /// Replaces every non-null [PrintMask] string in obj and the objects it holds with mask.
        /// </summary>
        public static void Mask(object? obj, string mask)
        {
            Mask(obj, mask, new HashSet<object>(ReferenceEqualityComparer.Instance));
        }

        private static void Mask(object? obj, string mask, HashSet<object> seen)
        {
            if (obj == null || obj is string || obj.GetType().IsValueType || !seen.Add(obj))
                return;
            if (obj is not IEnumerable && obj.GetType().Namespace?.StartsWith("System") == true)
                return;
            if (obj is IEnumerable items)
            {
                foreach (var item in items)
                    Mask(item, mask, seen);
                return;
            }
            foreach (var property in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                var value = property.GetValue(obj);
                if (value is string && property.CanWrite && Attribute.IsDefined(property, typeof(PrintMaskAttribute), true))
                    property.SetValue(obj, mask);
                else
                    Mask(value, mask, seen);
            }
        }
    }
}
