using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;

namespace Syranex.Core.JsonTools
{
    /// <summary>
    /// Turns objects into the Hashtables and ArrayLists that Json writes, and fills objects from
    /// decoded replies whose keys are the members' names.
    /// </summary>
    public class JsonHelper
    {
        public Hashtable ToHashtable<T>(T item)
        {
            Hashtable table = new Hashtable();
            foreach (PropertyInfo property in item.GetType().GetProperties())
            {
                table[property.Name] = ToValue(property.GetValue(item));
            }
            foreach (FieldInfo field in item.GetType().GetFields())
            {
                table[field.Name] = ToValue(field.GetValue(item));
            }
            return table;
        }

        public ArrayList ToArrayList<T>(List<T> items)
        {
            return (ArrayList)ToValue(items);
        }

        /// <summary>
        /// Strings, numbers, bools and enums stay as they are; collections become ArrayLists and
        /// other objects Hashtables.
        /// </summary>
        private object ToValue(object value)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value is Enum || value is decimal)
            {
                return value;
            }
            if (value is IEnumerable items)
            {
                ArrayList list = new ArrayList();
                foreach (object item in items)
                {
                    list.Add(ToValue(item));
                }
                return list;
            }
            return ToHashtable(value);
        }

        /// <summary>
        /// Sets the target's properties from a decoded reply, nested objects and lists included.
        /// </summary>
        internal static void Fill(object target, Hashtable table)
        {
            object source = JsonSerializer.Deserialize(Json.JsonEncode(table), target.GetType());
            foreach (PropertyInfo property in target.GetType().GetProperties())
            {
                if (property.CanWrite)
                {
                    property.SetValue(target, property.GetValue(source));
                }
            }
        }
    }
}
