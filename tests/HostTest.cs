/*
 * Base of the tests that drive the mod through the example host: each test runs in a folder of its
 * own with its own settings file, with the mod's log captured, and gets helpers that spawn and hold
 * weapons the way a player does.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Weapons;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public abstract class HostTest : IDisposable
    {
        private readonly string _previousDir = Directory.GetCurrentDirectory();
        private readonly TextWriter _previousOut = Console.Out;
        protected readonly StringWriter Log = new StringWriter();
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "weapons-test-" + Guid.NewGuid().ToString("N"));
        protected Host Host;

        protected HostTest()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "UserData"));
            Directory.SetCurrentDirectory(Dir);
            Console.SetOut(Log);
        }

        protected string AudioDir => Path.Combine(Dir, "UserData", "Weapons", "Audio");

        // Settings are lines of the [Weapons] table, such as "BombRadius = 8.0".
        protected Host Start(params string[] settings)
        {
            File.WriteAllText(Path.Combine(Dir, "UserData", "MelonPreferences.cfg"), "[Weapons]\n" + string.Join("\n", settings) + "\n");
            Host = new Host(Log);
            Host.Frame();
            return Host;
        }

        // Spawns one weapon with its key and waits until the manager has listed it.
        internal WeaponInstance Spawn(string key)
        {
            Host.Press(key);
            Host.Wait(0.6f);
            return Host.Weapons.Last();
        }

        internal WeaponInstance SpawnHeld(string key, params string[] hands)
        {
            var w = Spawn(key);
            foreach (var hand in hands.Length > 0 ? hands : new[] { "right", "left" }) Host.Grab(hand, true);
            Host.Wait(0.2f);
            return w;
        }

        // A bomb in each hand: the second is put into the left hand's reach before it grabs.
        internal (WeaponInstance, WeaponInstance) HoldTwoBombs()
        {
            var first = SpawnHeld("L", "right");
            var second = Spawn("L");
            second.Go.transform.position = Host.Player.bodyHandeler.LeftHand.PartTransform.position;
            Host.Grab("left", true);
            Host.Wait(0.1f);
            return (first, second);
        }

        protected int Sounds(string clip) => Host.Print().Count(l => l.StartsWith("sound clip=" + clip + " ") || l.StartsWith("sound clip=Weapons_Synth_" + clip + " "));
        protected GUI.Item[] Overlays(string kind) => GUI.Drawn.Where(d => d.Kind == kind).ToArray();

        public void Dispose()
        {
            Console.SetOut(_previousOut);
            Directory.SetCurrentDirectory(_previousDir);
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
