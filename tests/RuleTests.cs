/*
 * The rules the jobs rest on: WAV parsing and its errors, the aim toggle, target and cluster
 * choice, the settings' fallbacks and a spawn with no floor.
 */
using System.IO;
using System.Linq;
using Il2CppFemur;
using UnityEngine;
using Weapons;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Every test here calls Start first, with an optional settings line, then drives Host through
    /// presses, holds, waits and frames and checks the resulting state or the text in Log.
    /// </summary>
    public class RuleTests : HostTest
    {
        [Fact]
        public void WavLoader_ReadsEveryPcmAndFloatDepth()
        {
            Start();
            // Writes the bytes to the same t.wav under Dir, overwriting the previous case, and
            // returns the decoded samples.
            float[] Load(byte[] bytes)
            {
                string path = Path.Combine(Dir, "t.wav");
                File.WriteAllBytes(path, bytes);
                return WavLoader.Load(path).GetSamples();
            }
            // Unsigned 8-bit samples are centred on 128, so byte 0 gives (0-128)/128 = -1 and byte
            // 255 gives 127/128.
            Assert.Equal(new[] { -1f, 127f / 128f }, Load(Wav.Make(1, 8, 1, new byte[] { 0, 255 })));
            // Two channels make one interleaved frame. Little-endian 0xC000 is -16384, and
            // -16384/32768 = -0.5, while 0x4000 gives 0.5.
            Assert.Equal(new[] { -0.5f, 0.5f }, Load(Wav.Make(1, 16, 2, new byte[] { 0x00, 0xC0, 0x00, 0x40 })));
            // 24-bit values are scaled by 2^23: FF FF FF is -1, giving -1/8388608, and 00 00 40 is
            // 0x400000, giving 0.5.
            Assert.Equal(new[] { -1f / 8388608f, 0.5f }, Load(Wav.Make(1, 24, 1, new byte[] { 0xFF, 0xFF, 0xFF, 0x00, 0x00, 0x40 })));
            // Format code 3 is IEEE float. 32-bit values pass through unchanged, and the 64-bit
            // case below reads a double and narrows it.
            Assert.Equal(new[] { 0.25f }, Load(Wav.Make(3, 32, 1, System.BitConverter.GetBytes(0.25f))));
            Assert.Equal(new[] { -0.75f }, Load(Wav.Make(3, 64, 1, System.BitConverter.GetBytes(-0.75))));
            // A data chunk longer than the file is cut to what is there.
            var cut = Wav.Make(1, 16, 1, new byte[] { 0x00, 0x40, 0x00, 0x20 });
            // In the layout Wav.Make writes, offset 40 holds the data chunk's size. Claiming 1000
            // bytes when only 4 follow must still yield the two samples 0x4000 = 0.5 and 0x2000 =
            // 0.25.
            System.BitConverter.GetBytes(1000).CopyTo(cut, 40);
            Assert.Equal(new[] { 0.5f, 0.25f }, Load(cut));
        }

        [Theory]
        [InlineData("Not a RIFF/WAVE file.")]
        [InlineData("Missing 'data' chunk.")]
        [InlineData("Unsupported WAV format code 2")]
        [InlineData("Unsupported PCM bit depth: 12")]
        [InlineData("Invalid channel count.")]
        public void WavLoader_RejectsBrokenFilesWithTheReason(string reason)
        {
            Start();
            // The first case has form type 'AVI ' instead of WAVE. The second keeps only the first
            // 36 bytes, so the file ends right after the fmt chunk. The last case declares zero
            // channels.
            byte[] bytes = reason switch
            {
                "Not a RIFF/WAVE file." => new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F', 0, 0, 0, 0, (byte)'A', (byte)'V', (byte)'I', (byte)' ' },
                "Missing 'data' chunk." => Wav.Make(1, 16, 1, new byte[0]).Take(36).ToArray(),
                "Unsupported WAV format code 2" => Wav.Make(2, 16, 1, new byte[4]),
                "Unsupported PCM bit depth: 12" => Wav.Make(1, 12, 1, new byte[4]),
                _ => Wav.Make(1, 16, 0, new byte[4]),
            };
            string path = Path.Combine(Dir, "bad.wav");
            File.WriteAllBytes(path, bytes);
            Assert.Null(WavLoader.Load(path));
            // A failed load returns null, and the log entry carries the level, the source, the
            // bare file name and the exact reason.
            Assert.Contains("[Error] [WavLoader] bad.wav: " + reason, Log.ToString());
        }

        [Fact]
        public void Aim_ATapTogglesTheAimOnAndTheNextTapOff()
        {
            Start();
            Host.AddActor("Bob", new Vector3(0f, 0f, 6f));
            SpawnHeld("U");
            // One tap, followed by 0.6 s, narrows the field of view to 53, and a second tap
            // restores 60, so the aim toggles rather than needing the button held.
            Host.Press("mouse");
            Host.Wait(0.6f);
            Assert.Equal(53f, Host.Camera.fieldOfView, 3);
            Host.Press("mouse");
            Host.Wait(0.6f);
            Assert.Equal(60f, Host.Camera.fieldOfView, 3);
        }

        [Fact]
        public void GunTarget_PrefersAnActorInFrontInViewAndInSight()
        {
            Start();
            var behind = Host.AddActor("Behind", new Vector3(0f, 0f, -3f));
            var far = Host.AddActor("Far", new Vector3(0.5f, 0f, 10f));
            var near = Host.AddActor("Near", new Vector3(-1f, 0f, 5f));
            var wall = new GameObject("Wall").AddComponent<BoxCollider>();
            // The wall stands between the camera and Near at x = -1, z = 5, so only Far at z = 10
            // is in the line of sight. Behind, at z = -3, is excluded.
            wall.transform.position = new Vector3(-1f, 1.2f, 3f);
            wall.size = new Vector3(1.5f, 2.5f, 0.2f);
            SpawnHeld("U");
            Host.Hold("E");
            Host.Wait(0.4f);
            Host.Release("E");
            Assert.Equal(Actor.ActorState.KNOCKOUT, far.actorState);
            Assert.Equal(Actor.ActorState.NORMAL, near.actorState);
            Assert.Equal(Actor.ActorState.NORMAL, behind.actorState);

            // Unity's Destroy takes effect at the end of the frame, so time passes before the next
            // shot, which now hits the closer Near.
            Object.Destroy(wall.gameObject);
            Host.Wait(0.2f);
            Host.Press("E");
            Host.Frame();
            Assert.Equal(Actor.ActorState.KNOCKOUT, near.actorState);
        }

        [Fact]
        public void GrenadeTarget_PrefersTheClusterOverALoneActor()
        {
            Start();
            Host.AddActor("Lone", new Vector3(-4f, 0f, 5f));
            // The pair's midpoint is x = 4.5, and the lone actor sits on the other side at x = -4.
            Host.AddActor("PairA", new Vector3(4f, 0f, 8f));
            Host.AddActor("PairB", new Vector3(5f, 0f, 8.5f));
            var w = SpawnHeld("L", "right");
            Host.Press("E");
            Host.Wait(0.4f);
            Assert.True(w.ThrowHasTarget);
            Assert.Equal(4.5f, w.ThrowTargetPoint.x, 1);
            // A throw toward that point must move in positive x and forward in z.
            Assert.True(w.Rb.velocity.x > 0f && w.Rb.velocity.z > 0f);
        }

        [Theory]
        [InlineData("WeaponMass = 80.0", 3f, 1f)]
        [InlineData("WeaponMass = -2.0", 3f, 1f)]
        [InlineData("WeaponMass = 7.5", 7.5f, 1f)]
        [InlineData("WeaponScale = nan", 3f, 1f)]
        [InlineData("WeaponScale = 0.01", 3f, 0.1f)]
        public void Settings_FallBackWhenOutOfRange(string setting, float mass, float scale)
        {
            Start(setting);
            var w = Spawn("U");
            Assert.Equal(mass, w.Rb.mass);
            Assert.Equal(scale, w.Go.transform.localScale.x, 4);
        }

        [Theory]
        [InlineData("AK47HitForce = 25.0", 0.1f)]
        [InlineData("AK47HitForce = 50.0", 50f)]
        public void Settings_TheOldDefaultHitForceFallsBack(string setting, float force)
        {
            Start(setting);
            var bob = Host.AddActor("Bob", new Vector3(0f, 0f, 6f));
            SpawnHeld("U");
            Host.Press("E");
            Host.Frame();
            // Sums speed × mass over every rigidbody of Bob, so the total momentum equals the hit
            // force. A setting of 25 is replaced by 0.1, while 50 is used as given.
            float total = bob.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<Rigidbody>())
                .Sum(c => ((Rigidbody)c).velocity.magnitude * ((Rigidbody)c).mass);
            Assert.Equal(force, total, 2);
        }

        [Fact]
        public void Spawn_WithNoFloorInReachLogsAndMakesNothing()
        {
            Start();
            // Removes the collider named Floor and lets a frame pass so the removal applies before
            // U is pressed.
            Object.Destroy(Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<BoxCollider>())
                .Select(o => (BoxCollider)o).First(c => c.name == "Floor").gameObject);
            Host.Frame();
            Host.Press("U");
            Host.Frame();
            Assert.Contains("No clear floor spot for AK47.", Log.ToString());
            Assert.Empty(Host.Weapons);
        }
    }
}
