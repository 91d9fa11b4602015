// Stand-in for the embedded object database (not the real library): an in-memory object store per database path.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sqo
{
    public class Siaqodb : IDisposable
    {
        private class Store
        {
            public readonly Dictionary<Type, List<object>> Objects = new Dictionary<Type, List<object>>();
        }

        private static readonly Dictionary<string, Store> Stores = new Dictionary<string, Store>();
        private static readonly JsonSerializerOptions CopyOptions = new JsonSerializerOptions
        {
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };

        private Store _store;

        /// <summary>
        /// Objects live only in process memory, in one store per path shared by every instance
        /// opened on that path, and are lost when the process ends; this is unlike Siaqodb, which
        /// keeps them in database files under that path.
        /// </summary>
        public Siaqodb(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("The database path is null or empty.", nameof(path));

            lock (Stores)
            {
                if (!Stores.TryGetValue(path, out _store))
                {
                    _store = new Store();
                    Stores[path] = _store;
                }
            }
        }

        /// <summary>
        /// The stub ignores maxSize and maxTypes and sets no limit on size or on the number of
        /// types, unlike Siaqodb, which uses these values to bound the database it opens.
        /// </summary>
        public Siaqodb(string path, long maxSize, int maxTypes)
            : this(path)
        {
        }

        public void StoreObject(object obj)
        {
            Store store = Open();
            lock (store)
            {
                Add(store, Copy(obj, obj.GetType()));
            }
        }

        public bool UpdateObjectBy(string fieldName, object obj)
        {
            Store store = Open();
            Type type = obj.GetType();
            MemberInfo member = FindMember(type, fieldName);
            object key = GetValue(member, obj);
            lock (store)
            {
                List<object> list = ListOf(store, type);
                object copy = null;
                for (int i = 0; i < list.Count; i++)
                {
                    if (Equals(GetValue(member, list[i]), key))
                    {
                        copy = copy ?? Copy(obj, type);
                        list[i] = copy;
                    }
                }
                if (copy == null)
                    return false;
                AddNested(store, copy);
                return true;
            }
        }

        // A type without that member loses the stored objects equal to obj in every member.
        public int DeleteObjectBy(string fieldName, object obj)
        {
            Store store = Open();
            Type type = obj.GetType();
            if (type.GetMember(fieldName, BindingFlags.Public | BindingFlags.Instance).Length == 0)
            {
                string json = JsonSerializer.Serialize(obj, type, CopyOptions);
                lock (store)
                {
                    return ListOf(store, type).RemoveAll(x => JsonSerializer.Serialize(x, type, CopyOptions) == json);
                }
            }
            MemberInfo member = FindMember(type, fieldName);
            object key = GetValue(member, obj);
            lock (store)
            {
                return ListOf(store, type).RemoveAll(x => Equals(GetValue(member, x), key));
            }
        }

        public int DeleteObjectBy<T>(Dictionary<string, object> criteria)
        {
            Store store = Open();
            var members = new List<MemberInfo>();
            var values = new List<object>();
            foreach (KeyValuePair<string, object> entry in criteria)
            {
                MemberInfo member = FindMember(typeof(T), entry.Key);
                members.Add(member);
                values.Add(ConvertTo(entry.Value, MemberType(member)));
            }
            lock (store)
            {
                return ListOf(store, typeof(T)).RemoveAll(x =>
                {
                    for (int i = 0; i < members.Count; i++)
                    {
                        if (!Equals(GetValue(members[i], x), values[i]))
                            return false;
                    }
                    return true;
                });
            }
        }

        public ISqoQuery<T> Query<T>()
        {
            return new SqoQuery<T>(CopyAll<T>());
        }

        public IObjectList<T> LoadAll<T>()
        {
            return new ObjectList<T>(CopyAll<T>());
        }

        public void DropType<T>()
        {
            Store store = Open();
            lock (store)
            {
                store.Objects.Remove(typeof(T));
            }
        }

        public void Close()
        {
            _store = null;
        }

        public void Dispose()
        {
            Close();
        }

        private Store Open()
        {
            if (_store == null)
                throw new ObjectDisposedException(nameof(Siaqodb));
            return _store;
        }

        private List<T> CopyAll<T>()
        {
            Store store = Open();
            lock (store)
            {
                return ListOf(store, typeof(T)).Select(x => (T)Copy(x, typeof(T))).ToList();
            }
        }

        private static List<object> ListOf(Store store, Type type)
        {
            if (!store.Objects.TryGetValue(type, out List<object> list))
            {
                list = new List<object>();
                store.Objects[type] = list;
            }
            return list;
        }

        // Keeps obj under its runtime type, and every object it holds under theirs.
        private static void Add(Store store, object obj)
        {
            ListOf(store, obj.GetType()).Add(obj);
            AddNested(store, obj);
        }

        private static void AddNested(Store store, object obj)
        {
            foreach (MemberInfo member in obj.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!(member is FieldInfo) && !(member is PropertyInfo p && p.CanRead && p.GetIndexParameters().Length == 0))
                    continue;
                object value = GetValue(member, obj);
                if (value is IEnumerable items && !(value is string))
                {
                    foreach (object item in items)
                    {
                        if (IsObject(item))
                            Add(store, item);
                    }
                }
                else if (IsObject(value))
                {
                    Add(store, value);
                }
            }
        }

        private static bool IsObject(object value)
        {
            return value != null && !(value is string) && !(value is IEnumerable) && !value.GetType().IsValueType;
        }

        private static object Copy(object obj, Type type)
        {
            string json = JsonSerializer.Serialize(obj, type, CopyOptions);
            return JsonSerializer.Deserialize(json, type, CopyOptions);
        }

        private static MemberInfo FindMember(Type type, string name)
        {
            MemberInfo member = (MemberInfo)type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
                ?? type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (member == null)
                throw new ArgumentException("Type " + type.Name + " has no public member " + name + ".");
            return member;
        }

        private static Type MemberType(MemberInfo member)
        {
            return member is PropertyInfo p ? p.PropertyType : ((FieldInfo)member).FieldType;
        }

        private static object GetValue(MemberInfo member, object obj)
        {
            return member is PropertyInfo p ? p.GetValue(obj) : ((FieldInfo)member).GetValue(obj);
        }

        private static object ConvertTo(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
                return value;
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsEnum)
                return value is string s ? Enum.Parse(target, s) : Enum.ToObject(target, value);
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }
}
