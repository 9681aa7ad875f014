/*
 * Draws the mod's overlays with Unity's immediate-mode GUI: the aim dim, the KO flash, the target
 * marker at the aim point and the ammo HUD. UpdateState keeps each frame's state and projects the
 * aim point to the screen; DrawFallbackOnGui, called from OnGUI, draws what that state asks for;
 * RefreshGameFont picks the font of the game's own UI for the HUD text.
 */
using Il2CppInterop.Runtime;
using UnityEngine;

namespace Weapons
{
    internal static class OverlayUI
    {
        private static bool _showTarget, _aimActive, _showAmmo, _ammoReload;
        private static Vector2 _marker;
        private static float _shootBloom, _koAlpha, _aimDimAlpha;
        private static WeaponType _ammoType;
        private static string _ammoText = "", _reserveText = "";
        /// <summary>
        /// Null means the default GUI font.
        /// </summary>
        private static Font _font;

        /// <summary>
        /// Takes the first loaded font that is not one of the engine's built-in ones.
        /// </summary>
        public static void RefreshGameFont()
        {
            _font = null;
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Font>()))
            {
                var f = o == null ? null : o.TryCast<Font>();
                if (f != null && f.name != "Arial" && f.name != "LegacyRuntime") { _font = f; break; }
            }
        }

        public static void UpdateState(bool showTarget, Vector3 aimPoint, Camera camera, bool aimActive, float shootBloom, float koAlpha,
            float aimDimAlpha, bool showAmmo, WeaponType ammoType, string ammoText, string reserveText, bool ammoReload)
        {
            _showTarget = false;
            if (showTarget && camera != null)
            {
                Vector3 sp = camera.WorldToScreenPoint(aimPoint);
                // Behind the camera there is nothing to mark; GUI space counts y from the top.
                if (sp.z > 0f) { _showTarget = true; _marker = new Vector2(sp.x, Screen.height - sp.y); }
            }
            _aimActive = aimActive; _shootBloom = shootBloom; _koAlpha = koAlpha; _aimDimAlpha = aimDimAlpha;
            _showAmmo = showAmmo; _ammoType = ammoType; _ammoText = ammoText ?? ""; _reserveText = reserveText ?? ""; _ammoReload = ammoReload;
        }

        public static void DrawFallbackOnGui()
        {
            var screen = new Rect(0f, 0f, Screen.width, Screen.height);
            if (_aimDimAlpha > 0.001f) Fill(screen, new Color(0f, 0f, 0f, _aimDimAlpha));
            if (_koAlpha > 0.001f) Fill(screen, new Color(1f, 1f, 1f, _koAlpha));

            if (_showTarget)
            {
                // Four ticks around the point: closer in while aiming, pushed out by the shot bloom.
                float gap = (_aimActive ? 6f : 12f) + _shootBloom * 14f, len = 10f, w = 2f;
                var c = new Color(1f, 0.25f, 0.2f, 0.9f);
                Fill(new Rect(_marker.x - gap - len, _marker.y - w * 0.5f, len, w), c);
                Fill(new Rect(_marker.x + gap, _marker.y - w * 0.5f, len, w), c);
                Fill(new Rect(_marker.x - w * 0.5f, _marker.y - gap - len, w, len), c);
                Fill(new Rect(_marker.x - w * 0.5f, _marker.y + gap, w, len), c);
            }

            if (_showAmmo)
            {
                var style = new GUIStyle { font = _font, fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.LowerRight };
                style.normal.textColor = Color.white;
                GUI.color = Color.white;
                float x = Screen.width - 300f, y = Screen.height - 110f;
                GUI.Label(new Rect(x, y, 280f, 30f), _ammoType.ToString(), style);
                GUI.Label(new Rect(x, y + 30f, 280f, 40f), _ammoType == WeaponType.Bomb ? _ammoText : _ammoText + " / " + _reserveText, style);
                if (_ammoReload) GUI.Label(new Rect(x, y + 70f, 280f, 30f), "RELOADING", style);
            }
            GUI.color = Color.white;
        }

        private static void Fill(Rect r, Color c)
        {
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
        }
    }
}
