/*
 * Specialises the generic Selector for weapon sheets. The sheet list asset supplies the entries, a
 * WeaponSheetReference asset holds the selection, and pooled WeaponSheetSelectorItem instances
 * show each entry. Separators are drawn only when a separator pooler is assigned and has a prefab.
 */
using UnityEngine;

using Rentetor.Tools.GUI;
using Rentetor.Tools.References;

namespace Rentetor.MetalSlug.Weapons.UI
{
    internal class WeaponSheetSelector : Selector<WeaponSheet, WeaponSheetSelectorItem>
    {
        [SerializeField] private WeaponSheetReference _selected;
        [SerializeField] private WeaponSheetList _entries;
        [SerializeField] private SelectorItemPooler _pooler;
        [SerializeField] private Rentetor.Tools.TransformPooler _separatorPooler;


        protected override Values.ListValue<WeaponSheet> DataSource => _entries;
        protected override Reference<WeaponSheet> SelectedItem => _selected;
        protected override Rentetor.Tools.Pooler<WeaponSheetSelectorItem> Pooler => _pooler;
        protected override Rentetor.Tools.Pooler<Rentetor.Tools.PoolableTransform> PoolerSeparator => _separatorPooler;
        protected override bool UseSeparator => _separatorPooler?.Prefab != null;

        /// <summary>
        /// Gives the generic BehaviourPooler a concrete [Serializable] type for the _pooler field.
        /// </summary>
        [System.Serializable]
        private class SelectorItemPooler : Rentetor.Tools.BehaviourPooler<WeaponSheetSelectorItem>
        {
            private SelectorItemPooler( int count ) : base( count )
            {
            }
        }
    }
}
