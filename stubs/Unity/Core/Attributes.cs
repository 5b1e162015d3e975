// Stand-in for the Unity engine (inspector and serialization attributes); not the engine. They carry
// their arguments and do nothing else.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute
    {
        internal readonly string menuName;
        public AddComponentMenu(string menuName) { this.menuName = menuName; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public abstract class PropertyAttribute : Attribute
    {
    }

    public sealed class MinAttribute : PropertyAttribute
    {
        internal readonly float min;
        public MinAttribute(float min) { this.min = min; }
    }

    /// <summary>
    /// Unity's RangeAttribute and MinAttribute expose min and max as public readonly fields. Here
    /// they are internal, so code in other assemblies cannot read them.
    /// </summary>
    public sealed class RangeAttribute : PropertyAttribute
    {
        internal readonly float min;
        internal readonly float max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    public sealed class TextAreaAttribute : PropertyAttribute
    {
        public TextAreaAttribute() { }
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class FormerlySerializedAsAttribute : Attribute
    {
        internal readonly string oldName;
        public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; }
    }
}
