/*
 * Holds the mutable state for each spawned weapon, rocket in flight and explosion effect, and
 * works out which actor and which hand holds each weapon. GrabTracker.Refresh is throttled and
 * clears every weapon's holder fields on each pass. It then fills them from three sources in
 * order: all scene Joints, each cached actor's grab joints and grab rigidbodies, and finally the
 * interactable's grabbed flag. Later sources only add to what earlier ones found. Other code reads
 * the Grabbed, GrabbedLeft, GrabbedRight, Holder and joint fields, so they are only as fresh as
 * the last pass.
 */
using System;
using UnityEngine;
using Actor = Il2CppFemur.Actor;
using Il2CppType  = Il2CppInterop.Runtime.Il2CppType;

namespace Weapons
{
    // -------------------------------------------------------------------------
    // Per-instance runtime state
    // -------------------------------------------------------------------------
    internal sealed class WeaponInstance
    {
        public WeaponType  Type;
        public GameObject? Go;
        public GameObject? LoadedRocketGo;
        public GameObject? ReloadRocketGo;
        public Rigidbody?  Rb;
        public BoxCollider? Col;
        public MeshRenderer? Visual;
        public MeshRenderer? LoadedRocketVisual;

        // Timing / state
        public float   CheckAt;
        public float   NextRegistryCheck;
        public float   NextFireTime;
        public float   ExplodeAt;
        public float   PumpAnimStart   = -10f;    // shotgun pump-action animation
        public float   PendingRpgReloadAt = -1f;  // RPG ammo kicks in after launch
        public bool    Checked, GrabSetupOK, Registered, Reloading, Armed;
        /// <summary>
        /// GrabTracker.Refresh recomputes these flags from scratch on every pass, so they describe
        /// the most recent scan only; both hand flags can be true at once for a two-handed grip.
        /// </summary>
        public bool    Grabbed, GrabbedLeft, GrabbedRight;
        public object? Interactable;
        public Il2Cpp.InteractableObjectData? NativeData;
        public int     RegistryAttempts;
        public int     Ammo;
        public int     ReserveAmmo;
        public Vector3 MuzzleLocal;
        public Transform? Holder;
        public Actor? HolderActor;
        /// <summary>
        /// Refresh sets these only when that hand's joint is connected to this weapon's Rb, or, in
        /// the scene-joint pass, when the joint's object name names the hand; otherwise they stay
        /// null even while GrabbedLeft or GrabbedRight is true.
        /// </summary>
        public ConfigurableJoint? LeftJoint;
        public ConfigurableJoint? RightJoint;
        /// <summary>
        /// Refresh resets both pointers to IntPtr.Zero on any pass that finds the weapon not
        /// grabbed.
        /// </summary>
        public IntPtr  PrevLeftJointPtr;
        public IntPtr  PrevRightJointPtr;
        public Vector3 LeftCurAnchor;
        public Vector3 RightCurAnchor;
        // Time the weapon was first seen grabbed, and whether the previous pass found it grabbed.
        public float   GrabAnimStart;
        public bool    WasGrabbed;
        // Reload animation state.
        public bool    ReloadAnimating;
        public bool    ReloadUseLeft;
        public bool    ReloadSeated;
        public float   ReloadStart;
        public Actor? ReloadActor;
        // Collider manipulation: the actor whose body colliders are ignored
        // against the weapon, plus those colliders.
        public Actor? IgnoredHolderBodyActor;
        public System.Collections.Generic.List<Collider>? IgnoredHolderBodyCols;
        public Collider? TempBlockedHandCol;

        // Throwing state: weapon is flying through the air after release.
        public bool    Throwing;
        public bool    ThrowHasTarget;
        public bool    ThrowUseLeft, ThrowUseRight;
        // Two-handed throw.
        public bool    IsDoubleThrow;
        // Hand slot reserved during a double throw.
        public int     DoubleThrowSlot;
        public float   ThrowStart;
        public float   ThrowReleaseAt;
        public float   IgnoreThrowerUntil;
        public float   ThrowLockUntil;
        public Actor? ThrowActor;
        public Actor? LastThrowActor;  // retained after release
        public Vector3 ThrowTargetPoint;
        public System.Collections.Generic.List<Collider>? IgnoredThrowerColliders;
        // Partner weapon whose colliders are ignored against this one.
        public WeaponInstance? IgnoredPartnerWeapon;

        public bool IsAlive              => Go != null;
        /// <summary>
        /// Go is dereferenced without a check, so callers must test IsAlive first or this throws.
        /// </summary>
        public Vector3 MuzzleWorld       => Go!.transform.TransformPoint(MuzzleLocal);
    }

    // -------------------------------------------------------------------------
    // RPG projectile / smoke
    // -------------------------------------------------------------------------
    internal sealed class RpgProjectile
    {
        public GameObject? Go;
        public Vector3     Vel;
        public float       BornAt;
        public float       NextSmokeAt;
        public Actor? Shooter;
        // Source launcher GO.
        public GameObject? LauncherGo;
        // Homing target.
        public Actor? HomingTarget;
    }

    // -------------------------------------------------------------------------
    // Explosion FX (expanding fireball + flash)
    // -------------------------------------------------------------------------
    internal sealed class ExplosionFx
    {
        public GameObject Go = null!;
        public Light?     Light;
        public float      Start, Duration;
        public float      StartScale, MaxScale;
        public bool       ShrinkOut;
        public bool       Spin;
        public Vector3    Vel;
        public float      Gravity;
        public float      StartIntensity;
    }

    // -------------------------------------------------------------------------
    // GrabTracker
    // Periodically scans Unity Joints for ones whose connectedBody is one of our
    // weapon Rigidbodies, then the actors' grab joints.
    // -------------------------------------------------------------------------
    internal static class GrabTracker
    {
        /// <summary>
        /// Static and shared by all callers, so the throttle applies globally no matter which
        /// weapon list is passed in.
        /// </summary>
        private static float _next;

        public static void Refresh(System.Collections.Generic.List<WeaponInstance> weapons)
        {
            // Skips the call entirely until 0.06 seconds of game time have passed since the last
            // full pass; between passes the fields keep their previous values.
            if (Time.time < _next) return;
            _next = Time.time + 0.06f;

            foreach (var w in weapons)
            {
                // Clearing first means a weapon released since the last pass reads as not grabbed
                // unless one of the passes below finds it again; WasGrabbed keeps the last pass's answer.
                w.WasGrabbed = w.Grabbed; w.Holder = null; w.HolderActor = null; w.Grabbed = false;
                w.GrabbedLeft = false; w.GrabbedRight = false;
                w.LeftJoint = null; w.RightJoint = null;
            }

            // Fast path: Unity physics joints whose connectedBody is our weapon Rb.
            var allJoints = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Joint>());
            if (allJoints != null)
            {
                foreach (var obj in allJoints)
                {
                    var joint   = obj == null ? null : obj.TryCast<Joint>();
                    var cb      = joint == null ? null : joint.connectedBody;
                    if (cb == null) continue;
                    foreach (var w in weapons)
                    {
                        if (!w.IsAlive) continue;
                        // Two cases: a joint on some other object connected to the weapon's Rb, or
                        // a joint on the weapon itself connected to another body; in both cases
                        // the Holder is the non-weapon side.
                        if (cb == w.Rb)
                        {
                            bool wasGrabbed = w.Grabbed || w.WasGrabbed;
                            w.Holder      = joint!.transform;
                            w.HolderActor = WeaponsMod.FindActor(joint.transform);
                            w.Grabbed     = true;
                            if (!wasGrabbed) w.GrabAnimStart = Time.time;
                            // Passes the holder side's object name so TagJoint can infer the hand
                            // from it.
                            TagJoint(w, joint.TryCast<ConfigurableJoint>(), joint.transform.name);
                        }
                        else if (joint!.gameObject == w.Go)
                        {
                            bool wasGrabbed = w.Grabbed || w.WasGrabbed;
                            w.Holder      = cb.transform;
                            w.HolderActor = WeaponsMod.FindActor(cb.transform);
                            w.Grabbed     = true;
                            if (!wasGrabbed) w.GrabAnimStart = Time.time;
                            TagJoint(w, joint.TryCast<ConfigurableJoint>(), cb.transform.name);
                        }
                    }
                }
            }

            // Game-side path: Il2Cpp actors hold BodyHandeler.leftGrabJoint/rightGrabJoint.
            try
            {
                // Any exception in this pass is swallowed by the empty catch, so the interactable
                // fallback below still runs.
                var actors = Actor.CachedActors;
                if (actors != null)
                {
                    foreach (var actor in actors)
                    {
                        if (actor == null || actor.bodyHandeler == null) continue;
                        var bh = actor.bodyHandeler;
                        foreach (var w in weapons)
                        {
                            if (!w.IsAlive) continue;
                            // Matches on either the grab joint's connectedBody or the actor's
                            // leftGrabRigidbody, so a grip without a usable joint still counts for
                            // this hand.
                            if ((bh.leftGrabJoint  != null && bh.leftGrabJoint.connectedBody  == w.Rb) ||
                                (bh.leftGrabRigidbody == w.Rb))
                            {
                                bool wasGrabbed    = w.Grabbed || w.WasGrabbed;
                                // The ??= keeps a Holder already found by the scene-joint pass; if
                                // LeftHand is null, the actor's own transform is used.
                                w.Holder ??= bh.LeftHand?.PartTransform ?? actor.transform;
                                // HolderActor is always overwritten here, so the actor list wins
                                // over FindActor's result from the first pass.
                                w.HolderActor      = actor;
                                w.Grabbed          = true;
                                w.GrabbedLeft      = true;
                                if (bh.leftGrabJoint != null && bh.leftGrabJoint.connectedBody == w.Rb)
                                    w.LeftJoint = bh.leftGrabJoint;
                                if (!wasGrabbed) w.GrabAnimStart = Time.time;
                            }
                            // Checked separately rather than as an else, so one actor holding the
                            // weapon in both hands sets both flags and, where present, both
                            // joints.
                            if ((bh.rightGrabJoint != null && bh.rightGrabJoint.connectedBody == w.Rb) ||
                                (bh.rightGrabRigidbody == w.Rb))
                            {
                                bool wasGrabbed    = w.Grabbed || w.WasGrabbed;
                                w.Holder ??= bh.RightHand?.PartTransform ?? actor.transform;
                                w.HolderActor      = actor;
                                w.Grabbed          = true;
                                w.GrabbedRight     = true;
                                if (bh.rightGrabJoint != null && bh.rightGrabJoint.connectedBody == w.Rb)
                                    w.RightJoint = bh.rightGrabJoint;
                                if (!wasGrabbed) w.GrabAnimStart = Time.time;
                            }
                        }
                    }
                }
            }
            catch { }

            // Fallback path: native Femur InteractableData.IsGrabbed flag.
            // Catches grips where the precise hand can't be determined —
            // marks as grabbed so the animation pass still applies.
            foreach (var w in weapons)
            {
                // Runs only for live weapons that neither earlier pass matched; Holder,
                // HolderActor and both hand flags stay unset.
                if (w.Grabbed || !w.IsAlive) continue;
                // Comparing with true treats a null result the same as not grabbed.
                if (InteractableSetup.IsGrabbed(w.Interactable) == true)
                {
                    w.Grabbed = true;
                    // Stamps the start time only if it has never been set above zero, so an
                    // earlier stamp is kept.
                    if (w.GrabAnimStart <= 0f)
                        w.GrabAnimStart = Time.time;
                }
            }

            foreach (var w in weapons)
            {
                if (!w.Grabbed)
                {
                    w.PrevLeftJointPtr  = IntPtr.Zero;
                    w.PrevRightJointPtr = IntPtr.Zero;
                }
            }
        }

        // If the joint name contains "left"/"right", tag the joint to that hand.
        private static void TagJoint(WeaponInstance w, ConfigurableJoint? cj, string partName)
        {
            // A null or empty name tags no hand.
            if (string.IsNullOrEmpty(partName)) return;
            // Lowercased so names such as "LeftHand" or "RIGHT_ARM" match; a name containing both
            // words tags both hands.
            string lp = partName.ToLowerInvariant();
            if (lp.Contains("left"))
            {
                w.GrabbedLeft = true;
                // Only the first joint tagged to a hand in a pass is kept, because LeftJoint is
                // cleared at the start of Refresh and never replaced here.
                if (cj != null && w.LeftJoint is null) w.LeftJoint = cj;
            }
            if (lp.Contains("right"))
            {
                w.GrabbedRight = true;
                if (cj != null && w.RightJoint is null) w.RightJoint = cj;
            }
        }
    }
}
