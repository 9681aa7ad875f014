/*
 * Keeps a serialized list of weapon sheets and answers lookups by unique id and random picks. Each
 * lookup first prunes null entries and marks the asset dirty if any were removed, so broken
 * references are cleaned up as a side effect of reading. AsyncLoadWeapon wraps an already
 * available sheet in a yield instruction that finishes at once, so coroutines can yield on it like
 * any other instruction.
 */
using Rentetor.Tools;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rentetor.MetalSlug.Weapons
{
    [CreateAssetMenu(fileName = "WeaponsTable", menuName = "MetalSlug/Weapons/WeaponsTable")]
    public class WeaponsTable : RentetorScriptableObject
    {
        enum EWeaponFilter
        {
            All = 1,
            Player = 2
        }
        public class AsyncLoadWeapon : CustomYieldInstruction
        {
            private WeaponSheet _sheet;
            public WeaponSheet Sheet => _sheet;
            public AsyncLoadWeapon(WeaponSheet sheet)
            {
                _sheet = sheet;
            }
            /// <summary>
            /// Because keepWaiting is false, a coroutine yielding this resumes without waiting.
            /// Sheet is null when GetWeapon found no match.
            /// </summary>
            public override bool keepWaiting => false;
        }


        [SerializeField]
        private EWeaponFilter _filter;
        [SerializeField]
        private List<WeaponSheet> _entries;
        public AsyncLoadWeapon GetWeapon(String uniqueId)
        {
            RemoveNullEntries();
            foreach (WeaponSheet sheet in _entries)
                if (sheet.UniqueId == uniqueId)
                    return new(sheet);
            return new(null);
        }
        public WeaponSheet GetWeaponImmediate(String uniqueId)
        {
            RemoveNullEntries();
            foreach (WeaponSheet sheet in _entries)
                if (sheet.UniqueId == uniqueId)
                    return sheet;
            return null;
        }
        /// <summary>
        /// Unlike GetWeapon, a failed random pick returns null itself rather than a wrapper holding
        /// a null sheet.
        /// </summary>
        public AsyncLoadWeapon GetRandomWeapon(List<WeaponSheet> excluded)
        {
            RemoveNullEntries();
            WeaponSheet sheet = _entries.RandomExcluding(excluded);
            if (sheet == null)
                return null;
            return new(sheet);
        }
        public AsyncLoadWeapon GetRandomWeaponPredicate(Predicate<WeaponSheet> exclusionCondition)
        {
            RemoveNullEntries();
            WeaponSheet sheet = _entries.RandomExcluding(exclusionCondition);
            if (sheet == null)
                return null;
            return new(sheet);
        }
        public bool Contains(String uniqueId)
        {
            RemoveNullEntries();
            foreach (WeaponSheet sheet in _entries)
                if (sheet.UniqueId == uniqueId)
                    return true;
            return false;
        }
        /// <summary>
        /// Copies the entries without pruning null entries first.
        /// </summary>
        public void Fill(List<WeaponSheet> sheets)
        {
            sheets.AddRangeNotNullNoDuplicate(_entries);
        }
        /// <summary>
        /// Walks backwards so that RemoveAt never shifts entries that have not been checked yet.
        /// </summary>
        private void RemoveNullEntries()
        {
            bool dirty = false;
            for (int i = _entries.Count - 1; i >= 0; i--)
                if (_entries[i] == null)
                {
                    _entries.RemoveAt(i);
                    dirty = true;
                }
            if (dirty)
                this.RentetorSetDirty(true);
        }
    }
}
