/*
 * Asset describing a weapon system: animation suffixes for the equipped and attacking weapon, a
 * crate prefix, shared stats, an area-of-effect pattern, and modifier, ability and projectile
 * sheets. GetCommonValue asks the shared stats for a characteristic under given modifiers. As a
 * selectable, its unique id is the asset name and its display name is that name cut at the first
 * dot. Localized text shows the same display name through WriteLocalization.
 */
using System;
using UnityEngine;
using Rentetor.Tools;
using UnityEngine.Localization.SmartFormat.Core.Extensions;
using UnityEngine.Localization.SmartFormat.PersistentVariables;
using Rentetor.Tools.Localization;
using Rentetor.Tools.GUI;
using Rentetor.MetalSlug.Characteristics;
using Rentetor.MetalSlug.Abilities;

namespace Rentetor.MetalSlug.Weapons
{
    [CreateAssetMenu( fileName = nameof( WeaponSystem ), menuName = "MetalSlug/Weapons/WeaponSystem" )]
    public class WeaponSystem : RentetorScriptableObject, IContextualizable, Tools.GUI.ISelectable
    {
        [SerializeField] private string _animationSuffix;
        [SerializeField] private string _attackerWeaponAnimationSuffix;
        [SerializeField] private string _cratePrefix;
        [SerializeField] private Stats _commonStats;
        [SerializeField] private AoEPatron _aoe;
        [SerializeField] private ModifiersSheet _modifiers;
        [SerializeField] private AbilitiesSheet _abilities;
        [SerializeField] private ProjectileSheet _projectile;

        /// <summary>
        /// Each ShowCreate property is true while its matching field is unassigned.
        /// </summary>
        private bool ShowCreateStats => _commonStats == null;
        private bool ShowCreatePatron => _aoe == null;
        private bool ShowCreateModifiers => _modifiers == null;
        private bool ShowCreateAbilities => _abilities == null;
        private bool ShowCreateProjectile => _projectile == null;

        public string EquippedWeaponAnimationSuffix => _animationSuffix;
        public string AttackerWeaponAnimationSuffix => _attackerWeaponAnimationSuffix;
        public string CratePrefix => _cratePrefix;
        internal AoEPatron Aoe => _aoe;
        internal ModifiersSheet Modifiers => _modifiers;
        internal AbilitiesSheet Abilities => _abilities;
        internal ProjectileSheet Projectile => _projectile;

        public void SetEquippedWeaponAnimationSuffix( string value )
        {
            _animationSuffix = value;
        }
        public void SetAttackerWeaponAnimationSuffix( string value )
        {
            _attackerWeaponAnimationSuffix = value;
        }

        /// <summary>
        /// Delegates to the shared stats, so _commonStats must be assigned before this is called.
        /// </summary>
        public int GetCommonValue( Characteristic characteristic, Modifiers modifiers )
        {
            return _commonStats.Get( characteristic, modifiers );
        }

        /// <summary>
        /// Keeps the asset name up to the first dot: "Rifle.system" gives "Rifle", and a name with
        /// no dot comes back whole.
        /// </summary>
        public override string ToString()
        {
            return name.Split( '.' )[0];
        }

        public string UniqueId => name;
        public string DisplayName => ToString();
        /// <summary>
        /// Formats the "{DisplayName}" template with this object as the source, so localized text
        /// shows the trimmed asset name.
        /// </summary>
        public void WriteLocalization( IFormattingInfo formattingInfo )
        {
            formattingInfo.WriteFormat( this, "{DisplayName}" );
        }

        public void RegisterUpdateCallback( Action callback, bool toggle )
        {
        }

        public Sprite Sprite => null;
    }
}
