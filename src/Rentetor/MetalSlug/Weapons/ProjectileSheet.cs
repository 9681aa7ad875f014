/*
 * Holds a projectile's presentation settings: front and back sprite references, a trajectory
 * curve, per-direction offsets, fire timing, speed and camera shake. Callers get them all through
 * read-only accessors.
 */
using Rentetor.MetalSlug.Pathfinding;
using Rentetor.Tools;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Values;

namespace Rentetor.MetalSlug.Weapons
{
    public class ProjectileSheet : RentetorScriptableObject
    {
        #region members
        [Header("Sprites")]
        [SerializeField]
        private AssetReferenceAtlasedSprite _frontRef;
        [SerializeField]
        private AssetReferenceAtlasedSprite _backRef;
        [Header("Curves")]
        [SerializeField]
        private CurveValue _trajectoryCurve;
        [Header("Offsets")]
        [SerializeField]
        private Vector3 _northOffset;
        [SerializeField]
        private Vector3 _westOffset;
        [Header("Timing")]
        [SerializeField]
        private int _framesBeforeFire;
        [SerializeField]
        private float _speed = 10f;
        [Header("Camshake")]
        [SerializeField, Range(0, 1)]
        private float _shakeIntensity;
        [SerializeField, Range(0, 2)]
        private float _shakeDuration;
        [SerializeField]
        private bool _invertFlipX;
        #endregion

        #region editor
        /// <summary>
        /// Editor flag that is true while no trajectory curve is assigned.
        /// </summary>
        private bool ShowCreateTrajectory => _trajectoryCurve == null;
        #endregion

        #region accessors
        public AssetReferenceAtlasedSprite FrontRef => _frontRef;
        public AssetReferenceAtlasedSprite BackRef => _backRef;
        public CurveValue TrajectoryCurve => _trajectoryCurve;
        /// <summary>
        /// Only the North and West offsets are stored. South mirrors West and East mirrors North by
        /// negating x while keeping y and z, so a north offset of (0.5, 1, 0) gives (-0.5, 1, 0)
        /// for East. None or any other value returns a zero vector.
        /// </summary>
        public Vector3 GetOffset(EDirection direction)
        {
            return direction switch
            {
                EDirection.North => _northOffset,
                EDirection.West => _westOffset,
                EDirection.South => new(-_westOffset.x, _westOffset.y, _westOffset.z),
                EDirection.East => new(-_northOffset.x, _northOffset.y, _northOffset.z),
                _ => default,
            };
        }
        public int FramesBeforeFire => _framesBeforeFire;
        public float Speed => _speed;
        public float CamShakeDuration => _shakeDuration;
        public float CamShakeIntensity => _shakeIntensity;
        public bool InvertFlipX => _invertFlipX;
        #endregion
    }
}
