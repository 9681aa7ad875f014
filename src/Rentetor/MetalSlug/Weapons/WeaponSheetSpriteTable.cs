/*
 * Maps weapon sheets to sprites in a serialized dictionary asset. TryGetValue returns false for a
 * null sheet or a sheet with no entry.
 */
using Rentetor.Tools;
using System;
using UnityEngine;

namespace Rentetor.MetalSlug.Weapons
{
    [CreateAssetMenu(fileName = "WeaponSheetSpriteTable.spriteTable.asset", menuName = "MetalSlug/Weapons/WeaponSheetSpriteTable")]
    public class WeaponSheetSpriteTable : ScriptableObject
    {
        [Serializable]
        private class Entry : Pair<WeaponSheet, Sprite>
        { }
        [Serializable]
        private class Dic : SerializedDictionary<WeaponSheet, Sprite, Entry>
        { }

        [SerializeField]
        private Dic _entries;
        public bool TryGetValue(WeaponSheet system, out Sprite value)
        {
            // A null key is answered here, before the dictionary lookup.
            if (system == null)
            {
                value = null;
                return false;
            }
            return _entries.TryGetValue(system, out value);
        }
    }
}
