/*
 * Resolves a link string to a weapon-system description. It matches the string against each listed
 * system's UniqueId, then asks the descriptor for that system's description.
 */
using System.Collections.Generic;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.MetalSlug.Weapons.Descriptions
{
    [CreateAssetMenu(fileName = "WeaponSystemLinkResolver", menuName = "MetalSlug/Weapons/WeaponSystemLinkResolver")]
    internal class WeaponSystemLinkResolver : LinkResolverModule
    {
        [SerializeField] private List<WeaponSystem> _table;
        [SerializeField] private WeaponSystemDescriptor _descriptor;

        public override bool TryGetValue(string link, out Description result)
        {
            WeaponSystem item = _table.Find(s => s.UniqueId == link);

            // Fails with a null result when no system matches or the descriptor returns false.
            // Short-circuiting keeps a null item from reaching the descriptor.
            if (item == null || !_descriptor.TryGetDescription(item, out var description))
            {
                result = null;
                return false;
            }

            result = description;
            return true;
        }
    }
}
