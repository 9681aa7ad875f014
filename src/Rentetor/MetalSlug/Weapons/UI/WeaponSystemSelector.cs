/*
 * Specialises the generic Selector for weapon systems. The system list asset supplies the entries,
 * a WeaponSystemReference asset holds the selection, and pooled WeaponSystemSelectorItem instances
 * show each entry. Separators are drawn only when a separator pooler is assigned and has a prefab.
 */
using UnityEngine;

using Rentetor.Tools.GUI;
using Rentetor.Tools.References;


namespace Rentetor.MetalSlug.Weapons.UI
{
    internal class WeaponSystemSelector : Selector<WeaponSystem, WeaponSystemSelectorItem>
    {
        [SerializeField] private WeaponSystemReference _selected;
        [SerializeField] private WeaponSystemList _entries;
        [SerializeField] private SelectorItemPooler _pooler;
        [SerializeField] private Rentetor.Tools.TransformPooler _separatorPooler;


        protected override Values.ListValue<WeaponSystem> DataSource => _entries;
        protected override Reference<WeaponSystem> SelectedItem => _selected;
        protected override Rentetor.Tools.Pooler<WeaponSystemSelectorItem> Pooler => _pooler;
        protected override Rentetor.Tools.Pooler<Rentetor.Tools.PoolableTransform> PoolerSeparator => _separatorPooler;
        protected override bool UseSeparator => _separatorPooler?.Prefab != null;

        /// <summary>
        /// Gives the generic BehaviourPooler a concrete [Serializable] type for the _pooler field.
        /// </summary>
        [System.Serializable]
        private class SelectorItemPooler : Rentetor.Tools.BehaviourPooler<WeaponSystemSelectorItem>
        {
            private SelectorItemPooler( int count ) : base( count )
            {
            }
        }
    }
}
