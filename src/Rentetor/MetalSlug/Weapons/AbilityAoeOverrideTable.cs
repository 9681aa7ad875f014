/*
 * Maps each ability to an area-of-effect pattern in a serialized dictionary asset. TryGetAoe
 * returns false when the ability has no entry.
 */
using UnityEngine;
using Rentetor.MetalSlug.Abilities;
using Rentetor.Tools;
using System;

namespace Rentetor.MetalSlug.Weapons
{
    public class AbilityAoeOverrideTable : RentetorScriptableObject
    {
        /// <summary>
        /// These concrete pair and dictionary subclasses close the generic types so that Unity can
        /// serialize them.
        /// </summary>
        [Serializable]
        private class AbilityAoe : Pair<Ability, AoEPatron>
        { }

        [Serializable]
        private class SerializedAbilityAoeDictionary : SerializedDictionary<Ability, AoEPatron, AbilityAoe>
        { }

        #region members
        [SerializeField]
        private String _aoesFolder;
        [SerializeField]
        private SerializedAbilityAoeDictionary _entries;
        #endregion

        #region accessor
        public bool TryGetAoe(Ability ability, out AoEPatron aoe)
            => _entries.TryGetValue(ability, out aoe);
        #endregion
    }
}
