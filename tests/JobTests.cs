/*
 * One test a job: each drives the mod through the example host as the loader and the game do
 * (keys, grabs, frames) and checks what the job must bring about.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Il2Cpp;
using Il2CppFemur;
using UnityEngine;
using UnityEngine.Rendering;
using Weapons;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each fact builds a fresh host through HostTest.Start, so the settings passed there are the
    /// whole [Weapons] table and every other setting keeps its default, as the 6.5 RPG radius in
    /// the first test shows.
    /// </summary>
    public class JobTests : HostTest
    {
        [Fact]
        public void Load_ReadsSettingsCreatesAudioFolderAndPatchesHooks()
        {
            Start("BombRadius = 8.0", "PlayerNameContains = \"hero\"");
            string log = Log.ToString();
            Assert.Contains("Weapons by Pelvatra v1.0.0 loaded.", log);
            Assert.Contains("Keys: U = AK47", log);
            Assert.Contains("[AimCam] Patched CinemachineBrain.LateUpdate.", log);
            Assert.Contains("[ActionLock] Patched ControlHandeler_Human.PunchGrabCheck.", log);
            // The audio folder starts out missing, so these five clips are the built-in ones; the
            // next test gets six from one extra file.
            Assert.Contains("Loaded 5 audio clip(s).", log);
            // HostTest creates only UserData, so this folder exists only because loading made it.
            Assert.True(Directory.Exists(AudioDir));
            // Reads the mod's private preference entries by reflection and returns their current
            // values.
            float Pref(string field) => ((MelonLoader.MelonPreferences_Entry<float>)typeof(WeaponsMod)
                .GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Host.Mod)).Value;
            Assert.Equal(8f, Pref("_prefBombRadius"));
            // _prefRpgRadius is not in the file written above, so 6.5 is its default, while
            // BombRadius took the 8.0 that was written.
            Assert.Equal(6.5f, Pref("_prefRpgRadius"));
        }

        [Fact]
        public void Sounds_BuildsClipsLoadsWavsSkipsBrokenAndPlaysNearListener()
        {
            Directory.CreateDirectory(AudioDir);
            // The expected logs give 0.10 s for both files, which fits the last argument as frames
            // per channel: 2205 / 22050 and 4410 / 44100.
            File.WriteAllBytes(Path.Combine(AudioDir, "rpg.wav"), Wav.Pcm16(22050, 1, 2205));
            File.WriteAllBytes(Path.Combine(AudioDir, "AK47.wav"), Wav.Pcm16(44100, 2, 4410));
            // Three bytes cannot hold a RIFF header, so this file has to be logged and skipped
            // while the others still load.
            File.WriteAllBytes(Path.Combine(AudioDir, "broken.wav"), new byte[] { 1, 2, 3 });
            Start();
            Host.AddActor("Bob", new Vector3(0f, 0f, 6f));
            string log = Log.ToString();
            Assert.Contains("[WavLoader] Loaded 'rpg' (1ch, 22050 Hz, 0.10s)", log);
            Assert.Contains("[WavLoader] Loaded 'ak47' (2ch, 44100 Hz, 0.10s) [overrides built-in]", log);
            Assert.Contains("[WavLoader] broken.wav: Not a RIFF/WAVE file.", log);
            // Five built-in clips plus 'rpg' make six; 'ak47' replaces a built-in one and
            // broken.wav adds nothing.
            Assert.Contains("Loaded 6 audio clip(s).", log);

            SpawnHeld("U", "right");
            Host.Press("E");
            Host.Frame();
            // The one-shot source left by the shot; its clip name shows that the WAV, lower-cased
            // from AK47.wav, is used in place of the built-in clip.
            var sound = Object.FindObjectOfType<AudioSource>();
            Assert.Equal("ak47", sound.clip.name);
            // The sound is placed 1.5 m from the camera, within a centimetre either way.
            Assert.InRange(Vector3.Distance(sound.transform.position, Host.Camera.transform.position), 1.49f, 1.51f);
        }

        [Fact]
        public void Spawn_BuildsAGrabbablePropOnClearFloorInView()
        {
            Start("WeaponMass = 4.5", "EnableExperimentalSyncRouter = true");
            var w = Spawn(".");
            Assert.Contains("Spawned RPG at", Log.ToString());
            Assert.NotNull(w.Visual.GetComponent<MeshFilter>().sharedMesh);
            Assert.NotNull(w.LoadedRocketVisual.GetComponent<MeshFilter>().sharedMesh);
            Assert.Equal(WeaponFactory.WeaponMaterial, w.Visual.sharedMaterial);
            // The mass comes from WeaponMass = 4.5 in the settings above.
            Assert.Equal(4.5f, w.Rb.mass);
            Assert.True(w.Col.enabled);
            Assert.NotNull(w.Go.GetComponent<Il2CppMirror.NetworkIdentity>());
            Assert.Equal(w.Go.transform, w.Go.GetComponent<RigidbodySyncRouter>().targetChild);
            Assert.Equal(Example.Host.InteractableLayer, w.Go.layer);
            Assert.True(w.GrabSetupOK);
            Assert.Equal(w.Col, w.Go.GetComponent<InteractableObject>().mainCollider);
            var vp = Host.Camera.WorldToViewportPoint(w.Go.transform.position);
            // Strictly inside 0 to 1 on x and y with positive depth means the stub camera's
            // perspective projection puts the prop in front of the camera and inside the view.
            Assert.True(vp.z > 0f && vp.x > 0f && vp.x < 1f && vp.y > 0f && vp.y < 1f);
            Host.Wait(0.2f);
            Assert.Contains("[WeaponCheck] RPG pos=", Log.ToString());
        }

        [Fact]
        public void Register_ListsTheWeaponAfterHalfASecondAndUnlistsItWhenGone()
        {
            Start();
            var manager = InteractableObjectManager.Instance;
            // Pressed and waited by hand instead of through Spawn, whose 0.6 s wait would already
            // pass the half second named in the test's title.
            Host.Press("U");
            Host.Wait(0.3f);
            var w = Host.Weapons.Single();
            // At 0.3 s the prop is not yet listed, and the grab that follows makes no joint.
            Assert.DoesNotContain(w.NativeData, manager.AllInteractableObjects);
            Host.Grab("right", true);
            Assert.Null(Host.Player.bodyHandeler.rightGrabJoint);
            Host.Grab("right", false);

            // 0.3 s more brings the total to 0.6 s, past the half second, so the weapon is now
            // listed and a grab holds it.
            Host.Wait(0.3f);
            Assert.True(w.Registered);
            Assert.Contains(w.NativeData, manager.AllInteractableObjects);
            Host.Grab("right", true);
            Assert.Equal(w.Rb, Host.Player.bodyHandeler.rightGrabRigidbody);

            // The data is kept so the check after Destroy can still look for it.
            var data = w.NativeData;
            Object.Destroy(w.Go);
            // One 0.1 s wait is enough for the manager to drop the native entry and for
            // Host.Weapons to lose the weapon.
            Host.Wait(0.1f);
            Assert.DoesNotContain(data, manager.AllInteractableObjects);
            Assert.Empty(Host.Weapons);
        }

        [Fact]
        public void Hold_MarksTheHolderPullsHandsSlidesJointsToGripsAndIgnoresTheBody()
        {
            Start();
            var w = SpawnHeld("U", "right");
            var bh = Host.Player.bodyHandeler;
            Assert.True(w.Grabbed && w.GrabbedRight && !w.GrabbedLeft);
            Assert.Equal(Host.Player, w.HolderActor);
            // A non-zero velocity on the right hand shows it is being pulled toward the grip.
            Assert.NotEqual(Vector3.zero, bh.RightHand.PartRigidbody.velocity);
            // The held weapon ignores the holder's chest but not the hand that holds it.
            Assert.True(Physics.GetIgnoreCollision(w.Col, bh.Chest.PartCollider));
            Assert.False(Physics.GetIgnoreCollision(w.Col, bh.RightHand.PartCollider));
            // Saved to show below that a second hand joining does not restart the grab animation.
            var grabbedAt = w.GrabAnimStart;

            // A grabbing hand with nothing in reach reaches for the gun's fore grip.
            Host.Player.controlHandeler.leftGrab = true;
            Host.Wait(0.1f);
            // upperIntrest set to the weapon's collider shows that the left hand's targeting
            // picked the gun.
            Assert.Equal(w.Col, Host.Player.targetingHandeler.upperIntrest);
            Assert.NotEqual(Vector3.zero, bh.LeftHand.PartRigidbody.velocity);

            Host.Grab("left", true);
            // Right after the grab the joint is not yet at the fore grip; it has slid there after
            // the next 0.8 s.
            Assert.NotEqual(WeaponFactory.AkForeGrip, bh.leftGrabJoint.connectedAnchor);
            Host.Wait(0.8f);
            Assert.Equal(WeaponFactory.AkForeGrip, bh.leftGrabJoint.connectedAnchor);
            Assert.Equal(grabbedAt, w.GrabAnimStart);
            // The right hand's joint stays at the main grip throughout.
            Assert.Equal(WeaponFactory.AkMainGrip, bh.rightGrabJoint.connectedAnchor);
        }

        [Fact]
        public void Ak47_FiresEveryTenthOfASecondKnocksOutAndReloadsWhenEmpty()
        {
            Start();
            var bob = Host.AddActor("Bob", new Vector3(0f, 0f, 6f));
            var w = SpawnHeld("U");
            Host.Hold("E");
            // 30 to 27 in 0.25 s fits one shot every 0.1 s, at 0, 0.1 and 0.2 s.
            Host.Wait(0.25f);
            Assert.Equal(27, w.Ammo);
            Assert.Equal(Actor.ActorState.KNOCKOUT, bob.actorState);
            Assert.Equal(3.5f, bob.statusHandeler.unconsciousTime);
            // At least one of Bob's rigidbodies must move along +z, the side Bob stands on.
            Assert.Contains(bob.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<Rigidbody>()), c => ((Rigidbody)c).velocity.z > 0f);
            Assert.True(Sounds("ak47") > 0);
            Assert.True(Object.FindObjectOfType<LineRenderer>() != null);

            // The remaining 27 rounds take 2.7 s more, so after 3.3 s the magazine is empty and
            // the reload under way.
            Host.Wait(3.3f);
            Assert.Equal(0, w.Ammo);
            Assert.True(w.Reloading);
            // Released so the refilled magazine is not fired again during the 2.3 s wait.
            Host.Release("E");
            Host.Wait(2.3f);
            Assert.Equal(30, w.Ammo);
            // 90 is the starting reserve of 120, as the ammo label in the overlay test reads, less
            // the 30 loaded.
            Assert.Equal(90, w.ReserveAmmo);
        }

        [Fact]
        public void Shotgun_FiresEightPelletsOnEachPressAtMostEveryPointEightSeconds()
        {
            Start();
            var bob = Host.AddActor("Bob", new Vector3(0f, 0f, 5f));
            var w = SpawnHeld("H");
            Host.Press("E");
            Host.Frame();
            // One press leaves 5 shells and the accepted second press 4, one shell a press, while
            // drawing eight traces, one a pellet.
            Assert.Equal(5, w.Ammo);
            Assert.Equal(8, Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<LineRenderer>()).Length);
            Assert.Equal(Actor.ActorState.KNOCKOUT, bob.actorState);
            Assert.Equal(1, Sounds("shotgun"));

            // The second press comes about 0.3 s after the first, inside the 0.8 s limit, so it
            // does not fire.
            Host.Wait(0.3f);
            Host.Press("E");
            Host.Wait(0.1f);
            Assert.Equal(5, w.Ammo);
            // About 0.9 s have now passed since the first shot, past 0.8 s, so this press fires.
            Host.Wait(0.5f);
            Host.Press("E");
            Host.Frame();
            Assert.Equal(4, w.Ammo);
        }

        [Fact]
        public void Reload_FillsTheMagazineFromTheReserveAfterTheReloadTime()
        {
            // Turning off the infinite reserve makes the reserve count down, which the check of 30
            // below relies on.
            Start("InfiniteReserveAmmo = false");
            var ak = SpawnHeld("U");
            ak.Ammo = 10; ak.ReserveAmmo = 50;
            Host.Press("R");
            Host.Frame();
            Assert.True(ak.Reloading);
            Assert.Equal(1, Sounds("reload"));
            // Still 10 at 2.1 s but 30 at 2.3 s, so the reload ends between those two times.
            Host.Wait(2.1f);
            Assert.Equal(10, ak.Ammo);
            Host.Wait(0.2f);
            Assert.Equal(30, ak.Ammo);
            // 20 rounds move across: 10 + 20 = 30 in the magazine and 50 - 20 = 30 left in
            // reserve.
            Assert.Equal(30, ak.ReserveAmmo);

            // With nothing in reserve, R leaves the magazine at 5 however long it waits.
            ak.Ammo = 5; ak.ReserveAmmo = 0;
            Host.Press("R");
            Host.Wait(2.5f);
            Assert.Equal(5, ak.Ammo);
        }

        [Fact]
        public void Rpg_RocketExplodesOnTheTargetsThenOneHandReloadsWithPunchesLocked()
        {
            Start();
            var bob = Host.AddActor("Bob", new Vector3(0f, 0f, 8f));
            // Carl stands 1 m to the side and 1 m beyond Bob, so knocking out both shows the blast
            // reaches past the target it hits.
            var carl = Host.AddActor("Carl", new Vector3(1f, 0f, 9f));
            var w = SpawnHeld(".");
            Host.Press("E");
            Host.Frame();
            var rocket = Host.Rockets.Single();
            // About 33.75 m/s covers Bob's 8 m in roughly 0.24 s, so the 0.3 s wait below is
            // enough for the rocket to hit and be removed.
            Assert.InRange(rocket.Vel.magnitude, 33.5f, 34f);
            Assert.Equal(0, w.Ammo);
            Host.Wait(0.3f);
            Assert.Empty(Host.Rockets);
            Assert.Equal(Actor.ActorState.KNOCKOUT, bob.actorState);
            Assert.Equal(Actor.ActorState.KNOCKOUT, carl.actorState);
            // Above 10 m/s on the chest shows the blast pushed the body as well as knocking it
            // out.
            Assert.True(bob.bodyHandeler.Chest.PartRigidbody.velocity.magnitude > 10f);
            Assert.Equal(1, Sounds("explosion"));

            Host.Wait(0.1f);
            var bh = Host.Player.bodyHandeler;
            // The one-hand reload now runs: the left hand has let go, the reload rocket exists and
            // the left arm is overridden.
            Assert.True(w.ReloadAnimating);
            Assert.Null(bh.leftGrabJoint);
            Assert.NotNull(w.ReloadRocketGo);
            Assert.True(Host.Player.controlHandeler.leftArmOverride);
            // A grab during the reload makes no joint.
            Host.Grab("left", true);
            Assert.Null(bh.leftGrabJoint);

            // 0.3 + 0.1 + 1.65 = 2.05 s after firing the rocket is loaded, and 0.2 s later the
            // animation has ended and the left hand can hold the launcher again.
            Host.Wait(1.65f);
            Assert.Equal(1, w.Ammo);
            Host.Wait(0.2f);
            Assert.False(w.ReloadAnimating);
            Host.Grab("left", true);
            Assert.Equal(w.Rb, bh.leftGrabRigidbody);
        }

        [Fact]
        public void Grenade_ArmsThrowsAtTheTargetAndExplodesWhenTheFuseEnds()
        {
            Start("BombRadius = 8.0", "BombFuseSeconds = 1.5");
            var bob = Host.AddActor("Bob", new Vector3(0f, 0f, 6f));
            var w = SpawnHeld("L", "right");
            Host.Press("E");
            Host.Frame();
            Assert.Contains("Grenade armed - throwing!", Log.ToString());
            Assert.True(w.Armed && w.Throwing);
            Assert.Equal(1, Sounds("fuse"));
            // The free hand cannot take hold while the throw runs.
            Host.Grab("left", true);
            Assert.Null(Host.Player.bodyHandeler.leftGrabJoint);

            Host.Wait(0.4f);
            Assert.False(w.Grabbed || w.Throwing);
            Assert.Null(Host.Player.bodyHandeler.rightGrabJoint);
            // Positive z and y velocities mean the grenade left toward Bob and upward, at more
            // than 3 m/s forward.
            Assert.True(w.Rb.velocity.z > 3f && w.Rb.velocity.y > 0f);

            // 0.4 + 1.2 = 1.6 s after arming, past the 1.5 s fuse set above, so it has exploded,
            // left Host.Weapons and is no longer alive.
            Host.Wait(1.2f);
            Assert.DoesNotContain(w, Host.Weapons);
            Assert.False(w.IsAlive);
            Assert.Equal(Actor.ActorState.KNOCKOUT, bob.actorState);
            Assert.Equal(1, Sounds("explosion"));
        }

        [Fact]
        public void Grenade_TwoHeldBombsAreThrownTogether()
        {
            Start();
            var (first, second) = HoldTwoBombs();
            Host.Press("E");
            Host.Frame();
            Assert.Contains("Double grenade throw!", Log.ToString());
            Assert.True(first.Throwing && second.Throwing && first.IsDoubleThrow && second.IsDoubleThrow);
            // Each bomb gets its own slot in the double throw.
            Assert.NotEqual(first.DoubleThrowSlot, second.DoubleThrowSlot);
            Host.Wait(0.2f);
            // 0.2 s into the throw the two bombs ignore each other; the stub only records the
            // pair, which is what this reads back.
            Assert.True(Physics.GetIgnoreCollision(first.Col, second.Col));
        }

        [Fact]
        public void Aim_TurnsAndZoomsTheCameraAndDrivesThePostEffects()
        {
            Start();
            // Bob is 2 m to the side, so aiming at him has to turn the camera.
            var bob = Host.AddActor("Bob", new Vector3(2f, 0f, 6f));
            SpawnHeld("U");
            Quaternion baseRot = Host.Camera.transform.rotation;
            Host.Hold("mouse");
            Host.Wait(0.6f);
            // Precision 3 compares to three decimal places: the view zooms from 60 to 53 degrees.
            Assert.Equal(53f, Host.Camera.fieldOfView, 3);
            Vector3 toBob = bob.bodyHandeler.Chest.PartTransform.position - Host.Camera.transform.position;
            Assert.True(Vector3.Angle(Host.Camera.transform.forward, toBob) < 1f);
            Assert.True(Quaternion.Angle(baseRot, Host.Camera.transform.rotation) > 5f);
            // 0.36 and 0.3 match the vignette and chromatic values passed to AimPostFx.Update in
            // the next test; bloom stays at zero until a shot.
            Assert.Contains("volume vignette=0.360 chromatic=0.300 bloom=0.000", Host.Print());

            Host.Press("E");
            Host.Wait(0.05f);
            // A shot while aiming gives some bloom, so the volume line no longer ends in
            // bloom=0.000.
            Assert.Contains(Host.Print(), l => l.StartsWith("volume ") && !l.EndsWith("bloom=0.000"));

            Host.Release("mouse");
            Host.Wait(0.8f);
            Assert.Equal(60f, Host.Camera.fieldOfView, 3);
            // Precision 1 rounds to a tenth of a degree, so the camera must be back within about
            // 0.05 degrees of its starting rotation.
            Assert.Equal(0f, Quaternion.Angle(baseRot, Host.Camera.transform.rotation), 1);
            Assert.Contains("volume vignette=0.000 chromatic=0.000 bloom=0.000", Host.Print());
        }

        [Fact]
        public void Aim_WithoutAVolumeSystemTheOverlayDimsTheScreen()
        {
            Start();
            Host.AddActor("Bob", new Vector3(0f, 0f, 6f));
            SpawnHeld("U");
            // The stub's currentRenderPipeline falls back to this value when
            // QualitySettings.renderPipeline is null, so clearing it leaves no pipeline for the
            // volume effects.
            GraphicsSettings.renderPipelineAsset = null;
            Host.Hold("mouse");
            Host.Wait(0.6f);
            // Called directly with no pipeline, Update reports false.
            Assert.False(AimPostFx.Update(1f, 0f, Host.Camera, 0.36f, 0.3f, 0.55f));
            // The dim is the full-width black texture, and its alpha of 0.78 is checked to two
            // places.
            var dim = Overlays("texture").Single(d => d.Rect.width == Screen.width && d.Color.r == 0f);
            Assert.Equal(0.78f, dim.Color.a, 2);
        }

        [Fact]
        public void Overlays_ShowAmmoMarkerKoFlashAndBombCount()
        {
            Start();
            var bob = Host.AddActor("Bob", new Vector3(0f, 0f, 6f));
            var w = SpawnHeld("U");
            // The HUD labels show the weapon's name and its magazine over reserve.
            Assert.Equal(new[] { "AK47", "30 / 120" }, Overlays("label").Select(l => l.Text));
            Assert.All(Overlays("label"), l => Assert.Equal("GameFont", l.Font));

            Host.Hold("mouse");
            Host.Wait(0.6f);
            var ticks = Overlays("texture");
            // Four textures while aiming: the ticks of the aim marker and nothing else.
            Assert.Equal(4, ticks.Length);
            var screen = Host.Camera.WorldToScreenPoint(bob.bodyHandeler.Chest.PartTransform.position);
            // GUI rectangles count y down from the top while WorldToScreenPoint counts up from the
            // bottom, hence Screen.height - screen.y; precision 0 allows about half a pixel.
            Assert.Equal(screen.x, ticks.Average(t => t.Rect.x + t.Rect.width / 2f), 0);
            Assert.Equal(Screen.height - screen.y, ticks.Average(t => t.Rect.y + t.Rect.height / 2f), 0);

            Host.Press("E");
            Host.Frame();
            Host.Frame();
            Assert.Contains(Overlays("texture"), d => d.Rect.width == Screen.width && d.Color.g == 1f && d.Color.a > 0.5f);
            // 0.65 s later the green flash is gone.
            Host.Wait(0.65f);
            Assert.DoesNotContain(Overlays("texture"), d => d.Rect.width == Screen.width && d.Color.g == 1f);
            Host.Press("R");
            Host.Frame();
            Assert.Contains(Overlays("label"), l => l.Text == "RELOADING");
        }

        [Fact]
        public void Overlays_CountTwoHeldBombs()
        {
            Start();
            HoldTwoBombs();
            // With two bombs held the HUD shows "Bomb" and a count of 2 instead of ammo.
            Assert.Equal(new[] { "Bomb", "2" }, Overlays("label").Select(l => l.Text));
        }

        [Fact]
        public void Overlays_NoneWhenTheSettingsTurnThemOff()
        {
            Start("ShowAmmoHud = false", "ShowAimOverlay = false", "ShowKoFlashOverlay = false");
            var bob = Host.AddActor("Bob", new Vector3(0f, 0f, 6f));
            SpawnHeld("U");
            Host.Hold("mouse");
            Host.Wait(0.3f);
            Host.Press("E");
            Host.Wait(0.1f);
            // The knockout proves the shot landed, so the empty GUI.Drawn comes from the settings
            // and not from a miss.
            Assert.Equal(Actor.ActorState.KNOCKOUT, bob.actorState);
            Assert.Empty(GUI.Drawn);
        }

        [Fact]
        public void RepairView_RebuildsMaterialsUnlitAndMovesRenderersToADrawnLayer()
        {
            Start();
            var w = Spawn("U");
            // Every layer but the interactable one, so the camera would not draw the spawned
            // weapon.
            Host.Camera.cullingMask = ~(1 << Example.Host.InteractableLayer);
            Host.Press("F8");
            Host.Frame();
            Assert.Contains("[Weapons] F8: reapplied opaque fallback rendering.", Log.ToString());
            Assert.Equal("Universal Render Pipeline/Unlit", w.Visual.sharedMaterial.shader.name);
            // Layer 0 is "Default" in the stub's layer names, and the mask above includes bit 0
            // whenever InteractableLayer is not 0.
            Assert.Equal(0, w.Visual.gameObject.layer);
            // Only the last [WeaponCheck] line for the AK47 counts, the one logged after F8.
            Assert.Contains("cameraIncludes=True", Log.ToString().Split('\n').Last(l => l.StartsWith("[WeaponCheck] AK47")));
        }

        [Fact]
        public void SceneChange_ClearsAimTargetAndRocketsAndRebuildsForTheNewScene()
        {
            Start();
            // At about 30 m Bob is roughly 0.9 s of rocket flight away, so one frame after firing
            // the rocket is still in the air.
            Host.AddActor("Bob", new Vector3(0f, 0f, 30f));
            SpawnHeld(".");
            Host.Hold("mouse");
            Host.Wait(0.4f);
            Host.Press("E");
            Host.Frame();
            Assert.Single(Host.Rockets);
            Host.Run("scene", 1);
            // The scene change clears the rockets and the post-processing volume at once.
            Assert.Empty(Host.Rockets);
            Assert.Null(Object.FindObjectOfType<Volume>());
            // One frame later the volume is built again for the new scene.
            Host.Frame();
            Assert.NotNull(Object.FindObjectOfType<Volume>());
            Assert.Empty(Host.Weapons);
            // 60 degrees although the mouse is still held, so aiming was reset by the scene
            // change.
            Assert.Equal(60f, Host.Camera.fieldOfView);
            var w = Spawn("U");
            Assert.Equal("Universal Render Pipeline/Lit", w.Visual.sharedMaterial.shader.name);
        }

        [Fact]
        public void CollisionMode_AppliesTheSettingToWeaponsAndOtherProps()
        {
            // The setting 2 comes out as Continuous, which is 1 in CollisionDetectionMode, and not
            // as ContinuousDynamic, which is 2.
            Start("WeaponCollisionMode = 2");
            var w = Spawn("U");
            // A prop the manager already lists, found by its object name.
            var crate = InteractableObjectManager.Instance.AllInteractableObjects.First(d => d.gameObject.name == "Crate").cachedRigidbody;
            Host.Wait(1.6f);
            Assert.Equal(CollisionDetectionMode.Continuous, w.Rb.collisionDetectionMode);
            Assert.Equal(CollisionDetectionMode.Continuous, crate.collisionDetectionMode);
            // The player's body parts are not props and keep Discrete.
            Assert.Equal(CollisionDetectionMode.Discrete, Host.Player.bodyHandeler.Chest.PartRigidbody.collisionDetectionMode);
        }
    }
}
