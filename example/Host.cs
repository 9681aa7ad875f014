/*
 * Plays the loader's and the game's part for the mod: builds a small scene (floor, camera with its
 * brain and listener, a template prop, the managers and the player), loads the mod as MelonLoader
 * does, by the assembly's MelonInfo attribute, runs frames at 60 fps in the loader's order, and
 * carries out script commands, one a line. Each new Host clears the scene of the one before.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Il2Cpp;
using Il2CppCinemachine;
using Il2CppFemur;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Weapons;
using Object = UnityEngine.Object;

namespace Example
{
    public sealed class Host
    {
        /// <summary>
        /// One frame is 1/60 s, about 0.01667 s. Frame advances every clock by this step, and Wait
        /// turns seconds into a whole number of such frames.
        /// </summary>
        public const float FrameTime = 1f / 60f;
        /// <summary>
        /// BuildScene names layer 8 "Interactable" and puts the crate on it, so code that looks the
        /// layer up by name gets 8.
        /// </summary>
        public const int InteractableLayer = 8;
        /// <summary>
        /// Static, so it outlives its Host. The next constructor uses it to remove this mod's
        /// Harmony patches before the new mod patches again, which keeps two sets of patches from
        /// both being active.
        /// </summary>
        private static MelonMod _previous;

        private readonly TextWriter _out;
        private readonly Keyboard _keyboard = new Keyboard();
        private readonly Mouse _mouse = new Mouse();
        /// <summary>
        /// Buttons pushed by Press. They are released at the end of the next Frame, so a press
        /// lasts exactly one frame, while Hold stays down until Release.
        /// </summary>
        private readonly List<ButtonControl> _pressedOnce = new List<ButtonControl>();
        /// <summary>
        /// Script key names, matched without regard to case; "mouse" is the middle button. A name
        /// not listed throws KeyNotFoundException, which Run reports as an unreadable line.
        /// </summary>
        private readonly Dictionary<string, ButtonControl> _buttons;
        /// <summary>
        /// Time not yet used up by fixed steps, carried from frame to frame.
        /// </summary>
        private float _fixedAccumulator;

        public WeaponsMod Mod { get; }
        public Actor Player { get; private set; }
        public Camera Camera { get; private set; }

        public Host(TextWriter output = null)
        {
            // With no writer given, output goes to the console.
            _out = output ?? Console.Out;
            _previous?.HarmonyInstance.UnpatchAll(_previous.HarmonyInstance.Id);
            // Makes these devices the current ones, so the mod reads Keyboard.current and
            // Mouse.current and sees what the script presses.
            Keyboard.current = _keyboard;
            Mouse.current = _mouse;
            _buttons = new Dictionary<string, ButtonControl>(StringComparer.OrdinalIgnoreCase)
            {
                ["U"] = _keyboard.uKey, ["H"] = _keyboard.hKey, ["L"] = _keyboard.lKey, ["."] = _keyboard.periodKey,
                ["E"] = _keyboard.eKey, ["R"] = _keyboard.rKey, ["F8"] = _keyboard.f8Key, ["mouse"] = _mouse.middleButton
            };
            // The scene is built before the mod loads, so the camera, managers and player already
            // exist when OnInitializeMelon and OnSceneWasInitialized run.
            BuildScene();

            // The mod type comes from the assembly's MelonInfo attribute, not from a type name. If
            // that type is not a WeaponsMod, the cast throws.
            var info = Assembly.Load("Weapons").GetCustomAttribute<MelonInfoAttribute>();
            Mod = (WeaponsMod)Activator.CreateInstance(info.SystemType);
            _previous = Mod;
            // Initialisation first, then the scene notice, in the loader's order.
            Mod.OnInitializeMelon();
            Mod.OnSceneWasInitialized(0, "Example");
        }

        // Unloads every scene object, as a scene load does, then builds the scene anew.
        private void BuildScene()
        {
            // The destroys run at once through DestroyDue rather than at the end of a frame, so
            // searches in the new scene do not find the old objects.
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<GameObject>())) Object.Destroy(o);
            Object.DestroyDue();
            // The Actor constructor adds every actor to this list and nothing here removes them.
            // Without the clear, Print and ActorManager.GetActor would still walk the old scene's
            // actors.
            Actor.CachedActors.Clear();

            LayerMask.Names[InteractableLayer] = "Interactable";
            // Setting a pipeline asset makes the scene count as a scriptable pipeline, which
            // AimPostFx needs before it will build its volume.
            GraphicsSettings.renderPipelineAsset = ScriptableObject.CreateInstance<RenderPipelineAsset>();
            // This font is made only so that it is among the loaded fonts. Its name is not Arial
            // or LegacyRuntime, so OverlayUI.RefreshGameFont can pick it for the HUD.
            new Font("GameFont");
            // One object carries both singletons; MonoSingleton.Instance finds each of them by
            // searching the scene.
            new GameObject("Managers").AddComponent<InteractableObjectManager>().gameObject.AddComponent<ActorManager>();

            var floor = new GameObject("Floor");
            var floorBox = floor.AddComponent<BoxCollider>();
            // A 60 by 60 slab from y = -1 to y = 0, so its top is the ground at y = 0.
            floorBox.center = new Vector3(0f, -0.5f, 0f); floorBox.size = new Vector3(60f, 1f, 60f);
            var floorMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            floorMaterial.SetTexture("_BaseMap", new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "FloorTiles" });
            floor.AddComponent<MeshFilter>();
            floor.AddComponent<MeshRenderer>().sharedMaterial = floorMaterial;

            // The tag is the one Unity's Camera.main looks for.
            var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
            Camera = camGo.AddComponent<Camera>();
            camGo.AddComponent<AudioListener>();
            var brain = camGo.AddComponent<CinemachineBrain>();
            // The camera stands at (0, 2.4, -4.5) and looks at (0, 1.1, 1), a point just in front
            // of the player at hip to chest height. The direction works out to (0, -1.3, 5.5):
            // forward and a little down.
            brain.position = new Vector3(0f, 2.4f, -4.5f);
            brain.rotation = Quaternion.LookRotation(new Vector3(0f, 1.1f, 1f) - brain.position, Vector3.up);
            // The camera copies the brain's pose now, so it is already in place before the first
            // Frame runs the brain's LateUpdate.
            camGo.transform.SetPositionAndRotation(brain.position, brain.rotation);

            // The crate is 0.8 on a side and centred at y = 0.4, so it rests on the floor at y =
            // 0. It lies about 8 away from the player, well beyond the 1.5 grab reach.
            var crate = new GameObject("Crate") { layer = InteractableLayer };
            crate.transform.position = new Vector3(7f, 0.4f, 4f);
            var crateBox = crate.AddComponent<BoxCollider>();
            crateBox.size = Vector3.one * 0.8f;
            var crateRb = crate.AddComponent<Rigidbody>();
            crateRb.mass = 5f;
            var crateIo = crate.AddComponent<InteractableObject>();
            // The grab check uses only mainCollider and cachedRigidbody from this data. Both must
            // be set, and the collider enabled, for a hand to take the crate.
            crateIo.interactableObjectData = InteractableObjectData.CreateInstance(crate, crateBox, InteractableObject.Priority.DefaultModifiers,
                InteractableObject.Grab.MaskDefault_Priority, InteractableObject.Damage.DefaultModifiers, false, crate.transform, crateRb,
                new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider>(new Collider[] { crateBox }), true, false, false, false,
                null, false, false, null, null, null, null);
            // Hands can take only objects that the manager lists. Without this call the crate
            // could not be grabbed.
            InteractableObjectManager.Instance.RegisterInteractableObjectAndChildren(crateIo);

            // Player is always the actor built here. Actors added with the actor command are
            // extra, and the scene command replaces Player.
            Player = AddActor("Player1", Vector3.zero);
        }

        // A standing ragdoll facing +z: box colliders and rigidbodies for each part, and its handlers.
        public Actor AddActor(string name, Vector3 at)
        {
            var root = new GameObject(name);
            root.transform.position = at;
            var actor = root.AddComponent<Actor>();
            var bh = actor.bodyHandeler = root.AddComponent<BodyHandeler>();
            var ch = root.AddComponent<ControlHandeler_Human>();
            actor.controlHandeler = ch;
            actor.statusHandeler = root.AddComponent<StatusHandeler>();
            actor.effectsHandeler = root.AddComponent<EffectsHandeler>();
            actor.targetingHandeler = root.AddComponent<TargetingHandeler>();
            // All three handlers point back to the actor. PunchGrabCheck reaches the body through
            // actor.bodyHandeler, and CheckConscious changes actor.actorState.
            bh.actor = ch.actor = actor.statusHandeler.actor = actor;

            // Each part is a child of the root at a local offset, with its own box and rigidbody.
            // For example, an actor at (2, 0, 0) gets its head at (2, 1.72, 0).
            BodyPart Part(string part, float x, float y, float z, float sx, float sy, float sz, float mass)
            {
                var go = new GameObject(part);
                go.transform.SetParent(root.transform, false);
                go.transform.localPosition = new Vector3(x, y, z);
                var box = go.AddComponent<BoxCollider>();
                box.size = new Vector3(sx, sy, sz);
                var rb = go.AddComponent<Rigidbody>();
                rb.mass = mass;
                return new BodyPart { PartTransform = go.transform, PartRigidbody = rb, PartCollider = box };
            }
            // Hips at 0.95 up to the head at 1.72. The hands sit 0.3 to each side at height 1.15
            // and 0.32 forward along +z; these hand positions are where grab reach is measured
            // from.
            bh.Hips = Part("Hips", 0f, 0.95f, 0f, 0.32f, 0.2f, 0.2f, 8f);
            bh.Stomach = Part("Stomach", 0f, 1.15f, 0f, 0.3f, 0.2f, 0.18f, 6f);
            bh.Chest = Part("Chest", 0f, 1.4f, 0f, 0.38f, 0.3f, 0.22f, 10f);
            bh.Head = Part("Head", 0f, 1.72f, 0f, 0.22f, 0.24f, 0.22f, 4f);
            bh.LeftForarm = Part("LeftForarm", -0.3f, 1.2f, 0.12f, 0.08f, 0.08f, 0.26f, 1.5f);
            bh.RightForarm = Part("RightForarm", 0.3f, 1.2f, 0.12f, 0.08f, 0.08f, 0.26f, 1.5f);
            bh.LeftHand = Part("LeftHand", -0.3f, 1.15f, 0.32f, 0.09f, 0.09f, 0.09f, 0.6f);
            bh.RightHand = Part("RightHand", 0.3f, 1.15f, 0.32f, 0.09f, 0.09f, 0.09f, 0.6f);
            return actor;
        }

        // Input for the frame, OnUpdate, fixed steps, the brains' LateUpdate, OnLateUpdate, OnGUI, then due destroys.
        public void Frame()
        {
            // The clocks are set directly. Scaled and unscaled time advance by the same step,
            // since there is no time scale.
            Time.frameCount++;
            Time.time += FrameTime; Time.unscaledTime += FrameTime;
            Time.deltaTime = Time.unscaledDeltaTime = FrameTime;
            Mod.OnUpdate();
            // Fixed steps catch up with the frame time. For example, with fixedDeltaTime at 0.02,
            // the first frame leaves 0.01667 and runs none, and the second reaches 0.0333 and runs
            // one, leaving 0.0133. That gives five fixed steps in every six frames.
            for (_fixedAccumulator += FrameTime; _fixedAccumulator >= Time.fixedDeltaTime; _fixedAccumulator -= Time.fixedDeltaTime) Mod.OnFixedUpdate();
            // The brains move the camera after the fixed steps and before OnLateUpdate, so
            // anything the mod does to the camera in OnLateUpdate comes after the brain has placed
            // it.
            foreach (var o in Object.FindObjectsOfType(Il2CppType.Of<CinemachineBrain>())) o.TryCast<CinemachineBrain>().LateUpdate();
            Mod.OnLateUpdate();
            // Cleared just before OnGUI, so Print reports only this frame's draws.
            GUI.Drawn.Clear();
            Mod.OnGUI();
            // Presses made with Press end here, after the mod has seen them for one whole frame.
            foreach (var b in _pressedOnce) b.Release();
            _pressedOnce.Clear();
            foreach (var b in _buttons.Values) b.EndFrame();
            // Objects destroyed during the frame go away at its end.
            Object.DestroyDue();
        }

        public void Wait(float seconds)
        {
            // The frame count is rounded. For example, 0.5 s gives 30 frames and 0.01 s gives 1
            // (0.6 rounded), while 0.005 s or a negative time gives none.
            for (int i = Mathf.RoundToInt(seconds / FrameTime); i > 0; i--) Frame();
        }

        /// <summary>
        /// The button stays down for the next Frame only. Pressing the same key twice before a
        /// frame lists it twice, and both are released together.
        /// </summary>
        public void Press(string key) { var b = _buttons[key]; b.Press(); _pressedOnce.Add(b); }
        public void Hold(string key) => _buttons[key].Press();
        public void Release(string key) => _buttons[key].Release();

        // The hand takes what the game's grab check gives it: the nearest listed interactable in reach.
        public void Grab(string hand, bool grab)
        {
            // The cast holds for actors built by AddActor, whose control handler is always
            // ControlHandeler_Human.
            var ch = (ControlHandeler_Human)Player.controlHandeler;
            // Any word other than "left", in any case, means the right hand.
            bool left = hand.Equals("left", StringComparison.OrdinalIgnoreCase);
            if (left) ch.leftGrab = grab; else ch.rightGrab = grab;
            // The grab check runs right away instead of waiting for a frame, so the line below can
            // already report what the hand holds.
            ch.PunchGrabCheck();
            var held = left ? Player.bodyHandeler.leftGrabRigidbody : Player.bodyHandeler.rightGrabRigidbody;
            _out.WriteLine("[Host] " + (left ? "left" : "right") + " hand " + (held != null ? "holds " + held.name : "holds nothing"));
        }

        public void Run(string line, int number)
        {
            // A '#' starts a comment that runs to the end of the line.
            int hash = line.IndexOf('#');
            // Null separators split on any whitespace, and empty entries are dropped. A blank line
            // or a comment-only line therefore gives no words and is ignored.
            string[] w = (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            // Parsed with the invariant culture, so "0.5" reads the same on every machine. Text
            // that is not a number throws FormatException.
            float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
            // Only missing arguments, bad numbers and unknown key names are caught and reported.
            // Any other exception, including one thrown by the mod, ends the run.
            try
            {
                switch (w[0].ToLowerInvariant())
                {
                    case "actor": AddActor(w[1], new Vector3(F(2), F(3), F(4))); break;
                    case "press": Press(w[1]); break;
                    case "hold": Hold(w[1]); break;
                    case "release": Release(w[1]); break;
                    case "grab": Grab(w[1], true); break;
                    case "letgo": Grab(w[1], false); break;
                    case "wait": Wait(F(1)); break;
                    // The scene is rebuilt and the same mod is told of it again; the mod is not
                    // reloaded, and Player becomes the new scene's actor.
                    case "scene": BuildScene(); Mod.OnSceneWasInitialized(0, "Example"); break;
                    case "print": foreach (var l in Print()) _out.WriteLine(l); break;
                    default: _out.WriteLine("[Host] line " + number + ": unknown command '" + w[0] + "', skipped."); break;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is KeyNotFoundException)
            {
                _out.WriteLine("[Host] line " + number + ": cannot read '" + line.Trim() + "', skipped.");
            }
        }

        /// <summary>
        /// Read by reflection from the mod's private fields. A field that is renamed makes GetField
        /// return null, and the GetValue call below then throws.
        /// </summary>
        internal List<WeaponInstance> Weapons => (List<WeaponInstance>)Field("_weapons");
        internal List<RpgProjectile> Rockets => (List<RpgProjectile>)Field("_rockets");
        private object Field(string name) => typeof(WeaponsMod).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Mod);

        public List<string> Print()
        {
            var lines = new List<string>();
            foreach (var w in Weapons)
            {
                // Weapons that are no longer alive are left out.
                if (!w.IsAlive) continue;
                lines.Add("weapon type=" + w.Type + " pos=" + w.Go.transform.position + " vel=" + w.Rb.velocity + " ammo=" + w.Ammo + "/" + w.ReserveAmmo
                    + " held=" + w.Grabbed + " hands=" + (w.GrabbedLeft ? "L" : "") + (w.GrabbedRight ? "R" : "") + " holder=" + (w.HolderActor != null ? w.HolderActor.name : "-")
                    + " registered=" + w.Registered + " armed=" + w.Armed + " throwing=" + w.Throwing + " reloading=" + (w.Reloading || w.ReloadAnimating)
                    + " leftAnchor=" + (w.LeftJoint != null ? w.LeftJoint.connectedAnchor.ToString() : "-")
                    + " rightAnchor=" + (w.RightJoint != null ? w.RightJoint.connectedAnchor.ToString() : "-"));
            }
            foreach (var a in Actor.CachedActors)
            {
                // Empty entries in the actor list are skipped.
                if (a == null) continue;
                lines.Add("actor name=" + a.name + " state=" + a.actorState + " unconscious=" + a.statusHandeler.unconsciousTime.ToString("0.00", CultureInfo.InvariantCulture)
                    + " pos=" + a.transform.position + " chestVel=" + a.bodyHandeler.Chest.PartRigidbody.velocity);
            }
            // Rockets whose object is gone are skipped.
            foreach (var r in Rockets) if (r.Go != null) lines.Add("rocket pos=" + r.Go.transform.position + " vel=" + r.Vel);
            foreach (var o in Object.FindObjectsOfType(Il2CppType.Of<AudioSource>()))
            {
                var s = o.TryCast<AudioSource>();
                lines.Add("sound clip=" + s.clip.name + " pos=" + s.transform.position + " volume=" + s.volume.ToString("0.00", CultureInfo.InvariantCulture));
            }
            // There is always exactly one camera line.
            lines.Add("camera pos=" + Camera.transform.position + " rot=" + Camera.transform.rotation + " fov=" + Camera.fieldOfView.ToString("0.00", CultureInfo.InvariantCulture));
            foreach (var o in Object.FindObjectsOfType(Il2CppType.Of<Volume>()))
            {
                var p = o.TryCast<Volume>().profile;
                // The lines below assume the profile holds all three effects, as the profile
                // AimPostFx builds does.
                p.TryGet(out Vignette v); p.TryGet(out ChromaticAberration c); p.TryGet(out Bloom b);
                lines.Add("volume vignette=" + N(v.intensity.value) + " chromatic=" + N(c.intensity.value) + " bloom=" + N(b.intensity.value));
            }
            foreach (var d in GUI.Drawn)
                lines.Add("overlay kind=" + d.Kind + " rect=" + d.Rect + " color=" + d.Color + (d.Kind == "label" ? " font=" + d.Font + " text=\"" + d.Text + "\"" : ""));
            return lines;
        }

        /// <summary>
        /// Effect intensities are printed to three decimals with a point as the separator, on every
        /// machine.
        /// </summary>
        private static string N(float v) => v.ToString("0.000", CultureInfo.InvariantCulture);
    }
}
