// Stand-in for the Input System (UnityEngine.InputSystem): a mouse and a keyboard whose state the host
// sets for each frame; there is no touch screen.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl<TValue>
    {
        public abstract TValue ReadValue();
    }

    public class InputDevice
    {
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; protected set; } = new Vector2Control();
    }

    public class Mouse : Pointer
    {
        /// <summary>
        /// Always the same instance in this stub, whereas Unity gives null when no mouse is
        /// present.
        /// </summary>
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; protected set; } = new ButtonControl();
    }

    public sealed class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl f5Key { get; } = new KeyControl();
    }

    public class Touchscreen : Pointer
    {
        /// <summary>
        /// Always null in this stub; Unity returns the current touchscreen when one exists.
        /// </summary>
        public static Touchscreen current
        {
            get { return null; }
        }

        public TouchControl primaryTouch { get; protected set; } = new TouchControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 Value { get; set; }

        public override Vector2 ReadValue()
        {
            return Value;
        }
    }

    public class ButtonControl : InputControl<float>
    {
        internal int PressedFrame { get; set; } = -1;

        public bool isPressed { get; internal set; }

        public bool wasPressedThisFrame
        {
            get { return PressedFrame == Time.frameCount; }
        }

        public override float ReadValue()
        {
            return isPressed ? 1f : 0f;
        }
    }

    public sealed class KeyControl : ButtonControl
    {
    }

    public sealed class TouchPressControl : ButtonControl
    {
    }

    public sealed class TouchControl
    {
        public Vector2Control position { get; set; } = new Vector2Control();

        public TouchPressControl press { get; set; } = new TouchPressControl();
    }
}
