/*
 * Every frame while a sheet is current, resets the root RectTransform's local scale to one if it
 * differs and logs an error naming the sheet. SetUp is empty, so binding a sheet does nothing
 * here.
 */
using UnityEngine;

using Rentetor.Tools;

namespace Rentetor.MetalSlug.Weapons.UI
{
    internal class WeaponSheetFixScale : WeaponSheetUiElement
    {
        [SerializeField] private RectTransform _root;

        protected override void SetUp( WeaponSheet sheet )
        {
        }

        private void Update()
        {
            if( Current.IsNotNull() && _root.IsNotNull() && _root.localScale != Vector3.one )
            {
                _root.localScale = Vector3.one;
                Debug.LogError( $"{Current.DisplayName}: \tReset scale" );
            }
        }
    }
}
