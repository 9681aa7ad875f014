/*
 * Stand-in for the game's own classes that the mod uses (namespaces Il2Cpp and Il2CppFemur, and the
 * types it finds by name): ragdoll actors with their handlers and body parts, the interactables and
 * the manager that lists what actors may grab, the grab check that makes a grabbing hand take the
 * nearest listed interactable in reach, knockouts by status damage, the camera brain, and the
 * network components. The game's own animation, sounds and networking are not here.
 */
using System;
using System.Runtime.CompilerServices;
using Il2CppFemur;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2Cpp
{
    public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
    {
        public static bool HasInstance() => Instance != null;
        public static T Instance => FindObjectOfType<T>();
    }

    public sealed class GrabEvent { }

    public sealed class InteractableObjectData
    {
        public GameObject gameObject;
        public Collider mainCollider;
        public Transform cachedTransform;
        public Rigidbody cachedRigidbody;
        public Il2CppReferenceArray<Collider> cachedColliders;
        public InteractableObject.Priority priorityModifier;
        public InteractableObject.Grab grabModifier;
        public InteractableObject.Damage damageModifier;
        public bool partOfRagdoll, checkVelocity, alwaysDrain, movingPlatform, triggerBudBud, isCritterTarget, isTentacle,
            IgnoreValidate, IgnoreStageHazards;
        public Actor actor;
        public MonoBehaviour birdActor, ratActor, sharkActor, fishActor;

        public static InteractableObjectData CreateInstance(GameObject gameObject, Collider mainCollider, InteractableObject.Priority priority,
            InteractableObject.Grab grab, InteractableObject.Damage damage, bool partOfRagdoll, Transform cachedTransform, Rigidbody cachedRigidbody,
            Il2CppReferenceArray<Collider> cachedColliders, bool checkVelocity, bool alwaysDrain, bool movingPlatform, bool triggerBudBud,
            Actor actor, bool isCritterTarget, bool isTentacle, MonoBehaviour birdActor, MonoBehaviour ratActor, MonoBehaviour sharkActor,
            MonoBehaviour fishActor)
            => new InteractableObjectData
            {
                gameObject = gameObject, mainCollider = mainCollider, priorityModifier = priority, grabModifier = grab, damageModifier = damage,
                partOfRagdoll = partOfRagdoll, cachedTransform = cachedTransform, cachedRigidbody = cachedRigidbody, cachedColliders = cachedColliders,
                checkVelocity = checkVelocity, alwaysDrain = alwaysDrain, movingPlatform = movingPlatform, triggerBudBud = triggerBudBud,
                actor = actor, isCritterTarget = isCritterTarget, isTentacle = isTentacle, birdActor = birdActor, ratActor = ratActor,
                sharkActor = sharkActor, fishActor = fishActor
            };
    }

    public class InteractableObject : MonoBehaviour
    {
        public enum Priority { DefaultModifiers = 0, High = 1 }
        public enum Grab { MaskDefault_Priority = 0, NoGrab = 1 }
        public enum Damage { DefaultModifiers = 0, NoDamage = 1 }

        public Priority legacyPriorityModifier;
        public Grab legacyGrabModifier;
        public Damage legacyDamageModifier;
        public bool legacyPartOfRagdoll, legacyCheckVelocity, legacyAlwaysDrain, legacyMovingPlatform, legacyTriggerBudBud;
        public Transform legacyCachedTransform;
        public Rigidbody legacyCachedRigidbody;
        public Il2CppReferenceArray<Collider> legacyCachedColliders;
        public Il2CppSystem.Collections.Generic.List<InteractableObjectData> childInteractableObjectData;
        public Il2CppReferenceArray<GrabEvent> connectedGrabEvents;
        private InteractableObjectData _data;

        public InteractableObject() { }
        public InteractableObject(IntPtr pointer) : base(pointer) { }

        private InteractableObject Core => (InteractableObject)Self;
        public InteractableObjectData interactableObjectData { get => Core._data; set => Core._data = value; }

        // Read from the data, as the game does.
        public Collider mainCollider => interactableObjectData?.mainCollider;
        public Rigidbody cachedRigidbody => interactableObjectData?.cachedRigidbody;
        public Transform cachedTransform => interactableObjectData?.cachedTransform;
        public GameObject cachedGameObject => interactableObjectData?.gameObject;
        public Priority priorityModifier => interactableObjectData?.priorityModifier ?? legacyPriorityModifier;
        public Grab grabModifier => interactableObjectData?.grabModifier ?? legacyGrabModifier;
        public Damage damageModifier => interactableObjectData?.damageModifier ?? legacyDamageModifier;
    }

    // Actors may grab only what this lists.
    public sealed class InteractableObjectManager : MonoSingleton<InteractableObjectManager>
    {
        public readonly Il2CppSystem.Collections.Generic.List<InteractableObjectData> AllInteractableObjects
            = new Il2CppSystem.Collections.Generic.List<InteractableObjectData>();

        public void RegisterInteractableObjectAndChildren(InteractableObject io)
        {
            if (io.interactableObjectData != null && !AllInteractableObjects.Contains(io.interactableObjectData)) AllInteractableObjects.Add(io.interactableObjectData);
            if (io.childInteractableObjectData != null)
                foreach (var d in io.childInteractableObjectData) if (!AllInteractableObjects.Contains(d)) AllInteractableObjects.Add(d);
        }

        public void UnRegisterInteractableObjectAndChildren(InteractableObject io)
        {
            AllInteractableObjects.Remove(io.interactableObjectData);
            if (io.childInteractableObjectData != null) foreach (var d in io.childInteractableObjectData) AllInteractableObjects.Remove(d);
        }

        public void UnregisterInteractableData(InteractableObjectData data) => AllInteractableObjects.Remove(data);
    }

    public sealed class RigidbodySyncRouter : MonoBehaviour
    {
        private Transform _targetChild;
        private float _deltaThreshold;

        public RigidbodySyncRouter() { }
        public RigidbodySyncRouter(IntPtr pointer) : base(pointer) { }

        private RigidbodySyncRouter Core => (RigidbodySyncRouter)Self;
        public Transform targetChild { get => Core._targetChild; set => Core._targetChild = value; }
        public float deltaThreshold { get => Core._deltaThreshold; set => Core._deltaThreshold = value; }
    }
}

namespace Il2CppMirror
{
    public sealed class NetworkIdentity : MonoBehaviour
    {
        public NetworkIdentity() { }
        public NetworkIdentity(IntPtr pointer) : base(pointer) { }
    }
}

namespace Il2CppCinemachine
{
    // Puts the camera at the virtual camera's pose every late update.
    public sealed class CinemachineBrain : MonoBehaviour
    {
        /// <summary>
        /// Unity's Cinemachine brain takes the pose and field of view from the live virtual camera.
        /// This stub takes them from these three fields, which the host sets directly.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public float fieldOfView = 60f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            var cam = GetComponent<Camera>();
            if (cam == null) return;
            cam.transform.SetPositionAndRotation(position, rotation);
            cam.fieldOfView = fieldOfView;
        }
    }
}

namespace Il2CppFemur
{
    public sealed class BodyPart
    {
        public Transform PartTransform;
        public Rigidbody PartRigidbody;
        public Collider PartCollider;
    }

    public sealed class Actor : MonoBehaviour
    {
        public enum ActorState { NORMAL = 0, KNOCKOUT = 1, DEAD = 2 }

        public static readonly Il2CppSystem.Collections.Generic.List<Actor> CachedActors = new Il2CppSystem.Collections.Generic.List<Actor>();
        public ActorState actorState;
        public BodyHandeler bodyHandeler;
        public ControlHandeler controlHandeler;
        public StatusHandeler statusHandeler;
        public EffectsHandeler effectsHandeler;
        public TargetingHandeler targetingHandeler;

        public Actor() { CachedActors.Add(this); }
    }

    public sealed class ActorManager : Il2Cpp.MonoSingleton<ActorManager>
    {
        public Actor GetActor(Transform t)
        {
            foreach (var a in Actor.CachedActors) if (a != null && a.transform == t) return a;
            return null;
        }
    }

    public sealed class BodyHandeler : MonoBehaviour
    {
        public Actor actor;
        public BodyPart Hips, Stomach, Chest, Head, LeftHand, RightHand, LeftForarm, RightForarm;
        public ConfigurableJoint leftGrabJoint, rightGrabJoint;
        public Rigidbody leftGrabRigidbody, rightGrabRigidbody;

        public void ResetLeftGrab() { if (leftGrabJoint != null) Destroy(leftGrabJoint); leftGrabJoint = null; leftGrabRigidbody = null; }
        public void ResetRightGrab() { if (rightGrabJoint != null) Destroy(rightGrabJoint); rightGrabJoint = null; rightGrabRigidbody = null; }
    }

    public class ControlHandeler : MonoBehaviour
    {
        public Actor actor;
        public bool leftGrab, rightGrab, leftPunch, rightPunch, leftArmOverride, rightArmOverride, headbutt;
        public float headbuttTimer, grabDelay;
    }

    public sealed class ControlHandeler_Human : ControlHandeler
    {
        public const float GrabReach = 1.5f;

        // A hand whose grab is held takes the nearest listed interactable in reach; a released one lets go.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PunchGrabCheck()
        {
            var bh = actor?.bodyHandeler;
            if (bh == null) return;
            if (leftGrab && bh.leftGrabJoint == null) bh.leftGrabJoint = Grab(bh.LeftHand, out bh.leftGrabRigidbody);
            if (rightGrab && bh.rightGrabJoint == null) bh.rightGrabJoint = Grab(bh.RightHand, out bh.rightGrabRigidbody);
            if (!leftGrab && bh.leftGrabJoint != null) bh.ResetLeftGrab();
            if (!rightGrab && bh.rightGrabJoint != null) bh.ResetRightGrab();
        }

        private static ConfigurableJoint Grab(BodyPart hand, out Rigidbody body)
        {
            body = null;
            if (hand?.PartTransform == null || !Il2Cpp.InteractableObjectManager.HasInstance()) return null;
            Vector3 at = hand.PartTransform.position;
            Il2Cpp.InteractableObjectData best = null; float bestDist = GrabReach;
            foreach (var d in Il2Cpp.InteractableObjectManager.Instance.AllInteractableObjects)
            {
                if (d.mainCollider == null || d.cachedRigidbody == null || !d.mainCollider.enabled) continue;
                float dist = Vector3.Distance(d.mainCollider.ClosestPoint(at), at);
                if (dist <= bestDist) { bestDist = dist; best = d; }
            }
            if (best == null) return null;
            var joint = hand.PartTransform.gameObject.AddComponent<ConfigurableJoint>();
            joint.connectedBody = body = best.cachedRigidbody;
            joint.connectedAnchor = body.transform.InverseTransformPoint(best.mainCollider.ClosestPoint(at));
            return joint;
        }
    }

    public sealed class StatusHandeler : MonoBehaviour
    {
        public Actor actor;
        public float staminaDamage, maxStamina = 100f, healthDamage, knockoutThreshold = 100f, unconsciousTime;

        public void CheckConscious()
        {
            if (actor == null || actor.actorState == Actor.ActorState.DEAD) return;
            if (staminaDamage > maxStamina || healthDamage > knockoutThreshold) actor.actorState = Actor.ActorState.KNOCKOUT;
        }
    }

    public sealed class EffectsHandeler : MonoBehaviour
    {
        public enum SoundType { KNOCKOUT = 0 }

        // The game's own sound effects are not here.
        public void AudioEvent(SoundType type, Vector3 position, float volume, float pitch) { }
    }

    public sealed class TargetingHandeler : MonoBehaviour
    {
        public Collider upperIntrest;
    }

    public sealed class CollisionHandeler : MonoBehaviour
    {
        public Actor actor;
    }
}
