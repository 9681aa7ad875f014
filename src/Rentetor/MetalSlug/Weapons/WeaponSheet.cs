/*
 * Describes one weapon as a data asset that builds on a shared weapon system and overrides parts
 * of it. Most accessors prefer the sheet's own override and fall back to the system: area of
 * effect, animation suffixes, projectile, stats, modifiers and abilities. SetupModifiers and
 * SetupAbilities add the resolved entries to live collections when toggle is true and remove them
 * when it is false. The class also provides an id, a display string and localized text.
 */
using UnityEngine;
using Rentetor.Tools;
using Rentetor.Tools.GUI;
using Rentetor.MetalSlug.Startable;
using System;
using System.Collections.Generic;
using Rentetor.Tools.Tables;
using System.Linq;
using Rentetor.MetalSlug.Characteristics;
using Rentetor.MetalSlug.Abilities;
using Rentetor.Tools.Localization;
using UnityEngine.Localization.SmartFormat.Core.Extensions;

using Ability = Rentetor.MetalSlug.Abilities.Ability;
using AddressableKey = Rentetor.Tools.AddressableSystem.AddressableKey;

namespace Rentetor.MetalSlug.Weapons
{
    [CreateAssetMenu(fileName = "WeaponSheet", menuName = "MetalSlug/Weapons/WeaponSheet")]
    public class WeaponSheet : RentetorScriptableObject, IContextualizable, IUniqueId, ISelectable, ILocalizable
    {
        #region members

        [SerializeField]
        private String _displayName;
        [SerializeField]
        private String _variantPrefix;

        [SerializeField, Header("Weapon System")]
        private WeaponSystem _system;

        [Header("Overriden Settings")]
        #region overriden settings
        [SerializeField]
        private String _overridenAnimationSuffix;
        [SerializeField]
        private String _overridenAttackerWeaponAnimationSuffix;
        [SerializeField]
        private Stats _overridenStats;
        [SerializeField]
        private AoEPatron _overridenAoe;
        [SerializeField]
        private ModifiersSheet _overridenModifiers;
        [SerializeField]
        private AbilitiesSheet _overridenAbilities;
        #endregion
        [SerializeField]
        private ProjectileSheet _overridenProjectile;

        #endregion
        #region editor

        public void CheckAddressables()
        {
        }
        public void FixAddressablesCase()
        {
        }
        /// <summary>
        /// Editor flags, each true while the matching override is unset.
        /// </summary>
        private bool ShowOverrideStats => _overridenStats == null;
        private bool ShowOverridePatron => _overridenAoe == null;
        private bool ShowOverrideModifiers => _overridenModifiers == null;
        private bool ShowOverrideAbilitiess => _overridenAbilities == null;
        private bool ShowOverrideProjectile => _overridenProjectile == null;
        #endregion

        #region accessors

        public String DisplayName => _displayName;
        public String VariantPrefix => _variantPrefix;
        public WeaponSystem System => _system;
        /// <summary>
        /// Resolution order is the sheet's override, then the system's pattern, then Simple when no
        /// system is set. The override test uses Unity's object truth check, so a destroyed asset
        /// counts as absent.
        /// </summary>
        public AoEPatron Aoe => _overridenAoe
            ? _overridenAoe
            : _system.IsNotNull()
            ? _system.Aoe
            : AoEPatron.Simple;
        public String OverridenAnimationSuffix => _overridenAnimationSuffix;
        public String OverridenAttackerWeaponAnimationSuffix => _overridenAttackerWeaponAnimationSuffix;
        /// <summary>
        /// An empty suffix counts as no override. With no system set, the result is null.
        /// </summary>
        public String EquippedWeaponSystemSuffix => _overridenAnimationSuffix.IsNotNullOrEmpty()
            ? _overridenAnimationSuffix
            : _system?.EquippedWeaponAnimationSuffix;
        public String AttackerWeaponSystemSuffix => _overridenAttackerWeaponAnimationSuffix.IsNotNullOrEmpty()
            ? _overridenAttackerWeaponAnimationSuffix
            : _system?.AttackerWeaponAnimationSuffix;
        public ProjectileSheet Projectile => _overridenProjectile
            ? _overridenProjectile
            : _system.Projectile;
        /// <summary>
        /// The asset's name is the id that WeaponsTable compares against.
        /// </summary>
        public String UniqueId => name;
        public Sprite Sprite => null;

        public void SetVariantPrefix(String value)
            => _variantPrefix = value;
        public void SetOverridenAnimationSuffix(String value)
            => _overridenAnimationSuffix = value;
        public void SetOverridenAttackerWeaponAnimationSuffix(String value)
            => _overridenAttackerWeaponAnimationSuffix = value;

        /// <summary>
        /// Characteristics that the sheet's stats contain come from those stats, even when the
        /// system also defines them. All others come from the system's common values, or 0 when no
        /// system is set.
        /// </summary>
        public int GetValue(Characteristic characteristic, Modifiers modifiers)
        {
            if (Overrides(characteristic))
                return _overridenStats.Get(characteristic, modifiers);
            else if (_system.IsNotNull())
                return _system.GetCommonValue(characteristic, modifiers);
            return 0;
        }
        public bool Overrides(Characteristic characteristic)
            => _overridenStats != null && _overridenStats.ContainsKey(characteristic);

        /// <summary>
        /// The sheet is resolved again on each call, so a remove finds the same modifiers as the
        /// earlier add only while the override and system are unchanged.
        /// </summary>
        public void SetupModifiers(Modifiers modifiers, bool toggle)
        {
            ModifiersSheet sheet = _overridenModifiers != null
                ? _overridenModifiers
                : _system.Modifiers;
            if (toggle)
                modifiers.Add(sheet.GetModifiers);
            else
                modifiers.Remove(sheet.GetModifiers);
        }
        public void SetupAbilities(Abilities.Abilities abilities, bool toggle)
        {
            AbilitiesSheet sheet = _overridenAbilities != null ? _overridenAbilities : _system.Abilities;
            if (toggle)
                abilities.Add(sheet.GetAbilities);
            else
                abilities.Remove(sheet.GetAbilities);
        }
        /// <summary>
        /// Appends the resolved abilities to the caller's collection. Does nothing when neither an
        /// override nor a system is set.
        /// </summary>
        public void FillAbilities(List<Ability> abilities)
        {
            AbilitiesSheet sheet = _overridenAbilities.IsNotNull() ? _overridenAbilities : _system.IsNotNull() ? _system.Abilities : null;
            if (sheet.IsNull())
                return;
            sheet.GetAbilities.Fill(abilities);
        }
        /// <summary>
        /// Same as the list overload, for a set.
        /// </summary>
        public void FillAbilities(HashSet<Ability> abilities)
        {
            AbilitiesSheet sheet = _overridenAbilities.IsNotNull() ? _overridenAbilities : _system.IsNotNull() ? _system.Abilities : null;
            if (sheet.IsNull())
                return;
            sheet.GetAbilities.Fill(abilities);
        }
        public bool HasAbility(Ability ability)
        {
            AbilitiesSheet sheet = _overridenAbilities != null ? _overridenAbilities : _system.Abilities;
            return sheet.GetAbilities.Contains(ability);
        }
        /// <summary>
        /// Returns on the first match and returns false for an empty list.
        /// </summary>
        public bool HasAnyAbility(List<Ability> abilities)
        {
            foreach (Ability ability in abilities)
                if (HasAbility(ability))
                    return true;
            return false;
        }

        public bool MatchWeaponSystem(List<WeaponSystem> systems)
            => systems.Contains(_system);

        /// <summary>
        /// "No name" is used only when the display name is null, not when it is empty.
        /// </summary>
        public override String ToString()
            => DisplayName ?? "No name";
        #endregion

        #region ISelectable
        /// <summary>
        /// Empty, so the callback is not stored and nothing is notified.
        /// </summary>
        public void RegisterUpdateCallback(Action callback, bool toggle)
        { }
        #endregion

        #region Localization
        /// <summary>
        /// The formatter fills {DisplayName} from this sheet's DisplayName property.
        /// </summary>
        public void WriteLocalization(IFormattingInfo formattingInfo)
        {
            formattingInfo.WriteFormat(this, "{DisplayName}");
        }
        #endregion
    }
}
