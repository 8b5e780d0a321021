// Deep copy of objects by reflection (fields, arrays, shared references kept shared) and the primitive test it uses.
using System.Reflection;

namespace MiriLia.NsUtility
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// MemberwiseClone is protected, so reflection invokes it for a shallow copy keeping the
        /// runtime type.
        /// </summary>
        private static readonly MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>True for primitive types and strings, which are copied by value.</summary>
        public static bool IsPrimitive(this Type type) => type == typeof(string) || type.IsValueType && type.IsPrimitive;

        public static object Copy(this object originalObject) =>
            InternalCopy(originalObject, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));

        public static T Copy<T>(this T original) => (T)Copy((object)original);

        private static object InternalCopy(object original, IDictionary<object, object> visited)
        {
            if (original == null) return null;
            var type = original.GetType();
            if (IsPrimitive(type)) return original;
            // An object already copied returns that copy, keeping shared references shared and
            // ending cycles.
            if (visited.TryGetValue(original, out var done)) return done;
            // Delegates, such as event handlers, are not copied: the clone's field becomes null.
            if (typeof(Delegate).IsAssignableFrom(type)) return null;
            var clone = CloneMethod.Invoke(original, null);
            if (type.IsArray && !IsPrimitive(type.GetElementType()))
            {
                var array = (Array)clone;
                array.ForEach((a, indices) => a.SetValue(InternalCopy(a.GetValue(indices), visited), indices));
            }
            // Registered before the fields are walked, so a field leading back to this object gets
            // the clone.
            visited.Add(original, clone);
            // DeclaredOnly returns each type's own fields, private ones included, so the loop
            // climbs the base types.
            for (var t = type; t != null; t = t.BaseType)
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    // Structs such as DateTime are not primitive here, so they are boxed, copied
                    // and written back.
                    if (IsPrimitive(field.FieldType)) continue;
                    field.SetValue(clone, InternalCopy(field.GetValue(clone), visited));
                }
            return clone;
        }
    }
}
