/*
 * Turns an area-of-effect pattern's size into display text by substituting the width and height
 * into a serialized format string, then wraps the text in a small value type. Both GetDescription
 * overloads do the same replacement: one reads a pattern asset, the other a raw grid.
 */
using UnityEngine;
using Rentetor.Tools;
using System;
using UnityEngine.Localization.Settings;
using Rentetor.Tools.Localization;
using Rentetor.MetalSlug.Pathfinding;

namespace Rentetor.MetalSlug.Weapons
{
    public struct AoEPatronDescription
    {
        public String Description { get; private set; }
        public AoEPatronDescription(String text)
        {
            Description = text;
        }
    }

    [CreateAssetMenu(fileName = "AoEPatronDescriptor", menuName = "MetalSlug/Weapons/AoEPatronDescriptor")]
    public class AoEPatronDescriptor : RentetorScriptableObject
    {
        /// <summary>
        /// Placeholders replaced in _format. The default format renders a 3 by 5 pattern as 3x5,
        /// with each number formatted through ToCulture.
        /// </summary>
        const string _SIZE_X = "[SIZE_X]";
        const string _SIZE_Y = "[SIZE_Y]";
        [SerializeField]
        private String _format = _SIZE_X + "x" + _SIZE_Y;
        public AoEPatronDescription GetDescription(AoEPatron aoEPatron)
        {
            Vector2Int size = aoEPatron.Size;
            String result = _format.Replace(_SIZE_X, size.x.ToCulture()).Replace(_SIZE_Y, size.y.ToCulture());
            return new(result);
        }
        public AoEPatronDescription GetDescription(EPatronEntry[,] aoEPatron)
        {
            Vector2Int size = aoEPatron.GetSize();
            String result = _format.Replace(_SIZE_X, size.x.ToCulture()).Replace(_SIZE_Y, size.y.ToCulture());
            return new(result);
        }
    }
}
