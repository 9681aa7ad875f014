/*
 * Turns a weapon GameObject created at runtime into a grabbable physics prop. Setup picks a layer,
 * taken from the best-scoring existing solid interactable, an override, a named layer, or 0. It
 * then adds a box collider, a rigidbody, optional network components and a native
 * InteractableObject, whose legacy fields and InteractableObjectData are filled by PrepareData;
 * FinishSetup can rerun that data step on an existing Result, and Release unregisters the object
 * and its data from the InteractableObjectManager singleton. The reflection helpers compare
 * members by Norm's normalized name, so ReadMember, SetMember and IsGrabbed tolerate m_ prefixes,
 * leading underscores, backing-field suffixes and case. Setup stores the spawn position in static
 * state that FindTemplate reads, and IsGrabbed caches its chosen member for every later call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Weapons
{
    static class InteractableSetup
    {
        /// <summary>
        /// When true, Setup adds or reuses a NetworkIdentity component, provided that type can be
        /// found.
        /// </summary>
        public static bool AddNetworkIdentity = true;
        /// <summary>
        /// Off by default; when set, Setup also adds a RigidbodySyncRouter and points its
        /// targetChild at the weapon itself.
        /// </summary>
        public static bool AddSyncRouter;
        public static float Mass = 3f;
        /// <summary>
        /// Values 0 to 31 replace the template's layer in Setup; anything outside that range, such
        /// as the default -1, is ignored.
        /// </summary>
        public static int LayerOverride = -1;
        /// <summary>
        /// Applies only to non-kinematic bodies; ApplyContinuous gives kinematic bodies
        /// ContinuousSpeculative regardless of this value.
        /// </summary>
        public static CollisionDetectionMode ContinuousMode = CollisionDetectionMode.ContinuousDynamic;

        /// <summary>
        /// The same three modifiers go into both the legacy fields and the InteractableObjectData,
        /// and PrepareData's success check compares against them.
        /// </summary>
        private const InteractableObject.Priority WeaponPriority = InteractableObject.Priority.DefaultModifiers;
        private const InteractableObject.Grab WeaponGrab = InteractableObject.Grab.MaskDefault_Priority;
        private const InteractableObject.Damage WeaponDamage = InteractableObject.Damage.DefaultModifiers;

        /// <summary>
        /// Written by Setup before FindTemplate runs, so template scoring favours props near the
        /// weapon being set up.
        /// </summary>
        private static Vector3 _setupPosition;
        /// <summary>
        /// Set on the first IsGrabbed call even when no member matches, so the search runs at most
        /// once and a null _grabMember then stays null.
        /// </summary>
        private static bool _grabSearched;
        private static MemberInfo _grabMember;

        /// <summary>
        /// Setup's output; Configured is true only if PrepareData's read-back check passed, and
        /// Interactable stays null when no InteractableObject could be obtained.
        /// </summary>
        public sealed class Result
        {
            public BoxCollider Collider;
            public Rigidbody Rigidbody;
            public object Interactable;
            public bool HasInteractable => Interactable != null;
            public bool Configured;
            public InteractableObjectData Data;
        }

        /// <summary>
        /// Returns on null and assigns the mode only when it differs, so repeated calls leave the
        /// body untouched; a kinematic body gets ContinuousSpeculative and a dynamic one gets
        /// ContinuousMode.
        /// </summary>
        public static void ApplyContinuous(Rigidbody rb)
        {
            if (rb == null) return;
            CollisionDetectionMode mode = rb.isKinematic ? CollisionDetectionMode.ContinuousSpeculative : ContinuousMode;
            if (rb.collisionDetectionMode != mode) rb.collisionDetectionMode = mode;
        }

        /// <summary>
        /// Walks from the runtime type up to the first type IsBaseType accepts, checking declared
        /// properties before fields at each level, and returns the first normalized-name match that
        /// reads without throwing. A member that throws is skipped and the search continues; null
        /// means either no match or a null value.
        /// </summary>
        private static object ReadMember(object target, string name)
        {
            if (target == null) return null;
            for (Type t = target.GetType(); !IsBaseType(t); t = t.BaseType)
            {
                foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (p.CanRead && p.GetIndexParameters().Length == 0 && Norm(p.Name) == Norm(name))
                        try { return p.GetValue(target); } catch { }
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (Norm(f.Name) == Norm(name))
                        try { return f.GetValue(target); } catch { }
            }
            return null;
        }

        // Picks an existing solid interactable (preferring non-kinematic ones
        // close to the setup position) and reports its layer. Objects that sit
        // under a player, beast, ragdoll or character hierarchy are skipped.
        private static object FindTemplate(out int layer)
        {
            // Stays -1 when no template is found, which Setup treats as a cue to try named layers.
            layer = -1;
            Type ioType = Il2CppTypeFinder.Find("InteractableObject");
            if (ioType == null) return null;
            try
            {
                // Lists every loaded object of the native InteractableObject type, converting the
                // managed type to the Il2Cpp type the API expects.
                Il2CppReferenceArray<UnityEngine.Object> all = UnityEngine.Object.FindObjectsOfType(Il2CppType.From(ioType));
                object best = null;
                float bestScore = float.NegativeInfinity;
                foreach (UnityEngine.Object raw in all)
                {
                    Component c = raw == null ? null : raw.TryCast<Component>();
                    // Inactive objects and names starting with Weapon are skipped, so an already
                    // prepared weapon is never chosen as a template.
                    if (c == null || !c.gameObject.activeInHierarchy || c.name.StartsWith("Weapon")) continue;
                    // Wraps the native pointer in the found managed type so ReadMember can reflect
                    // over its members.
                    object io = Activator.CreateInstance(ioType, c.Pointer);
                    // Prefers the object's mainCollider member and falls back to any Collider on
                    // the same GameObject.
                    Collider col = ReadMember(io, "mainCollider") as Collider ?? c.GetComponent<Collider>();
                    Rigidbody rb = col == null ? null : col.attachedRigidbody;
                    // Only enabled, solid colliders whose rigidbody sits on the interactable's own
                    // GameObject qualify.
                    if (col == null || !col.enabled || col.isTrigger || rb == null || rb.gameObject != c.gameObject) continue;
                    bool creature = false;
                    // Checks the object and every ancestor, so one matching name anywhere up the
                    // chain excludes it.
                    for (Transform t = c.transform; t != null; t = t.parent)
                    {
                        string n = t.name.ToLowerInvariant();
                        if (n.Contains("player") || n.Contains("beast") || n.Contains("ragdoll") || n.Contains("character"))
                        { creature = true; break; }
                    }
                    if (creature) continue;
                    // Non-kinematic adds 10 and each metre costs 0.01: a dynamic prop 200 m away
                    // scores 8 and still beats a kinematic one at distance 0 scoring 0, so
                    // kinematic bodies win only when dynamic ones are over 1000 m farther.
                    float score = (rb.isKinematic ? 0f : 10f) - Vector3.Distance(c.transform.position, _setupPosition) * 0.01f;
                    // Strict greater-than keeps the first of several equal scores.
                    if (score > bestScore) { bestScore = score; best = io; layer = col.gameObject.layer; }
                }
                if (best != null)
                    MelonLogger.Msg("[Weapons] Grab template: " + ((Component)best).name + "; layer="
                                    + LayerMask.LayerToName(layer) + "(" + layer + ")");
                return best;
            }
            catch (Exception e) { MelonLogger.Warning("[Weapons] Grab-layer discovery: " + e.Message); layer = -1; return null; }
        }

        /// <summary>
        /// Writes the same collider, rigidbody, transform and modifiers into both the legacy fields
        /// and the InteractableObjectData, creating the data only when the component has none.
        /// Returns true only if the read-back check passes; any exception is logged and yields
        /// false.
        /// </summary>
        private static bool PrepareData(InteractableObject io, GameObject go, Collider col, Rigidbody rb)
        {
            try
            {
                // This single-element array holding the given collider is shared by the legacy
                // field and the data.
                Il2CppReferenceArray<Collider> colliders = new Il2CppReferenceArray<Collider>(1);
                colliders[0] = col;

                io.legacyPriorityModifier = WeaponPriority;
                io.legacyGrabModifier = WeaponGrab;
                io.legacyDamageModifier = WeaponDamage;
                io.legacyPartOfRagdoll = false;
                io.legacyCachedTransform = go.transform;
                io.legacyCachedRigidbody = rb;
                io.legacyCachedColliders = colliders;
                io.legacyCheckVelocity = true;
                io.legacyAlwaysDrain = false;
                io.legacyMovingPlatform = false;
                io.legacyTriggerBudBud = false;

                InteractableObjectData data = io.interactableObjectData;
                if (data == null)
                {
                    // CreateInstance receives the same values, and the assignments below run for
                    // new and existing data alike, so reused data is overwritten too.
                    data = InteractableObjectData.CreateInstance(go, col, WeaponPriority, WeaponGrab, WeaponDamage,
                        false, go.transform, rb, colliders, true, false, false, false,
                        null, false, false, null, null, null, null);
                    if (data == null) throw new InvalidOperationException("InteractableObjectData.CreateInstance returned null.");
                    io.interactableObjectData = data;
                }

                data.gameObject = go;
                data.mainCollider = col;
                data.cachedTransform = go.transform;
                data.cachedRigidbody = rb;
                data.cachedColliders = colliders;
                data.priorityModifier = WeaponPriority;
                data.grabModifier = WeaponGrab;
                data.damageModifier = WeaponDamage;
                data.partOfRagdoll = false;
                data.checkVelocity = true;
                data.alwaysDrain = false;
                data.movingPlatform = false;
                data.triggerBudBud = false;
                data.isCritterTarget = false;
                data.isTentacle = false;
                data.IgnoreValidate = false;
                data.IgnoreStageHazards = false;
                data.actor = null;
                data.birdActor = null;
                data.ratActor = null;
                data.sharkActor = null;
                data.fishActor = null;
                // Empty collections replace nulls here, while existing child lists and grab events
                // are kept as they are.
                if (io.childInteractableObjectData == null)
                    io.childInteractableObjectData = new Il2CppSystem.Collections.Generic.List<InteractableObjectData>();
                if (io.connectedGrabEvents == null)
                    io.connectedGrabEvents = new Il2CppReferenceArray<GrabEvent>(0);

                // The check reads the unprefixed members, not the legacy or data fields written
                // above; cachedGameObject is never assigned in this method, so it must already
                // equal go.
                return io.mainCollider == col && io.cachedRigidbody == rb && io.cachedTransform == go.transform
                       && io.cachedGameObject == go
                       && io.priorityModifier == WeaponPriority
                       && io.grabModifier == WeaponGrab
                       && io.damageModifier == WeaponDamage;
            }
            catch (Exception ex)
            { MelonLogger.Error("[GrabSetup] Native data initialization failed for " + go.name + ": " + ex); return false; }
        }

        /// <summary>
        /// Reruns PrepareData on a Result produced by Setup, overwriting Configured and Data, and
        /// reapplies the collision mode; does nothing when the Result holds no InteractableObject.
        /// </summary>
        public static void FinishSetup(GameObject go, Result result)
        {
            InteractableObject io = result.Interactable as InteractableObject;
            if (io == null) return;
            result.Configured = PrepareData(io, go, result.Collider, result.Rigidbody);
            result.Data = io.interactableObjectData;
            ApplyContinuous(result.Rigidbody);
        }

        /// <summary>
        /// Unregisters the component with its children, then the stored data if the manager still
        /// lists it. Exceptions are swallowed, and the finally block clears NativeData and
        /// Registered even when no manager exists.
        /// </summary>
        public static void Release(WeaponInstance w)
        {
            try
            {
                if (!MonoSingleton<InteractableObjectManager>.HasInstance()) return;
                InteractableObjectManager mgr = MonoSingleton<InteractableObjectManager>.Instance;
                InteractableObject io = w.Interactable as InteractableObject;
                if (io != null) mgr.UnRegisterInteractableObjectAndChildren(io);
                // Only data the manager still lists in AllInteractableObjects is unregistered.
                if (w.NativeData != null && mgr.AllInteractableObjects.Contains(w.NativeData)) mgr.UnregisterInteractableData(w.NativeData);
            }
            catch { }
            finally { w.NativeData = null; w.Registered = false; }
        }

        /// <summary>
        /// Registers the component with its children and keeps NativeData on its data; true only
        /// when the manager then lists that data. No manager, no InteractableObject or any
        /// exception gives false, so the caller may try again later.
        /// </summary>
        public static bool EnsureRegistered(WeaponInstance w)
        {
            try
            {
                if (!MonoSingleton<InteractableObjectManager>.HasInstance()) return false;
                InteractableObjectManager mgr = MonoSingleton<InteractableObjectManager>.Instance;
                InteractableObject io = w.Interactable as InteractableObject;
                if (io == null) return false;
                w.NativeData = io.interactableObjectData ?? w.NativeData;
                if (w.NativeData == null) return false;
                if (!mgr.AllInteractableObjects.Contains(w.NativeData)) mgr.RegisterInteractableObjectAndChildren(io);
                return mgr.AllInteractableObjects.Contains(w.NativeData);
            }
            catch { return false; }
        }

        /// Configure the native grab identity, but do not register it yet.
        public static Result Setup(GameObject go, Bounds boxBounds)
        {
            Result result = new Result();
            // Must be set before FindTemplate, which ranks candidates by distance from this
            // position.
            _setupPosition = go.transform.position;

            // The template object itself is discarded; only its layer is used.
            int layer; FindTemplate(out layer);
            if (LayerOverride >= 0 && LayerOverride < 32) layer = LayerOverride;
            if (layer < 0)
            {
                // Tried in order; the first name that resolves wins, and layer 0 is used if none
                // exist.
                foreach (string name in new[] { "Interactable", "InteractableObject", "Grabbable", "PhysicsObject", "Props" })
                {
                    layer = LayerMask.NameToLayer(name);
                    if (layer >= 0) break;
                }
                if (layer < 0) layer = 0;
            }
            go.layer = layer;

            // Always adds a new BoxCollider; boxBounds are used as its local center and size.
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = boxBounds.center;
            box.size = boxBounds.size;
            box.isTrigger = false;
            box.enabled = true;
            result.Collider = box;

            // Reuses an existing Rigidbody but overwrites all of its settings below.
            Rigidbody rb = go.GetComponent<Rigidbody>() ?? go.AddComponent<Rigidbody>();
            rb.mass = Mass;
            rb.drag = 0f;
            rb.angularDrag = 0.05f;
            rb.useGravity = true;
            rb.isKinematic = false;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Called after isKinematic is cleared, so the body gets ContinuousMode rather than the
            // speculative mode.
            ApplyContinuous(rb);
            rb.constraints = RigidbodyConstraints.None;
            rb.detectCollisions = true;
            rb.maxAngularVelocity = 25f;
            result.Rigidbody = rb;

            // AddOrGet returns null without logging when the type cannot be found.
            if (AddNetworkIdentity) AddOrGet(go, "NetworkIdentity");
            if (AddSyncRouter)
            {
                object router = AddOrGet(go, "RigidbodySyncRouter");
                if (router != null)
                {
                    // SetMember matches these names loosely and coerces the values to the member
                    // types, returning false without logging if nothing fits.
                    SetMember(router, "targetChild", go);
                    SetMember(router, "deltaThreshold", 0.023f);
                }
            }
            // Reuses an existing InteractableObject; PrepareData then overwrites its data fields.
            InteractableObject io = go.GetComponent<InteractableObject>() ?? go.AddComponent<InteractableObject>();
            if (io == null)
            { MelonLogger.Error("[GrabSetup] Could not add native InteractableObject."); return result; }
            result.Interactable = io;
            result.Configured = PrepareData(io, go, box, rb);
            result.Data = io.interactableObjectData;
            // Enabled only after its data has been filled.
            io.enabled = true;
            return result;
        }

        /// <summary>
        /// Returns a wrapper of the requested managed type around the found or newly added native
        /// component, or null if the type is unknown, no component results, or anything throws.
        /// </summary>
        private static object AddOrGet(GameObject go, string className)
        {
            Type t = Il2CppTypeFinder.Find(className);
            if (t == null) return null;
            try
            {
                Il2CppSystem.Type it = Il2CppType.From(t);
                Component c = go.GetComponent(it) ?? go.AddComponent(it);
                return c == null ? null : Activator.CreateInstance(t, c.Pointer);
            }
            catch { return null; }
        }

        /// <summary>
        /// Stops the reflection walks at engine and interop base classes, so only members declared
        /// by game-side types are considered.
        /// </summary>
        private static bool IsBaseType(Type t)
        {
            return t == null || t == typeof(object) || t == typeof(Il2CppObjectBase) || t == typeof(UnityEngine.Object)
                || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour);
        }

        /// <summary>
        /// Trims, drops one m_ prefix and leading underscores, removes spaces and backing-field
        /// markers, then lowercases: m_IsHeld becomes isheld, and &lt;Held&gt;k__BackingField
        /// becomes Held&gt;k__BackingField, then Held, then held; null gives an empty string.
        /// </summary>
        internal static string Norm(string s)
        {
            if (s == null) return "";
            s = s.Trim(); if (s.StartsWith("m_")) s = s.Substring(2);
            return s.TrimStart('_').Replace(" ", "").Replace("<", "").Replace(">k__BackingField", "").ToLowerInvariant();
        }

        /// <summary>
        /// Walks the hierarchy like ReadMember, but considers only writable properties and
        /// non-readonly fields. The value is coerced first and the member is skipped when coercion
        /// gives null, so null is never assigned and asking to set null returns false; the first
        /// successful write returns true.
        /// </summary>
        public static bool SetMember(object target, string name, object value)
        {
            if (target == null) return false;
            string wanted = Norm(name);
            for (Type t = target.GetType(); !IsBaseType(t); t = t.BaseType)
            {
                foreach (var p in t.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (Norm(p.Name) == wanted && p.CanWrite && p.GetIndexParameters().Length == 0)
                        try { object co = Coerce(value, p.PropertyType); if (co != null) { p.SetValue(target, co); return true; } } catch { }
                foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (Norm(f.Name) == wanted && !f.IsInitOnly)
                        try { object co = Coerce(value, f.FieldType); if (co != null) { f.SetValue(target, co); return true; } } catch { }
            }
            return false;
        }

        /// <summary>
        /// Enums match by normalized name, so "continuous dynamic" finds ContinuousDynamic, while
        /// an int is rejected unless its text equals a name. A GameObject becomes its Transform and
        /// a Component its GameObject when those fit; primitives and strings go through
        /// Convert.ChangeType, so 0.023f into an int field becomes 0.
        /// </summary>
        private static object Coerce(object value, Type target)
        {
            if (value == null) return null;
            if (target.IsEnum)
            {
                string s = Norm(value as string ?? value.ToString());
                foreach (string n in Enum.GetNames(target)) if (Norm(n) == s) return Enum.Parse(target, n);
                return null;
            }
            if (target.IsInstanceOfType(value)) return value;
            GameObject go = value as GameObject;
            if (go != null && target.IsInstanceOfType(go.transform)) return go.transform;
            Component c = value as Component;
            if (c != null && target.IsInstanceOfType(c.gameObject)) return c.gameObject;
            if (value is IConvertible && (target.IsPrimitive || target == typeof(string)))
                try { return Convert.ChangeType(value, target); } catch { return null; }
            return null;
        }

        /// <summary>
        /// Returns null when the state cannot be read. Candidates are readable bool or int members,
        /// and the wanted names are tried in priority order, so isgrabbed wins over grabcount when
        /// both exist. The member comes from the first object's type and is reused afterwards; an
        /// int counts as held above zero, so grabcount 2 gives true.
        /// </summary>
        public static bool? IsGrabbed(object interactable)
        {
            if (interactable == null) return null;
            if (!_grabSearched)
            {
                _grabSearched = true;
                string[] wanted = { "isgrabbed", "grabbed", "isheld", "held", "beinggrabbed", "isbeinggrabbed", "grabcount", "grabbercount", "numgrabbers" };
                List<MemberInfo> candidates = new List<MemberInfo>();
                for (Type t = interactable.GetType(); !IsBaseType(t); t = t.BaseType)
                {
                    foreach (var p in t.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        if (p.CanRead && (p.PropertyType == typeof(bool) || p.PropertyType == typeof(int))) candidates.Add(p);
                    foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        if (f.FieldType == typeof(bool) || f.FieldType == typeof(int)) candidates.Add(f);
                }
                foreach (string n in wanted)
                {
                    foreach (MemberInfo m in candidates) if (Norm(m.Name) == n) { _grabMember = m; break; }
                    if (_grabMember != null) break;
                }
            }
            if (_grabMember == null) return null;
            try
            {
                // If a later object is of an unrelated type, GetValue throws and the catch makes
                // the result null.
                object v = _grabMember is PropertyInfo ? ((PropertyInfo)_grabMember).GetValue(interactable) : ((FieldInfo)_grabMember).GetValue(interactable);
                if (v is bool) return (bool)v;
                if (v is int) return (int)v > 0;
            }
            catch { }
            return null;
        }
    }
}
