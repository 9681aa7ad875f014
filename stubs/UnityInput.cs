/*
 * Stand-in for Unity's Input System: the keyboard and mouse controls the mod reads. The host presses
 * and releases them; a press counts as "this frame" until the host ends the frame.
 */
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }

        public void Press() { wasPressedThisFrame = !isPressed; isPressed = true; }
        public void Release() => isPressed = false;
        public void EndFrame() => wasPressedThisFrame = false;
    }

    public sealed class KeyControl : ButtonControl { }
}

namespace UnityEngine.InputSystem
{
    using Controls;

    public sealed class Keyboard
    {
        public static Keyboard current { get; set; }
        public readonly KeyControl uKey = new KeyControl(), hKey = new KeyControl(), lKey = new KeyControl(), periodKey = new KeyControl(),
            eKey = new KeyControl(), rKey = new KeyControl(), f8Key = new KeyControl();
    }

    public sealed class Mouse
    {
        public static Mouse current { get; set; }
        public readonly ButtonControl middleButton = new ButtonControl();
    }
}
