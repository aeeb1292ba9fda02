/*
 * Reflection helpers that find a method by name, list an assembly's types and a type's interfaces
 * or generic arguments, and join type names into one comma-separated string, including the runtime
 * types of domain events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Common.CQRS.Base;

namespace Common.CQRS.Extensions
{
    public static class ReflectionExtensions
    {
        public static MethodInfo GetMethod(this Type type, string methodName)
        {
            // SingleOrDefault throws if overloads or inherited methods share the name, since
            // runtime methods include those; null means no match.
            MethodInfo result = type.GetRuntimeMethods().SingleOrDefault(m => m.Name == methodName);

            if (result != null)
                return result;

            throw new Exception($"The type '{type.Name}' does not have the required method {methodName}");
        }

        //https://github.com/dotnet/corefx/issues/19154

        public static IEnumerable<Type> GetTypes(this Assembly assembly) => assembly.DefinedTypes.Select(t => t.AsType());

        public static IEnumerable<Type> GetInterfaces(this Type type) => type.GetTypeInfo().ImplementedInterfaces;

        //http://stackoverflow.com/questions/21359330/how-do-i-find-the-generic-type-of-a-generic-type-net-4-5

        public static Type[] GetGenericArguments(this Type type) => type.GenericTypeArguments;

        /// <summary>
        /// Uses each event's runtime type, so derived event class names appear.
        /// </summary>
        public static string GetCSVListOfDomainEventNames(this IEnumerable<DomainEvent> events) => GetCSVListOfTypeNames(events.Select(e => e.GetType()));

        public static string GetCSVListOfTypeNames(this IEnumerable<Type> types)
        {
            var sb = new StringBuilder();

            // Empty before the first name so no leading comma: types A and B give "A,B", and no
            // types give an empty string.
            string separator = "";

            foreach (var type in types)
            {
                sb.Append(separator);
                sb.Append(type.Name);
                separator = ",";
            }

            return sb.ToString();
        }

    }
}
