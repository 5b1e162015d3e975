// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements); not the engine. An element keeps its
// style class names; nothing is laid out or drawn.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class CallbackEventHandler
    {
    }

    public abstract class Focusable : CallbackEventHandler
    {
    }

    public class VisualElement : Focusable
    {
        readonly List<string> m_Classes = new List<string>();

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !m_Classes.Contains(className)) m_Classes.Add(className);
        }

        public void RemoveFromClassList(string className) => m_Classes.Remove(className);

        internal bool ClassListContains(string className) => m_Classes.Contains(className);
    }
}
