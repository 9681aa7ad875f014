/*
 * List UI for weapon systems. The base controller reads its items from the serialized
 * WeaponSystemList and takes item instances from the serialized pooler. The nested pooler type
 * exists so the pooler can be serialized as a concrete class.
 */
using System;
using Rentetor.Tools;
using Rentetor.Tools.GUI;
using UnityEngine;
using UnityEngine.Serialization;
using Values;

namespace Rentetor.MetalSlug.Weapons.UI
{
    [AddComponentMenu("MetalSlug/TacticMap/UI/WeaponSystemUIController")]
    public class WeaponSystemUIController : ListUIController<WeaponSystem, WeaponSystemUIControllerItem>
    {
        [Serializable]
        public class WeaponSystemUIControllerItemPooler : BehaviourPooler<WeaponSystemUIControllerItem>
        {
            /// <summary>
            /// The count goes straight to the base pooler.
            /// </summary>
            public WeaponSystemUIControllerItemPooler(int count) : base(count)
            {
            }
        }

        /// <summary>
        /// FormerlySerializedAs lets data saved under the old field name still load into this
        /// renamed field.
        /// </summary>
        [FormerlySerializedAs("_availableCharacters")] [SerializeField]
        private WeaponSystemList _system;

        [SerializeField] private WeaponSystemUIControllerItemPooler _pooler;

        protected override ListValue<WeaponSystem> DataSource => _system;

        protected override Pooler<WeaponSystemUIControllerItem> Pooler => _pooler;
    }
}
