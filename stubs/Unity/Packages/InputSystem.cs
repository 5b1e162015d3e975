// Stand-in for the Unity Input System package; not the package. There are no real devices: the
// keyboard's keys are never pressed, there is no mouse (Mouse.current is null, which the client
// checks), and actions fire only when the stand-in raises them. Tests may install devices and press
// keys through the internal members.
using System;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal InputControl() { }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal TValue value;

        public TValue ReadValue() => value;
    }

    public class InputDevice : InputControl
    {
        internal InputDevice() { }
    }

    public class Keyboard : InputDevice
    {
        static Keyboard s_Current = new Keyboard();

        internal Keyboard() { }

        public static Keyboard current { get => s_Current; internal set => s_Current = value; }

        public KeyControl enterKey { get; } = new KeyControl();
        public KeyControl escapeKey { get; } = new KeyControl();
        public KeyControl leftShiftKey { get; } = new KeyControl();
        public KeyControl numpadEnterKey { get; } = new KeyControl();
        public KeyControl rightShiftKey { get; } = new KeyControl();
        public KeyControl tabKey { get; } = new KeyControl();
    }

    public class Pointer : InputDevice
    {
        internal Pointer() { }

        public Vector2Control position { get; } = new Vector2Control();
    }

    public class Mouse : Pointer
    {
        static Mouse s_Current;

        internal Mouse() { }

        public static Mouse current { get => s_Current; internal set => s_Current = value; }

        public ButtonControl rightButton { get; } = new ButtonControl();
    }

    public sealed class InputAction
    {
        internal InputAction() { }

        public event Action<CallbackContext> performed;

        // Raises performed with the given value, as a device would.
        internal void Perform(object value) => performed?.Invoke(new CallbackContext(this, value));

        public struct CallbackContext
        {
            readonly InputAction m_Action;
            readonly object m_Value;

            internal CallbackContext(InputAction action, object value) { m_Action = action; m_Value = value; }

            internal InputAction action => m_Action;

            public TValue ReadValue<TValue>() where TValue : struct => m_Value is TValue v ? v : default;
        }
    }

    public class InputActionReference : ScriptableObject
    {
        InputAction m_Action;

        internal InputActionReference() { }

        internal static InputActionReference Create(InputAction action) => new InputActionReference { m_Action = action };

        public InputAction action => m_Action;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal AxisControl() { }
    }

    public class ButtonControl : AxisControl
    {
        int m_PressedFrame = -1;

        internal ButtonControl() { }

        public bool isPressed => value >= 0.5f;
        public bool wasPressedThisFrame => m_PressedFrame >= 0 && m_PressedFrame == Time.frameCount;

        // Presses (this frame) or releases the control.
        internal void Set(bool pressed)
        {
            if (pressed && !isPressed) m_PressedFrame = Time.frameCount;
            value = pressed ? 1f : 0f;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl() { }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2Control() { }
    }
}

namespace UnityEngine.InputSystem.UI
{
    // The UI module of the Input System with its default cancel and move actions; they fire only
    // when the stand-in raises them (InputAction.Perform).
    public class InputSystemUIInputModule : BaseInputModule
    {
        InputActionReference m_Cancel;
        InputActionReference m_Move;

        public InputActionReference cancel => m_Cancel ??= InputActionReference.Create(new InputAction());
        public InputActionReference move => m_Move ??= InputActionReference.Create(new InputAction());
    }
}
