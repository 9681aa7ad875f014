/*
 * Spawns four weapon kinds (rifle, shotgun, grenade and rocket launcher) near the player on key
 * presses, then each frame tracks who holds them, picks an auto-aim target, and runs firing,
 * reloading, throwing, rocket flight and explosions. OnUpdate reads input, chooses the active
 * weapon and target, and steps each weapon's state; OnFixedUpdate turns that state into physics
 * forces on the weapon and on the holder's ragdoll hands, forearms and chest. A postfix on the
 * camera brain's LateUpdate, with OnLateUpdate as the fallback, then bends the camera toward the
 * aim point, zooms, shakes and refreshes the overlay. All of these passes share instance fields
 * such as the weapon list, the selected target and aim point, the aim blend and the bloom value,
 * so the order of calls within a frame matters. A prefix on the game's punch/grab check suppresses
 * arm actions while a throw or rocket reload holds an actor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Il2CppFemur;

[assembly: MelonInfo(typeof(Weapons.WeaponsMod), "Weapons", "1.0.0", "Pelvatra")]
[assembly: MelonGame]

namespace Weapons
{
    public partial class WeaponsMod : MelonMod
    {
        /// <summary>
        /// Magazine and reserve sizes per weapon, plus the pellets in one shotgun blast.
        /// FinishReload tops the magazine up to the *Mag value. When infinite reserve is on, a
        /// reserve that has reached zero is reset to the *Res value before loading, so those act as
        /// refill amounts rather than hard caps.
        /// </summary>
        private const int AkMag = 30, AkRes = 120, ShotgunMag = 6, ShotgunRes = 24, RpgMag = 1, RpgRes = 5,
            ShotgunPellets = 8;
        /// <summary>
        /// Times are in seconds, ranges in world units and rocket speed in units per second. Spread
        /// values are the per-axis random offset that Spread adds to a unit direction.
        /// AkFireInterval 0.10 allows at most ten rifle shots per second while Use is held, and
        /// windup plus swing gives 0.38 s from the throw press to the grenade's release.
        /// </summary>
        private const float AkFireInterval = 0.10f, AkReload = 2.2f, AkSpread = 0.02f, AkRange = 60f,
            ShotgunFireInterval = 0.8f, ShotgunReload = 2.6f, ShotgunSpread = 0.09f, ShotgunRange = 25f,
            RpgReloadDuration = 1.85f, RpgRocketSpeed = 34f, GrenadeMaxThrowRange = 26f,
            ThrowWindupSec = 0.22f, ThrowSwingSec = 0.16f, MinHitDistance = 0.01f, DefaultBulletForce = 0.1f, GripSlideSpeed = 1.2f;

        /// <summary>
        /// All entries are created once in OnInitializeMelon. Most are read live where they are
        /// used, but mass, forces, scale, layer, unlit and network flags are copied once in
        /// EnsureInit, so later edits to those take effect only after a restart.
        /// </summary>
        private MelonPreferences_Category _cat;
        private MelonPreferences_Entry<string> _prefPlayerName;
        private MelonPreferences_Entry<int> _prefAimMode, _prefGrabLayer, _prefContinuousMode;
        private MelonPreferences_Entry<bool> _prefIgnoreHolder, _prefNetId, _prefSyncRouter, _prefExperimentalNetwork, 
            _prefUnlit, _prefBulletKO, _prefAutoAim, _prefShowAimOverlay, _prefAimAtUnconscious, _prefShowKoFlash, 
            _prefHandleGrip, _prefContinuousProps, _prefInfiniteReserve, _prefShowAmmoHud;
            
        private MelonPreferences_Entry<float> _prefScale, _prefMass, _prefAkForce, _prefShotgunForce, 
            _prefBulletKODuration, _prefAimVignette, _prefAimChromatic, _prefShootBloom, _prefAimZoomFov,
            _prefAimTransition, _prefKoFlashHold, _prefKoFlashFade, _prefBombFuse, _prefBombRadius, _prefBombForce,
            _prefRpgRadius, _prefRpgForce;

        /// <summary>
        /// Every spawned weapon. Entries leave the list through the IsAlive sweep at the top of
        /// OnUpdate or through Explode, and nearly every per-frame pass iterates it.
        /// </summary>
        private readonly List<WeaponInstance> _weapons = new List<WeaponInstance>();
        /// <summary>
        /// Rockets in flight. They have no Rigidbody and are moved by hand in UpdateRpgProjectiles
        /// until they hit something or time out.
        /// </summary>
        private readonly List<RpgProjectile> _rockets = new List<RpgProjectile>();
        /// <summary>
        /// Short-lived lights, balls, debris and shockwave rings. UpdateFx ages them and destroys
        /// each object together with its per-object material when its duration ends.
        /// </summary>
        private readonly List<ExplosionFx> _fx = new List<ExplosionFx>();
        /// <summary>
        /// Clips keyed by name from the audio folder. PlayClip stays silent for keys that are not
        /// loaded.
        /// </summary>
        private readonly Dictionary<string, UnityEngine.AudioClip> _clips = new Dictionary<string, UnityEngine.AudioClip>();
        /// <summary>
        /// Actors whose arm overrides UpdateActionInputLocks has forced on. They are remembered so
        /// the overrides can be switched back off once no weapon locks them any more.
        /// </summary>
        private readonly HashSet<Actor> _throwLockedActors = new HashSet<Actor>();
        private readonly System.Random _rng = new System.Random();
        /// <summary>
        /// _aimHeldDown and _aimToggled implement the hold-or-tap aim input. The two *Patched flags
        /// stop a Harmony patch from being applied twice.
        /// </summary>
        private bool _initialised, _warnedNoKeyboard, _aimHeldDown, _aimToggled, _aimActive, _aimVolumeActive, _cinemachinePatched, _punchGrabPatched;
        private string _audioDir;
        /// <summary>
        /// Shared across PlayClip calls and searched again only when it is gone, disabled or
        /// inactive. It is reset on every scene change because the old listener belongs to the
        /// unloaded scene.
        /// </summary>
        private static AudioListener _cachedListener;

        /// <summary>
        /// _activeHeldWeapon is chosen each frame in UpdateActiveWeaponAndAimInput. _selectedTarget
        /// and _selectedAimPoint are then written by target selection and read by grip steering,
        /// AimDir, grenade throws, the camera and the overlay.
        /// </summary>
        private WeaponInstance _activeHeldWeapon;
        private Actor _selectedTarget;
        private Vector3 _selectedAimPoint;
        /// <summary>
        /// _aimBlend runs from 0 to 1 and drives the camera slerp, the zoom and the post effects.
        /// _shootBloom is bumped by shots and explosions and decays in OnUpdate.
        /// </summary>
        private float _aimPressAt, _aimBlend, _shootBloom;
        /// <summary>
        /// Bullet impulse magnitudes, set from preferences in EnsureInit after validation.
        /// </summary>
        private float _akForce = DefaultBulletForce, _shotgunForce = DefaultBulletForce;
        /// <summary>
        /// A _lastModifiedFov of -1 means no field-of-view override is in effect. A _koFlashStart
        /// of -10 puts the knockout flash far outside its display window until the first knockout.
        /// </summary>
        private float _nextContinuousScan, _camShakeAmount, _camShakeUntil, _savedBaseFov = 60f, _lastModifiedFov = -1f, _koFlashStart = -10f;
        private bool _hasAimCamRot;
        /// <summary>
        /// Frame number of the last camera-brain postfix. OnLateUpdate compares it with
        /// Time.frameCount so the aim camera is applied once per frame, not twice.
        /// </summary>
        private int _lastCinemachineFrame = -1;
        /// <summary>
        /// _savedBaseRot is the camera rotation before this code touches it, _lastModifiedRot is
        /// the value last written, and _aimCamRot is the smoothed look-at rotation toward the
        /// target.
        /// </summary>
        private Quaternion _aimCamRot, _savedBaseRot, _lastModifiedRot;

        /// <summary>
        /// Lets the static Harmony callbacks reach this instance's state.
        /// </summary>
        internal static WeaponsMod Instance { get; private set; }

        public override void OnInitializeMelon()
        {
            Instance = this;
            _cat = MelonPreferences.CreateCategory("Weapons");
            
            // A lowercase substring matched against transform names by MatchesPlayer to find the
            // player's body for spawn placement. A blank value makes MatchesPlayer match nothing,
            // so spawning falls back to the camera ray.
            _prefPlayerName = _cat.CreateEntry("PlayerNameContains", "player");
            // In AimDir, 1 fires along the holder's flattened forward and 2 along the camera
            // forward. Any other value uses the weapon barrel, bent toward the auto-aim target
            // when one is selected.
            _prefAimMode = _cat.CreateEntry("AimMode", 0);
            _prefIgnoreHolder = _cat.CreateEntry("IgnoreHolderHierarchy", true);
            _prefNetId = _cat.CreateEntry("AddNetworkIdentity", true);
            _prefSyncRouter = _cat.CreateEntry("AddRigidbodySyncRouter", true);
            _prefScale = _cat.CreateEntry("WeaponScale", 1.0f);
            _prefMass = _cat.CreateEntry("WeaponMass", 3f);
            _prefGrabLayer = _cat.CreateEntry("GrabLayerOverride", -1);
            _prefUnlit = _cat.CreateEntry("ForceUnlitWeapons", false);
            // EnsureInit adds the sync router only when this entry, AddNetworkIdentity and
            // AddRigidbodySyncRouter are all true.
            _prefExperimentalNetwork = _cat.CreateEntry("EnableExperimentalSyncRouter", false);
            
            _prefAkForce = _cat.CreateEntry("AK47HitForce", DefaultBulletForce);
            _prefShotgunForce = _cat.CreateEntry("ShotgunPelletForce", DefaultBulletForce);
            _prefBulletKO = _cat.CreateEntry("BulletsKnockOut", true);
            _prefBulletKODuration = _cat.CreateEntry("BulletKODuration", 3.5f);
            _prefAutoAim = _cat.CreateEntry("AutoAimWhenHeld", true);
            _prefShowAimOverlay = _cat.CreateEntry("ShowAimOverlay", true);
            _prefAimAtUnconscious = _cat.CreateEntry("AimAtUnconscious", false);
            _prefShowKoFlash = _cat.CreateEntry("ShowKoFlashOverlay", true);
            _prefHandleGrip = _cat.CreateEntry("HandleGripAndAnimation", true);
            _prefShowAmmoHud = _cat.CreateEntry("ShowAmmoHud", true);
            _prefInfiniteReserve = _cat.CreateEntry("InfiniteReserveAmmo", true);
            
            // 1 selects ContinuousSpeculative and 2 selects Continuous; 0 and every other value
            // select ContinuousDynamic.
            _prefContinuousMode = _cat.CreateEntry("WeaponCollisionMode", 0);
            _prefContinuousProps = _cat.CreateEntry("ContinuousNonActorProps", true);
            
            _prefAimVignette = _cat.CreateEntry("AimVignetteBoost", 0.36f);
            _prefAimChromatic = _cat.CreateEntry("AimChromaticBoost", 0.30f);
            _prefShootBloom = _cat.CreateEntry("ShootBloomBoost", 0.55f);
            _prefAimZoomFov = _cat.CreateEntry("AimZoomFov", 7f);
            _prefAimTransition = _cat.CreateEntry("AimTransitionSeconds", 0.30f);
            _prefKoFlashHold = _cat.CreateEntry("KoFlashHoldSeconds", 0.18f);
            _prefKoFlashFade = _cat.CreateEntry("KoFlashFadeSeconds", 0.42f);

            _prefBombFuse = _cat.CreateEntry("BombFuseSeconds", 3.0f);
            _prefBombRadius = _cat.CreateEntry("BombRadius", 5.0f);
            _prefBombForce = _cat.CreateEntry("BombForce", 900f);
            _prefRpgRadius = _cat.CreateEntry("RpgBlastRadius", 6.5f);
            _prefRpgForce = _cat.CreateEntry("RpgBlastForce", 1300f);

            // A failure to create the folder is only logged. WavLoader reads this path later in
            // EnsureInit.
            _audioDir = Path.Combine(MelonEnvironment.UserDataDirectory, "Weapons", "Audio");
            try { Directory.CreateDirectory(_audioDir); } catch (Exception e) { LoggerInstance.Warning("Audio dir error: " + e.Message); }

            // If patching fails, both flags stay false. The camera work still runs from
            // OnLateUpdate, but punch suppression then relies only on the per-frame arm overrides.
            TryPatchHarmonyHooks();
            LoggerInstance.Msg("Weapons by Pelvatra v1.0.0 loaded.");
            LoggerInstance.Msg("Keys: U = AK47, H = Shotgun, L = Bomb/Grenade, . = RPG-7. Grab weapon, E = fire / throw, R = reload, Middle Mouse = Aim Camera, F8 = repair view.");
        }

        /// <summary>
        /// Finds the HarmonyMethod type and this mod's HarmonyInstance through reflection and
        /// returns quietly if either is missing. Each patch is guarded by its flag so a repeated
        /// call cannot patch twice, and any exception is caught and logged as a warning.
        /// </summary>
        private void TryPatchHarmonyHooks()
        {
            try
            {
                var hmType = Il2CppTypeFinder.FindAny("HarmonyLib.HarmonyMethod", null);
                // Read through reflection; if it is null, neither patch is attempted.
                var harmony = GetType().GetProperty("HarmonyInstance", BindingFlags.Instance | BindingFlags.Public)?.GetValue(this);
                if (hmType == null || harmony == null) return;

                if (!_cinemachinePatched)
                {
                    // Method lookup includes non-public members, and a null type or method simply
                    // skips this patch.
                    var cinType = Il2CppTypeFinder.Find("CinemachineBrain");
                    var target = cinType?.GetMethod("LateUpdate", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    var postfix = typeof(WeaponsMod).GetMethod("OnCinemachineLateUpdatePostfix", BindingFlags.Static | BindingFlags.NonPublic);
                    if (target != null && postfix != null)
                    {
                        if (InvokeHarmonyPatch(harmony, hmType, target, null, postfix))
                        {
                            _cinemachinePatched = true;
                            LoggerInstance.Msg("[AimCam] Patched CinemachineBrain.LateUpdate.");
                        }
                    }
                }

                if (!_punchGrabPatched)
                {
                    // The prefix on this check lets the mod veto a punch or grab for actors locked
                    // by a throw or a rocket reload.
                    var chType = Il2CppTypeFinder.FindAny("ControlHandeler_Human", null);
                    var target = chType?.GetMethod("PunchGrabCheck", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    var prefix = typeof(WeaponsMod).GetMethod("OnPunchGrabCheckPrefix", BindingFlags.Static | BindingFlags.NonPublic);
                    if (target != null && prefix != null)
                    {
                        if (InvokeHarmonyPatch(harmony, hmType, target, prefix, null))
                        {
                            _punchGrabPatched = true;
                            LoggerInstance.Msg("[ActionLock] Patched ControlHandeler_Human.PunchGrabCheck.");
                        }
                    }
                }
            }
            catch (Exception ex) { LoggerInstance.Warning("[Hooks] Harmony patch warning: " + ex.Message); }
        }

        /// <summary>
        /// Builds HarmonyMethod wrappers and calls the first public instance method named "Patch"
        /// that has at least three parameters and whose first parameter accepts a MethodBase.
        /// Parameters named "prefix" and "postfix" get the wrappers, and every other parameter gets
        /// null. Returns true as soon as that call returns; an exception from the call reaches the
        /// caller's catch.
        /// </summary>
        private static bool InvokeHarmonyPatch(object harmony, Type hmType, MethodInfo target, MethodInfo prefix, MethodInfo postfix)
        {
            // Prefers a constructor taking only a MethodInfo. Otherwise it uses the first public
            // constructor whose first parameter is a MethodInfo, filling the rest with their
            // defaults or null. Returns null when the patch method is null or no constructor fits,
            // which Patch treats as no patch.
            object CreateHm(MethodInfo p)
            {
                if (p == null) return null;
                var ctor = hmType.GetConstructor(new[] { typeof(MethodInfo) });
                if (ctor != null) return ctor.Invoke(new object[] { p });
                foreach (var c in hmType.GetConstructors(BindingFlags.Public | BindingFlags.Instance))
                {
                    var ps = c.GetParameters();
                    if (ps.Length >= 1 && ps[0].ParameterType == typeof(MethodInfo))
                    {
                        var args = new object[ps.Length];
                        args[0] = p;
                        for (int i = 1; i < ps.Length; i++) args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
                        return c.Invoke(args);
                    }
                }
                return null;
            }

            var preHm = CreateHm(prefix);
            var postHm = CreateHm(postfix);

            foreach (var m in harmony.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                if (m.Name != "Patch") continue;
                var ps = m.GetParameters();
                // Skips overloads with fewer than three parameters or whose first parameter cannot
                // take the target method.
                if (ps.Length < 3 || !typeof(MethodBase).IsAssignableFrom(ps[0].ParameterType)) continue;

                var args = new object[ps.Length];
                args[0] = target;
                for (int i = 1; i < ps.Length; i++)
                {
                    if (ps[i].Name == "prefix") args[i] = preHm;
                    else if (ps[i].Name == "postfix") args[i] = postHm;
                    else args[i] = null;
                }
                m.Invoke(harmony, args);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs right after the camera brain has positioned the camera, so the aim rotation and
        /// zoom are layered on top of its result. Recording the frame number stops OnLateUpdate
        /// from applying them a second time.
        /// </summary>
        private static void OnCinemachineLateUpdatePostfix()
        {
            var mod = Instance;
            if (mod == null) return;
            mod._lastCinemachineFrame = Time.frameCount;
            mod.ApplyAimCameraPostCinemachine(fromCinemachine: true);
            mod.RefreshOverlays();
        }

        /// <summary>
        /// Returning false makes Harmony skip the game's check for this call. Before that, both arm
        /// overrides are set and both punch flags cleared, so no punch starts while the actor is
        /// locked.
        /// </summary>
        private static bool OnPunchGrabCheckPrefix(ControlHandeler_Human __instance)
        {
            var mod = Instance;
            if (mod != null && __instance != null && mod.IsActionInputLocked(__instance))
            {
                __instance.leftArmOverride = __instance.rightArmOverride = true;
                __instance.leftPunch = __instance.rightPunch = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// True when a live grenade is mid-throw, or still inside its post-release lock, for this
        /// control handler's actor, or when a live launcher is playing its reload animation for it.
        /// Actors are compared by native Pointer, so two different wrapper objects for the same
        /// game object still match. A null handler is never locked.
        /// </summary>
        internal bool IsActionInputLocked(ControlHandeler ch)
        {
            if (ch == null) return false;
            float now = Time.time;
            foreach (var w in _weapons)
            {
                if (!w.IsAlive) continue;
                
                if (w.Type == WeaponType.Bomb)
                {
                    if (w.Throwing || now < w.ThrowLockUntil)
                    {
                        // ThrowActor is cleared on release; LastThrowActor keeps the lock pointing
                        // at the thrower until ThrowLockUntil passes.
                        var actor = w.ThrowActor ?? w.LastThrowActor;
                        if (actor?.controlHandeler != null && actor.controlHandeler.Pointer == ch.Pointer) return true;
                    }
                }
                
                if (w.Type == WeaponType.RPG)
                {
                    if (w.ReloadAnimating)
                    {
                        var actor = w.ReloadActor ?? w.HolderActor;
                        if (actor?.controlHandeler != null && actor.controlHandeler.Pointer == ch.Pointer) return true;
                    }
                }
            }
            
            return false;
        }

        /// <summary>
        /// Runs once, on the first OnUpdate, because the scene objects and loaders it feeds are not
        /// needed earlier. It copies validated preferences into the static settings of
        /// InteractableSetup and WeaponFactory and loads the audio clips. _initialised is set last,
        /// so an exception here causes another attempt on the next frame.
        /// </summary>
        private void EnsureInit()
        {
            if (_initialised) return;
            
            InteractableSetup.AddNetworkIdentity = _prefNetId.Value;
            // The sync router requires the experimental flag, the network identity and the router
            // preference all at once.
            InteractableSetup.AddSyncRouter = _prefExperimentalNetwork.Value && InteractableSetup.AddNetworkIdentity && _prefSyncRouter.Value;
            InteractableSetup.ContinuousMode = _prefContinuousMode.Value switch
            {
                1 => CollisionDetectionMode.ContinuousSpeculative,
                2 => CollisionDetectionMode.Continuous,
                _ => CollisionDetectionMode.ContinuousDynamic
            };
            
            float m = _prefMass.Value;
            // NaN, infinite, zero, negative or approximately 80 all become 3; for example 0 gives
            // 3 and 5 stays 5.
            InteractableSetup.Mass = (float.IsNaN(m) || float.IsInfinity(m) || m <= 0 || Mathf.Approximately(m, 80f)) ? 3f : m;
            float ak = _prefAkForce.Value;
            // NaN, infinity, negative values and values near 25 fall back to 0.1. A value of 0 is
            // kept, and ApplyBulletHit then skips the push because it checks force != 0.
            _akForce = (float.IsNaN(ak) || float.IsInfinity(ak) || ak < 0 || Mathf.Approximately(ak, 25f)) ? DefaultBulletForce : ak;
            float sg = _prefShotgunForce.Value;
            // Same validation for pellet force, with 12 as the replaced value.
            _shotgunForce = (float.IsNaN(sg) || float.IsInfinity(sg) || sg < 0 || Mathf.Approximately(sg, 12f)) ? DefaultBulletForce : sg;
            
            InteractableSetup.LayerOverride = _prefGrabLayer.Value;
            float sc = _prefScale.Value;
            // NaN or infinity give 1; anything else is floored at 0.1, so 0.05 becomes 0.1.
            WeaponFactory.Scale = float.IsNaN(sc) || float.IsInfinity(sc) ? 1f : Mathf.Max(0.1f, sc);
            WeaponFactory.ForceUnlit = _prefUnlit.Value;
            
            // Clips with the same key overwrite earlier ones, and the count logged is the number
            // of distinct keys.
            foreach (var kv in WavLoader.LoadFolder(_audioDir)) _clips[kv.Key] = kv.Value;
            LoggerInstance.Msg("Loaded " + _clips.Count + " audio clip(s).");
            _initialised = true;
        }

        /// <summary>
        /// Clears per-scene references that point into the unloaded scene: camera listener, target,
        /// active weapon, aim state, shake, locks and tracked rockets. _weapons is not cleared
        /// here; its entries leave through the IsAlive sweep in OnUpdate.
        /// </summary>
        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            WeaponFactory.SceneChanged();
            AimPostFx.SceneChanged();
            OverlayUI.RefreshGameFont();
            _cachedListener = null;
            _selectedTarget = null;
            _activeHeldWeapon = null;
            _aimHeldDown = _aimToggled = _aimActive = _hasAimCamRot = false;
            _aimBlend = _shootBloom = _camShakeAmount = 0f;
            _nextContinuousScan = 0f;
            _throwLockedActors.Clear();
            _rockets.Clear();
        }

        /// <summary>
        /// The order of the steps matters. Grab tracking refreshes Grabbed and Holder first, so
        /// later passes see who holds what. Target selection runs before the weapon loop, so AimDir
        /// and throws use this frame's target. Input locks are set before weapons act, and rockets
        /// and effects advance last.
        /// </summary>
        public override void OnUpdate()
        {
            EnsureInit();
            // Warns only once, since this branch would otherwise repeat every frame without a
            // keyboard.
            if (!KeyInput.Available && !_warnedNoKeyboard) { _warnedNoKeyboard = true; LoggerInstance.Warning("Keyboard.current is null."); }

            // Walks backward so RemoveAt does not skip the next entry. The reload prop and the
            // setup registration are released before the entry is dropped.
            for (int i = _weapons.Count - 1; i >= 0; i--)
                if (!_weapons[i].IsAlive) { CleanupReloadProp(_weapons[i]); InteractableSetup.Release(_weapons[i]); _weapons.RemoveAt(i); }

            if (KeyInput.Down(KeyInput.Bind.SpawnAk)) Spawn(WeaponType.AK47);
            if (KeyInput.Down(KeyInput.Bind.SpawnShotgun)) Spawn(WeaponType.Shotgun);
            if (KeyInput.Down(KeyInput.Bind.SpawnBomb)) Spawn(WeaponType.Bomb);
            if (KeyInput.Down(KeyInput.Bind.SpawnRpg)) Spawn(WeaponType.RPG);

            if (KeyInput.Down(KeyInput.Bind.RepairView))
            {
                try { WeaponFactory.RepairView(_weapons); foreach (var w in _weapons) if (w.IsAlive) Diagnose(w); }
                catch (Exception e) { LoggerInstance.Error("Repair failed: " + e); }
            }

            // Skipped when no weapons exist, so scenes without weapons pay nothing.
            if (_weapons.Count > 0) GrabTracker.Refresh(_weapons);
            UpdateHolderBodyCollisionIgnores();
            EnsureContinuousColliders();
            UpdateFreeHandGrabTargets();
            UpdateActiveWeaponAndAimInput();
            UpdateSelectedTarget();
            UpdateActionInputLocks();

            // The blend heads to 1 only while aiming with a held weapon and a selected target.
            float targetBlend = (_aimActive && _activeHeldWeapon != null && _selectedTarget != null) ? 1f : 0f;
            // A NaN or infinite transition falls back to 0.3 s, and anything below 0.02 s is
            // raised to 0.02 s so the step cannot divide by zero.
            float transition = (float.IsNaN(_prefAimTransition.Value) || float.IsInfinity(_prefAimTransition.Value)) ? 0.3f : Mathf.Max(0.02f, _prefAimTransition.Value);
            float step = Time.unscaledDeltaTime / transition;
            // The blend moves by 1/transition per unscaled second and falls 10% faster than it
            // rises. With 0.3 s it rises from 0 to 1 in 0.3 s and falls in about 0.27 s. Unscaled
            // time keeps it moving during slow motion.
            _aimBlend = Mathf.MoveTowards(_aimBlend, targetBlend, targetBlend > _aimBlend ? step : step * 1.1f);
            // Once fully blended out, the smoothed aim rotation is dropped, so the next aim starts
            // snapped to its target instead of slerping from an old one.
            if (_aimBlend <= 0.001f) _hasAimCamRot = false;

            // Decays at 4.2 per unscaled second, so a full bloom of 1 fades out in about 0.24 s.
            _shootBloom = Mathf.MoveTowards(_shootBloom, 0f, Time.unscaledDeltaTime * 4.2f);
            // Strengths are clamped before use. The return value says whether a post-process
            // volume took effect; when it did not, RefreshOverlays draws a screen dim instead.
            _aimVolumeActive = AimPostFx.Update(_aimBlend, _shootBloom, GetCamera(), Mathf.Clamp(_prefAimVignette.Value, 0f, 0.9f), Mathf.Clamp(_prefAimChromatic.Value, 0f, 1f), Mathf.Clamp(_prefShootBloom.Value, 0f, 2.5f));

            // Input is sampled once and shared by all weapons, so one press acts on every grabbed
            // weapon of a type that reacts to it.
            bool useDown = KeyInput.Down(KeyInput.Bind.Use);
            bool useHeld = KeyInput.Held(KeyInput.Bind.Use);
            bool reloadDown = KeyInput.Down(KeyInput.Bind.Reload);
            float now = Time.time;

            for (int i = _weapons.Count - 1; i >= 0; i--)
            {
                var w = _weapons[i];
                if (!w.IsAlive) continue;
                RestoreThrowerCollisionsIfReady(w, now);
                // Registration is retried at most three times, one second apart, and only after
                // grab setup succeeded.
                if (w.GrabSetupOK && !w.Registered && w.RegistryAttempts < 3 && now >= w.NextRegistryCheck) { w.RegistryAttempts++; w.NextRegistryCheck = now + 1f; w.Registered = InteractableSetup.EnsureRegistered(w); }
                // Logs the diagnostic once, after the weapon's CheckAt time.
                if (!w.Checked && now >= w.CheckAt) { w.Checked = true; Diagnose(w); }

                switch (w.Type)
                {
                    case WeaponType.AK47:
                        // Reload starts only when the magazine is not full and no reload is
                        // running. While Use is held, ReadyToFire completes reloads; otherwise
                        // FinishReload does it here.
                        if (w.Grabbed && reloadDown && w.Ammo < AkMag && !w.Reloading) BeginGunReload(w, AkReload);
                        if (w.Grabbed && useHeld) FireAk(w); else FinishReload(w, AkMag, AkRes);
                        break;
                    case WeaponType.Shotgun:
                        if (w.Grabbed && reloadDown && w.Ammo < ShotgunMag && !w.Reloading) BeginGunReload(w, ShotgunReload);
                        // The shotgun fires once per press (Down), not while held.
                        if (w.Grabbed && useDown) FireShotgun(w); else FinishReload(w, ShotgunMag, ShotgunRes);
                        break;
                    case WeaponType.RPG:
                        UpdateRpgState(w, useDown, reloadDown, now);
                        break;
                    case WeaponType.Bomb:
                        // A press starts a throw for this bomb and any other bombs held by the
                        // same actor.
                        if (w.Grabbed && useDown && !w.Throwing) TryStartGrenadeThrow(w);
                        if (w.Throwing)
                        {
                            // A thrower who dies or is knocked out cancels the throw, but the fuse
                            // set at throw start keeps running.
                            if (w.ThrowActor != null && (w.ThrowActor.actorState == Actor.ActorState.DEAD || w.ThrowActor.actorState == Actor.ActorState.KNOCKOUT)) w.Throwing = false;
                            else if (now >= w.ThrowReleaseAt) ReleaseAndThrowGrenade(w);
                        }
                        // An armed bomb explodes when its fuse ends whether it is held, thrown or
                        // lying on the floor.
                        if (w.Armed && now >= w.ExplodeAt) Explode(w);
                        break;
                }
            }

            UpdateRpgProjectiles();
            UpdateFx();
        }

        /// <summary>
        /// Shows the loaded rocket only while ammo is in the tube and it is not hidden by an
        /// unfinished reload. During the reload animation the method aborts if the launcher is let
        /// go or the actor is down, otherwise advances the animation and returns, so no fire or
        /// reload input is taken mid-reload. Otherwise it finishes timer-based reloads, starts the
        /// auto reload queued by FireRpg, handles R or E on an empty tube, and fires.
        /// </summary>
        private void UpdateRpgState(WeaponInstance w, bool useDown, bool reloadDown, float now)
        {
            if (w.LoadedRocketGo != null)
            {
                // The rocket stays hidden while reloading until the animation seats it at 90%.
                bool show = w.Ammo > 0 && (!w.ReloadAnimating || w.ReloadSeated);
                if (w.LoadedRocketGo.activeSelf != show) w.LoadedRocketGo.SetActive(show);
            }

            if (w.ReloadAnimating)
            {
                var actor = w.ReloadActor ?? w.HolderActor ?? FindActor(w.Holder);
                // An aborted reload removes the prop and clears both flags. Ammo is not loaded,
                // because loading happens only at the seat point.
                if (!w.Grabbed || actor == null || actor.actorState == Actor.ActorState.DEAD || actor.actorState == Actor.ActorState.KNOCKOUT)
                {
                    CleanupReloadProp(w);
                    w.ReloadAnimating = w.Reloading = false;
                    return;
                }
                UpdateRpgReloadVisual(w, actor, now);
                return;
            }
            // Completes the timed fallback reload, which StartRpgReload uses when the holder has
            // no body handler.
            FinishReload(w, RpgMag, RpgRes);

            // Handle the delayed reload after firing
            if (w.PendingRpgReloadAt > 0 && now >= w.PendingRpgReloadAt)
            {
                w.PendingRpgReloadAt = -1;
                if (w.Grabbed && w.Ammo <= 0) StartRpgReload(w);
            }

            // R, or E with an empty tube, starts a reload. With RpgMag 1 this needs Ammo below 1,
            // and any pending auto reload is cancelled so it cannot start twice.
            if (w.Grabbed && (reloadDown || (useDown && w.Ammo <= 0)) && w.Ammo < RpgMag && !w.ReloadAnimating)
            {
                w.PendingRpgReloadAt = -1;
                StartRpgReload(w);
                return;
            }

            if (w.Grabbed && useDown && w.Ammo > 0) FireRpg(w);
        }

        /// <summary>
        /// While a weapon is held or being thrown, collisions between it and the holder's body
        /// colliders are turned off, except the two hand part colliders and colliders whose name
        /// contains "hand" but not "forearm", so the grip still has contact. The work happens only
        /// when the holder changes: the previous holder's pairs are re-enabled, then the new
        /// holder's pairs are ignored and remembered.
        /// </summary>
        private void UpdateHolderBodyCollisionIgnores()
        {
            foreach (var w in _weapons)
            {
                if (!w.IsAlive || w.Col == null) continue;
                Actor holder = (w.Grabbed || w.Throwing) ? (w.ThrowActor ?? w.HolderActor ?? FindActor(w.Holder)) : null;

                if (holder != w.IgnoredHolderBodyActor)
                {
                    if (w.IgnoredHolderBodyCols != null)
                    {
                        foreach (var col in w.IgnoredHolderBodyCols)
                        {
                            // Each pair is restored inside its own try, so one failing collider
                            // does not stop the rest from being restored.
                            if (col != null) { try { Physics.IgnoreCollision(w.Col, col, false); } catch { } }
                        }
                        w.IgnoredHolderBodyCols.Clear();
                    }
                    w.IgnoredHolderBodyActor = holder;

                    if (holder != null)
                    {
                        w.IgnoredHolderBodyCols ??= new List<Collider>();
                        var leftHand = holder.bodyHandeler?.LeftHand?.PartCollider;
                        var rightHand = holder.bodyHandeler?.RightHand?.PartCollider;
                        
                        try
                        {
                            var cols = holder.GetComponentsInChildren(Il2CppType.Of<Collider>());
                            if (cols != null)
                            {
                                foreach (var c in cols)
                                {
                                    var col = c?.TryCast<Collider>();
                                    if (col == null || col == w.Col || col == leftHand || col == rightHand) continue;
                                    
                                    string n = col.name.ToLowerInvariant();
                                    // For example, "LeftHand" keeps colliding, while "LeftForearm"
                                    // is ignored.
                                    if (n.Contains("hand") && !n.Contains("forearm")) continue;
                                    
                                    Physics.IgnoreCollision(w.Col, col, true);
                                    w.IgnoredHolderBodyCols.Add(col);
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Continuous detection is re-applied to every live weapon each frame. When the preference
        /// is on, every other non-kinematic rigidbody that does not belong to an actor is rescanned
        /// at most once every 1.5 s, since a scene-wide search is costly.
        /// </summary>
        private void EnsureContinuousColliders()
        {
            foreach (var w in _weapons)
                if (w.IsAlive && w.Rb != null) InteractableSetup.ApplyContinuous(w.Rb);

            if (!_prefContinuousProps.Value || Time.time < _nextContinuousScan) return;
            _nextContinuousScan = Time.time + 1.5f;

            try
            {
                var objs = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Rigidbody>());
                if (objs == null) return;

                foreach (var o in objs)
                {
                    var rb = o?.TryCast<Rigidbody>();
                    // Ragdoll parts are excluded by walking their parents with FindActor.
                    if (rb == null || rb.isKinematic || FindActor(rb.transform) != null) continue;
                    InteractableSetup.ApplyContinuous(rb);
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts by re-enabling any hand-to-bomb collision that was blocked last frame, so such a
        /// block lasts one frame unless renewed below. Then, for each conscious, unlocked actor
        /// with a grab flag set on an empty hand who already holds a weapon, it points the actor's
        /// targeting at a nearby loose weapon or at its own held gun.
        /// </summary>
        private void UpdateFreeHandGrabTargets()
        {
            foreach (var w in _weapons)
            {
                if (w.TempBlockedHandCol != null && w.Col != null)
                {
                    try { Physics.IgnoreCollision(w.Col, w.TempBlockedHandCol, false); } catch { }
                    w.TempBlockedHandCol = null;
                }
            }

            try
            {
                var cached = Actor.CachedActors;
                if (cached == null) return;

                foreach (var a in cached)
                {
                    if (a == null || a.actorState == Actor.ActorState.DEAD || a.actorState == Actor.ActorState.KNOCKOUT) continue;
                    
                    var ch = a.controlHandeler;
                    var bh = a.bodyHandeler;
                    if (ch == null || bh == null || IsActionInputLocked(ch)) continue;

                    // A hand counts as attached if either its grab joint or its grabbed rigidbody
                    // is set; it is free when the grab flag is on but nothing is attached.
                    bool leftAttached = bh.leftGrabJoint != null || bh.leftGrabRigidbody != null;
                    bool rightAttached = bh.rightGrabJoint != null || bh.rightGrabRigidbody != null;
                    bool leftHandFree = ch.leftGrab && !leftAttached;
                    bool rightHandFree = ch.rightGrab && !rightAttached;

                    if (!leftHandFree && !rightHandFree) continue;

                    WeaponInstance attachedBomb = null, attachedGun = null;
                    foreach (var w in _weapons)
                    {
                        if (!w.IsAlive || !w.Grabbed) continue;
                        if ((w.HolderActor ?? FindActor(w.Holder)) != a) continue;
                        
                        // Keeps the first bomb and the first non-bomb weapon found for this actor.
                        if (w.Type == WeaponType.Bomb) { if (attachedBomb == null) attachedBomb = w; }
                        else { if (attachedGun == null) attachedGun = w; }
                    }

                    if (attachedBomb == null && attachedGun == null) continue;

                    if (leftHandFree) SelectTargetForFreeHand(a, bh.LeftHand, attachedBomb, attachedGun);
                    if (rightHandFree) SelectTargetForFreeHand(a, bh.RightHand, attachedBomb, attachedGun);
                }
            }
            catch { }
        }

        /// <summary>
        /// A loose weapon within 1.65 units of the hand becomes the actor's upper interest. If the
        /// actor already holds a different bomb, that bomb's collider ignores this hand for the
        /// frame so the reaching hand does not shove it. With no loose weapon nearby, the held gun
        /// becomes the interest unless it is mid rocket reload.
        /// </summary>
        private void SelectTargetForFreeHand(Actor a, BodyPart handPart, WeaponInstance heldBomb, WeaponInstance heldGun)
        {
            var t = handPart?.PartTransform;
            if (t == null) return;

            Vector3 handPos = t.position;
            var nearbyUnheldWeapon = FindBestUnheldWeaponNear(handPos, 1.65f);

            if (nearbyUnheldWeapon?.Col != null)
            {
                if (a.targetingHandeler != null) a.targetingHandeler.upperIntrest = nearbyUnheldWeapon.Col;

                if (heldBomb?.Col != null && handPart.PartCollider != null && heldBomb != nearbyUnheldWeapon)
                {
                    try
                    {
                        Physics.IgnoreCollision(heldBomb.Col, handPart.PartCollider, true);
                        heldBomb.TempBlockedHandCol = handPart.PartCollider;
                    }
                    catch { }
                }
            }
            else if (heldGun?.Col != null && !heldGun.ReloadAnimating)
            {
                if (a.targetingHandeler != null) a.targetingHandeler.upperIntrest = heldGun.Col;
            }
        }

        /// <summary>
        /// Returns the weapon whose collider surface is nearest to pos within maxDist, comparing
        /// squared distances; 1.65 gives a limit of 2.7225. Held, thrown and just-thrown weapons
        /// (before IgnoreThrowerUntil) are skipped, so a thrower cannot grab the grenade straight
        /// back. Returns null when nothing qualifies.
        /// </summary>
        private WeaponInstance FindBestUnheldWeaponNear(Vector3 pos, float maxDist)
        {
            WeaponInstance bestW = null;
            float bestDist = maxDist * maxDist;
            float now = Time.time;

            foreach (var w in _weapons)
            {
                if (!w.IsAlive || w.Grabbed || w.Throwing || now < w.IgnoreThrowerUntil || w.Col == null) continue;
                float dist = (w.Col.ClosestPoint(pos) - pos).sqrMagnitude;
                if (dist < bestDist) { bestDist = dist; bestW = w; }
            }
            return bestW;
        }

        private bool IsEnemyCloserThanGun(Actor self, Vector3 handPos, Vector3 gunPos)
        {
            float gDist = (gunPos - handPos).sqrMagnitude;
            try
            {
                var cached = Actor.CachedActors;
                if (cached != null)
                {
                    foreach (var other in cached)
                    {
                        if (other == null || other == self || other.actorState == Actor.ActorState.DEAD) continue;
                        float d = (GetActorAimPoint(other) - handPos).sqrMagnitude;
                        if (d < 0.25f && d < gDist) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Every frame, each actor locked by a throw (including its post-release lock) or a rocket
        /// reload gets both arm overrides on and both punches off. A throw also holds grabDelay at
        /// no less than 0.25. Actors that were locked before but are not any more get their
        /// overrides turned back off, which is the only place they are released.
        /// </summary>
        private void UpdateActionInputLocks()
        {
            float now = Time.time;
            var activeActors = new HashSet<Actor>();

            foreach (var w in _weapons)
            {
                if (!w.IsAlive) continue;
                
                bool isThrowingBomb = w.Type == WeaponType.Bomb && (w.Throwing || now < w.ThrowLockUntil);
                bool isReloadingRpg = w.Type == WeaponType.RPG && w.ReloadAnimating;
                
                if (!isThrowingBomb && !isReloadingRpg) continue;
                
                var actor = isThrowingBomb ? (w.ThrowActor ?? w.LastThrowActor) : (w.ReloadActor ?? w.HolderActor);
                if (actor?.controlHandeler == null) continue;
                
                activeActors.Add(actor);
                _throwLockedActors.Add(actor);
                
                actor.controlHandeler.leftArmOverride = actor.controlHandeler.rightArmOverride = true;
                actor.controlHandeler.leftPunch = actor.controlHandeler.rightPunch = false;
                if (isThrowingBomb) actor.controlHandeler.grabDelay = Mathf.Max(actor.controlHandeler.grabDelay, 0.25f);
            }

            if (_throwLockedActors.Count > 0)
            {
                // Gathered into a separate list because a HashSet cannot be changed while it is
                // being enumerated.
                var toRemove = new List<Actor>();
                foreach (var a in _throwLockedActors)
                {
                    if (!activeActors.Contains(a)) toRemove.Add(a);
                }
                
                foreach (var a in toRemove)
                {
                    _throwLockedActors.Remove(a);
                    try
                    {
                        if (a?.controlHandeler != null) a.controlHandeler.leftArmOverride = a.controlHandeler.rightArmOverride = false;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Physics steering runs at the fixed rate so forces line up with the simulation. Grip
        /// posing skips weapons mid-throw, leaving the throw animation to drive those arms.
        /// </summary>
        public override void OnFixedUpdate()
        {
            UpdateWeaponGripsFixed();
            SteerFreeHandGrabFixed();
            AnimateRpgReloadFixed();
            AnimateGrenadeThrows();
        }

        /// <summary>
        /// Fallback for frames where the camera-brain postfix did not run, because the patch failed
        /// or the scene has no brain.
        /// </summary>
        public override void OnLateUpdate()
        {
            if (_lastCinemachineFrame != Time.frameCount)
            {
                ApplyAimCameraPostCinemachine(fromCinemachine: false);
                RefreshOverlays();
            }
        }

        public override void OnGUI() => OverlayUI.DrawFallbackOnGui();

        /// <summary>
        /// The physics counterpart of UpdateFreeHandGrabTargets. It uses the same filters, also
        /// skips actors who are headbutting, and does not count guns in their rocket reload as
        /// held.
        /// </summary>
        private void SteerFreeHandGrabFixed()
        {
            try
            {
                var allActors = Actor.CachedActors;
                if (allActors == null) return;

                foreach (var actor in allActors)
                {
                    if (actor == null || actor.actorState == Actor.ActorState.DEAD || actor.actorState == Actor.ActorState.KNOCKOUT) continue;
                    
                    var ch = actor.controlHandeler;
                    var bh = actor.bodyHandeler;
                    
                    if (ch == null || bh == null || IsActionInputLocked(ch) || ch.headbutt || ch.headbuttTimer > 0) continue;

                    bool leftAttached = bh.leftGrabJoint != null || bh.leftGrabRigidbody != null;
                    bool rightAttached = bh.rightGrabJoint != null || bh.rightGrabRigidbody != null;
                    bool leftHandFree = ch.leftGrab && !leftAttached;
                    bool rightHandFree = ch.rightGrab && !rightAttached;

                    if (!leftHandFree && !rightHandFree) continue;

                    WeaponInstance attachedBomb = null, attachedGun = null;
                    foreach (var w in _weapons)
                    {
                        if (!w.IsAlive || !w.Grabbed) continue;
                        if ((w.HolderActor ?? FindActor(w.Holder)) != actor) continue;
                        
                        if (w.Type == WeaponType.Bomb) { if (attachedBomb == null) attachedBomb = w; }
                        else if (!w.ReloadAnimating) { if (attachedGun == null) attachedGun = w; }
                    }

                    if (attachedBomb == null && attachedGun == null) continue;

                    if (leftHandFree) SteerOneFreeHand(bh.LeftHand?.PartRigidbody, bh.LeftForarm?.PartRigidbody, true, attachedGun);
                    if (rightHandFree) SteerOneFreeHand(bh.RightHand?.PartRigidbody, bh.RightForarm?.PartRigidbody, false, attachedGun);
                }
            }
            catch { }
        }

        /// <summary>
        /// Pulls a free hand toward a nearby loose weapon's main grip. Otherwise it pulls the hand
        /// toward its own slot on the held gun: the fore grip for the left hand, since both hands
        /// are assumed. The forearm is pulled more softly toward the midpoint between hand and
        /// target.
        /// </summary>
        private void SteerOneFreeHand(Rigidbody handRb, Rigidbody armRb, bool isLeft, WeaponInstance heldGun)
        {
            if (handRb == null || handRb.isKinematic) return;

            var nearbyUnheldWeapon = FindBestUnheldWeaponNear(handRb.position, 1.65f);
            Vector3 targetPos;
            
            if (nearbyUnheldWeapon?.Col != null)
            {
                Vector3 grip = nearbyUnheldWeapon.Type switch
                {
                    WeaponType.AK47 => WeaponFactory.AkMainGrip,
                    WeaponType.Shotgun => WeaponFactory.ShotgunMainGrip,
                    WeaponType.RPG => WeaponFactory.RpgMainGrip,
                    _ => WeaponFactory.BombGrip
                };
                // Grip offsets are in the weapon's local space and are turned into world points
                // through its transform.
                targetPos = nearbyUnheldWeapon.Go.transform.TransformPoint(grip);
            }
            else if (heldGun != null)
            {
                targetPos = heldGun.Go.transform.TransformPoint(TargetGripLocal(heldGun, isLeft, hasLeft: true, hasRight: true));
            }
            else return;

            SpringRbToPos(handRb, targetPos, gain: 10f, maxSpeed: 5.5f);
            if (armRb != null && !armRb.isKinematic)
                SpringRbToPos(armRb, (handRb.position + targetPos) * 0.5f, gain: 6f, maxSpeed: 4f);
        }

        /// <summary>
        /// For each held, non-thrown, non-kinematic weapon, the joint anchors are first slid toward
        /// the grip points. Then, unless the holder is headbutting, the weapon is turned toward its
        /// aim direction and the hands, forearms and chest are posed relative to the chest's
        /// flattened forward.
        /// </summary>
        private void UpdateWeaponGripsFixed()
        {
            float now = Time.time;
            foreach (var w in _weapons)
            {
                if (!w.IsAlive || !w.Grabbed || w.Throwing || w.Rb == null || w.Rb.isKinematic) continue;
                InteractableSetup.ApplyContinuous(w.Rb);

                var actor = w.HolderActor ?? FindActor(w.Holder);
                var bh = actor?.bodyHandeler;
                // A hand counts when its grab flag is set and either a joint or the hand's
                // rigidbody exists.
                bool hasLeft = w.GrabbedLeft && (w.LeftJoint != null || bh?.LeftHand?.PartRigidbody != null);
                bool hasRight = w.GrabbedRight && (w.RightJoint != null || bh?.RightHand?.PartRigidbody != null);

                if (_prefHandleGrip.Value)
                {
                    if (w.LeftJoint != null) SlideJointToGrip(w, w.LeftJoint, ref w.PrevLeftJointPtr, ref w.LeftCurAnchor, TargetGripLocal(w, true, hasLeft, hasRight), bh?.LeftHand?.PartRigidbody);
                    if (w.RightJoint != null) SlideJointToGrip(w, w.RightJoint, ref w.PrevRightJointPtr, ref w.RightCurAnchor, TargetGripLocal(w, false, hasLeft, hasRight), bh?.RightHand?.PartRigidbody);
                }

                // Posing is skipped during a headbutt so these forces do not fight the game's own
                // motion.
                if (actor?.controlHandeler != null && (actor.controlHandeler.headbutt || actor.controlHandeler.headbuttTimer > 0)) continue;

                var chest = bh?.Chest?.PartRigidbody ?? bh?.Stomach?.PartRigidbody;
                // Uses the chest, or else the stomach, forward flattened to horizontal, and falls
                // back to world forward when missing or near vertical.
                Vector3 fwd = chest != null ? new Vector3(chest.transform.forward.x, 0f, chest.transform.forward.z) : Vector3.forward;
                fwd = fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward;
                Vector3 side = Vector3.Cross(Vector3.up, fwd).normalized;

                if (w.Type == WeaponType.AK47 || w.Type == WeaponType.Shotgun || w.Type == WeaponType.RPG)
                {
                    bool isRpg = w.Type == WeaponType.RPG;
                    bool isReloadingRpg = isRpg && w.ReloadAnimating;
                    bool useAutoAim = !isReloadingRpg && _prefAutoAim.Value && _selectedTarget != null && w == _activeHeldWeapon;

                    // Mid-reload the launcher points forward, 0.18 toward the left and 0.06 down.
                    // With auto-aim it points at the aim point. Otherwise it points forward tilted
                    // up by 0.04 for the launcher or 0.06 for guns.
                    Vector3 targetDir = isReloadingRpg ? (fwd + side * -0.18f - Vector3.up * 0.06f).normalized : (useAutoAim ? (_selectedAimPoint - w.Rb.position).normalized : (fwd + Vector3.up * (isRpg ? 0.04f : 0.06f)).normalized);
                    if (targetDir.sqrMagnitude < 0.001f) targetDir = fwd;

                    Quaternion targetRot = Quaternion.LookRotation(targetDir, Vector3.up);
                    // Steering is stiffer with auto-aim (gain 10, or 13 while aiming, and up to 24
                    // rad/s) than without it (gain 6.5, up to 13 rad/s).
                    AlignRbRotation(w.Rb, targetRot, (useAutoAim ? (_aimActive ? 13f : 10f) : 6.5f), (useAutoAim ? 24f : 13f));
                    // ForceMode.Force scaled by mass gives an upward acceleration of 3, or 3.8
                    // with auto-aim, units/s², partly carrying the weapon's weight for the arms.
                    w.Rb.AddForce(Vector3.up * (w.Rb.mass * (useAutoAim ? 3.8f : 3f)), ForceMode.Force);

                    if (_prefHandleGrip.Value && bh != null && chest != null)
                    {
                        // When only the left hand holds, the pose mirrors: sideSign -1 puts the
                        // primary hand on the left.
                        bool leftOnly = hasLeft && !hasRight;
                        float sideSign = leftOnly ? -1f : 1f;
                        var primaryHand = leftOnly ? bh.LeftHand?.PartRigidbody : bh.RightHand?.PartRigidbody;
                        var primaryArm = leftOnly ? bh.LeftForarm?.PartRigidbody : bh.RightForarm?.PartRigidbody;
                        // A second hand is posed only when both hands hold and no rocket reload is
                        // running. That hand is the left.
                        var secondaryHand = (!isReloadingRpg && hasLeft && hasRight) ? bh.LeftHand?.PartRigidbody : null;
                        var secondaryArm = (!isReloadingRpg && hasLeft && hasRight) ? bh.LeftForarm?.PartRigidbody : null;
                        
                        // raiseT goes from 0 to 1 over 0.24 s after the grab. At 0.12 s it is 0.5,
                        // so the reach is halfway from 0.24 to reachDist.
                        float raiseT = Mathf.Clamp01((now - w.GrabAnimStart) / 0.24f);
                        float reachDist = isRpg ? 0.28f : (useAutoAim ? 0.42f : 0.36f);
                        float raiseHeight = isRpg ? (isReloadingRpg ? 0.14f : 0.22f) : (useAutoAim || _aimActive ? 0.1f : -0.02f);
                        float lateralOffset = (isRpg ? 0.18f : (hasLeft && hasRight ? 0.13f : 0.18f));
                        
                        // For a rifle with both hands, not aiming and fully raised: chest +
                        // forward 0.36 - up 0.02 + right 0.13.
                        var gripTarget = chest.position + fwd * Mathf.Lerp(0.24f, reachDist, raiseT) + Vector3.up * Mathf.Lerp(-0.04f, raiseHeight, raiseT) + side * (sideSign * lateralOffset);

                        if (primaryHand != null)
                        {
                            AlignRbRotation(primaryHand, targetRot * Quaternion.Euler(-6f, 0f, sideSign * -24f), 11f, 16f);
                            SpringRbToPos(primaryHand, gripTarget, gain: 7.5f, maxSpeed: 4.5f);
                        }
                        if (primaryArm != null) SpringRbToPos(primaryArm, gripTarget - fwd * 0.18f - Vector3.up * 0.12f + side * (sideSign * 0.12f), gain: 5f, maxSpeed: 3.5f);

                        if (secondaryHand != null)
                        {
                            // The second hand follows the left grip point on the weapon (fore
                            // grip, or the pump position on the shotgun).
                            var handPos = w.Go.transform.TransformPoint(TargetGripLocal(w, true, true, true));
                            AlignRbRotation(secondaryHand, targetRot * Quaternion.Euler(-12f, 0f, sideSign * 34f), 10f, 16f);
                            SpringRbToPos(secondaryHand, handPos, gain: 9f, maxSpeed: 5f);
                        }
                        if (secondaryArm != null) SpringRbToPos(secondaryArm, chest.position + fwd * (isRpg ? 0.22f : 0.44f) - Vector3.up * 0.10f - side * 0.08f, gain: 5.5f, maxSpeed: 3.5f);
                    }

                    // While aiming, the chest is twisted toward the target at 1.4 per degree of
                    // yaw error, clamped to ±35; a 30° error gives 42, clamped to 35. The twist
                    // stops once the target is within 0.2 units horizontally (squared 0.04).
                    if (_aimActive && chest != null && useAutoAim)
                    {
                        var aimDir = _selectedAimPoint - chest.position; aimDir.y = 0f;
                        if (aimDir.sqrMagnitude > 0.04f) chest.AddTorque(Vector3.up * Mathf.Clamp(Vector3.SignedAngle(fwd, aimDir.normalized, Vector3.up) * 1.4f, -35f, 35f), ForceMode.Force);
                    }
                }
                else if (w.Type == WeaponType.Bomb && _prefHandleGrip.Value && bh != null && chest != null)
                {
                    // A held grenade faces the aim point horizontally when a target exists,
                    // otherwise the chest forward.
                    Vector3 bombForward = _selectedTarget != null ? _selectedAimPoint - chest.position : fwd;
                    bombForward.y = 0f; bombForward = bombForward.sqrMagnitude > 0.01f ? bombForward.normalized : fwd;
                    Vector3 bombRight = Vector3.Cross(Vector3.up, bombForward).normalized;
                    float raiseT = Mathf.Clamp01((now - w.GrabAnimStart) / 0.25f);
                    float raiseHeight = _aimActive ? 0.26f : 0.14f;

                    Quaternion grenadeRot = Quaternion.LookRotation(bombForward, Vector3.up);
                    AlignRbRotation(w.Rb, grenadeRot, 8f, 14f);

                    if (hasLeft)
                    {
                        // The left hand sits 0.34 forward and 0.25 to the left, rising over 0.25 s
                        // to 0.26 while aiming or 0.14 otherwise.
                        var targetPos = chest.position + bombForward * 0.34f + Vector3.up * Mathf.Lerp(0f, raiseHeight, raiseT) - bombRight * 0.25f;
                        if (bh.LeftHand?.PartRigidbody != null)
                        {
                            AlignRbRotation(bh.LeftHand.PartRigidbody, grenadeRot * Quaternion.Euler(-16f, 22f, 28f), 10f, 15f);
                            SpringRbToPos(bh.LeftHand.PartRigidbody, targetPos, gain: 7.5f, maxSpeed: 4.5f);
                        }
                        if (bh.LeftForarm?.PartRigidbody != null) SpringRbToPos(bh.LeftForarm.PartRigidbody, targetPos - bombForward * 0.14f - Vector3.up * 0.12f, gain: 5f, maxSpeed: 3.5f);
                    }

                    if (hasRight)
                    {
                        var targetPos = chest.position + bombForward * 0.34f + Vector3.up * Mathf.Lerp(0f, raiseHeight, raiseT) + bombRight * 0.25f;
                        if (bh.RightHand?.PartRigidbody != null)
                        {
                            AlignRbRotation(bh.RightHand.PartRigidbody, grenadeRot * Quaternion.Euler(-16f, -22f, -28f), 10f, 15f);
                            SpringRbToPos(bh.RightHand.PartRigidbody, targetPos, gain: 7.5f, maxSpeed: 4.5f);
                        }
                        if (bh.RightForarm?.PartRigidbody != null) SpringRbToPos(bh.RightForarm.PartRigidbody, targetPos - bombForward * 0.14f - Vector3.up * 0.12f, gain: 5f, maxSpeed: 3.5f);
                    }
                }
            }
        }

        /// <summary>
        /// The left hand takes the fore grip only when both hands hold; every other case uses the
        /// main grip. On the shotgun the fore grip slides back along local z by
        /// 0.085·sin(π·age/0.28) for 0.28 s after a shot, reaching -0.085 at 0.14 s and returning
        /// to 0.
        /// </summary>
        private static Vector3 TargetGripLocal(WeaponInstance w, bool isLeft, bool hasLeft, bool hasRight)
        {
            switch (w.Type)
            {
                case WeaponType.AK47: return hasLeft && hasRight && isLeft ? WeaponFactory.AkForeGrip : WeaponFactory.AkMainGrip;
                case WeaponType.RPG:  return hasLeft && hasRight && isLeft ? WeaponFactory.RpgForeGrip : WeaponFactory.RpgMainGrip;
                case WeaponType.Shotgun:
                    if (hasLeft && hasRight && isLeft)
                    {
                        float age = Time.time - w.PumpAnimStart;
                        float slide = age >= 0f && age <= 0.28f ? -0.085f * Mathf.Sin(Mathf.PI * (age / 0.28f)) : 0f;
                        return WeaponFactory.ShotgunForeGrip + new Vector3(0f, 0f, slide);
                    }
                    return WeaponFactory.ShotgunMainGrip;
                default: return WeaponFactory.BombGrip;
            }
        }

        /// <summary>
        /// A changed native pointer means a new joint. Its current connected anchor is then adopted
        /// and auto-configure turned off, so later writes stick. The anchor then moves toward the
        /// grip at GripSlideSpeed; at a 0.02 s fixed step that is 0.024 units per step. The hand is
        /// woken so a sleeping body follows.
        /// </summary>
        private static void SlideJointToGrip(WeaponInstance w, ConfigurableJoint joint, ref IntPtr prevJointPtr, ref Vector3 curAnchor, Vector3 targetGripLocal, Rigidbody handRb)
        {
            if (joint.Pointer != prevJointPtr) { prevJointPtr = joint.Pointer; curAnchor = joint.connectedAnchor; joint.autoConfigureConnectedAnchor = false; }
            if (curAnchor == targetGripLocal) return;

            curAnchor = Vector3.MoveTowards(curAnchor, targetGripLocal, GripSlideSpeed * Time.fixedDeltaTime);
            joint.connectedAnchor = curAnchor;
            if (handRb != null) handRb.WakeUp();
        }

        /// <summary>
        /// Turns the rotation error into an angle and axis, wrapping angles above 180 to negative
        /// so it turns the short way. Desired angular velocity is axis × angle in radians × gain,
        /// clamped to maxAngVel, and 55% of the gap to it is closed each call. For 90° with gain
        /// 6.5 this is about 10.2 rad/s, under a 13 cap. A degenerate or NaN axis returns without
        /// change.
        /// </summary>
        private static void AlignRbRotation(Rigidbody rb, Quaternion targetRot, float gain, float maxAngVel)
        {
            if (rb == null || rb.isKinematic) return;
            Quaternion dq = targetRot * Quaternion.Inverse(rb.rotation);
            dq.ToAngleAxis(out float angleDeg, out Vector3 axis);
            if (angleDeg > 180f) angleDeg -= 360f;
            if (axis.sqrMagnitude < 0.0001f || float.IsNaN(axis.x)) return;

            // The rigidbody's angular velocity limit is raised when below maxAngVel, so the
            // clamped target can be reached.
            rb.WakeUp(); rb.maxAngularVelocity = Mathf.Max(rb.maxAngularVelocity, maxAngVel);
            rb.angularVelocity = Vector3.Lerp(rb.angularVelocity, Vector3.ClampMagnitude(axis.normalized * (angleDeg * Mathf.Deg2Rad * gain), maxAngVel), 0.55f);
        }

        /// <summary>
        /// A velocity-servo spring. Desired velocity is offset × gain clamped to maxSpeed, and the
        /// force closes the velocity error at a rate of 8 per second, scaled by mass. For example,
        /// 0.5 units away with gain 10 asks for 5 units/s, under a 5.5 cap. Kinematic or null
        /// bodies are left alone.
        /// </summary>
        private static void SpringRbToPos(Rigidbody rb, Vector3 targetPos, float gain, float maxSpeed)
        {
            if (rb == null || rb.isKinematic) return;
            rb.WakeUp();
            rb.AddForce((Vector3.ClampMagnitude((targetPos - rb.position) * gain, maxSpeed) - rb.velocity) * (rb.mass * 8f), ForceMode.Force);
        }

        /// <summary>
        /// One shot empties the tube, blocks firing for 0.45 s and queues the automatic reload 0.36
        /// s later for UpdateRpgState. The launcher is kicked back and pitched, and exhaust light
        /// and smoke spawn behind it. The rocket is a plain object moved by UpdateRpgProjectiles.
        /// It homes only when auto-aim is on and this is the active weapon with a target.
        /// </summary>
        private void FireRpg(WeaponInstance w)
        {
            if (w.Ammo <= 0 || w.ReloadAnimating || Time.time < w.NextFireTime) return;
            var origin = w.MuzzleWorld; var dir = AimDir(w);
            if (w.LoadedRocketGo != null) w.LoadedRocketGo.SetActive(false);
            w.Ammo = 0; w.NextFireTime = Time.time + 0.45f; w.PendingRpgReloadAt = Time.time + 0.36f;

            PlayClip("rpg", origin, 1.0f); _shootBloom = 1.0f;
            if (w.Rb != null && !w.Rb.isKinematic) { w.Rb.AddForce(-dir * 4.5f, ForceMode.Impulse); w.Rb.AddTorque(w.Go.transform.right * -6.5f, ForceMode.Impulse); }

            // The exhaust point is 0.68 local units behind the launcher's origin.
            Vector3 backwardExhaustPos = w.Go.transform.TransformPoint(new Vector3(0f, 0f, -0.68f));
            SpawnLightFx(backwardExhaustPos, new Color(1f, 0.6f, 0.2f), 8.0f, 6.0f, 0.16f);
            SpawnFxBall(backwardExhaustPos, -dir * 4.5f, 0.08f, 0.32f, 0.22f, new Color(1f, 0.55f, 0.12f, 1f), true, false, 0f);

            for (int i = 0; i < 4; i++)
            {
                // Each of the four smoke puffs gets a random velocity jitter of up to ±0.7 per
                // axis and a backward speed that grows by 0.9 per puff.
                var vel = (new Vector3((float)(_rng.NextDouble() - 0.5), (float)(_rng.NextDouble() - 0.5), (float)(_rng.NextDouble() - 0.5)) * 1.4f);
                SpawnFxBall(backwardExhaustPos, -dir * (3.5f + i * 0.9f) + vel, 0.1f, 0.45f, 0.75f, new Color(0.24f, 0.24f, 0.25f, 1f), false, true, -0.8f);
            }

            var rocket = new GameObject("Weapons_RpgRocket");
            // The rocket starts 0.14 units ahead of the muzzle so its first ray does not start
            // inside the launcher.
            rocket.transform.SetPositionAndRotation(origin + dir * 0.14f, Quaternion.LookRotation(dir, Vector3.up));
            rocket.transform.localScale = Vector3.one * WeaponFactory.Scale;
            rocket.AddComponent<MeshFilter>().sharedMesh = WeaponFactory.RpgRocketMesh;
            WeaponFactory.ConfigureRenderer(rocket.AddComponent<MeshRenderer>(), w.Go.layer);

            var flame = GameObject.CreatePrimitive(PrimitiveType.Sphere); flame.name = "Weapons_RocketFlame";
            // The sphere's collider is disabled at once and destroyed, because Destroy only takes
            // effect at the end of the frame; the flame never blocks rays or bodies.
            var flameCol = flame.GetComponent<Collider>(); if (flameCol != null) { flameCol.enabled = false; UnityEngine.Object.Destroy(flameCol); }
            flame.transform.SetParent(rocket.transform, false); flame.transform.localPosition = new Vector3(0f, 0f, -0.3f);
            flame.transform.localScale = new Vector3(0.055f, 0.055f, 0.24f);
            if (flame.GetComponent<MeshRenderer>() is MeshRenderer fr) 
            {
                // Each rocket gets its own flame material copy, which is destroyed when the rocket
                // explodes.
                var mtr = new Material(WeaponFactory.TracerMaterial); var fc = new Color(1f, 0.68f, 0.16f, 1f);
                if (mtr.HasProperty("_BaseColor")) mtr.SetColor("_BaseColor", fc); if (mtr.HasProperty("_Color")) mtr.SetColor("_Color", fc);
                fr.material = mtr;
            }
            var light = rocket.AddComponent<Light>(); light.type = LightType.Point; light.color = new Color(1f, 0.6f, 0.2f); light.intensity = 5f; light.range = 6f;

            _rockets.Add(new RpgProjectile { Go = rocket, Vel = dir * RpgRocketSpeed, BornAt = Time.time, NextSmokeAt = Time.time, Shooter = w.HolderActor ?? FindActor(w.Holder), LauncherGo = w.Go, HomingTarget = _prefAutoAim.Value && w == _activeHeldWeapon ? _selectedTarget : null });
        }

        /// <summary>
        /// An empty reserve is refilled when infinite reserve is on; otherwise no reload happens.
        /// Without a body handler it falls back to the timed reload. Otherwise it frees one hand
        /// from the launcher, starts the animated reload and creates a hidden prop rocket that
        /// UpdateRpgReloadVisual moves.
        /// </summary>
        private void StartRpgReload(WeaponInstance w)
        {
            if (w.ReserveAmmo <= 0) { if (_prefInfiniteReserve.Value) w.ReserveAmmo = RpgRes; else return; }

            var actor = w.HolderActor ?? FindActor(w.Holder);
            if (actor?.bodyHandeler == null) { BeginGunReload(w, RpgReloadDuration); return; }

            // Both hands holding: the left reloads and the right keeps holding. Only the left
            // holding: the right reloads. Only the right holding: the left reloads.
            bool reloadLeft = !w.GrabbedLeft || w.GrabbedRight;
            var bh = actor.bodyHandeler;

            if (reloadLeft)
            {
                if (w.LeftJoint != null || (bh.leftGrabJoint != null && bh.leftGrabJoint.connectedBody == w.Rb))
                {
                    // The actor's grab is reset first. The old joint is destroyed only if it still
                    // connects to this launcher, and the stored pointer is cleared so
                    // SlideJointToGrip adopts the next joint fresh.
                    var oldJoint = bh.leftGrabJoint ?? w.LeftJoint;
                    bh.ResetLeftGrab();
                    if (oldJoint != null && oldJoint.connectedBody == w.Rb) { oldJoint.connectedBody = null; UnityEngine.Object.Destroy(oldJoint); }
                    w.LeftJoint = null; w.GrabbedLeft = false; w.PrevLeftJointPtr = IntPtr.Zero;
                }
            }
            else
            {
                if (w.RightJoint != null || (bh.rightGrabJoint != null && bh.rightGrabJoint.connectedBody == w.Rb))
                {
                    var oldJoint = bh.rightGrabJoint ?? w.RightJoint;
                    bh.ResetRightGrab();
                    if (oldJoint != null && oldJoint.connectedBody == w.Rb) { oldJoint.connectedBody = null; UnityEngine.Object.Destroy(oldJoint); }
                    w.RightJoint = null; w.GrabbedRight = false; w.PrevRightJointPtr = IntPtr.Zero;
                }
            }

            w.Reloading = true; w.ReloadAnimating = true; w.ReloadSeated = false; w.ReloadUseLeft = reloadLeft;
            // NextFireTime is pushed to the end of the animation, so firing stays blocked through
            // the reload.
            w.ReloadStart = Time.time; w.ReloadActor = actor; w.NextFireTime = Time.time + RpgReloadDuration;
            CleanupReloadProp(w);

            var prop = new GameObject("Weapons_ReloadRocket"); prop.transform.localScale = Vector3.one * WeaponFactory.Scale;
            prop.AddComponent<MeshFilter>().sharedMesh = WeaponFactory.RpgRocketMesh;
            WeaponFactory.ConfigureRenderer(prop.AddComponent<MeshRenderer>(), w.Go.layer);
            prop.SetActive(false); w.ReloadRocketGo = prop;
        }

        /// <summary>
        /// t is progress over 1.85 s. The prop is hidden for the first 16% (about 0.3 s). Until 58%
        /// it follows the reloading hand, or lerps from chest to the carry point, while turning
        /// from pointing up to the launcher's rotation. Until 90% it eases from the carry point
        /// 0.38 ahead of the muzzle into the muzzle. At 90% the rocket is seated and loaded, and at
        /// 100% the reload ends.
        /// </summary>
        private void UpdateRpgReloadVisual(WeaponInstance w, Actor actor, float now)
        {
            float t = Mathf.Clamp01((now - w.ReloadStart) / RpgReloadDuration);
            var bh = actor.bodyHandeler; var hand = w.ReloadUseLeft ? bh?.LeftHand?.PartTransform : bh?.RightHand?.PartTransform;
            var chest = bh?.Hips?.PartTransform ?? bh?.Chest?.PartTransform ?? actor.transform;
            var launcherDir = w.Go.transform.forward; var muzzle = w.MuzzleWorld;
            var carryPos = muzzle + launcherDir * (0.38f * WeaponFactory.Scale);

            if (w.ReloadRocketGo != null && !w.ReloadSeated)
            {
                if (t < 0.16f) w.ReloadRocketGo.SetActive(false);
                else if (t < 0.58f)
                {
                    w.ReloadRocketGo.SetActive(true); float rt = Mathf.Clamp01((t - 0.16f) / (0.58f - 0.16f));
                    var start = hand != null ? hand.position : Vector3.Lerp(chest.position, carryPos, rt);
                    w.ReloadRocketGo.transform.SetPositionAndRotation(start, Quaternion.Slerp(Quaternion.LookRotation(Vector3.up, launcherDir), w.Go.transform.rotation, rt));
                }
                else if (t < 0.90f)
                {
                    w.ReloadRocketGo.SetActive(true); float st = Mathf.Clamp01((t - 0.58f) / (0.90f - 0.58f));
                    // Smoothstep 3s² - 2s³: 0.25 gives about 0.16 and 0.5 gives 0.5, so the slide
                    // starts and ends gently.
                    float smooth = st * st * (3f - 2f * st);
                    w.ReloadRocketGo.transform.SetPositionAndRotation(Vector3.Lerp(carryPos, muzzle, smooth), w.Go.transform.rotation);
                }
            }

            if (t >= 0.90f && !w.ReloadSeated)
            {
                w.ReloadSeated = true; CleanupReloadProp(w);
                if (w.ReserveAmmo <= 0 && _prefInfiniteReserve.Value) w.ReserveAmmo = RpgRes;
                // Loads at most one rocket; a reserve of 5 becomes Ammo 1 and reserve 4.
                int load = Mathf.Min(1, w.ReserveAmmo); w.Ammo = load; w.ReserveAmmo -= load;
                if (w.LoadedRocketGo != null) w.LoadedRocketGo.SetActive(w.Ammo > 0);
                PlayClip("reload", muzzle, 1f);
            }

            // Clears the prop again in case it was recreated, then ends the reload and releases
            // the actor lock.
            if (t >= 1f) { CleanupReloadProp(w); w.ReloadAnimating = w.Reloading = false; w.ReloadActor = null; }
        }

        /// <summary>
        /// Springs the reloading hand through the same phases as the visual. It holds at the hip
        /// side until 28%, eases to the insert point 0.38 ahead of the muzzle by 58%, and eases to
        /// the muzzle by 90%. It then returns to the launcher's fore grip. The forearm follows the
        /// midpoint between hip and hand target more softly.
        /// </summary>
        private void AnimateRpgReloadFixed()
        {
            float now = Time.time;
            foreach (var w in _weapons)
            {
                if (!w.IsAlive || w.Type != WeaponType.RPG || !w.ReloadAnimating) continue;
                var actor = w.ReloadActor ?? w.HolderActor ?? FindActor(w.Holder);
                var bh = actor?.bodyHandeler; if (bh == null) continue;
                var hand = w.ReloadUseLeft ? bh.LeftHand?.PartRigidbody : bh.RightHand?.PartRigidbody;
                var forearm = w.ReloadUseLeft ? bh.LeftForarm?.PartRigidbody : bh.RightForarm?.PartRigidbody;
                var chest = bh.Hips?.PartTransform ?? bh.Chest?.PartTransform;
                if (hand == null || chest == null) continue;

                var f = bh.Chest?.PartTransform != null ? bh.Chest.PartTransform.forward : w.Go.transform.forward;
                f.y = 0f; f = f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
                var s = Vector3.Cross(Vector3.up, f).normalized;
                float sign = w.ReloadUseLeft ? -1f : 1f;
                // Carry point: 0.25 to the reloading side of the hips (or chest) and 0.04 below
                // it.
                var carryTarget = chest.position + s * (sign * 0.25f) - Vector3.up * 0.04f;
                var muzzle = w.MuzzleWorld;
                var insertTarget = muzzle + w.Go.transform.forward * (0.38f * WeaponFactory.Scale);
                var launcherGrip = w.Go.transform.TransformPoint(WeaponFactory.RpgForeGrip);
                float t = Mathf.Clamp01((now - w.ReloadStart) / RpgReloadDuration);

                Vector3 handTarget;
                if (t < 0.28f) handTarget = carryTarget;
                else if (t < 0.58f) { float p = (t - 0.28f) / 0.30f; handTarget = Vector3.Lerp(carryTarget, insertTarget, p * p * (3f - 2f * p)); }
                else if (t < 0.90f) { float p = (t - 0.58f) / 0.32f; handTarget = Vector3.Lerp(insertTarget, muzzle, p * p * (3f - 2f * p)); }
                else handTarget = launcherGrip;

                SpringRbToPos(hand, handTarget, gain: 14f, maxSpeed: 8.5f);
                if (forearm != null && !forearm.isKinematic) SpringRbToPos(forearm, (chest.position + handTarget) * 0.5f, gain: 8f, maxSpeed: 5.5f);
            }
        }

        private static void CleanupReloadProp(WeaponInstance w)
        {
            if (w?.ReloadRocketGo != null) { UnityEngine.Object.Destroy(w.ReloadRocketGo); w.ReloadRocketGo = null; }
        }

        /// <summary>
        /// Rejects disabled colliders, the launcher and its children, any weapon, and, for the
        /// first 0.2 s, the shooter's own body, so the rocket does not burst on launch.
        /// </summary>
        private bool IsValidRocketHit(Collider c, RpgProjectile p, float now)
        {
            if (c == null || !c.enabled) return false;
            if (p.LauncherGo != null && (c.gameObject == p.LauncherGo || c.transform.IsChildOf(p.LauncherGo.transform))) return false;
            if (IsWeaponObject(c.gameObject)) return false;
            if (now - p.BornAt < 0.2f && p.Shooter != null && FindActor(c, c.attachedRigidbody) == p.Shooter) return false;
            return true;
        }

        /// <summary>
        /// Each frame, for each rocket: steer toward a live homing target, add 2.2 units/s² of
        /// drop, and ray-cast the step plus 0.14 ahead. If that finds nothing, test a 0.11-radius
        /// sphere at the next position. A valid hit, or 3.5 s of flight, explodes the rocket;
        /// otherwise it moves and trails smoke every 0.025 s.
        /// </summary>
        private void UpdateRpgProjectiles()
        {
            float now = Time.time, dt = Time.deltaTime;
            for (int i = _rockets.Count - 1; i >= 0; i--)
            {
                var p = _rockets[i]; if (p.Go == null) { _rockets.RemoveAt(i); continue; }

                if (p.HomingTarget != null && p.HomingTarget.actorState != Actor.ActorState.DEAD)
                {
                    var toTarget = GetActorAimPoint(p.HomingTarget) - p.Go.transform.position;
                    // Homing stops within 0.5 units of the target so the rocket does not circle it
                    // at close range.
                    if (toTarget.sqrMagnitude > 0.25f)
                    {
                        float speed = p.Vel.magnitude;
                        Vector3 currentDir = speed > 0.001f ? p.Vel / speed : p.Go.transform.forward;
                        // Direction turns by a 1.5·dt lerp toward the target while speed is kept;
                        // at 60 fps that is 2.5% of the gap per frame.
                        p.Vel = Vector3.Lerp(currentDir, toTarget.normalized, Mathf.Clamp01(1.5f * dt)).normalized * speed;
                    }
                }

                p.Vel.y -= 2.2f * dt;
                float speedMag = p.Vel.magnitude;
                Vector3 velocityDir = speedMag > 0.001f ? p.Vel / speedMag : p.Go.transform.forward;
                float stepDist = speedMag * dt;

                var prev = p.Go.transform.position;
                Vector3 nextPos = prev + velocityDir * stepDist;

                bool hit = false;
                Vector3 finalHit = nextPos;
                float closestDist = float.MaxValue;

                // RaycastAll results are not sorted, so the nearest valid hit is chosen by
                // comparing distances.
                var hits = Physics.RaycastAll(prev, velocityDir, stepDist + 0.14f, -1, QueryTriggerInteraction.Ignore);
                if (hits != null)
                {
                    foreach (var rh in hits)
                    {
                        if (IsValidRocketHit(rh.collider, p, now) && rh.distance < closestDist)
                        {
                            closestDist = rh.distance;
                            finalHit = rh.point;
                            hit = true;
                        }
                    }
                }

                if (!hit)
                {
                    // The overlap check catches thin colliders or ones the step started inside. It
                    // takes the first valid collider, not the nearest.
                    var cols = Physics.OverlapSphere(nextPos, 0.11f, -1, QueryTriggerInteraction.Ignore);
                    if (cols != null)
                    {
                        foreach (var c in cols)
                        {
                            if (IsValidRocketHit(c, p, now))
                            {
                                finalHit = c.ClosestPoint(nextPos);
                                hit = true;
                                break;
                            }
                        }
                    }
                }

                if (hit || now - p.BornAt >= 3.5f)
                {
                    // On timeout the blast happens at the rocket's next position. No rigidbody is
                    // excluded from the blast.
                    ExplodeAt(hit ? finalHit : nextPos, _prefRpgRadius.Value, _prefRpgForce.Value, null, isRpg: true);
                    // The flame's material copy is destroyed explicitly, since destroying the
                    // object does not free a material created with new Material.
                    foreach (var c in p.Go.transform.GetComponentsInChildren(Il2CppType.Of<MeshRenderer>())) if (c.name == "Weapons_RocketFlame") UnityEngine.Object.Destroy(c.TryCast<MeshRenderer>().sharedMaterial);
                    UnityEngine.Object.Destroy(p.Go); _rockets.RemoveAt(i);
                    continue;
                }

                p.Go.transform.SetPositionAndRotation(nextPos, Quaternion.LookRotation(velocityDir, Vector3.up));
                if (now >= p.NextSmokeAt)
                {
                    p.NextSmokeAt = now + 0.025f;
                    var tailPos = nextPos - velocityDir * 0.34f;
                    SpawnFxBall(tailPos, -velocityDir * 1.6f + Vector3.up * 0.4f, 0.09f, 0.38f, 0.75f, new Color(0.28f, 0.28f, 0.29f, 1f), false, true, -0.9f);
                }
            }
        }

        /// <summary>
        /// The active weapon is the first held non-bomb weapon in list order; if only bombs are
        /// held, it is the last held bomb. Aim input: a press turns hold-aim on, and a press while
        /// toggled turns everything off. Releasing within 0.22 s of the press latches toggle-aim.
        /// So a tap toggles aim and a long hold aims only while held.
        /// </summary>
        private void UpdateActiveWeaponAndAimInput()
        {
            _activeHeldWeapon = null;
            foreach (var w in _weapons) if (w.IsAlive && w.Grabbed) { _activeHeldWeapon = w; if (w.Type != WeaponType.Bomb) break; }

            // Letting go of every weapon clears all aim state, so aim does not carry over to the
            // next pickup.
            if (_activeHeldWeapon == null) { _aimHeldDown = _aimToggled = _aimActive = false; return; }
            if (KeyInput.Down(KeyInput.Bind.Aim)) { _aimHeldDown = true; _aimPressAt = Time.unscaledTime; if (_aimToggled) { _aimToggled = _aimHeldDown = false; } }
            if (_aimHeldDown && !KeyInput.Held(KeyInput.Bind.Aim)) { _aimHeldDown = false; if (Time.unscaledTime - _aimPressAt < 0.22f) _aimToggled = true; }
            _aimActive = _aimHeldDown || _aimToggled;
        }

        /// <summary>
        /// Aim point order: chest position, then head minus 0.15, then stomach plus 0.1. If none
        /// exists, or reading the body throws, it returns the root position plus 0.8 up. A null
        /// actor gives the world origin.
        /// </summary>
        private static Vector3 GetActorAimPoint(Actor a)
        {
            if (a == null) return Vector3.zero;
            try
            {
                var bh = a.bodyHandeler;
                if (bh != null)
                {
                    if (bh.Chest?.PartTransform != null) return bh.Chest.PartTransform.position;
                    if (bh.Head?.PartTransform != null) return bh.Head.PartTransform.position - Vector3.up * 0.15f;
                    if (bh.Stomach?.PartTransform != null) return bh.Stomach.PartTransform.position + Vector3.up * 0.1f;
                }
            }
            catch { }
            return a.transform.position + Vector3.up * 0.8f;
        }

        /// <summary>
        /// Uses the game's cached actor list and searches the scene only when that list is empty.
        /// It drops inactive actors, the holder, the dead, and knocked-out actors unless the
        /// preference allows them.
        /// </summary>
        private List<Actor> CollectTargetCandidates(Actor holder)
        {
            var raw = new List<Actor>();
            try { var cached = Actor.CachedActors; if (cached != null) foreach (var o in cached) if (o != null) raw.Add(o); } catch { }
            if (raw.Count == 0)
            {
                try { var actors = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Actor>()); if (actors != null) foreach (var o in actors) { var a = o?.TryCast<Actor>(); if (a != null) raw.Add(a); } } catch { }
            }

            var result = new List<Actor>();
            foreach (var a in raw)
            {
                if (a == null || !a.gameObject.activeInHierarchy) continue;
                if (holder != null && a == holder) continue;
                if (a.actorState == Actor.ActorState.DEAD) continue;
                if (a.actorState == Actor.ActorState.KNOCKOUT && !_prefAimAtUnconscious.Value) continue;
                result.Add(a);
            }
            return result;
        }

        private void UpdateSelectedTarget()
        {
            // With no held weapon, or with both auto-aim and the overlay off, no target is kept.
            if (_activeHeldWeapon == null || (!_prefAutoAim.Value && !_prefShowAimOverlay.Value)) { _selectedTarget = null; return; }
            var holder = _activeHeldWeapon.HolderActor ?? FindActor(_activeHeldWeapon.Holder);
            var candidates = CollectTargetCandidates(holder);
            if (_activeHeldWeapon.Type == WeaponType.Bomb) { UpdateSelectedGrenadeClusterTarget(_activeHeldWeapon, holder, candidates); return; }
            UpdateSelectedGunTarget(_activeHeldWeapon, candidates);
        }

        /// <summary>
        /// Scores each candidate in range (0.15 to 25 units for the shotgun, up to 60 for other
        /// weapons) and keeps the best. The score has a stickiness bonus for the current target
        /// (120 while aiming, 28 otherwise), minus 1.4 per unit of distance, plus 18 × the cosine
        /// to the barrel. A screen term adds up to 22 at the centre, or takes 20 when off-screen.
        /// Knocked-out actors lose 50, and a blocked line loses 35.
        /// </summary>
        private void UpdateSelectedGunTarget(WeaponInstance gun, List<Actor> candidates)
        {
            var origin = gun.Go.transform.position; var fwd = gun.Go.transform.forward;
            float maxRange = gun.Type == WeaponType.Shotgun ? ShotgunRange : AkRange;
            var camera = GetCamera();
            Actor bestActor = null; Vector3 bestPoint = Vector3.zero; float bestScore = float.NegativeInfinity;

            foreach (var actor in candidates)
            {
                var point = GetActorAimPoint(actor); var delta = point - origin; float dist = delta.magnitude;
                if (dist < 0.15f || dist > maxRange) continue;

                // Trace: a new actor 10 units straight ahead at screen centre with a clear line
                // scores -14 + 18 + 22 = 26.
                var dir = delta / dist; float score = (actor == _selectedTarget ? (_aimActive ? 120f : 28f) : 0f) - dist * 1.4f + Vector3.Dot(fwd, dir) * 18f;
                if (camera != null)
                {
                    var vp = camera.WorldToViewportPoint(point);
                    // The on-screen bonus loses 20 per unit of Manhattan distance from the
                    // viewport centre, so a point at a screen corner margin gets roughly 3.
                    score += vp.z > 0.2f && vp.x >= 0.02f && vp.x <= 0.98f && vp.y >= 0.02f && vp.y <= 0.98f ? 22f - (Mathf.Abs(vp.x - 0.5f) + Mathf.Abs(vp.y - 0.5f)) * 20f : -20f;
                }
                if (actor.actorState == Actor.ActorState.KNOCKOUT) score -= 50f;

                var barrel = origin + dir * 0.25f;
                // The ray runs from 0.25 ahead of the weapon to the aim point. The first enabled
                // non-weapon collider that does not belong to an actor costs 35, applied at most
                // once; other actors in the way do not count against the score.
                var hits = Physics.RaycastAll(barrel, dir, dist - 0.25f, -1, QueryTriggerInteraction.Ignore);
                if (hits != null)
                {
                    foreach (var rh in hits)
                    {
                        var col = rh.collider; if (col == null || !col.enabled || IsWeaponObject(col.gameObject)) continue;
                        if (FindActor(col, col.attachedRigidbody) == null) { score -= 35f; break; }
                    }
                }

                if (score > bestScore) { bestScore = score; bestActor = actor; bestPoint = point; }
            }
            // With no candidate in range, the target becomes null and the aim point becomes zero.
            _selectedTarget = bestActor; _selectedAimPoint = bestPoint;
        }

        /// <summary>
        /// Aims a grenade at the densest group of actors. Candidate centres are each actor's aim
        /// point plus midpoints of pairs up to two cluster radii apart. Each centre is refined to
        /// the mean of the points within one radius, then scored: 100 per actor inside, minus 4.5 ×
        /// their summed distance to the centre and 1.1 × the distance from the thrower, plus 6 ×
        /// facing. The aim point is the cluster centre, and the target is the actor nearest it.
        /// </summary>
        private void UpdateSelectedGrenadeClusterTarget(WeaponInstance grenade, Actor holder, List<Actor> candidates)
        {
            var origin = grenade.Go.transform.position;
            var aimDir = holder?.bodyHandeler?.Chest?.PartTransform != null ? holder.bodyHandeler.Chest.PartTransform.forward : grenade.Go.transform.forward;

            // The cluster radius is 0.88 of the bomb radius, but at least 2.2; the default 5 gives
            // 4.4.
            float clusterRadius = Mathf.Max(2.2f, _prefBombRadius.Value * 0.88f);
            float clusterRadiusSqr = clusterRadius * clusterRadius;
            var points = new List<Vector3>(candidates.Count); var actorsInRange = new List<Actor>(candidates.Count);

            foreach (var actor in candidates)
            {
                var point = GetActorAimPoint(actor);
                if (Vector3.Distance(origin, point) <= GrenadeMaxThrowRange) { actorsInRange.Add(actor); points.Add(point); }
            }

            if (actorsInRange.Count == 0) { _selectedTarget = null; return; }

            var centers = new List<Vector3>(points.Count * 2);
            for (int i = 0; i < points.Count; i++)
            {
                centers.Add(points[i]);
                // Trace with radius 4.4: two actors 6 apart have squared distance 36, within 4 ×
                // 19.36 = 77.44, so their midpoint is tried. Both lie 3 from it, so that cluster
                // scores about 200 - 27 and beats either actor alone at about 100.
                for (int j = i + 1; j < points.Count; j++) if ((points[i] - points[j]).sqrMagnitude <= clusterRadiusSqr * 4f) centers.Add((points[i] + points[j]) * 0.5f);
            }

            Actor bestTarget = null; Vector3 bestCenter = Vector3.zero; float bestScore = float.NegativeInfinity;
            foreach (var center in centers)
            {
                Vector3 sum = Vector3.zero; int count = 0;
                for (int i = 0; i < points.Count; i++) if ((points[i] - center).sqrMagnitude <= clusterRadiusSqr) { sum += points[i]; count++; }
                if (count == 0) continue;

                var clusterCenter = sum / count; int nearby = 0; float spread = 0f; Actor closest = null; float closestSqr = float.MaxValue;

                for (int i = 0; i < points.Count; i++)
                {
                    float d = (points[i] - clusterCenter).sqrMagnitude;
                    if (d <= clusterRadiusSqr) { nearby++; spread += Mathf.Sqrt(d); if (d < closestSqr) { closestSqr = d; closest = actorsInRange[i]; } }
                }
                if (nearby == 0 || closest == null) continue;

                var toward = clusterCenter - origin; float dist = toward.magnitude;
                var towardDir = dist > 0.01f ? toward / dist : aimDir;
                float score = nearby * 100f - spread * 4.5f - dist * 1.1f + Vector3.Dot(aimDir, towardDir) * 6f;
                // A cluster within 1.2 of last frame's aim point gains 80 while aiming or 16
                // otherwise, so the choice does not flicker between near-equal clusters.
                if (_selectedTarget != null && (clusterCenter - _selectedAimPoint).sqrMagnitude <= 1.2f * 1.2f) score += _aimActive ? 80f : 16f;

                if (score > bestScore) { bestScore = score; bestTarget = closest; bestCenter = clusterCenter; }
            }
            _selectedTarget = bestTarget; _selectedAimPoint = bestCenter;
        }

        /// <summary>
        /// Called as the brain postfix, it takes the brain's rotation and field of view as the
        /// base. Called from the fallback, it updates the base only if the camera differs from what
        /// was last written, so its own output is not taken for the base. It then slerps toward the
        /// target by a smoothstep of the blend, zooms, adds explosion shake, and writes the
        /// rotation only while aiming or shaking.
        /// </summary>
        private void ApplyAimCameraPostCinemachine(bool fromCinemachine)
        {
            var cam = GetCamera(); if (cam == null) return;

            if (fromCinemachine)
            {
                _savedBaseRot = cam.transform.rotation;
                _savedBaseFov = cam.fieldOfView;
            }
            else
            {
                if (Quaternion.Angle(cam.transform.rotation, _lastModifiedRot) > 0.05f) _savedBaseRot = cam.transform.rotation;
                if (!Mathf.Approximately(cam.fieldOfView, _lastModifiedFov)) _savedBaseFov = cam.fieldOfView;
            }

            Quaternion finalRot = _savedBaseRot;
            if (_aimBlend > 0.001f && _selectedTarget != null)
            {
                var toTarget = _selectedAimPoint - cam.transform.position;
                if (toTarget.sqrMagnitude > 0.001f)
                {
                    Quaternion targetCamRot = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
                    // Exponential smoothing: at 60 fps, 1 - e^(-10/60) ≈ 0.15 of the remaining
                    // turn is made each frame, independent of frame rate.
                    _aimCamRot = !_hasAimCamRot ? targetCamRot : Quaternion.Slerp(_aimCamRot, targetCamRot, 1f - Mathf.Exp(-10f * Time.unscaledDeltaTime));
                    _hasAimCamRot = true;

                    float smooth = _aimBlend * _aimBlend * (3f - 2f * _aimBlend);
                    finalRot = Quaternion.Slerp(_savedBaseRot, _aimCamRot, smooth);
                    
                    // Zoom is the preference clamped to 0–30, times the smoothed blend, and the
                    // result is clamped to 20–120; a base of 60 with zoom 7 at full blend gives
                    // 53.
                    float targetFov = Mathf.Clamp(_savedBaseFov - Mathf.Clamp(_prefAimZoomFov.Value, 0f, 30f) * smooth, 20f, 120f);
                    cam.fieldOfView = targetFov;
                    _lastModifiedFov = targetFov;
                }
            }
            else if (!fromCinemachine && _lastModifiedFov > 0f && Mathf.Approximately(cam.fieldOfView, _lastModifiedFov))
            {
                // In the fallback path, once aim ends, the base field of view is restored, but
                // only if the camera still shows the value this code set.
                cam.fieldOfView = _savedBaseFov;
                _lastModifiedFov = -1f;
            }

            float shakeTime = _camShakeUntil - Time.unscaledTime;
            if (shakeTime > 0f && _camShakeAmount > 0.001f)
            {
                // Shake strength fades linearly over the last 0.3 s. Three out-of-step sine and
                // cosine rates give an irregular wobble of up to 2.6 × strength degrees in pitch
                // and yaw.
                float shakeStr = _camShakeAmount * Mathf.Clamp01(shakeTime / 0.30f);
                finalRot *= Quaternion.Euler(Mathf.Sin(Time.unscaledTime * 55f) * shakeStr * 2.6f, Mathf.Cos(Time.unscaledTime * 47f) * shakeStr * 2.6f, Mathf.Sin(Time.unscaledTime * 63f) * shakeStr * 1.4f);
            }

            if ((_aimBlend > 0.001f && _selectedTarget != null) || shakeTime > 0f)
            {
                cam.transform.rotation = finalRot;
                _lastModifiedRot = finalRot;
            }
        }

        /// <summary>
        /// Gathers everything the overlay needs each frame. That covers target marker visibility
        /// and the knockout flash alpha. It also covers ammo text: the count of bombs held by the
        /// same actor (at least 1) for grenades, magazine and reserve for guns. The last item is a
        /// dim alpha, used when no post-process volume is active.
        /// </summary>
        private void RefreshOverlays()
        {
            var camera = GetCamera();
            bool showTarget = _prefShowAimOverlay.Value && _activeHeldWeapon != null && _selectedTarget != null && !_activeHeldWeapon.ReloadAnimating;

            float koAlpha = 0f;
            if (_prefShowKoFlash.Value)
            {
                // NaN or infinite timings fall back to 0.18 s hold and 0.42 s fade, and tiny
                // values are floored.
                float hold = (float.IsNaN(_prefKoFlashHold.Value) || float.IsInfinity(_prefKoFlashHold.Value)) ? 0.18f : Mathf.Max(0.01f, _prefKoFlashHold.Value);
                float fade = (float.IsNaN(_prefKoFlashFade.Value) || float.IsInfinity(_prefKoFlashFade.Value)) ? 0.42f : Mathf.Max(0.02f, _prefKoFlashFade.Value);
                float age = Time.unscaledTime - _koFlashStart;

                if (age >= 0f && age < (0.03f + hold + fade))
                {
                    // Ramps in over 0.03 s, holds at 1, then fades quadratically. With defaults,
                    // age 0.41 gives fadeT ≈ 0.48 and alpha ≈ 0.27.
                    if (age < 0.03f) koAlpha = age / 0.03f;
                    else if (age < 0.03f + hold) koAlpha = 1f;
                    else { float fadeT = (age - 0.03f - hold) / fade; koAlpha = (1f - fadeT) * (1f - fadeT); }
                }
            }

            bool showAmmo = _prefShowAmmoHud.Value && _activeHeldWeapon != null && _activeHeldWeapon.IsAlive && _activeHeldWeapon.Grabbed;
            var ammoType = showAmmo ? _activeHeldWeapon.Type : WeaponType.AK47;
            string ammoText = "", reserveText = "";
            bool ammoReload = false;

            if (showAmmo)
            {
                if (ammoType == WeaponType.Bomb)
                {
                    var holder = _activeHeldWeapon.HolderActor ?? FindActor(_activeHeldWeapon.Holder);
                    int bombs = 0;
                    foreach (var w in _weapons)
                    {
                        if (!w.IsAlive || w.Type != WeaponType.Bomb || !w.Grabbed) continue;
                        if (holder == null ? w == _activeHeldWeapon : (w.HolderActor ?? FindActor(w.Holder)) == holder) bombs++;
                    }
                    ammoText = Mathf.Max(1, bombs).ToString();
                }
                else
                {
                    ammoText = _activeHeldWeapon.Ammo.ToString();
                    reserveText = _activeHeldWeapon.ReserveAmmo.ToString();
                    ammoReload = _activeHeldWeapon.Reloading || _activeHeldWeapon.ReloadAnimating;
                }
            }

            // When the post-process volume is not active, the aim is shown as a screen dim at 78%
            // of the blend instead.
            float aimDimAlpha = !_aimVolumeActive && _aimBlend > 0.001f ? _aimBlend * 0.78f : 0f;
            OverlayUI.UpdateState(showTarget, _selectedAimPoint, camera, _aimActive, _shootBloom, koAlpha, aimDimAlpha, showAmmo, ammoType, ammoText, reserveText, ammoReload);
        }

        private void TriggerKoFlash() { if (_prefShowKoFlash.Value) _koFlashStart = Time.unscaledTime; }

        /// <summary>
        /// Collects every held, non-throwing bomb of the same holder, or only the pressed bomb when
        /// no holder is known. Two or more start a double throw with the first two in list order;
        /// the second gets a fuse 0.14 s longer. Otherwise a single throw uses the left arm if the
        /// left hand holds it or the right does not.
        /// </summary>
        private void TryStartGrenadeThrow(WeaponInstance triggerBomb)
        {
            var holder = triggerBomb.HolderActor ?? FindActor(triggerBomb.Holder);
            var attached = new List<WeaponInstance>();
            foreach (var w in _weapons)
            {
                if (!w.IsAlive || w.Type != WeaponType.Bomb || !w.Grabbed || w.Throwing) continue;
                var wh = w.HolderActor ?? FindActor(w.Holder);
                if (holder != null && wh == holder) attached.Add(w);
                else if (holder == null && w == triggerBomb) attached.Add(w);
            }
            if (attached.Count == 0) attached.Add(triggerBomb);

            float now = Time.time;
            float release = now + ThrowWindupSec + ThrowSwingSec;
            // The fuse is never shorter than 0.8 s, whatever the preference says.
            float fuse = Mathf.Max(0.8f, _prefBombFuse.Value);

            if (attached.Count >= 2)
            {
                var b1 = attached[0]; var b2 = attached[1];
                bool b1HasBestFreeHand = (b1.GrabbedLeft && !b2.GrabbedLeft) || (b2.GrabbedRight && !b1.GrabbedRight) || (b1.GrabbedLeft || !b1.GrabbedRight);
                var primary = b1HasBestFreeHand ? b1 : b2;
                var secondary = b1HasBestFreeHand ? b2 : b1;

                // Both bombs release together: the primary from the left arm in slot 0, the
                // secondary from the right in slot 1. Each names the other as partner so their
                // colliders ignore each other during the throw.
                BeginBombThrow(primary, holder, now, release, fuse, useLeft: true, useRight: false, isDouble: true, slot: 0, partner: secondary);
                BeginBombThrow(secondary, holder, now, release, fuse + 0.14f, useLeft: false, useRight: true, isDouble: true, slot: 1, partner: primary);
                LoggerInstance.Msg("Double grenade throw!");
            }
            else
            {
                var b = attached[0];
                BeginBombThrow(b, holder, now, release, fuse, useLeft: b.GrabbedLeft || !b.GrabbedRight, useRight: b.GrabbedRight, isDouble: false, slot: 0, partner: null);
                LoggerInstance.Msg("Grenade armed - throwing!");
            }
        }

        /// <summary>
        /// Sets the throw schedule: release at releaseAt, actions locked until 0.25 s after it,
        /// pickup by anyone blocked until 0.45 s after it. It records the current target. The fuse
        /// is armed only once, so a bomb already armed keeps its earlier explode time.
        /// </summary>
        private void BeginBombThrow(WeaponInstance w, Actor throwActor, float now, float releaseAt, float fuse, bool useLeft, bool useRight, bool isDouble, int slot, WeaponInstance partner)
        {
            w.Throwing = true; w.ThrowStart = now; w.ThrowReleaseAt = releaseAt; w.ThrowLockUntil = releaseAt + 0.25f; w.IgnoreThrowerUntil = releaseAt + 0.45f;
            w.ThrowActor = w.LastThrowActor = throwActor; w.ThrowUseLeft = useLeft; w.ThrowUseRight = useRight;
            w.IsDoubleThrow = isDouble; w.DoubleThrowSlot = slot; w.IgnoredPartnerWeapon = partner;
            w.ThrowHasTarget = _selectedTarget != null; w.ThrowTargetPoint = _selectedAimPoint;

            if (w.Col != null && partner?.Col != null) { try { Physics.IgnoreCollision(w.Col, partner.Col, true); } catch { } }
            if (!w.Armed) { w.Armed = true; w.ExplodeAt = now + fuse; PlayClip("fuse", w.Go.transform.position, 0.8f); }
        }

        /// <summary>
        /// For each bomb mid-throw, the target is refreshed if this is still the active weapon. The
        /// chest is twisted toward the throw direction at 1.8 per degree, clamped ±45, and in a
        /// double throw only slot 0 does this so the torque is not doubled. The throwing arms are
        /// then driven. A bomb with no joint on that side is sprung to the hand so it travels with
        /// the swing.
        /// </summary>
        private void AnimateGrenadeThrows()
        {
            float now = Time.time;
            foreach (var w in _weapons)
            {
                if (!w.IsAlive || !w.Throwing || w.Type != WeaponType.Bomb) continue;
                var bodyHandler = (w.ThrowActor ?? w.HolderActor ?? FindActor(w.Holder))?.bodyHandeler;
                var chest = bodyHandler?.Chest?.PartRigidbody ?? bodyHandler?.Stomach?.PartRigidbody; if (chest == null) continue;

                if (_selectedTarget != null && w == _activeHeldWeapon) { w.ThrowHasTarget = true; w.ThrowTargetPoint = _selectedAimPoint; }

                Vector3 fwd = w.ThrowHasTarget ? (w.ThrowTargetPoint - chest.position) : chest.transform.forward;
                fwd.y = 0f; fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
                var right = Vector3.Cross(Vector3.up, fwd).normalized;

                if (!w.IsDoubleThrow || w.DoubleThrowSlot == 0)
                {
                    var chestFwd = chest.transform.forward; chestFwd.y = 0f;
                    if (chestFwd.sqrMagnitude > 0.01f) 
                        chest.AddTorque(Vector3.up * Mathf.Clamp(Vector3.SignedAngle(chestFwd.normalized, fwd, Vector3.up) * 1.8f, -45f, 45f), ForceMode.Force);
                }

                // Phase runs 0 to 1 from throw start to release. windupFrac is 0.22/0.38 ≈ 0.58,
                // so the first 58% is the windup and the rest the forward swing.
                float phase = Mathf.Clamp01((now - w.ThrowStart) / Mathf.Max(0.05f, w.ThrowReleaseAt - w.ThrowStart));
                float windupFrac = ThrowWindupSec / Mathf.Max(0.05f, ThrowWindupSec + ThrowSwingSec);

                if (w.ThrowUseLeft)
                {
                    DriveThrowArm(bodyHandler.LeftHand?.PartRigidbody, bodyHandler.LeftForarm?.PartRigidbody, chest.position, fwd, right, -1f, phase, windupFrac, w.IsDoubleThrow);
                    if (w.LeftJoint == null && bodyHandler.LeftHand?.PartRigidbody != null && w.Rb != null) SpringRbToPos(w.Rb, bodyHandler.LeftHand.PartRigidbody.position, gain: 18f, maxSpeed: 12f);
                }

                if (w.ThrowUseRight)
                {
                    DriveThrowArm(bodyHandler.RightHand?.PartRigidbody, bodyHandler.RightForarm?.PartRigidbody, chest.position, fwd, right, 1f, phase, windupFrac, w.IsDoubleThrow);
                    if (w.RightJoint == null && bodyHandler.RightHand?.PartRigidbody != null && w.Rb != null) SpringRbToPos(w.Rb, bodyHandler.RightHand.PartRigidbody.position, gain: 18f, maxSpeed: 12f);
                }
            }
        }

        /// <summary>
        /// Windup lifts the hand from 0.25 to 0.78 above the chest while pulling it 0.05 to 0.50
        /// behind, held out to the side by 0.34, or 0.38 for a double throw. The swing drops it to
        /// 0.54 high and carries it from 0.50 behind to 0.78 in front, narrowing the side offset to
        /// 0.10, or 0.22. Halfway through the windup the hand sits 0.515 up and 0.275 back.
        /// </summary>
        private static void DriveThrowArm(Rigidbody handRb, Rigidbody forearmRb, Vector3 chestPos, Vector3 fwd, Vector3 right, float sideSign, float phase, float windupFrac, bool isDouble)
        {
            float raiseSpread = isDouble ? 0.38f : 0.34f;
            float releaseSpread = isDouble ? 0.22f : 0.10f;

            Vector3 offset = phase < windupFrac
                ? Vector3.up * Mathf.Lerp(0.25f, 0.78f, phase / windupFrac) - fwd * Mathf.Lerp(0.05f, 0.50f, phase / windupFrac) + right * (sideSign * raiseSpread)
                : Vector3.up * Mathf.Lerp(0.78f, 0.54f, (phase - windupFrac) / Mathf.Max(0.01f, 1f - windupFrac)) + fwd * Mathf.Lerp(-0.50f, 0.78f, (phase - windupFrac) / Mathf.Max(0.01f, 1f - windupFrac)) + right * (sideSign * Mathf.Lerp(raiseSpread, releaseSpread, (phase - windupFrac) / Mathf.Max(0.01f, 1f - windupFrac)));

            if (handRb != null && !handRb.isKinematic)
            {
                // Much stiffer than SpringRbToPos: gain 18, up to 13 units/s, and the velocity
                // error corrected at a rate of 20 per second, so the arm keeps up with the fast
                // swing.
                handRb.WakeUp(); handRb.AddForce((Vector3.ClampMagnitude((chestPos + offset - handRb.position) * 18f, 13f) - handRb.velocity) * (handRb.mass * 20f), ForceMode.Force);
            }
            if (forearmRb != null && !forearmRb.isKinematic)
            {
                // The forearm aims at 62% of the hand's offset with slightly softer gains.
                forearmRb.WakeUp(); forearmRb.AddForce((Vector3.ClampMagnitude((chestPos + offset * 0.62f - forearmRb.position) * 14f, 10f) - forearmRb.velocity) * (forearmRb.mass * 16f), ForceMode.Force);
            }
        }

        /// <summary>
        /// Ends the throw and refreshes the target. Collisions between the bomb and every collider
        /// of the thrower are turned off until IgnoreThrowerUntil. The thrower's grab delay is
        /// raised and its grab joints on the bomb are detached. Any remaining joint in the scene on
        /// or to the bomb is destroyed. The launch velocity is then set, and all hold state is
        /// cleared.
        /// </summary>
        private void ReleaseAndThrowGrenade(WeaponInstance w)
        {
            w.Throwing = false;
            if (_selectedTarget != null && w == _activeHeldWeapon) { w.ThrowHasTarget = true; w.ThrowTargetPoint = _selectedAimPoint; }
            var actor = w.ThrowActor ?? w.HolderActor ?? FindActor(w.Holder);

            if (actor != null)
            {
                w.LastThrowActor = actor;
                if (w.Col != null)
                {
                    w.IgnoredThrowerColliders ??= new List<Collider>();
                    try
                    {
                        var throwerCols = actor.GetComponentsInChildren(Il2CppType.Of<Collider>());
                        if (throwerCols != null) foreach (var c in throwerCols) { var col = c?.TryCast<Collider>(); if (col != null && col != w.Col) { Physics.IgnoreCollision(w.Col, col, true); w.IgnoredThrowerColliders.Add(col); } }
                    }
                    catch { }
                    // The windows are restarted from the actual release time, which can differ
                    // from the planned one.
                    w.IgnoreThrowerUntil = Time.time + 0.45f; w.ThrowLockUntil = Time.time + 0.25f;
                }

                try { if (actor.controlHandeler != null) actor.controlHandeler.grabDelay = 0.45f; } catch { }
                try
                {
                    var bh = actor.bodyHandeler;
                    if (bh != null)
                    {
                        if ((bh.leftGrabJoint != null && bh.leftGrabJoint.connectedBody == w.Rb) || bh.leftGrabRigidbody == w.Rb)
                        {
                            var oldJ = bh.leftGrabJoint; bh.ResetLeftGrab();
                            if (oldJ != null && oldJ.connectedBody == w.Rb) { oldJ.connectedBody = null; UnityEngine.Object.Destroy(oldJ); }
                        }
                        if ((bh.rightGrabJoint != null && bh.rightGrabJoint.connectedBody == w.Rb) || bh.rightGrabRigidbody == w.Rb)
                        {
                            var oldJ = bh.rightGrabJoint; bh.ResetRightGrab();
                            if (oldJ != null && oldJ.connectedBody == w.Rb) { oldJ.connectedBody = null; UnityEngine.Object.Destroy(oldJ); }
                        }
                    }
                }
                catch { }
            }

            try
            {
                // This scene-wide search also removes joints the body handler did not track.
                var joints = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Joint>());
                if (joints != null)
                    foreach (var j in joints)
                    {
                        var jo = j?.TryCast<Joint>();
                        if (jo != null && (jo.connectedBody == w.Rb || jo.gameObject == w.Go)) { jo.connectedBody = null; UnityEngine.Object.Destroy(jo); }
                    }
            }
            catch { }

            var origin = w.Rb != null ? w.Rb.position : w.Go.transform.position; Vector3 velocity; Vector3 aimDir;
            if (w.ThrowHasTarget)
            {
                // Ballistic aim at a point 0.22 below the target, shifted ±0.45 sideways per slot
                // in a double throw. Flight time is 0.32 + 0.065 × horizontal distance, clamped to
                // 0.35–1.35 s. Horizontal velocity is the flat distance over that time, and
                // vertical is (dy + ½g·t²)/t, clamped to 1.5–18. For a point 10 units away and
                // level, t = 0.97 s, horizontal speed ≈ 10.3 and vertical ≈ 4.76.
                Vector3 targetPoint = w.ThrowTargetPoint - Vector3.up * 0.22f;
                Vector3 toward = targetPoint - origin; toward.y = 0f;
                Vector3 baseDir = toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward;
                var sideDir = Vector3.Cross(Vector3.up, baseDir).normalized;

                if (w.IsDoubleThrow) targetPoint += sideDir * (w.DoubleThrowSlot == 0 ? -0.45f : 0.45f);

                Vector3 delta = targetPoint - origin; Vector3 deltaFlat = new Vector3(delta.x, 0f, delta.z);
                float gravity = Mathf.Max(1f, Mathf.Abs(Physics.gravity.y));
                // Slot 1 of a double throw flies 0.05 s longer, so the two grenades do not land at
                // the same instant.
                float flight = Mathf.Clamp(0.32f + deltaFlat.magnitude * 0.065f, 0.35f, 1.35f) + (w.IsDoubleThrow && w.DoubleThrowSlot == 1 ? 0.05f : 0f);

                velocity = (deltaFlat / flight) + (Vector3.up * Mathf.Clamp((delta.y + 0.5f * gravity * flight * flight) / flight, 1.5f, 18f));
                aimDir = deltaFlat.magnitude > 0.01f ? (deltaFlat / deltaFlat.magnitude) : baseDir;
            }
            else
            {
                // Without a target, the throw goes along the chest forward, or else the camera
                // forward, flattened. It uses a fixed 9.5 forward and 4.5 up, plus ±1.1 sideways
                // per slot in a double throw.
                var cam = GetCamera();
                Vector3 dir = actor?.bodyHandeler?.Chest?.PartTransform != null ? actor.bodyHandeler.Chest.PartTransform.forward : (cam != null ? cam.transform.forward : Vector3.forward);
                dir.y = 0f; dir = dir.sqrMagnitude < 0.001f ? Vector3.forward : dir.normalized;
                var sideVelocity = w.IsDoubleThrow ? Vector3.Cross(Vector3.up, dir).normalized * (w.DoubleThrowSlot == 0 ? -1.1f : 1.1f) : Vector3.zero;

                velocity = dir * 9.5f + Vector3.up * 4.5f + sideVelocity;
                aimDir = dir;
            }

            if (w.Rb != null && !w.Rb.isKinematic)
            {
                InteractableSetup.ApplyContinuous(w.Rb);
                w.Rb.WakeUp();
                w.Rb.velocity = velocity;
                // Spin of 8 rad/s about the horizontal axis across the throw direction.
                w.Rb.angularVelocity = Vector3.Cross(Vector3.up, aimDir) * 8f;
            }

            w.Grabbed = w.GrabbedLeft = w.GrabbedRight = false; w.LeftJoint = w.RightJoint = null;
            w.PrevLeftJointPtr = w.PrevRightJointPtr = IntPtr.Zero; w.Holder = null; w.HolderActor = null; w.ThrowActor = null;
        }

        /// <summary>
        /// Once the post-throw window has passed, collisions are re-enabled with the partner bomb
        /// and with every thrower collider recorded at release. The list is then cleared, so this
        /// work happens once per throw.
        /// </summary>
        private static void RestoreThrowerCollisionsIfReady(WeaponInstance w, float now)
        {
            if (now < w.IgnoreThrowerUntil) return;

            if (w.Col != null && w.IgnoredPartnerWeapon?.Col != null)
            {
                try { Physics.IgnoreCollision(w.Col, w.IgnoredPartnerWeapon.Col, false); } catch { }
                w.IgnoredPartnerWeapon = null;
            }

            if (w.IgnoredThrowerColliders == null || w.IgnoredThrowerColliders.Count == 0) return;

            if (w.Col != null)
            {
                foreach (var col in w.IgnoredThrowerColliders)
                {
                    if (col != null) { try { Physics.IgnoreCollision(w.Col, col, false); } catch { } }
                }
            }
            w.IgnoredThrowerColliders.Clear();
        }

        /// <summary>
        /// Returns the main camera when it is enabled and active. Otherwise it returns the first
        /// enabled, active camera that renders to the screen rather than to a texture, or null.
        /// </summary>
        internal static Camera GetCamera()
        {
            var main = Camera.main;
            if (main != null && main.enabled && main.gameObject.activeInHierarchy) return main;
            var cams = Camera.allCameras;
            if (cams != null) foreach (var o in cams) if (o != null && o.enabled && o.gameObject.activeInHierarchy && o.targetTexture == null) return o;
            return null;
        }

        /// <summary>
        /// True when the object is a live weapon's root or any descendant of one; the object itself
        /// must not be null.
        /// </summary>
        private bool IsWeaponObject(GameObject go)
        {
            foreach (var w in _weapons) if (w.IsAlive && (w.Go == go || go.transform.IsChildOf(w.Go.transform))) return true;
            return false;
        }

        /// <summary>
        /// Checks the transform and up to five of its parents, six levels in all, for the lowercase
        /// token. "player" matches a bone named "Player_Chest" or any child within that depth.
        /// </summary>
        private bool MatchesPlayer(Transform transform)
        {
            var token = (_prefPlayerName.Value ?? "").Trim().ToLowerInvariant();
            if (token.Length == 0) return false;
            for (int i = 0; transform != null && i < 6; i++, transform = transform.parent) if (transform.name.ToLowerInvariant().Contains(token)) return true;
            return false;
        }

        /// <summary>
        /// Among active matching rigidbodies not named "Weapon…", it prefers torso, chest, pelvis
        /// or "body" names (+20) and penalises hands, feet and heads (-5). With a camera, bodies
        /// behind it or more than 10% outside the view are skipped, and the rest lose 10 per unit
        /// of Manhattan distance from the screen centre. Returns null when nothing matches.
        /// </summary>
        private Transform FindPlayerBody()
        {
            var all = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Rigidbody>()); if (all == null) return null;
            var cam = GetCamera(); Transform best = null; float bestScore = float.NegativeInfinity;

            foreach (var o in all)
            {
                var rb = o?.TryCast<Rigidbody>();
                if (rb == null || !rb.gameObject.activeInHierarchy || rb.name.StartsWith("Weapon") || !MatchesPlayer(rb.transform)) continue;

                string n = rb.name.ToLowerInvariant();
                float score = (n.Contains("torso") || n.Contains("chest") || n.Contains("pelvis") || n == "body" ? 20f : 0f) - (n.Contains("hand") || n.Contains("foot") || n.Contains("head") ? 5f : 0f);
                if (cam != null)
                {
                    var vp = cam.WorldToViewportPoint(rb.position);
                    if (vp.z <= 0f || vp.x < -0.1f || vp.x > 1.1f || vp.y < -0.1f || vp.y > 1.1f) continue;
                    score -= (Mathf.Abs(vp.x - 0.5f) + Mathf.Abs(vp.y - 0.5f)) * 10f;
                }
                if (score > bestScore) { bestScore = score; best = rb.transform; }
            }
            return best;
        }

        /// <summary>
        /// Casts down 6 units from 2 above the candidate and takes the highest walkable hit
        /// (normal.y ≥ 0.55) no more than 0.25 above the candidate, ignoring weapons and the
        /// player's own bodies. The weapon is lifted so its collision bounds clear that floor by
        /// 0.08. The spot is rejected if the placed box overlaps any enabled collider.
        /// </summary>
        private bool TryGround(WeaponType type, Vector3 candidate, Quaternion rot, out Vector3 pos)
        {
            pos = candidate;
            var hits = Physics.RaycastAll(candidate + Vector3.up * 2f, Vector3.down, 6f, -1, QueryTriggerInteraction.Ignore);
            float floor = float.NegativeInfinity;
            foreach (var h in hits)
            {
                var col = h.collider; if (col == null || IsWeaponObject(col.gameObject) || h.normal.y < 0.55f) continue;
                if (col.attachedRigidbody != null && MatchesPlayer(col.attachedRigidbody.transform)) continue;
                if (h.point.y > candidate.y + 0.25f || h.point.y <= floor) continue;
                floor = h.point.y;
            }
            if (float.IsNegativeInfinity(floor)) return false;

            var bounds = WeaponFactory.CollisionBounds(type);
            // For a floor at y = 1, bounds.min.y = -0.05 and scale 1, the weapon is placed at y =
            // 1.13.
            pos.y = floor - bounds.min.y * WeaponFactory.Scale + 0.08f;
            var overlaps = Physics.OverlapBox(pos + rot * (bounds.center * WeaponFactory.Scale), bounds.extents * WeaponFactory.Scale, rot, -1, QueryTriggerInteraction.Ignore);
            if (overlaps != null) foreach (var o in overlaps) if (o != null && o.enabled) return false;
            return true;
        }

        /// <summary>
        /// Centres the search on the player's body, or else on the camera ray's nearest hit pushed
        /// 0.15 off the surface. The weapon faces the body or camera forward, flattened. Spots
        /// ahead, right, left and behind at max(0.8, half-depth × scale + 0.4) are tried, then the
        /// centre. The first grounded, clear spot that is also inside the camera view wins.
        /// </summary>
        private bool GetSpawnPose(WeaponType type, out Vector3 pos, out Quaternion rot)
        {
            var cam = GetCamera(); var body = FindPlayerBody();
            pos = Vector3.zero; rot = Quaternion.identity;
            if (cam == null && body == null) return false;

            var fwdHint = body != null ? body.forward : cam.transform.forward;
            Vector3 fwd = new Vector3(fwdHint.x, 0f, fwdHint.z); fwd = fwd.sqrMagnitude < 0.0001f ? Vector3.forward : fwd.normalized;
            rot = Quaternion.LookRotation(fwd, Vector3.up);

            Vector3 around;
            if (body != null) around = body.position;
            else
            {
                var hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward, 200f, -1, QueryTriggerInteraction.Ignore);
                float closest = float.MaxValue; around = Vector3.zero;
                foreach (var h in hits) if (h.collider != null && !IsWeaponObject(h.collider.gameObject) && h.distance < closest) { closest = h.distance; around = h.point + h.normal * 0.15f; }
                if (closest == float.MaxValue) return false;
            }

            var right = Vector3.Cross(Vector3.up, fwd);
            float offset = Mathf.Max(0.8f, WeaponFactory.CollisionBounds(type).extents.z * WeaponFactory.Scale + 0.4f);
            var candidates = new[] { fwd * offset, right * offset, -right * offset, -fwd * offset, Vector3.zero };

            foreach (var candidate in candidates)
            {
                if (!TryGround(type, around + candidate, rot, out var sp)) continue;
                // Spots behind the near clip plane or outside the viewport are skipped, so a new
                // weapon appears on screen.
                if (cam != null) { var vp = cam.WorldToViewportPoint(sp); if (vp.z <= cam.nearClipPlane || vp.x < 0f || vp.x > 1f || vp.y < 0f || vp.y > 1f) continue; }
                pos = sp; return true;
            }
            return false;
        }

        /// <summary>
        /// Any failure in creation is caught and logged, so a bad spawn does not break the frame.
        /// </summary>
        private void Spawn(WeaponType type)
        {
            try
            {
                WeaponFactory.Init();
                if (!GetSpawnPose(type, out var pos, out var rot)) { LoggerInstance.Warning("No clear floor spot for " + type + "."); return; }
                var w = WeaponFactory.Create(type, pos, rot);
                switch (type)
                {
                    case WeaponType.AK47: w.Ammo = AkMag; w.ReserveAmmo = AkRes; break;
                    case WeaponType.Shotgun: w.Ammo = ShotgunMag; w.ReserveAmmo = ShotgunRes; break;
                    case WeaponType.RPG: w.Ammo = RpgMag; w.ReserveAmmo = RpgRes; break;
                    // Bombs get Ammo 1 and no reserve; the ammo overlay shows a count of held
                    // bombs instead.
                    default: w.Ammo = 1; w.ReserveAmmo = 0; break;
                }
                _weapons.Add(w);
                LoggerInstance.Msg("Spawned " + type + " at " + pos);
            }
            catch (Exception ex) { LoggerInstance.Error("Spawn failed: " + ex); }
        }

        /// <summary>
        /// Logs renderer, shader, layer visibility, collider and physics state for one weapon.
        /// cameraIncludes tests the layer's bit in the culling mask; layer 8, for example, checks
        /// bit 256.
        /// </summary>
        private void Diagnose(WeaponInstance w)
        {
            var r = w.Visual; var cam = GetCamera();
            string shader = r?.sharedMaterial?.shader != null ? r.sharedMaterial.shader.name : "MISSING";
            bool cameraSees = r != null && cam != null && (cam.cullingMask & (1 << r.gameObject.layer)) != 0;

            LoggerInstance.Msg($"[WeaponCheck] {w.Type} pos={w.Go.transform.position} shader={shader} cameraIncludes={cameraSees} collider={w.Col != null && w.Col.enabled} collisionMode={w.Rb.collisionDetectionMode} mass={w.Rb.mass} dataReady={w.GrabSetupOK} registered={w.Registered} grabbed={w.Grabbed}");
            if (r != null && w.Col != null) LoggerInstance.Msg($"[WeaponCheck] modelCenter={r.bounds.center} modelSize={r.bounds.size} colliderCenter={w.Col.bounds.center} colliderSize={w.Col.bounds.size}");
        }

        /// <summary>
        /// Walks up from start. At each level it asks the ActorManager, then an Actor component,
        /// then a CollisionHandeler's actor, then a BodyHandeler's actor, and returns the first it
        /// finds. Manager errors are swallowed, so the component checks still run. Returns null for
        /// a null start or when nothing matches up to the root.
        /// </summary>
        internal static Actor FindActor(Transform start)
        {
            if (start == null) return null;
            ActorManager manager = null; try { manager = ActorManager.Instance; } catch { }

            for (var t = start; t != null; t = t.parent)
            {
                if (manager != null) { try { var a = manager.GetActor(t); if (a != null) return a; } catch { } }
                var direct = t.GetComponent<Actor>(); if (direct != null) return direct;
                var col = t.GetComponent<CollisionHandeler>(); if (col?.actor != null) return col.actor;
                var bh = t.GetComponent<BodyHandeler>(); if (bh?.actor != null) return bh.actor;
            }
            return null;
        }

        /// <summary>
        /// Tries the collider's transform first and the rigidbody's only when that finds nothing.
        /// </summary>
        internal static Actor FindActor(Collider col, Rigidbody rb)
        {
            var a = col != null ? FindActor(col.transform) : null;
            if (a == null && rb != null) a = FindActor(rb.transform);
            return a;
        }

        /// <summary>
        /// With a known holder, a collider counts when it belongs to that actor or sits under its
        /// transform. Otherwise it counts when it sits under the holder's root transform.
        /// </summary>
        private static bool IsHolderCollider(Collider c, Actor hitActor, Actor holderActor, Transform holderRoot)
        {
            if (holderActor != null) return hitActor == holderActor || c.transform.IsChildOf(holderActor.transform);
            return holderRoot != null && c.transform.IsChildOf(holderRoot);
        }

        /// <summary>
        /// Does nothing when the preference is off or the actor is dead. A fresh knockout pushes
        /// stamina and health damage to 1000 past their limits. Unconscious time is raised to at
        /// least the duration, which falls back to 3.5 s when invalid and is never below 0.5 s. The
        /// game's conscious check runs, then the state is forced to knockout. Hits on an already
        /// knocked-out actor only raise the unconscious time.
        /// </summary>
        private void ApplyBulletKnockout(Actor actor, Vector3 hitPoint)
        {
            if (actor == null || !_prefBulletKO.Value) return;
            try
            {
                if (actor.actorState == Actor.ActorState.DEAD) return;

                bool alreadyKnockedOut = actor.actorState == Actor.ActorState.KNOCKOUT;
                float durationValue = _prefBulletKODuration.Value;
                float duration = (float.IsNaN(durationValue) || float.IsInfinity(durationValue)) ? 3.5f : Mathf.Max(0.5f, durationValue);

                var sh = actor.statusHandeler;
                if (sh != null)
                {
                    if (!alreadyKnockedOut)
                    {
                        sh.staminaDamage = Mathf.Max(sh.staminaDamage, sh.maxStamina + 1000f);
                        sh.healthDamage = Mathf.Max(sh.healthDamage, sh.knockoutThreshold + 1000f);
                    }
                    sh.unconsciousTime = Mathf.Max(sh.unconsciousTime, duration);
                    sh.CheckConscious();
                }

                bool firstKOFlash = !alreadyKnockedOut && actor.actorState == Actor.ActorState.KNOCKOUT;
                if (actor.actorState != Actor.ActorState.DEAD) actor.actorState = Actor.ActorState.KNOCKOUT;

                if (!alreadyKnockedOut)
                {
                    TriggerKoFlash();
                    if (!firstKOFlash && actor.effectsHandeler != null)
                        try { actor.effectsHandeler.AudioEvent(EffectsHandeler.SoundType.KNOCKOUT, hitPoint, 1f, 1f); } catch { }
                }
            }
            catch (Exception ex) { LoggerInstance.Warning("[Weapons] Bullet KO failed: " + ex.Message); }
        }

        /// <summary>
        /// Prefers the holder actor's transform and falls back to the root of the holding
        /// transform.
        /// </summary>
        private static Transform HolderRoot(WeaponInstance w) => w.HolderActor != null ? w.HolderActor.transform : w.Holder?.root;

        /// <summary>
        /// Mode 1 fires along the holder's flattened forward and mode 2 along the camera forward;
        /// either falls through when its source is missing. Otherwise auto-aim prefers the
        /// muzzle-to-target direction unless it opposes the body-to-target direction, which happens
        /// when the muzzle is past the target. It accepts that direction only within about 49° of
        /// the barrel (dot &gt; 0.65) and otherwise returns the barrel forward.
        /// </summary>
        private Vector3 AimDir(WeaponInstance w)
        {
            var cam = GetCamera();
            if (_prefAimMode.Value == 1) { var root = HolderRoot(w); if (root != null) { var flat = new Vector3(root.forward.x, 0f, root.forward.z); if (flat.sqrMagnitude > 0.0001f) return flat.normalized; } }
            else if (_prefAimMode.Value == 2 && cam != null) return cam.transform.forward;

            if (_prefAutoAim.Value && w == _activeHeldWeapon && _selectedTarget != null)
            {
                var dirToBodyCenter = (_selectedAimPoint - w.Go.transform.position).normalized;
                var dirToMuzzle = (_selectedAimPoint - w.MuzzleWorld).normalized;
                var preferredDir = Vector3.Dot(dirToMuzzle, dirToBodyCenter) > 0f ? dirToMuzzle : dirToBodyCenter;
                if (preferredDir.sqrMagnitude > 0.0001f) { preferredDir.Normalize(); if (Vector3.Dot(w.Go.transform.forward, preferredDir) > 0.65f) return preferredDir; }
            }
            return w.Go.transform.forward;
        }

        /// <summary>
        /// Refuses when the reserve is empty and infinite reserve is off. It only blocks firing for
        /// reloadTime; FinishReload moves the rounds once that time has passed.
        /// </summary>
        private void BeginGunReload(WeaponInstance w, float reloadTime)
        {
            if (w.ReserveAmmo <= 0 && !_prefInfiniteReserve.Value) return;
            w.Reloading = true; w.NextFireTime = Time.time + reloadTime;
            PlayClip("reload", w.Go.transform.position, 0.9f);
        }

        /// <summary>
        /// Loads min(mag - ammo, reserve) once the reload time has passed. A rifle with 12 rounds
        /// and 120 in reserve ends at 30 and 102.
        /// </summary>
        private void FinishReload(WeaponInstance w, int magSize, int maxReserve)
        {
            if (!w.Reloading || Time.time < w.NextFireTime) return;
            w.Reloading = false;
            if (w.ReserveAmmo <= 0 && _prefInfiniteReserve.Value) w.ReserveAmmo = maxReserve;
            int load = Mathf.Min(Mathf.Max(0, magSize - w.Ammo), w.ReserveAmmo);
            w.Ammo += load; w.ReserveAmmo -= load;
        }

        /// <summary>
        /// Completes a finished reload, refuses during cooldown or reload, and starts a reload on
        /// an empty magazine. An empty rifle returns false now and can fire again 2.2 s later.
        /// </summary>
        private bool ReadyToFire(WeaponInstance w, int magSize, int maxReserve, float reloadTime)
        {
            FinishReload(w, magSize, maxReserve);
            if (Time.time < w.NextFireTime) return false;
            if (w.Ammo <= 0) { BeginGunReload(w, reloadTime); return false; }
            return true;
        }

        private void FireAk(WeaponInstance w)
        {
            if (!ReadyToFire(w, AkMag, AkRes, AkReload)) return;
            // One spread ray per shot; a 0.02 spread deviates by at most about 1.1° per axis.
            var origin = w.MuzzleWorld; var dir = Spread(AimDir(w), AkSpread);

            FireRay(w, origin, dir, AkRange, _akForce, out var end, null); Tracer(origin, end, 0.02f); SpawnLightFx(origin, new Color(1f, 0.7f, 0.3f), 4f, 5f, 0.05f);
            PlayClip("ak47", origin, 1.0f);
            if (w.Rb != null && !w.Rb.isKinematic) { w.Rb.AddForce(-dir * 1.3f, ForceMode.Impulse); w.Rb.AddTorque(w.Go.transform.right * -3.5f, ForceMode.Impulse); }
            // Each shot adds 0.48 bloom, capped at 1, so sustained fire keeps it near full.
            _shootBloom = Mathf.Min(1f, _shootBloom + 0.48f); w.Ammo--; w.NextFireTime = Time.time + AkFireInterval;
        }

        private void FireShotgun(WeaponInstance w)
        {
            if (!ReadyToFire(w, ShotgunMag, ShotgunRes, ShotgunReload)) return;
            // All eight pellets share one set of actor IDs, so an actor hit by several pellets is
            // knocked out only once per blast.
            var origin = w.MuzzleWorld; var dir = AimDir(w); var koPellets = new HashSet<int>();

            for (int i = 0; i < ShotgunPellets; i++) { FireRay(w, origin, Spread(dir, ShotgunSpread), ShotgunRange, _shotgunForce, out var pe, koPellets); Tracer(origin, pe, 0.012f); }

            SpawnLightFx(origin, new Color(1f, 0.7f, 0.3f), 6f, 6f, 0.07f);
            PlayClip("shotgun", origin, 1.0f);
            if (w.Rb != null && !w.Rb.isKinematic) { w.Rb.AddForce(-dir * 3.2f, ForceMode.Impulse); w.Rb.AddTorque(w.Go.transform.right * -7f, ForceMode.Impulse); }

            // The pump time drives the fore-grip slide in TargetGripLocal.
            w.PumpAnimStart = Time.time; _shootBloom = 1f;
            w.Ammo--; w.NextFireTime = Time.time + ShotgunFireInterval;
        }

        /// <summary>
        /// Builds two axes perpendicular to dir, using world forward as the reference when dir is
        /// nearly vertical to avoid a zero cross product. Each axis gets a uniform offset in
        /// [-amount, amount]. For 0.09 that is up to atan(0.09) ≈ 5.1° per axis.
        /// </summary>
        private Vector3 Spread(Vector3 dir, float amount)
        {
            Vector3 axis = Mathf.Abs(Vector3.Dot(dir.normalized, Vector3.up)) > 0.99f ? Vector3.forward : Vector3.up;
            Vector3 r = Vector3.Cross(dir, axis).normalized, u = Vector3.Cross(r, dir).normalized;
            float x = (float)(_rng.NextDouble() * 2 - 1) * amount, y = (float)(_rng.NextDouble() * 2 - 1) * amount;
            return (dir + r * x + u * y).normalized;
        }

        /// <summary>
        /// Checks in three stages and stops at the first that hits. First, a ray from 0.12 ahead of
        /// the weapon's origin to the muzzle catches actors between them. Second, a 0.06 sphere at
        /// the muzzle catches actors overlapping it. The first two stages accept only actor
        /// colliders and shorten the tracer to 0.05. Third, a full ray to range takes the nearest
        /// valid collider of any kind. With the preference on, the holder's own colliders are
        /// skipped.
        /// </summary>
        private void FireRay(WeaponInstance w, Vector3 origin, Vector3 dir, float range, float force, out Vector3 end, HashSet<int> koThisShot)
        {
            // On a complete miss, end stays at full range so the tracer still draws.
            end = origin + dir * range;
            var holderActor = _prefIgnoreHolder.Value ? (w.HolderActor ?? FindActor(w.Holder)) : null;
            var holderRoot = _prefIgnoreHolder.Value ? HolderRoot(w) : null;
            var barrel = w.Go.transform.TransformPoint(new Vector3(0, 0, 0.12f));
            var toOrigin = origin - barrel; float offsetDist = toOrigin.magnitude;

            if (offsetDist > 0.05f)
            {
                var cameraHits = Physics.RaycastAll(barrel, toOrigin / offsetDist, offsetDist, -1, QueryTriggerInteraction.Ignore);
                if (cameraHits != null)
                {
                    float bestCamDist = float.MaxValue; RaycastHit bestHit = default; Actor bestActor = null; bool hasBest = false;
                    foreach (var rh in cameraHits)
                    {
                        var col = rh.collider; if (col == null || !col.enabled || IsWeaponObject(col.gameObject)) continue;
                        var hitActor = FindActor(col, col.attachedRigidbody); if (hitActor == null) continue;
                        if (_prefIgnoreHolder.Value && IsHolderCollider(col, hitActor, holderActor, holderRoot)) continue;
                        if (rh.distance < bestCamDist) { bestCamDist = rh.distance; bestHit = rh; bestActor = hitActor; hasBest = true; }
                    }
                    if (hasBest) { end = origin + dir * 0.05f; ApplyBulletHit(bestHit.collider, bestActor, bestHit.point, dir, force, koThisShot); return; }
                }
            }

            var nearby = Physics.OverlapSphere(origin, 0.06f, -1, QueryTriggerInteraction.Ignore);
            if (nearby != null)
            {
                Collider bestCollider = null; Actor bestActor = null; float bestDist = float.MaxValue;
                foreach (var col in nearby)
                {
                    if (col == null || !col.enabled || IsWeaponObject(col.gameObject)) continue;
                    var hitActor = FindActor(col, col.attachedRigidbody); if (hitActor == null) continue;
                    if (_prefIgnoreHolder.Value && IsHolderCollider(col, hitActor, holderActor, holderRoot)) continue;
                    float d = (col.ClosestPoint(origin) - origin).sqrMagnitude;
                    if (d < bestDist) { bestDist = d; bestCollider = col; bestActor = hitActor; }
                }
                if (bestCollider != null) { end = origin + dir * 0.05f; ApplyBulletHit(bestCollider, bestActor, bestCollider.ClosestPoint(origin), dir, force, koThisShot); return; }
            }

            RaycastHit[] hits = Physics.RaycastAll(origin, dir, range, -1, QueryTriggerInteraction.Ignore);
            if (hits == null) return;

            bool bestSet = false; float closest = float.MaxValue; RaycastHit best = default; Actor bestActorFinal = null;
            foreach (var rh in hits)
            {
                // Hits closer than MinHitDistance, 0.01, are treated as starting inside the
                // collider and skipped.
                var col = rh.collider; if (col == null || !col.enabled || rh.distance < MinHitDistance || IsWeaponObject(col.gameObject)) continue;
                var hitActor = FindActor(col, col.attachedRigidbody);
                if (_prefIgnoreHolder.Value && IsHolderCollider(col, hitActor, holderActor, holderRoot)) continue;
                if (rh.distance < closest) { closest = rh.distance; best = rh; bestActorFinal = hitActor; bestSet = true; }
            }
            if (!bestSet) return;
            end = best.point;
            ApplyBulletHit(best.collider, bestActorFinal, best.point, dir, force, koThisShot);
        }

        /// <summary>
        /// Knocks each actor out at most once per shot using its instance ID; a null set means no
        /// de-duplication. The pushed body is the attached rigidbody, or else the first Rigidbody
        /// found walking up from the collider. It gets an impulse of dir × force at the hit point,
        /// and a force of 0 skips the push.
        /// </summary>
        private void ApplyBulletHit(Collider col, Actor hitActor, Vector3 hitPoint, Vector3 dir, float force, HashSet<int> koThisShot)
        {
            if (hitActor != null && (koThisShot == null || koThisShot.Add(hitActor.GetInstanceID()))) ApplyBulletKnockout(hitActor, hitPoint);
            var rb = col.attachedRigidbody;
            // The loop body is empty: the update clause looks up a Rigidbody on the current
            // transform, starting with the collider's own, and then steps to its parent.
            if (rb == null) { for (var t = col.transform; t != null && rb == null; rb = t.GetComponent<Rigidbody>(), t = t.parent) { } }
            if (rb != null && !rb.isKinematic && force != 0f) { rb.WakeUp(); rb.AddForceAtPosition(dir * force, hitPoint, ForceMode.Impulse); }
        }

        /// <summary>
        /// The bomb's own rigidbody is excluded from the blast, then the bomb is unregistered,
        /// removed from the list and destroyed.
        /// </summary>
        private void Explode(WeaponInstance w)
        {
            ExplodeAt(w.Go.transform.position, _prefBombRadius.Value, _prefBombForce.Value, w.Rb, isRpg: false);
            InteractableSetup.Release(w); _weapons.Remove(w); UnityEngine.Object.Destroy(w.Go);
        }

        /// <summary>
        /// Every non-weapon collider in the radius is processed. Each actor is knocked out once
        /// through the bullet knockout rules, so the same preferences and duration apply. Each
        /// non-kinematic rigidbody except the ignored one gets one explosion impulse with an upward
        /// modifier of 1.35, de-duplicated by instance ID because one body can own many colliders.
        /// </summary>
        private void ExplodeAt(Vector3 pos, float radius, float force, Rigidbody ignoreRb, bool isRpg)
        {
            var nearby = Physics.OverlapSphere(pos, radius, -1, QueryTriggerInteraction.Ignore);
            var affectedRigidbodies = new HashSet<int>(); var koActors = new HashSet<int>();

            if (nearby != null)
            {
                foreach (var c in nearby)
                {
                    if (c == null || IsWeaponObject(c.gameObject)) continue;
                    var actor = FindActor(c, c.attachedRigidbody);
                    if (actor != null && koActors.Add(actor.GetInstanceID())) ApplyBulletKnockout(actor, pos);

                    var rb = c.attachedRigidbody; if (rb == null || rb.isKinematic || rb == ignoreRb) continue;
                    if (affectedRigidbodies.Add(rb.GetInstanceID())) { rb.WakeUp(); rb.AddExplosionForce(force, pos, radius, 1.35f, ForceMode.Impulse); }
                }
            }
            SpawnSuperExplosion(pos, radius, isRpg); PlayClip("explosion", pos, 1.0f);
        }

        /// <summary>
        /// Camera shake scales with closeness: clamp01(1.3 - distance/38) is full within 11.4 units
        /// and zero beyond 49.4. At 19 units it is 0.8, so a grenade shakes at 0.36 × 0.8 ≈ 0.29.
        /// Rocket blasts shake harder and longer and draw every visual 1.28 times larger.
        /// </summary>
        private void SpawnSuperExplosion(Vector3 pos, float radius, bool isRpg)
        {
            float powerScale = isRpg ? 1.28f : 1.0f;
            var cam = GetCamera();
            if (cam != null)
            {
                float dist = Vector3.Distance(cam.transform.position, pos); float atten = Mathf.Clamp01(1.3f - (dist / 38f));
                _camShakeAmount = Mathf.Max(_camShakeAmount, (isRpg ? 0.55f : 0.36f) * atten);
                _camShakeUntil = Time.unscaledTime + (isRpg ? 0.36f : 0.26f);
            }
            _shootBloom = Mathf.Max(_shootBloom, isRpg ? 1f : 0.85f);

            SpawnLightFx(pos + Vector3.up * 0.4f, new Color(1f, 0.72f, 0.32f), isRpg ? 28f : 20f, radius * 3.8f, 0.48f);
            SpawnFxBall(pos, Vector3.zero, 0.3f, radius * 0.65f * powerScale, 0.18f, new Color(1f, 0.96f, 0.75f, 1f), true, true);
            SpawnFxBall(pos, Vector3.up * 0.6f, 0.4f, radius * 0.92f * powerScale, 0.5f, new Color(1f, 0.44f, 0.06f, 1f), true, true);

            for (int i = 0; i < 4; i++)
            {
                // The four fireballs go out at quarter turns plus up to 0.7 rad of jitter, so they
                // spread around the blast.
                float ang = i * (Mathf.PI / 2f) + (float)_rng.NextDouble() * 0.7f;
                var spread = new Vector3(Mathf.Cos(ang), 0.35f + (float)_rng.NextDouble() * 0.45f, Mathf.Sin(ang)).normalized;
                var color = Color.Lerp(new Color(1f, 0.52f, 0.08f, 1f), new Color(0.95f, 0.22f, 0.04f, 1f), (float)_rng.NextDouble());
                SpawnFxBall(pos + spread * 0.25f, spread * (2.6f * powerScale), 0.25f, radius * 0.55f * powerScale, 0.46f + (float)_rng.NextDouble() * 0.14f, color, true, true);
            }

            var ring = new GameObject("Weapons_Shockwave"); ring.transform.SetPositionAndRotation(pos + Vector3.up * 0.15f, Quaternion.identity);
            ring.transform.localScale = Vector3.one * 0.25f;
            ring.AddComponent<MeshFilter>().sharedMesh = WeaponFactory.ShockwaveRingMesh;
            var rr = ring.AddComponent<MeshRenderer>(); 
            var rm = new Material(WeaponFactory.TracerMaterial); var rc = new Color(1f, 0.85f, 0.58f, 1f);
            if (rm.HasProperty("_BaseColor")) rm.SetColor("_BaseColor", rc); if (rm.HasProperty("_Color")) rm.SetColor("_Color", rc);
            rr.material = rm;
            // The ring grows from 0.3 to 1.45 × radius × power over 0.3 s with ease-out and does
            // not shrink.
            _fx.Add(new ExplosionFx { Go = ring, Start = Time.time, Duration = 0.30f, StartScale = 0.3f, MaxScale = radius * 1.45f * powerScale, ShrinkOut = false });

            for (int i = 0; i < 7; i++)
            {
                // Seven smoke puffs are spread evenly around the circle with jitter and rise while
                // slowly sinking under negative gravity.
                float ang = 2f * Mathf.PI * i / 7f + (float)_rng.NextDouble() * 0.5f;
                var dir = new Vector3(Mathf.Cos(ang) * 0.75f, 0.85f + (float)_rng.NextDouble() * 0.6f, Mathf.Sin(ang) * 0.75f).normalized;
                SpawnFxBall(pos + dir * 0.35f, dir * (2.8f * powerScale), 0.28f, (0.95f + (float)_rng.NextDouble() * 0.55f) * powerScale, 1.25f + (float)_rng.NextDouble() * 0.55f, new Color(0.16f, 0.16f, 0.17f, 1f), false, true, -0.7f);
            }

            for (int i = 0; i < 12; i++)
            {
                // The first 7 of the 12 chunks are hot: bright, unlit and faster. The other 5 are
                // dark and spinning.
                bool hot = i < 7; var vdir = new Vector3((float)(_rng.NextDouble() - 0.5) * 2f, 0.35f + (float)_rng.NextDouble() * 1.15f, (float)(_rng.NextDouble() - 0.5) * 2f).normalized;
                float speed = (hot ? 11f : 7.5f) * (0.75f + (float)_rng.NextDouble() * 0.6f) * powerScale;
                SpawnFxChunk(pos + vdir * 0.25f, vdir * speed, hot ? 0.065f : 0.11f, 0.55f + (float)_rng.NextDouble() * 0.35f, hot ? new Color(1f, 0.78f, 0.22f, 1f) : new Color(0.12f, 0.12f, 0.13f, 1f), hot, !hot);
            }
        }

        /// <summary>
        /// A point light that UpdateFx fades quadratically over its lifetime and then destroys.
        /// </summary>
        private void SpawnLightFx(Vector3 pos, Color color, float intensity, float range, float life)
        {
            var go = new GameObject("Weapons_Flash"); go.transform.position = pos;
            var l = go.AddComponent<Light>(); l.type = LightType.Point; l.color = color; l.intensity = intensity; l.range = range;
            _fx.Add(new ExplosionFx { Go = go, Light = l, Start = Time.time, Duration = life, StartIntensity = intensity, StartScale = 1f, MaxScale = 1f });
        }

        /// <summary>
        /// Each ball gets its own material copy, unlit or smoke, and a disabled, destroyed
        /// collider, so effects never block rays. UpdateFx destroys that material with the ball.
        /// </summary>
        private void SpawnFxBall(Vector3 pos, Vector3 vel, float startScale, float maxScale, float duration, Color color, bool unlit, bool shrinkOut, float gravity = 0f)
        {
            var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere); ball.name = "Weapons_FxBall";
            var col = ball.GetComponent<Collider>(); if (col != null) { col.enabled = false; UnityEngine.Object.Destroy(col); }
            if (ball.GetComponent<MeshRenderer>() is MeshRenderer r)
            {
                var mat = new Material(unlit ? WeaponFactory.TracerMaterial : WeaponFactory.SmokeMaterial);
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color); if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
                r.material = mat;
            }
            ball.transform.position = pos; ball.transform.localScale = Vector3.one * startScale;
            _fx.Add(new ExplosionFx { Go = ball, Vel = vel, Start = Time.time, Duration = duration, StartScale = startScale, MaxScale = maxScale, ShrinkOut = shrinkOut, Gravity = gravity });
        }

        /// <summary>
        /// Chunks shrink out, fall under 15 units/s² of gravity and can spin.
        /// </summary>
        private void SpawnFxChunk(Vector3 pos, Vector3 vel, float size, float duration, Color color, bool unlit, bool spin)
        {
            var cube = GameObject.CreatePrimitive(PrimitiveType.Cube); cube.name = "Weapons_FxDebris";
            var col = cube.GetComponent<Collider>(); if (col != null) { col.enabled = false; UnityEngine.Object.Destroy(col); }
            if (cube.GetComponent<MeshRenderer>() is MeshRenderer r)
            {
                var mat = new Material(unlit ? WeaponFactory.TracerMaterial : WeaponFactory.SmokeMaterial);
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color); if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
                r.material = mat;
            }
            cube.transform.position = pos; cube.transform.localScale = Vector3.one * size;
            _fx.Add(new ExplosionFx { Go = cube, Vel = vel, Start = Time.time, Duration = duration, StartScale = size, MaxScale = size, ShrinkOut = true, Gravity = 15f, Spin = spin });
        }

        /// <summary>
        /// Progress t runs from 0 to 1 over each effect's duration. At the end the object and its
        /// material are destroyed. Lights only fade their intensity. Other effects take gravity,
        /// then a drag of 1 - 1.6·dt, move and optionally spin. Shrinking effects grow over the
        /// first 25%, hold, then shrink linearly from 45% to the end; at t = 0.7 they are about
        /// 0.55 of their maximum. Others ease out toward their maximum.
        /// </summary>
        private void UpdateFx()
        {
            float now = Time.time, dt = Time.deltaTime;
            for (int i = _fx.Count - 1; i >= 0; i--)
            {
                var f = _fx[i]; if (f.Go == null) { _fx.RemoveAt(i); continue; }
                float t = (now - f.Start) / Mathf.Max(0.01f, f.Duration);
                if (t >= 1f) { if (f.Go.GetComponent<MeshRenderer>() is MeshRenderer fr) UnityEngine.Object.Destroy(fr.sharedMaterial); UnityEngine.Object.Destroy(f.Go); _fx.RemoveAt(i); continue; }

                if (f.Light != null) { f.Light.intensity = f.StartIntensity * (1f - t) * (1f - t); continue; }

                if (f.Vel.sqrMagnitude > 0.0001f || f.Gravity != 0f)
                {
                    f.Vel.y -= f.Gravity * dt; f.Vel *= Mathf.Clamp01(1f - (1.6f * dt));
                    f.Go.transform.position += f.Vel * dt;
                }
                if (f.Spin) f.Go.transform.rotation *= Quaternion.Euler(360f * dt, 540f * dt, 270f * dt);

                float scale = f.ShrinkOut ? (Mathf.Max(0.01f, (t < 0.25f ? Mathf.Lerp(f.StartScale, f.MaxScale, t / 0.25f) : f.MaxScale) * (t > 0.45f ? 1f - (t - 0.45f) / 0.55f : 1f)))
                                          : Mathf.Lerp(f.StartScale, f.MaxScale, 1f - (1f - t) * (1f - t));

                // The shockwave is flattened to a quarter of its width in height, but never below
                // 0.15.
                if (f.Go.name == "Weapons_Shockwave") f.Go.transform.localScale = new Vector3(scale, Mathf.Max(0.15f, scale * 0.25f), scale);
                else f.Go.transform.localScale = Vector3.one * scale;
            }
        }

        /// <summary>
        /// A two-point line that lasts 0.05 s. It uses the shared tracer material, which is not
        /// destroyed with it.
        /// </summary>
        private static void Tracer(Vector3 a, Vector3 b, float width)
        {
            var go = new GameObject("Weapons_Tracer"); var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true; lr.positionCount = 2; lr.SetPosition(0, a); lr.SetPosition(1, b);
            lr.startWidth = lr.endWidth = width; lr.sharedMaterial = WeaponFactory.TracerMaterial;
            lr.startColor = new Color(1f, 0.9f, 0.4f, 1f); lr.endColor = new Color(1f, 0.6f, 0.2f, 0.3f);
            UnityEngine.Object.Destroy(go, 0.05f);
        }

        /// <summary>
        /// Plays a loaded clip at most 1.5 units from the listener, along the true direction of the
        /// source. Distant sounds keep their direction without fading with distance; an explosion
        /// 20 units east plays 1.5 units east of the listener. The listener is cached and searched
        /// again when unusable, with the camera as fallback; with neither, the clip plays at the
        /// real position.
        /// </summary>
        private void PlayClip(string key, Vector3 pos, float volume)
        {
            if (!_clips.TryGetValue(key, out var clip) || clip == null) return;

            var playPos = pos;
            Vector3? listener = null;

            if (_cachedListener == null || !_cachedListener.enabled || !_cachedListener.gameObject.activeInHierarchy)
            {
                try { _cachedListener = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<AudioListener>())?.TryCast<AudioListener>(); }
                catch { _cachedListener = null; }
            }
            if (_cachedListener != null) listener = _cachedListener.transform.position;
            else
            {
                var cam = GetCamera(); if (cam != null) listener = cam.transform.position;
            }

            if (listener.HasValue)
            {
                var toLis = pos - listener.Value; float dist = toLis.magnitude;
                if (dist > 1.5f) playPos = listener.Value + (toLis / dist) * 1.5f;
            }
            AudioSource.PlayClipAtPoint(clip, playPos, volume);
        }
    }
}
