/*
 * Builds the display text for a weapon system. It looks up the system's own description among the
 * serialized entries. When abilities are enabled and the system has some, it appends a separator
 * and the abilities' contextualized descriptions. The abilities are gathered in a pooled list that
 * goes back to the pool before the description is built.
 */
using System;
using System.Collections.Generic;
using Rentetor.MetalSlug.Abilities;
using Rentetor.MetalSlug.Abilities.Descriptions;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.MetalSlug.Weapons.Descriptions
{
    [CreateAssetMenu(fileName = "WeaponSystemDescriptor", menuName = "MetalSlug/Weapons/WeaponSystemDescriptor")]
    public class WeaponSystemDescriptor : ContextualizableDescriptor<WeaponSystem>
    {
        [Serializable]
        public class SystemDescription
        {
            public WeaponSystem system;
            public string description;
        }

        [TextArea] [SerializeField] private string _separator = "\nAbilities: ";

        [SerializeField] private bool _includeAbilities = false;
        [SerializeField] private string _abilitySeparator = ", ";
        [SerializeField] private List<SystemDescription> _entries;
        [SerializeField] private AbilityDescriptionsTable _ablityDescriptions;

        protected override bool TryGetValue(WeaponSystem system, out Description<WeaponSystem> description)
        {
            // Null when no entry matches. C# concatenation treats null as empty, so the text then
            // starts with the separator.
            string text = _entries.Find(e => e.system == system)?.description;

            var abilities = PoolableList<Ability>.Pool();

            system.Abilities.GetAbilities.Fill(abilities.List);

            // With _includeAbilities off, the list is still filled but its contents are ignored.
            if (!abilities.List.IsNullOrEmpty() && _includeAbilities)
            {
                text += _separator;
                text += _ablityDescriptions.Contextualize(abilities.List, _abilitySeparator);
            }

            // The list is freed here and not used after this line.
            abilities.Free();

            description = new Description<WeaponSystem>(system, text);

            // Success is reported even with no matching entry, so the text may be null.
            return true;
        }
    }
}
