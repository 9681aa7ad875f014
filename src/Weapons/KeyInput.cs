/*
 * Maps each binding to a fixed key on the current keyboard, or to the middle mouse button for Aim,
 * and reports whether it went down this frame or is held; every query returns false when the
 * needed device is absent.
 */
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Weapons
{
    internal static class KeyInput
    {
        public enum Bind { SpawnAk, SpawnShotgun, SpawnBomb, SpawnRpg, Use, Reload, RepairView, Aim }

        private static Keyboard Kb => Keyboard.current;

        /// <summary>
        /// Returns null when there is no keyboard; Use has no case of its own and falls through to
        /// the default, which is E.
        /// </summary>
        private static KeyControl Ctl(Bind b)
        {
            Keyboard k = Kb;
            if (k == null) return null;
            switch (b)
            {
                case Bind.SpawnAk:       return k.uKey;
                case Bind.SpawnShotgun:  return k.hKey;
                case Bind.SpawnBomb:     return k.lKey;
                case Bind.SpawnRpg:      return k.periodKey;
                case Bind.Reload:        return k.rKey;
                case Bind.RepairView:    return k.f8Key;
                default:                 return k.eKey;
            }
        }

        public static bool Available => Kb != null;

        public static bool Down(Bind b)
        {
            // Aim skips Ctl and reads the mouse, so aiming works even when no keyboard is present.
            if (b == Bind.Aim) { var m = Mouse.current; return m != null && m.middleButton != null && m.middleButton.wasPressedThisFrame; }
            KeyControl c = Ctl(b); return c != null && c.wasPressedThisFrame;
        }
        public static bool Held(Bind b)
        {
            if (b == Bind.Aim) { var m = Mouse.current; return m != null && m.middleButton != null && m.middleButton.isPressed; }
            KeyControl c = Ctl(b); return c != null && c.isPressed;
        }
    }
}
