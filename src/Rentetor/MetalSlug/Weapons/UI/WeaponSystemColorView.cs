/*
 * Sets a colour target to the colour the table lists for the bound weapon system.
 */
using UnityEngine;

using Rentetor.Tools.ValueTarget;

namespace Rentetor.MetalSlug.Weapons.UI
{
    internal class WeaponSystemColorView : WeaponSystemUiElement
    {
        /// <summary>
        /// Used when the system has no entry: white with alpha set to 0, making the target fully
        /// transparent.
        /// </summary>
        [SerializeField] private Color _defaultColor = Color.white.SetAlpha( 0f );
        [SerializeField] private WeaponSystemColorTable _colorsTable;
        [SerializeField] private ColorTarget _targetSprite;

        protected override void SetUp( WeaponSystem system )
        {
            if( !_colorsTable.TryGetValue( system, out Color color ) )
            {
                _targetSprite.SafeSetValue( _defaultColor );
                return;
            }

            _targetSprite.SafeSetValue( color );
        }
    }
}
