/*
 * Reads or writes a named instance field or property by reflection, starting at the object's
 * runtime type. Find walks from that type through each base type until the lookup callback returns
 * a member, so private members declared on a base type can be reached. The field and property
 * lookups share this one walker and differ only in their callback.
 */
using System;
using System.Reflection;

namespace SSMSAddin.Utilities
{
    /// <summary>
    /// Reads and writes members that the host's types keep private (fields and properties, also those declared on a base type).
    /// A member that is not there gives an ArgumentOutOfRangeException; a value of another type an InvalidCastException.
    /// </summary>
    internal static class ReflectionPropertyHelper
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static T GetPrivateFieldValue<T>(object obj, string fieldName)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            // Without DeclaredOnly, GetField on a derived type still finds inherited public and
            // protected fields but not a base type's private ones, which is why the walk goes on
            // to base types.
            FieldInfo field = Find(obj.GetType(), t => t.GetField(fieldName, AnyInstance))
                ?? throw new ArgumentOutOfRangeException(nameof(fieldName), $"Field {fieldName} was not found in type {obj.GetType().FullName}");
            return (T)field.GetValue(obj);
        }

        public static T GetPrivatePropertyValue<T>(object obj, string propertyName)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            // DeclaredOnly limits each step to that type's own properties, so a name declared at
            // several levels resolves to the most derived one.
            PropertyInfo property = Find(obj.GetType(), t => t.GetProperty(propertyName, AnyInstance | BindingFlags.DeclaredOnly))
                ?? throw new ArgumentOutOfRangeException(nameof(propertyName), $"Property {propertyName} was not found in type {obj.GetType().FullName}");
            return (T)property.GetValue(obj, null);
        }

        public static void SetPrivatePropertyValue<T>(object obj, string propertyName, T value)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            PropertyInfo property = Find(obj.GetType(), t => t.GetProperty(propertyName, AnyInstance | BindingFlags.DeclaredOnly))
                ?? throw new ArgumentOutOfRangeException(nameof(propertyName), $"Property {propertyName} was not found in type {obj.GetType().FullName}");
            // SetValue throws for a property without a setter, or for a value that the property's
            // type cannot take.
            property.SetValue(obj, value, null);
        }

        private static TMember Find<TMember>(Type type, Func<Type, TMember> lookup) where TMember : MemberInfo
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                TMember member = lookup(t);
                if (member != null) return member;
            }
            // Reached after object, whose BaseType is null.
            return null;
        }
    }
}
