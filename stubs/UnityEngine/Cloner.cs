// Stand-in for the Unity engine's Object.Instantiate copying (UnityEngine), not Unity itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        // Copies a boxed struct, so its fields can be set without touching the source.
        static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion rotation)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                return CloneAsset(original);
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject go = CloneTree(srcGo, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
            {
                if (pair.Key is Component)
                {
                    CopyFields(pair.Key, pair.Value, map);
                }
            }
            go.m_Name = srcGo.m_Name + "(Clone)";
            Transform t = go.m_Transform;
            if (position.HasValue)
            {
                Link(t, parent);
                t.position = position.Value;
                t.rotation = rotation;
            }
            else if (parent != null && !worldPositionStays)
            {
                Link(t, parent);
            }
            else
            {
                // Starts where the original stands in the world.
                t.position = srcGo.m_Transform.position;
                t.rotation = srcGo.m_Transform.rotation;
                if (parent != null)
                {
                    Link(t, parent);
                    t.position = srcGo.m_Transform.position;
                    t.rotation = srcGo.m_Transform.rotation;
                }
            }
            go.RefreshTree();
            return map[original];
        }

        static void Link(Transform t, Transform parent)
        {
            if (parent != null)
            {
                t.m_Parent = parent;
                parent.m_Children.Add(t);
            }
        }

        // Objects and components first, with no messages; fields are copied once every copy exists.
        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(src.m_Name)
            {
                layer = src.layer,
                tag = src.tag,
                m_ActiveSelf = src.m_ActiveSelf,
            };
            go.ReplaceTransform(src.m_Transform.GetType());
            map[src] = go;
            map[src.m_Transform] = go.m_Transform;
            foreach (Component c in src.m_Components)
            {
                if (!(c is Transform) && !c.m_Destroyed)
                {
                    Component copy = (Component)New(c.GetType());
                    go.Attach(copy);
                    map[c] = copy;
                }
            }
            foreach (Transform child in src.m_Transform.m_Children)
            {
                GameObject childCopy = CloneTree(child.m_GameObject, map);
                childCopy.m_Transform.m_Parent = go.m_Transform;
                go.m_Transform.m_Children.Add(childCopy.m_Transform);
            }
            return go;
        }

        static Object CloneAsset(Object original)
        {
            Object copy = (Object)New(original.GetType());
            CopyFields(original, copy, null);
            copy.m_Name = original.m_Name + "(Clone)";
            (copy as ScriptableObject)?.Wake();
            return copy;
        }

        static object New(Type type)
        {
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                return Activator.CreateInstance(type, true);
            }
            object o = FormatterServices.GetUninitializedObject(type);
            (o as Object)?.Register();
            return o;
        }

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in Fields(src.GetType()))
            {
                if (TryCopy(f.GetValue(src), map, 0, out object value))
                {
                    f.SetValue(dst, value);
                }
            }
        }

        // What the engine serializes: every field of its own types but the bookkeeping, and of
        // script types the public or [SerializeField] fields of serializable types.
        static FieldInfo[] Fields(Type type)
        {
            if (!s_Fields.TryGetValue(type, out FieldInfo[] fields))
            {
                List<FieldInfo> list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsNotSerialized || f.IsInitOnly)
                        {
                            continue;
                        }
                        bool engine = t.Assembly == typeof(Object).Assembly;
                        if (engine || ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Serializable(f.FieldType)))
                        {
                            list.Add(f);
                        }
                    }
                }
                fields = s_Fields[type] = list.ToArray();
            }
            return fields;
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.Assembly == typeof(Object).Assembly)
            {
                return true;
            }
            if (t.IsArray)
            {
                return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return Serializable(t.GetGenericArguments()[0]);
            }
            return t.IsSerializable && !t.IsAbstract && !t.IsGenericType && !typeof(Delegate).IsAssignableFrom(t)
                && !(t.Namespace ?? "").StartsWith("System");
        }

        // References into the copied tree go to the copies; lists, arrays and plain data are copied deeply.
        static bool TryCopy(object value, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = value;
            // A null stays null in the copy, while Unity's serializer gives a copied script an
            // empty list or array, or a new instance, in place of a null field of a serializable
            // class.
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum)
            {
                return true;
            }
            if (value is Object o)
            {
                if (map != null && map.TryGetValue(o, out Object mapped))
                {
                    result = mapped;
                }
                return true;
            }
            if (depth > 10)
            {
                return false;
            }
            // The copy keeps the value's own runtime type; Unity, without SerializeReference,
            // rebuilds a plain class field as its declared type and drops any subclass data.
            Type type = value.GetType();
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    TryCopy(array.GetValue(i), map, depth + 1, out object e);
                    copy.SetValue(e, i);
                }
                result = copy;
                return true;
            }
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list)
                {
                    TryCopy(item, map, depth + 1, out object e);
                    copy.Add(e);
                }
                result = copy;
                return true;
            }
            if (value is IDictionary dict)
            {
                IDictionary copy = (IDictionary)Activator.CreateInstance(type);
                foreach (DictionaryEntry entry in dict)
                {
                    TryCopy(entry.Value, map, depth + 1, out object e);
                    copy[entry.Key] = e;
                }
                result = copy;
                return true;
            }
            if (type.Assembly == typeof(Object).Assembly || Serializable(type))
            {
                object copy = type.IsValueType ? s_MemberwiseClone.Invoke(value, null) : New(type);
                foreach (FieldInfo f in Fields(type))
                {
                    if (TryCopy(f.GetValue(value), map, depth + 1, out object v))
                    {
                        f.SetValue(copy, v);
                    }
                }
                result = copy;
                return true;
            }
            return false;
        }
    }
}
