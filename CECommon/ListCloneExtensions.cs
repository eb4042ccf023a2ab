using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace CECommon
{
    public static class ListCloneExtensions
    {
        private static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// A new list with a copy of every item. An <see cref="ICloneable"/> item clones itself; any
        /// other object is copied member by member, and every List&lt;&gt; it holds (also lists of
        /// lists) is copied, so results and offsets recorded on a copy do not reach the original.
        /// Other referenced objects (settings, regions) are shared.
        /// </summary>
        public static List<T> Clone<T>(this List<T> list)
        {
            if (list == null)
            {
                return null;
            }
            var copy = new List<T>(list.Count);
            foreach (T item in list)
            {
                copy.Add((T)CloneItem(item));
            }
            return copy;
        }

        private static object CloneItem(object item)
        {
            if (item == null || item.GetType().IsValueType || item is string)
            {
                return item;
            }
            if (item is ICloneable cloneable)
            {
                return cloneable.Clone();
            }
            object copy = memberwiseClone.Invoke(item, null);
            for (Type type = copy.GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (IsList(field.FieldType) || IsList(field.GetValue(copy)?.GetType()))
                    {
                        field.SetValue(copy, CopyList(field.GetValue(copy)));
                    }
                }
            }
            return copy;
        }

        private static bool IsList(Type type)
        {
            return type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        }

        private static object CopyList(object list)
        {
            if (list == null)
            {
                return null;
            }
            var copy = (IList)Activator.CreateInstance(list.GetType());
            foreach (object element in (IList)list)
            {
                copy.Add(element != null && IsList(element.GetType()) ? CopyList(element) : element);
            }
            return copy;
        }
    }
}
