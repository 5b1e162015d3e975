// Stands in for the Unity engine's Object.Instantiate; it is not the engine. A GameObject (or a
// component's whole GameObject) is cloned with its hierarchy: every component is created anew and its
// serialized state copied. Client fields copy when public or [SerializeField] (not [NonSerialized],
// static, readonly or delegates) and of a type Unity serializes; the stand-in's own fields copy unless
// [NonSerialized] or delegates. References to objects inside the cloned hierarchy are remapped to the
// clones; nested plain objects, arrays and lists are deep-copied by the same rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly Assembly s_StandIn = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        sealed class Context
        {
            internal readonly Dictionary<object, object> Map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            internal readonly Dictionary<object, object> Copies = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        }

        internal static Object Instantiate(Object original, Transform parent, bool hasParent, bool worldPositionStays)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.m_GameObject;
            var context = new Context();
            if (source == null) return CloneAsset(original, context);

            GameObject clone = CloneTree(source, context);
            foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(context.Map))
                if (pair.Key is Component from) CopyFields(from, pair.Value, from.GetType(), context);
            clone.name = source.name + "(Clone)";

            Transform sourceTransform = source.m_Transform;
            Transform target = clone.m_Transform;
            if (hasParent && !Object.IsNull(parent))
            {
                target.m_Parent = parent;
                parent.m_Children.Add(target);
                Scenes.SetSceneRecursive(clone, parent.m_GameObject.m_Scene);
                if (worldPositionStays) target.position = sourceTransform.position;
            }
            else
            {
                SceneData scene = Scenes.CreationScene();
                Scenes.SetSceneRecursive(clone, scene);
                scene.roots.Add(clone);
                if (sourceTransform.m_Parent != null && !(target is RectTransform)) target.position = sourceTransform.position;
            }
            RememberRects(target);
            if (clone.activeInHierarchy) EngineCore.SyncHierarchy(clone);
            return (Object)context.Map[original];
        }

        static GameObject CloneTree(GameObject source, Context context)
        {
            var clone = new GameObject(source.name, source.m_Transform is RectTransform)
            {
                m_ActiveSelf = source.m_ActiveSelf,
                m_Layer = source.m_Layer,
                m_Tag = source.m_Tag,
                hideFlags = source.hideFlags,
            };
            context.Map[source] = clone;
            foreach (Component component in source.m_Components)
            {
                if (component is Transform t) context.Map[t] = clone.m_Transform;
                else context.Map[component] = EngineCore.CreateComponent(clone, component.GetType());
            }
            foreach (Transform child in source.m_Transform.m_Children)
            {
                if (child.m_GameObject == null || child.m_GameObject.m_Destroyed) continue;
                GameObject childClone = CloneTree(child.m_GameObject, context);
                childClone.m_Transform.m_Parent = clone.m_Transform;
                clone.m_Transform.m_Children.Add(childClone.m_Transform);
            }
            return clone;
        }

        static void RememberRects(Transform t)
        {
            if (t is RectTransform rt) rt.RememberRect();
            foreach (Transform child in t.m_Children) RememberRects(child);
        }

        static Object CloneAsset(Object original, Context context)
        {
            Type type = original.GetType();
            var copy = (Object)CreateInstance(type);
            copy.EnsureId();
            context.Map[original] = copy;
            CopyFields(original, copy, type, context);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static object CreateInstance(Type type)
        {
            try { return Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(type); }
        }

        // ---- field rules ----

        static FieldInfo[] FieldsOf(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
                var fields = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    bool standIn = t.Assembly == s_StandIn;
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (IsNonSerialized(f) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                        if (!standIn)
                        {
                            if (f.IsInitOnly) continue;
                            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                            if (!ClientSerializable(f.FieldType, true)) continue;
                        }
                        fields.Add(f);
                    }
                }
                cached = fields.ToArray();
                s_Fields[type] = cached;
                return cached;
            }
        }

        static bool ClientSerializable(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && ClientSerializable(t.GetElementType(), false);
            if (IsList(t)) return allowCollection && ClientSerializable(t.GetGenericArguments()[0], false);
            if (t.IsAbstract || t.IsInterface || t.ContainsGenericParameters || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Assembly == s_StandIn) return true;
            if (t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

#pragma warning disable SYSLIB0050 // [NonSerialized] is how Unity marks fields it does not serialize.
        static bool IsNonSerialized(FieldInfo f) => f.IsNotSerialized;
#pragma warning restore SYSLIB0050

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static void CopyFields(object from, object to, Type type, Context context)
        {
            foreach (FieldInfo field in FieldsOf(type))
                field.SetValue(to, CopyValue(field.GetValue(from), context));
        }

        static object CopyValue(object value, Context context)
        {
            // Null is kept for every value here. Unity also keeps null for Object references, but
            // it fills a null field of a plain [Serializable] class type with a new default
            // instance when it clones.
            if (value == null) return null;
            if (value is Object unityObject)
                return context.Map.TryGetValue(unityObject, out object mapped) ? mapped : unityObject;
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string) return value;
            if (value is Delegate) return null;
            // Copies are remembered for the whole clone. Two fields that share one plain object
            // therefore still share one copy, and a cycle closes on its own copy. Unity's
            // serializer differs: it gives each field its own copy of a plain class and stops
            // nesting at a fixed depth.
            if (context.Copies.TryGetValue(value, out object done)) return done;

            if (type.IsArray)
            {
                var source = (Array)value;
                Type element = type.GetElementType();
                if (element.IsPrimitive || element.IsEnum || element == typeof(string))
                {
                    object flat = source.Clone();
                    context.Copies[value] = flat;
                    return flat;
                }
                Array array = Array.CreateInstance(element, source.Length);
                context.Copies[value] = array;
                for (int i = 0; i < source.Length; i++) array.SetValue(CopyValue(source.GetValue(i), context), i);
                return array;
            }
            if (IsList(type))
            {
                var list = (IList)Activator.CreateInstance(type);
                context.Copies[value] = list;
                foreach (object item in (IList)value) list.Add(CopyValue(item, context));
                return list;
            }
            if (type.IsValueType)
            {
                FieldInfo[] fields = FieldsOf(type);
                if (fields.Length == 0) return value;
                object boxed = RuntimeHelpers.GetUninitializedObject(type);
                foreach (FieldInfo f in fields) f.SetValue(boxed, CopyValue(f.GetValue(value), context));
                return boxed;
            }
            if (type.Namespace != null && type.Namespace.StartsWith("System", StringComparison.Ordinal))
            {
                // Library objects held by the stand-in's own fields: dictionaries are copied entry by
                // entry, anything else with a default constructor starts fresh, the rest is shared.
                bool constructible = type.GetConstructor(Type.EmptyTypes) != null;
                object fresh = constructible ? Activator.CreateInstance(type) : value;
                context.Copies[value] = fresh;
                if (constructible && value is IDictionary entries && fresh is IDictionary target)
                    foreach (DictionaryEntry entry in entries) target[CopyValue(entry.Key, context)] = CopyValue(entry.Value, context);
                return fresh;
            }
            object copy = CreateInstance(type);
            context.Copies[value] = copy;
            CopyFields(value, copy, type, context);
            return copy;
        }
    }
}
