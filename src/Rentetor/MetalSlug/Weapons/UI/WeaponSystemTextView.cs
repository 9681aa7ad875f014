/*
 * Shows a weapon system's localized text. It looks up the system's string handler in the text
 * table and hands that handler to a localized-string target through SafeSetValue.
 */
using Rentetor.MetalSlug.Weapons.Descriptions;
using Rentetor.Tools.Localization;
using Rentetor.Tools.ValueTarget;
using UnityEngine;

namespace Rentetor.MetalSlug.Weapons.UI
{
    internal class WeaponSystemTextView : WeaponSystemUiElement
    {
        [SerializeField] private WeaponSystemTextTable _text;
        [SerializeField] private LocalizeStringValueTarget _target;

        protected override void SetUp(WeaponSystem sheet)
        {
            _text.TryGetValue(sheet, out LocalizedStringHandler handler);
            _target.SafeSetValue(handler);
        }
    }
}
