/*
 * Looks up the localized text for the bound sheet in a table and sends it to a localized string
 * target.
 */
using UnityEngine;

using Rentetor.Tools.Localization;
using Rentetor.MetalSlug.Weapons.Descriptions;
using Rentetor.Tools.ValueTarget;

namespace Rentetor.MetalSlug.Weapons.UI
{
    internal class WeaponSheetTextView : WeaponSheetUiElement
    {
        [SerializeField] private WeaponSheetTextTable _table;
        [SerializeField] private LocalizeStringValueTarget _target;

        protected override void SetUp( WeaponSheet sheet )
        {
            // The lookup's success flag is ignored; whatever it wrote to text is pushed to the
            // target either way.
            _table.TryGetValue( sheet, out LocalizedStringHandler text );
            _target.SafeSetValue( text );
        }
    }
}
