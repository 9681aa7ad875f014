/*
 * Builds every weapon mesh, one palette texture and three shared materials, then creates weapon
 * objects that all reference those shared assets. Init must run before Create. Meshes and
 * collision boxes are made once, behind Ready. The materials are rebuilt in place whenever
 * SceneChanged or RepairView sets the refresh flag. Material choice follows the active render
 * pipeline: a copy of a visible opaque scene material is preferred, with named pipeline shaders as
 * the fallback. Create assembles a root object with a rendered child, adds a rocket child for the
 * RPG, adds interactable physics through InteractableSetup, and ConfigureRenderer keeps each
 * renderer on a layer the tracked camera draws.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Weapons
{
    internal static class WeaponFactory
    {
        // Visual tuning
        public static float Scale = 1.0f;
        /// <summary>
        /// When true, BuildMaterial skips the scene-material copy and uses an unlit pipeline
        /// shader; RepairView sets it and nothing here clears it.
        /// </summary>
        public static bool ForceUnlit;
        // Barrel-local muzzle positions.
        public static readonly Vector3 AkMuzzle      = new Vector3(0.0f, 0.005f, 0.73f);
        /// <summary>
        /// Has the same height (y 0.015) as the shotgun barrel and sits just ahead of the barrel's
        /// end ring at z 0.700.
        /// </summary>
        public static readonly Vector3 ShotgunMuzzle = new Vector3(0f, 0.015f, 0.72f);
        /// <summary>
        /// Create also places the loaded-rocket child here, so the visible rocket starts at the
        /// firing point.
        /// </summary>
        public static readonly Vector3 RpgMuzzle     = new Vector3(0f, 0f, 0.42f);

        // Mesh-local grip positions.
        public static readonly Vector3 AkMainGrip  = new Vector3(0f, -0.082f, -0.070f);
        public static readonly Vector3 AkForeGrip  = new Vector3(0f, -0.012f, 0.305f);
        public static readonly Vector3 ShotgunMainGrip = new Vector3(0.0f, -0.038f, -0.128f);
        public static readonly Vector3 ShotgunForeGrip = new Vector3(0.0f, -0.026f, 0.31f);
        /// <summary>
        /// The bomb has a single grip and no fore grip; its mesh is built around the origin.
        /// </summary>
        public static readonly Vector3 BombGrip    = new Vector3(0f, 0.015f, -0.015f);
        public static readonly Vector3 RpgMainGrip = new Vector3(0.000f, -0.095f, 0.045f);
        public static readonly Vector3 RpgForeGrip = new Vector3(0.000f, -0.090f, -0.100f);

        /// <summary>
        /// Built once by Init and shared by every instance; Create assigns them as sharedMesh, so
        /// changing one mesh changes every weapon of that type.
        /// </summary>
        static Mesh _akMesh, _shotgunMesh, _bombMesh, _rpgMesh, _rpgRocketMesh, _ringMesh;
        /// <summary>
        /// Padded collision boxes, derived from mesh bounds in Init and handed out by
        /// CollisionBounds.
        /// </summary>
        static Bounds _akBox, _shotgunBox, _bombBox, _rpgBox;
        /// <summary>
        /// Kept so that material refreshes can reapply the same texture without rebuilding it.
        /// </summary>
        static Texture2D _palette;
        static Material _material;        // weapon surfaces
        static Material _tracerMaterial;  // bullets / rocket blasts
        static Material _smokeMaterial;   // exhaust puff (dark grey)
        /// <summary>
        /// Starts true so the first Init builds the materials; cleared only after all three have
        /// been rebuilt without an exception.
        /// </summary>
        static bool _refreshMaterials = true;

        /// <summary>
        /// CloneGameMaterial chooses from the current scene's renderers, so a new scene can give a
        /// different material; the next Init rebuilds all three.
        /// </summary>
        public static void SceneChanged() => _refreshMaterials = true;

        /// <summary>
        /// Set only after every mesh and box exists; if a build throws, it stays false and the next
        /// Init redoes all the mesh work.
        /// </summary>
        public static bool Ready { get; private set; }
        /// <summary>
        /// These return the shared assets and are null before the first Init.
        /// </summary>
        public static Material WeaponMaterial => _material;
        public static Material TracerMaterial => _tracerMaterial;
        public static Material SmokeMaterial => _smokeMaterial;
        public static Mesh RpgRocketMesh => _rpgRocketMesh;
        public static Mesh ShockwaveRingMesh => _ringMesh;

        /// <summary>
        /// Can be called repeatedly: the mesh half runs once, and the material half runs whenever
        /// the flag is set or a material has gone missing.
        /// </summary>
        public static void Init()
        {
            if (!Ready)
            {
                // The palette must come first because BuildMaterial below textures with it.
                _palette = BuildPalette();
                _akMesh = BuildAk47();
                _shotgunMesh = BuildShotgun();
                _bombMesh = BuildBomb();
                _rpgMesh = BuildRpgLauncher();
                _rpgRocketMesh = BuildRpgRocket();
                _ringMesh = BuildShockwaveRing();
                // The boxes read each mesh's bounds, so they must follow the mesh builds.
                _akBox = ComputeAlignedBoxBounds(_akMesh.bounds, WeaponType.AK47);
                _shotgunBox = ComputeAlignedBoxBounds(_shotgunMesh.bounds, WeaponType.Shotgun);
                _bombBox = ComputeAlignedBoxBounds(_bombMesh.bounds, WeaponType.Bomb);
                _rpgBox = ComputeAlignedBoxBounds(_rpgMesh.bounds, WeaponType.RPG);
                Ready = true;
            }
            // The null checks also catch materials Unity has destroyed, because Unity's equality
            // operator treats a destroyed object as null.
            if (_refreshMaterials || _material == null || _tracerMaterial == null || _smokeMaterial == null)
            {
                // Existing materials are updated in place so renderers keep their reference.
                var built = BuildMaterial(_palette);
                // On the first pass the fresh material is kept as is; later passes copy shader and
                // properties into the existing object and destroy the temporary one.
                if (_material == null) _material = built;
                else { _material.shader = built.shader; _material.CopyPropertiesFromMaterial(built); Object.Destroy(built); }
                // The tracer and smoke materials follow the same keep-or-copy-then-destroy
                // pattern.
                built = BuildTracerMaterial();
                if (_tracerMaterial == null) _tracerMaterial = built;
                else { _tracerMaterial.shader = built.shader; _tracerMaterial.CopyPropertiesFromMaterial(built); Object.Destroy(built); }
                built = BuildSmokeMaterial();
                if (_smokeMaterial == null) _smokeMaterial = built;
                else { _smokeMaterial.shader = built.shader; _smokeMaterial.CopyPropertiesFromMaterial(built); Object.Destroy(built); }
                // Reached only if none of the three builders threw; a throw leaves the flag set,
                // so the next call tries again.
                _refreshMaterials = false;
            }
        }

        // Collision box: mesh bounds plus padding, with a minimum size per axis.
        static Bounds ComputeAlignedBoxBounds(Bounds vb, WeaponType type)
        {
            // Bomb boxes get larger minimums on the X and Z axes than the long weapons do.
            if (type == WeaponType.Bomb)
            {
                return new Bounds(vb.center,
                    new Vector3(Mathf.Max(vb.size.x + 0.08f, 0.30f),
                        Mathf.Max(vb.size.y + 0.07f, 0.34f),
                        Mathf.Max(vb.size.z + 0.08f, 0.30f)));
            }
            // Each axis gets the mesh size plus padding, but never less than the minimum. A part
            // 0.05 wide gets max(0.05 + 0.11, 0.18) = 0.18, and one 0.20 wide gets 0.31. The
            // centre stays at the mesh bounds centre.
            return new Bounds(vb.center,
                new Vector3(Mathf.Max(vb.size.x + 0.11f, 0.18f),
                    Mathf.Max(vb.size.y + 0.08f, 0.28f),
                    Mathf.Max(vb.size.z + 0.08f, 0.25f)));
        }
        /// <summary>
        /// Any type other than AK47, Shotgun and RPG gets the bomb box, matching the mesh fallback
        /// in Create.
        /// </summary>
        public static Bounds CollisionBounds(WeaponType type) => type switch
        {
            WeaponType.AK47 => _akBox,
            WeaponType.Shotgun => _shotgunBox,
            WeaponType.RPG => _rpgBox,
            _ => _bombBox
        };

        // Assault rifle along local +Z
        static Mesh BuildAk47()
        {
            // Parts are placed in mesh-local coordinates with the barrel along +Z; the last
            // integer argument of every call stays within 0–9, the palette's slot range.
            var m = new MeshBuilder();
            // receiver
            m.AddBox(new Vector3(0f, -0.005f, 0.05f), new Vector3(0.052f, 0.068f, 0.31f), 0);
            // receiver cover
            m.AddBox(new Vector3(0f, 0.032f, 0.045f), new Vector3(0.044f, 0.018f, 0.280f), 0);
            m.AddCylinder(new Vector3(0f, 0.041f, 0.045f), Vector3.forward, 0.018f, 0.27f, 10, 0);
            // Four small cover pieces at z = -0.040, 0.015, 0.070 and 0.125, 0.055 apart.
            for (int i = 0; i < 4; i++)
                m.AddBox(new Vector3(0f, 0.047f, -0.040f + i * 0.055f), new Vector3(0.036f, 0.004f, 0.012f), 2);
            // side rails
            m.AddBox(new Vector3(-0.029f, 0.002f, 0.02f), new Vector3(0.007f, 0.022f, 0.140f), 2);
            m.AddBox(new Vector3(0.029f, 0.002f, 0.02f), new Vector3(0.006f, 0.012f, 0.075f), new Vector3(6f, 0, 0), 2);
            // charging side, pins and rear sight
            m.AddBox(new Vector3(0.026f, 0.018f, 0.095f), new Vector3(0.012f, 0.018f, 0.075f), 5);
            m.AddBox(new Vector3(0.042f, 0.018f, 0.078f), new Vector3(0.028f, 0.010f, 0.014f), new Vector3(0f, -15f, 6f), 5);
            m.AddCylinder(new Vector3(0.056f, 0.020f, 0.074f), Vector3.right, 0.007f, 0.016f, 8, 5);
            m.AddCylinder(new Vector3(0f, -0.010f, 0.160f), Vector3.right, 0.004f, 0.056f, 6, 5);
            m.AddCylinder(new Vector3(0f, -0.012f, -0.080f), Vector3.right, 0.004f, 0.056f, 6, 5);
            // Rear sight base and leaf sit just behind the handguard's rear end cap at z 0.210.
            m.AddBox(new Vector3(0f, 0.046f, 0.175f), new Vector3(0.026f, 0.020f, 0.055f), 0);
            m.AddBox(new Vector3(0f, 0.059f, 0.165f), new Vector3(0.018f, 0.008f, 0.042f), 2);
            // handguard
            m.AddBox(new Vector3(0f, -0.004f, 0.305f), new Vector3(0.056f, 0.046f, 0.195f), 1);
            m.AddBox(new Vector3(0f, -0.024f, 0.305f), new Vector3(0.044f, 0.016f, 0.185f), 6);
            m.AddBox(new Vector3(0f, 0.036f, 0.305f), new Vector3(0.040f, 0.028f, 0.165f), 1);
            // handguard end caps
            m.AddBox(new Vector3(0f, 0.016f, 0.210f), new Vector3(0.054f, 0.058f, 0.014f), 2);
            m.AddBox(new Vector3(0f, 0.012f, 0.405f), new Vector3(0.052f, 0.054f, 0.014f), 2);
            // gas tube, gas block, barrel and cleaning rod
            m.AddCylinder(new Vector3(0f, 0.042f, 0.330f), Vector3.forward, 0.013f, 0.240f, 12, 0);
            m.AddBox(new Vector3(0f, 0.026f, 0.455f), new Vector3(0.024f, 0.048f, 0.034f), new Vector3(32f, 0, 0), 0);
            // Barrel and cleaning rod share the long axis, with the rod lower at y -0.018.
            m.AddCylinder(new Vector3(0f, 0.005f, 0.440f), Vector3.forward, 0.0115f, 0.50f, 14, 0);
            m.AddCylinder(new Vector3(0f, -0.018f, 0.480f), Vector3.forward, 0.0045f, 0.38f, 8, 5);
            m.AddBox(new Vector3(0f, -0.008f, 0.620f), new Vector3(0.022f, 0.032f, 0.020f), 2);
            // front sight
            m.AddBox(new Vector3(0f, 0.026f, 0.635f), new Vector3(0.024f, 0.046f, 0.026f), 0);
            m.AddBox(new Vector3(-0.010f, 0.055f, 0.635f), new Vector3(0.004f, 0.022f, 0.016f), 0);
            m.AddBox(new Vector3(0.010f, 0.055f, 0.635f), new Vector3(0.004f, 0.022f, 0.016f), 0);
            m.AddCylinder(new Vector3(0f, 0.053f, 0.635f), Vector3.up, 0.003f, 0.016f, 6, 4);
            // This tapered end piece at z 0.705 is the part nearest AkMuzzle at z 0.73.
            m.AddTaperedCylinder(new Vector3(0f, 0.005f, 0.705f), Vector3.forward, 0.015f, 0.013f, 0.052f, 12, 2);
            // magazine release and curved magazine
            m.AddBox(new Vector3(0f, -0.045f, 0.052f), new Vector3(0.016f, 0.022f, 0.016f), 2);
            // Three boxes, each further down and forward at rising X angles of 8, 20 and 32, form
            // the curve; the floor plate follows at 34. Slot 7 is the blued-metal colour.
            m.AddBox(new Vector3(0f, -0.072f, 0.095f), new Vector3(0.036f, 0.075f, 0.068f), new Vector3(8f, 0, 0), 7);
            m.AddBox(new Vector3(0f, -0.135f, 0.112f), new Vector3(0.035f, 0.070f, 0.066f), new Vector3(20f, 0, 0), 7);
            m.AddBox(new Vector3(0f, -0.190f, 0.140f), new Vector3(0.034f, 0.065f, 0.064f), new Vector3(32f, 0, 0), 7);
            m.AddBox(new Vector3(0f, -0.220f, 0.160f), new Vector3(0.038f, 0.010f, 0.068f), new Vector3(34f, 0, 0), 2);
            // pistol grip
            m.AddBox(new Vector3(0f, -0.078f, -0.068f), new Vector3(0.034f, 0.110f, 0.042f), new Vector3(-22f, 0, 0), 6);
            m.AddBox(new Vector3(0f, -0.128f, -0.088f), new Vector3(0.036f, 0.012f, 0.046f), new Vector3(-22f, 0, 0), 2);
            // trigger guard and trigger
            m.AddBox(new Vector3(0f, -0.062f, -0.010f), new Vector3(0.014f, 0.006f, 0.068f), 2);
            m.AddBox(new Vector3(0f, -0.046f, 0.022f), new Vector3(0.014f, 0.034f, 0.006f), 2);
            m.AddBox(new Vector3(0f, -0.046f, -0.006f), new Vector3(0.006f, 0.024f, 0.010f), new Vector3(16f, 0, 0), 5);
            // rear receiver
            m.AddBox(new Vector3(0f, -0.006f, -0.120f), new Vector3(0.044f, 0.052f, 0.060f), 0);
            // wooden stock and butt plate
            m.AddBox(new Vector3(0f, -0.022f, -0.255f), new Vector3(0.042f, 0.078f, 0.250f), new Vector3(-7f, 0, 0), 1);
            m.AddBox(new Vector3(0f, -0.005f, -0.250f), new Vector3(0.036f, 0.022f, 0.220f), new Vector3(-7f, 0, 0), 6);
            m.AddBox(new Vector3(0f, -0.038f, -0.382f), new Vector3(0.044f, 0.095f, 0.014f), new Vector3(-7f, 0, 0), 2);
            // sling loop
            m.AddRing(new Vector3(0f, -0.080f, -0.335f), Vector3.right, 0.010f, 0.003f, 10, 6, 5);
            // Build turns the accumulated parts into the mesh that Init stores in _akMesh.
            return m.Build("Weapons_AK47");
        }

        // Pump shotgun: receiver, barrel, magazine tube, pump and stock.
        static Mesh BuildShotgun()
        {
            var m = new MeshBuilder();
            // Receiver body, top cover and rib come first, then the side plate and trigger-area
            // plates.
            m.AddBox(new Vector3(0f, -0.004f, 0.010f), new Vector3(0.054f, 0.072f, 0.230f), 0);
            m.AddBox(new Vector3(0f, 0.034f, 0.010f), new Vector3(0.042f, 0.012f, 0.210f), 0);
            m.AddBox(new Vector3(0f, 0.042f, 0.010f), new Vector3(0.022f, 0.006f, 0.180f), 2);
            m.AddBox(new Vector3(0.026f, 0.006f, 0.040f), new Vector3(0.008f, 0.022f, 0.075f), 5);
            m.AddBox(new Vector3(0f, -0.042f, 0.030f), new Vector3(0.026f, 0.006f, 0.085f), 5);
            m.AddBox(new Vector3(0.010f, -0.044f, 0.010f), new Vector3(0.010f, 0.006f, 0.028f), 8);
            // The barrel axis is at y 0.015; the ring at z 0.700 finishes it.
            m.AddCylinder(new Vector3(0f, 0.015f, 0.410f), Vector3.forward, 0.0135f, 0.600f, 14, 0);
            m.AddCylinder(new Vector3(0f, 0.015f, 0.700f), Vector3.forward, 0.0145f, 0.022f, 14, 2);
            m.AddBox(new Vector3(0f, 0.034f, 0.410f), new Vector3(0.011f, 0.006f, 0.580f), 2);
            // Seven small blocks along the top rib, from z 0.160 to 0.628 in steps of 0.078.
            for (int i = 0; i < 7; i++)
                m.AddBox(new Vector3(0f, 0.029f, 0.160f + i * 0.078f), new Vector3(0.009f, 0.008f, 0.016f), 0);
            m.AddCylinder(new Vector3(0f, 0.041f, 0.685f), Vector3.forward, 0.004f, 0.018f, 8, 4);
            // The magazine tube lies under the barrel at y -0.024; its cap, the pump body and the
            // pump ribs share that axis.
            m.AddCylinder(new Vector3(0f, -0.024f, 0.360f), Vector3.forward, 0.0125f, 0.510f, 12, 0);
            m.AddCylinder(new Vector3(0f, -0.024f, 0.618f), Vector3.forward, 0.0145f, 0.026f, 12, 2);
            m.AddBox(new Vector3(0f, -0.004f, 0.570f), new Vector3(0.026f, 0.052f, 0.018f), 5);
            // Pump body, followed by six ribs slightly wider than it, placed from z 0.242 to 0.377
            // in steps of 0.027.
            m.AddCylinder(new Vector3(0f, -0.024f, 0.310f), Vector3.forward, 0.027f, 0.175f, 12, 1);
            // pump grip ribs
            for (int i = 0; i < 6; i++)
                m.AddCylinder(new Vector3(0f, -0.024f, 0.242f + i * 0.027f), Vector3.forward, 0.0285f, 0.009f, 12, 6);
            // Two mirrored bars at x ±0.018 run back from the pump toward the receiver.
            m.AddBox(new Vector3(-0.018f, -0.015f, 0.160f), new Vector3(0.005f, 0.008f, 0.14f), 5);
            m.AddBox(new Vector3(0.018f, -0.015f, 0.160f), new Vector3(0.005f, 0.008f, 0.14f), 5);
            m.AddBox(new Vector3(0f, -0.056f, -0.040f), new Vector3(0.014f, 0.006f, 0.068f), 2);
            m.AddBox(new Vector3(0f, -0.044f, -0.008f), new Vector3(0.014f, 0.028f, 0.006f), 2);
            m.AddBox(new Vector3(0f, -0.042f, -0.036f), new Vector3(0.006f, 0.022f, 0.010f), new Vector3(14f, 0, 0), 5);
            // The grip (-26) and the stock pieces (-8) tilt about X so that their rear ends drop.
            m.AddBox(new Vector3(0f, -0.036f, -0.140f), new Vector3(0.042f, 0.066f, 0.105f), new Vector3(-26f, 0, 0), 1);
            m.AddBox(new Vector3(0f, -0.040f, -0.285f), new Vector3(0.046f, 0.092f, 0.245f), new Vector3(-8f, 0, 0), 1);
            m.AddBox(new Vector3(0f, -0.018f, -0.275f), new Vector3(0.038f, 0.028f, 0.215f), new Vector3(-8f, 0, 0), 6);
            m.AddBox(new Vector3(0f, -0.055f, -0.408f), new Vector3(0.048f, 0.102f, 0.020f), new Vector3(-8f, 0, 0), 2);
            // Same sling-loop ring as the rifle, moved to fit the shotgun stock.
            m.AddRing(new Vector3(0f, -0.098f, -0.355f), Vector3.right, 0.010f, 0.003f, 10, 6, 5);
            return m.Build("Weapons_Shotgun");
        }

        // Round bomb with banded casing, fuse head, lever, pull ring and knob.
        static Mesh BuildBomb()
        {
            var m = new MeshBuilder();
            // The body sphere is centred on the origin, and the bands above and below it are
            // symmetric at y ±0.048.
            m.AddSphere(Vector3.zero, 0.118f, 14, 18, 3);
            m.AddCylinder(Vector3.zero, Vector3.up, 0.123f, 0.026f, 20, 2);
            m.AddCylinder(new Vector3(0f, 0.048f, 0f), Vector3.up, 0.112f, 0.016f, 18, 3);
            m.AddCylinder(new Vector3(0f, -0.048f, 0f), Vector3.up, 0.112f, 0.016f, 18, 3);
            // The fuse head sits on top of the sphere at y 0.118, with the lever, pull ring and
            // knob built up from there.
            m.AddCylinder(new Vector3(0f, 0.118f, 0f), Vector3.up, 0.036f, 0.034f, 14, 0);
            m.AddBox(new Vector3(0f, 0.146f, 0f), new Vector3(0.038f, 0.026f, 0.048f), 0);
            // lever
            m.AddBox(new Vector3(0f, 0.155f, -0.038f), new Vector3(0.020f, 0.010f, 0.055f), new Vector3(12f, 0, 0), 8);
            // The lever's long arm angles down the back of the body at -24 degrees.
            m.AddBox(new Vector3(0f, 0.095f, -0.088f), new Vector3(0.020f, 0.130f, 0.008f), new Vector3(-24f, 0, 0), 8);
            // pull ring
            m.AddRing(new Vector3(0.038f, 0.146f, 0.010f), Vector3.forward, 0.022f, 0.0035f, 12, 6, 5);
            // fuse stem and knob
            m.AddCylinder(new Vector3(0f, 0.175f, 0.005f), Vector3.up, 0.008f, 0.048f, 8, 2);
            m.AddSphere(new Vector3(0f, 0.200f, 0.005f), 0.015f, 8, 10, 4);
            return m.Build("Weapons_Bomb");
        }

        // Launcher along local +Z: blast tube, optic, pistol grip and front grip.
        // The loaded rocket is a separate child.
        static Mesh BuildRpgLauncher()
        {
            // Built from the back (-Z) to the front: flared rear cone and rim, a series of body
            // sections, then the forward tube.
            var m = new MeshBuilder();
            m.AddTaperedCylinder(new Vector3(0f, 0f, -0.585f), Vector3.forward, 0.068f, 0.032f, 0.13f, 18, 2);
            m.AddRing(new Vector3(0f, 0f, -0.648f), Vector3.forward, 0.066f, 0.006f, 18, 6, 2);
            m.AddCylinder(new Vector3(0f, 0f, -0.515f), Vector3.forward, 0.033f, 0.024f, 14, 0);
            // Slot 9 is the orange colour; the three middle body sections use it.
            m.AddTaperedCylinder(new Vector3(0f, 0f, -0.430f), Vector3.forward, 0.030f, 0.034f, 0.15f, 16, 9);
            m.AddCylinder(new Vector3(0f, 0f, -0.352f), Vector3.forward, 0.036f, 0.014f, 14, 2);
            m.AddBox(new Vector3(0f, 0.038f, -0.352f), new Vector3(0.010f, 0.014f, 0.012f), 5);
            m.AddTaperedCylinder(new Vector3(0f, 0f, -0.290f), Vector3.forward, 0.036f, 0.048f, 0.11f, 16, 9);
            m.AddCylinder(new Vector3(0f, 0f, -0.205f), Vector3.forward, 0.048f, 0.065f, 16, 9);
            m.AddTaperedCylinder(new Vector3(0f, 0f, -0.145f), Vector3.forward, 0.048f, 0.038f, 0.055f, 16, 9);
            m.AddCylinder(new Vector3(0f, 0f, -0.065f), Vector3.forward, 0.039f, 0.110f, 16, 2);
            m.AddCylinder(new Vector3(0f, 0f, 0.035f), Vector3.forward, 0.043f, 0.090f, 16, 0);
            // forward tube with bands
            m.AddCylinder(new Vector3(0f, 0f, 0.235f), Vector3.forward, 0.031f, 0.320f, 16, 2);
            // Four bands on the forward tube, 0.055 apart from z 0.120 to 0.285.
            m.AddCylinder(new Vector3(0f, 0f, 0.120f), Vector3.forward, 0.033f, 0.012f, 14, 0);
            m.AddCylinder(new Vector3(0f, 0f, 0.175f), Vector3.forward, 0.033f, 0.012f, 14, 0);
            m.AddCylinder(new Vector3(0f, 0f, 0.230f), Vector3.forward, 0.033f, 0.012f, 14, 0);
            m.AddCylinder(new Vector3(0f, 0f, 0.285f), Vector3.forward, 0.033f, 0.012f, 14, 0);
            m.AddCylinder(new Vector3(0f, 0f, 0.395f), Vector3.forward, 0.035f, 0.042f, 16, 2);
            // rear and front sight mounts
            m.AddBox(new Vector3(0f, 0.045f, -0.045f), new Vector3(0.022f, 0.024f, 0.048f), 2);
            m.AddBox(new Vector3(-0.008f, 0.072f, -0.045f), new Vector3(0.005f, 0.042f, 0.014f), 2);
            m.AddBox(new Vector3(0.008f, 0.072f, -0.045f), new Vector3(0.005f, 0.042f, 0.014f), 2);
            m.AddBox(new Vector3(0f, 0.091f, -0.045f), new Vector3(0.021f, 0.006f, 0.014f), 2);
            m.AddBox(new Vector3(0f, 0.038f, 0.305f), new Vector3(0.022f, 0.022f, 0.052f), 2);
            m.AddBox(new Vector3(-0.008f, 0.068f, 0.312f), new Vector3(0.005f, 0.044f, 0.014f), 2);
            m.AddBox(new Vector3(0.008f, 0.068f, 0.312f), new Vector3(0.005f, 0.044f, 0.014f), 2);
            m.AddBox(new Vector3(0f, 0.088f, 0.312f), new Vector3(0.021f, 0.006f, 0.014f), 2);
            // A thin post between the front sight ears, in slot 4 (red), like the rifle's front
            // sight post.
            m.AddCylinder(new Vector3(0f, 0.068f, 0.312f), Vector3.up, 0.003f, 0.022f, 6, 4);
            // side optic and mount
            m.AddBox(new Vector3(-0.038f, 0.010f, -0.065f), new Vector3(0.014f, 0.022f, 0.085f), 2);
            // The optic sits off to the -X side, on its own mount block.
            m.AddBox(new Vector3(-0.042f, 0.045f, -0.055f), new Vector3(0.024f, 0.050f, 0.036f), 0);
            m.AddCylinder(new Vector3(-0.042f, 0.078f, -0.055f), Vector3.forward, 0.018f, 0.085f, 12, 0);
            m.AddTaperedCylinder(new Vector3(-0.042f, 0.078f, -0.105f), Vector3.forward, 0.021f, 0.016f, 0.024f, 12, 2);
            m.AddCylinder(new Vector3(-0.042f, 0.100f, -0.055f), Vector3.up, 0.010f, 0.014f, 10, 2);
            // trigger housing, guard and trigger
            m.AddBox(new Vector3(0f, -0.052f, 0.045f), new Vector3(0.024f, 0.054f, 0.058f), 5);
            m.AddBox(new Vector3(0f, -0.076f, 0.084f), new Vector3(0.014f, 0.006f, 0.032f), 5);
            m.AddBox(new Vector3(0f, -0.058f, 0.098f), new Vector3(0.014f, 0.038f, 0.006f), 5);
            m.AddBox(new Vector3(0f, -0.056f, 0.080f), new Vector3(0.006f, 0.024f, 0.008f), new Vector3(14f, 0, 0), 2);
            // pistol grip
            m.AddBox(new Vector3(0f, -0.114f, 0.045f), new Vector3(0.024f, 0.082f, 0.034f), 9);
            m.AddBox(new Vector3(0f, -0.114f, 0.045f), new Vector3(0.012f, 0.084f, 0.038f), 5);
            // rear grip
            m.AddBox(new Vector3(0f, -0.048f, -0.100f), new Vector3(0.024f, 0.032f, 0.032f), 2);
            m.AddBox(new Vector3(0f, -0.102f, -0.100f), new Vector3(0.024f, 0.086f, 0.032f), 9);
            m.AddBox(new Vector3(0f, -0.102f, -0.100f), new Vector3(0.010f, 0.088f, 0.035f), 2);
            return m.Build("Weapons_RPG7");
        }

        // Rocket along local +Z: tail boom and fins, booster, collar and warhead.
        static Mesh BuildRpgRocket()
        {
            // Tail boom with two crossed fin plates at z -0.220, then the booster, body and
            // collar, then the warhead tapering forward to a tip sphere at z 0.436.
            var m = new MeshBuilder();
            m.AddCylinder(new Vector3(0f, 0f, -0.13f), Vector3.forward, 0.015f, 0.24f, 12, 3);
            m.AddBox(new Vector3(0f, 0f, -0.220f), new Vector3(0.004f, 0.070f, 0.050f), 3);
            m.AddBox(new Vector3(0f, 0f, -0.220f), new Vector3(0.070f, 0.004f, 0.050f), 3);
            // booster taper, body, collar and warhead taper
            m.AddTaperedCylinder(new Vector3(0f, 0f, 0.045f), Vector3.forward, 0.020f, 0.056f, 0.140f, 16, 3);
            m.AddCylinder(new Vector3(0f, 0f, 0.135f), Vector3.forward, 0.057f, 0.045f, 16, 3);
            m.AddCylinder(new Vector3(0f, 0f, 0.156f), Vector3.forward, 0.059f, 0.012f, 16, 2);
            m.AddTaperedCylinder(new Vector3(0f, 0f, 0.260f), Vector3.forward, 0.056f, 0.019f, 0.195f, 16, 3);
            m.AddCylinder(new Vector3(0f, 0f, 0.375f), Vector3.forward, 0.019f, 0.038f, 14, 3);
            m.AddTaperedCylinder(new Vector3(0f, 0f, 0.415f), Vector3.forward, 0.019f, 0.015f, 0.045f, 14, 5);
            m.AddSphere(new Vector3(0f, 0f, 0.436f), 0.014f, 8, 12, 5);
            return m.Build("Weapons_PG7V_Rocket");
        }

        // Flat torus lying in the local XZ plane.
        static Mesh BuildShockwaveRing() { var m = new MeshBuilder(); m.AddRing(Vector3.zero, Vector3.up, 1f, 0.06f, 28, 8, 5); return m.Build("Weapons_ShockwaveRing"); }

        // One shared 640x64 atlas with ten 64-pixel colour slots and baked noise.
        static Texture2D BuildPalette()
        {
            // Ten slots of 64 pixels give the 640 width; each slot is a band of its colour across
            // the full height.
            const int w = MeshBuilder.TexW, h = MeshBuilder.TexH;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var px = new Color32[w * h];
            // A fixed seed gives the same noise on every rebuild.
            var rng = new System.Random(1337);
            var c = new Color[MeshBuilder.BandCount] {
                new Color(0.240f, 0.250f, 0.280f), // 0 metal
                new Color(0.460f, 0.250f, 0.110f), // 1 wood
                new Color(0.070f, 0.070f, 0.080f), // 2 dark
                new Color(0.220f, 0.270f, 0.140f), // 3 green
                new Color(0.900f, 0.140f, 0.080f), // 4 red
                new Color(0.620f, 0.640f, 0.670f), // 5 steel
                new Color(0.300f, 0.150f, 0.060f), // 6 dark wood
                new Color(0.130f, 0.140f, 0.160f), // 7 blued metal
                new Color(0.720f, 0.560f, 0.200f), // 8 brass
                new Color(0.780f, 0.400f, 0.120f), // 9 orange
            };
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // x / BandPx picks the slot; for example x = 130 gives slot 2 (dark).
                int slot = x / MeshBuilder.BandPx;
                var baseColor = c[slot];
                // subtle per-texel noise
                float n = 1f + (float)(rng.NextDouble() - 0.5) * 0.14f;
                // streaks on metal/steel, grain on wood and orange
                if (slot == 0 || slot == 5)
                    n *= 1f + 0.06f * Mathf.Sin(y * 1.7f);
                // Metal and steel get streaks that vary only with y, up to 6%. Slots 1, 6 and 9
                // get grain that repeats per slot through x % BandPx and drifts with y, up to 11%.
                // With the base noise of up to 7%, n can reach about 1.07 × 1.11 ≈ 1.19.
                if (slot == 1 || slot == 6 || slot == 9)
                    n *= 1f + 0.11f * Mathf.Sin((x % MeshBuilder.BandPx) * 0.9f + y * 0.15f);
                // Clamping before the byte cast keeps bright values at 255 instead of letting them
                // wrap; alpha is always fully opaque.
                px[y * w + x] = new Color32((byte)Mathf.Clamp(baseColor.r * n * 255f, 0f, 255f),
                                            (byte)Mathf.Clamp(baseColor.g * n * 255f, 0f, 255f),
                                            (byte)Mathf.Clamp(baseColor.b * n * 255f, 0f, 255f), 255);
            }
            // Apply uploads the pixels to the GPU; the filter and wrap settings follow.
            tex.SetPixels32(px);
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // Survives unused-asset unloads, like the three materials.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return tex;
        }

        /// <summary>
        /// First non-null of the three pipeline settings; a null result means the built-in pipeline
        /// is in use.
        /// </summary>
        internal static RenderPipelineAsset CurrentPipeline =>
            GraphicsSettings.currentRenderPipeline ?? QualitySettings.renderPipeline ?? GraphicsSettings.renderPipelineAsset;

        static bool CompatibleMaterial(Material material)
        {
            // Rejects a missing or unsupported shader, or one with no passes, before any pipeline
            // check.
            if (material == null || material.shader == null || !material.shader.isSupported || material.passCount == 0)
                return false;
            string tag = material.GetTag("RenderPipeline", false, "");
            string shader = material.shader.name;
            // With a pipeline asset present, only Universal-tagged or Universal-named shaders
            // pass.
            if (CurrentPipeline != null)
                return tag == "UniversalPipeline" || tag == "UniversalRenderPipeline" ||
                       shader.StartsWith("Universal Render Pipeline/", System.StringComparison.Ordinal);
            // With the built-in pipeline, the material must carry no RenderPipeline tag and its
            // shader must be outside the Universal and HDRP families.
            return string.IsNullOrEmpty(tag) &&
                   !shader.StartsWith("Universal Render Pipeline/", System.StringComparison.Ordinal) &&
                   !shader.StartsWith("HDRP/", System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the first name that resolves to a supported shader, or null when none does.
        /// </summary>
        static Shader FindShader(params string[] names)
        {
            foreach (string n in names)
            {
                var s = Shader.Find(n);
                if (s != null && s.isSupported) return s;
            }
            return null;
        }

        static Material CloneGameMaterial()
        {
            // Picks the best-scoring opaque, textured material from visible scene renderers.
            try
            {
                // Ties keep the earlier material, because only a strictly higher score replaces
                // best.
                Material best = null;
                int bestScore = int.MinValue;
                // The Il2Cpp type object serves the non-generic lookup, and each result is cast
                // back to MeshRenderer.
                var renderers = Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<MeshRenderer>());
                foreach (var o in renderers)
                {
                    var r = o == null ? null : o.TryCast<MeshRenderer>();
                    // Skips renderers that are null, disabled, inactive or not visible; this
                    // code's own objects, which Create names with a Weapon_ prefix; and
                    // shadow-only casters.
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy || !r.isVisible ||
                        r.name.StartsWith("Weapon") ||
                        r.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
                        continue;
                    foreach (var m in r.sharedMaterials)
                    {
                        // Render queues above 2500 are past Unity's opaque and alpha-test range,
                        // so transparent materials are skipped; a base texture property is
                        // required so the palette can be applied later.
                        if (!CompatibleMaterial(m) || m.renderQueue > 2500 ||
                            !(m.HasProperty("_BaseMap") || m.HasProperty("_MainTex"))) continue;
                        string sn = m.shader.name.ToLowerInvariant();
                        // Name filters drop special-purpose shaders by substring, compared in
                        // lowercase.
                        if (sn.Contains("hidden/") || sn.Contains("shadow") || sn.Contains("depth") ||
                            sn.Contains("particle") || sn.Contains("sprite") || sn.Contains("ui/") ||
                            sn.Contains("decal") || sn.Contains("terrain") || sn.Contains("water") ||
                            sn.Contains("stencil")) continue;
                        // A material whose tint alpha is below 0.99 is treated as see-through and
                        // skipped.
                        if ((m.HasProperty("_Color") && m.GetColor("_Color").a < 0.99f) ||
                            (m.HasProperty("_BaseColor") && m.GetColor("_BaseColor").a < 0.99f)) continue;
                        // Universal Lit scores 50, Simple Lit 40, built-in Standard 30, and
                        // anything else 10.
                        int score = sn == "universal render pipeline/lit" ? 50 : sn.Contains("simple lit") ? 40 : sn == "standard" ? 30 : 10;
                        if (score > bestScore) { bestScore = score; best = m; }
                    }
                }
                // Returns a copy, so later edits never touch the scene's own material.
                if (best != null) return new Material(best);
            }
            catch { }
            // Reached when nothing qualifies or when any call above threw; callers then fall back
            // to pipeline shaders or throw.
            return null;
        }

        // Tries shaders of the active render pipeline in order, then falls back
        // to a cloned scene material.
        static Material PipelineMaterial(bool unlit)
        {
            // Order matters: an unlit request still accepts a lit shader at the end, and a lit
            // request accepts an unlit one at the end.
            string[] names = CurrentPipeline != null
                ? (unlit ? new[] { "Universal Render Pipeline/Unlit", "Universal Render Pipeline/Particles/Unlit", "Universal Render Pipeline/Lit", "Universal Render Pipeline/Simple Lit" }
                         : new[] { "Universal Render Pipeline/Lit", "Universal Render Pipeline/Simple Lit", "Universal Render Pipeline/Unlit" })
                : (unlit ? new[] { "Unlit/Texture", "Unlit/Color", "Standard", "Legacy Shaders/Diffuse" }
                         : new[] { "Standard", "Legacy Shaders/Diffuse", "Unlit/Texture", "Unlit/Color" });
            foreach (string n in names)
            {
                var s = FindShader(n);
                if (s == null) continue;
                var candidate = new Material(s);
                // Each candidate is tested as a real material; rejected ones are destroyed so they
                // do not accumulate.
                if (CompatibleMaterial(candidate)) return candidate;
                Object.Destroy(candidate);
            }
            // A scene copy is tried only when no named shader works; if that also fails, the whole
            // material build throws.
            return CloneGameMaterial() ?? throw new System.InvalidOperationException("No compatible shader for active render pipeline.");
        }

        /// <summary>
        /// Lets one routine handle shaders whose property sets differ.
        /// </summary>
        static void FloatIf(Material m, string name, float value) { if (m.HasProperty(name)) m.SetFloat(name, value); }
        static void Opaque(Material m)
        {
            // Turns off the alpha keywords used by both built-in and Universal shaders.
            foreach (string k in new[] { "_ALPHATEST_ON", "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON", "_SURFACE_TYPE_TRANSPARENT", "_ALPHAMODULATE_ON" })
                m.DisableKeyword(k);
            // Zero selects the opaque mode in both the Standard and the Universal surface
            // properties.
            FloatIf(m, "_Mode", 0f); FloatIf(m, "_Surface", 0f); FloatIf(m, "_SurfaceType", 0f);
            FloatIf(m, "_AlphaClip", 0f); FloatIf(m, "_Cutoff", 0f);
            // One/zero blending replaces the pixel. ZWrite 1, cull 2 (back faces) and colour mask
            // 15 (all four channels) complete ordinary opaque drawing.
            FloatIf(m, "_SrcBlend", 1f); FloatIf(m, "_DstBlend", 0f);
            FloatIf(m, "_SrcBlendAlpha", 1f); FloatIf(m, "_DstBlendAlpha", 0f);
            FloatIf(m, "_ZWrite", 1f); FloatIf(m, "_Cull", 2f); FloatIf(m, "_ColorMask", 15f);
            m.SetOverrideTag("RenderType", "Opaque");
            // 2000 is Unity's Geometry queue.
            m.renderQueue = 2000;
            // Re-enables forward, deferred, depth and shadow passes, in case a cloned material has
            // any of them switched off.
            foreach (string p in new[] { "ForwardBase", "UniversalForward", "UniversalForwardOnly", "UniversalGBuffer", "SRPDefaultUnlit", "DepthOnly", "DepthNormals", "ShadowCaster" })
                m.SetShaderPassEnabled(p, true);
        }
        static void ApplyTexture(Material m, Texture2D tex)
        {
            // Resets tiling and offset, because a cloned scene material may carry its own values.
            foreach (string p in new[] { "_BaseMap", "_MainTex" })
                if (m.HasProperty(p)) { m.SetTexture(p, tex); m.SetTextureScale(p, Vector2.one); m.SetTextureOffset(p, Vector2.zero); }
            // A white tint leaves the palette colours unchanged.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            FloatIf(m, "_Smoothness", 0.25f);
            FloatIf(m, "_Metallic", 0f);
            // Emission is set to black and its keyword disabled, so any glow on a copied material
            // does not carry over.
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            m.DisableKeyword("_EMISSION");
            // Opaque runs last, so its blend and queue settings override anything set earlier.
            Opaque(m);
        }
        static Material BuildMaterial(Texture2D tex)
        {
            // Unlit mode skips scene copies entirely; otherwise a scene copy is preferred, then a
            // lit pipeline shader.
            Material m = ForceUnlit
                ? PipelineMaterial(true)
                : (CloneGameMaterial() ?? PipelineMaterial(false));
            // Checks the result from every path, including the scene-copy fallback, before the
            // material is renamed and textured.
            if (!CompatibleMaterial(m))
                throw new System.InvalidOperationException("Weapon material does not match active render pipeline.");
            m.name = "Weapons_Material";
            ApplyTexture(m, tex);
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }

        // Bullets/blasts: pipeline-selected unlit material tinted warm yellow.
        static Material BuildTracerMaterial()
        {
            // The tint is set after ApplyTexture, which forces white; doing it the other way round
            // would lose the yellow.
            var m = PipelineMaterial(true);
            m.name = "Weapons_Tracer";
            ApplyTexture(m, Texture2D.whiteTexture);
            var c = new Color(1.0f, 0.85f, 0.30f, 1.0f);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }

        // Exhaust puff: dark grey with low smoothness.
        static Material BuildSmokeMaterial()
        {
            // Prefers a scene copy even when ForceUnlit is set, unlike BuildMaterial.
            Material m = CloneGameMaterial() ?? PipelineMaterial(false);
            m.name = "Weapons_Smoke";
            ApplyTexture(m, Texture2D.whiteTexture);
            var c = new Color(0.18f, 0.18f, 0.19f, 1f);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            // Overrides the 0.25 smoothness that ApplyTexture set.
            FloatIf(m, "_Smoothness", 0.05f);
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }

        /// <summary>
        /// Switches to unlit weapon materials for good and rebuilds them in place. Renderers
        /// already holding _material pick up the new shader, and ConfigureRenderer then reapplies
        /// layer and shadow settings.
        /// </summary>
        public static void RepairView(List<WeaponInstance> weapons)
        {
            ForceUnlit = true;
            _refreshMaterials = true;
            Init();
            foreach (var w in weapons)
            {
                // Skips dead instances, so their renderers are left untouched.
                if (!w.IsAlive) continue;
                // The root's layer is read each time, so the fallback is worked out from the
                // physics layer and not from the child's current layer.
                if (w.Visual != null) ConfigureRenderer(w.Visual, w.Go.layer);
                if (w.LoadedRocketVisual != null) ConfigureRenderer(w.LoadedRocketVisual, w.Go.layer);
            }
            MelonLoader.MelonLogger.Msg("[Weapons] F8: reapplied opaque fallback rendering.");
        }
        public static void ConfigureRenderer(MeshRenderer renderer, int physicsLayer)
        {
            // Example: the camera mask covers only layers 2 and 3, and the physics layer is 5.
            // Layer 5 is culled, layer 0 is not in the mask either, so the loop picks 2. An empty
            // mask leaves 0.
            var tracked = WeaponsMod.GetCamera();
            int fallback = physicsLayer;
            // With no tracked camera, the physics layer is kept.
            if (tracked != null && (tracked.cullingMask & (1 << fallback)) == 0)
            {
                fallback = 0;
                if ((tracked.cullingMask & 1) == 0)
                {
                    for (int i = 0; i < 32; i++)
                        if ((tracked.cullingMask & (1 << i)) != 0) { fallback = i; break; }
                }
            }
            // Only the renderer's own object changes layer; the physics root keeps its layer.
            renderer.gameObject.layer = fallback;
            renderer.sharedMaterial = _material;
            renderer.enabled = true;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
            // Occlusion culling for dynamic objects is off and forced-off rendering is cleared, so
            // neither setting hides the weapon.
            renderer.allowOcclusionWhenDynamic = false;
            renderer.forceRenderingOff = false;
        }
        public static WeaponInstance Create(WeaponType type, Vector3 pos, Quaternion rot)
        {
            // Unknown types fall back to the bomb mesh and a zero muzzle, consistent with
            // CollisionBounds.
            Mesh mesh = type == WeaponType.AK47 ? _akMesh : type == WeaponType.Shotgun ? _shotgunMesh
                : type == WeaponType.RPG ? _rpgMesh : _bombMesh;
            Vector3 muzzle = type == WeaponType.AK47 ? AkMuzzle : type == WeaponType.Shotgun ? ShotgunMuzzle
                : type == WeaponType.RPG ? RpgMuzzle : Vector3.zero;
            var go = new GameObject("Weapon_" + type);
            // Kept inactive so every component is attached before the object goes live.
            go.SetActive(false);
            // Any failure destroys the half-built root and rethrows, so no partly built weapon is
            // left in the scene.
            try
            {
                go.transform.SetPositionAndRotation(pos, rot);
                // Scale is set only on the root; children keep unit scale and inherit it.
                go.transform.localScale = Vector3.one * Scale;
                var visualGo = new GameObject("Weapon_" + type + "_Visual");
                visualGo.transform.SetParent(go.transform, false);
                visualGo.transform.localPosition = Vector3.zero;
                visualGo.transform.localRotation = Quaternion.identity;
                visualGo.transform.localScale = Vector3.one;
                visualGo.AddComponent<MeshFilter>().sharedMesh = mesh;
                var visual = visualGo.AddComponent<MeshRenderer>();
                // Uses the root's layer as it is at this moment, before any setup has run.
                ConfigureRenderer(visual, go.layer);

                GameObject rocketGo = null; MeshRenderer rocketVisual = null;
                // Only the RPG gets a loaded-rocket child, placed at RpgMuzzle relative to the
                // root.
                if (type == WeaponType.RPG)
                {
                    rocketGo = new GameObject("Weapon_RPG_LoadedRocket");
                    rocketGo.transform.SetParent(go.transform, false);
                    rocketGo.transform.localPosition = RpgMuzzle;
                    rocketGo.transform.localRotation = Quaternion.identity;
                    rocketGo.transform.localScale = Vector3.one;
                    rocketGo.AddComponent<MeshFilter>().sharedMesh = _rpgRocketMesh;
                    rocketVisual = rocketGo.AddComponent<MeshRenderer>();
                    ConfigureRenderer(rocketVisual, go.layer);
                }
                // The collision bounds are in mesh-local space, which matches the visual child's
                // identity transform.
                var setup = InteractableSetup.Setup(go, CollisionBounds(type));
                // Renderer setup is repeated after each stage (setup, activation, finish), so the
                // final state uses go.layer as it stands after the last stage.
                ConfigureRenderer(visual, go.layer);
                if (rocketVisual != null) ConfigureRenderer(rocketVisual, go.layer);
                go.SetActive(true);
                InteractableSetup.FinishSetup(go, setup);
                ConfigureRenderer(visual, go.layer);
                if (rocketVisual != null) ConfigureRenderer(rocketVisual, go.layer);
                // Wakes the body so it starts simulating straight away.
                setup.Rigidbody.WakeUp();
                // The two check times are set 0.75 s and 0.5 s after creation.
                return new WeaponInstance
                {
                    Type = type, Go = go, Rb = setup.Rigidbody, Col = setup.Collider,
                    Interactable = setup.Interactable, MuzzleLocal = muzzle, Visual = visual,
                    LoadedRocketGo = rocketGo, LoadedRocketVisual = rocketVisual,
                    GrabSetupOK = setup.Configured, NativeData = setup.Data,
                    CheckAt = Time.time + 0.75f, NextRegistryCheck = Time.time + 0.5f,
                };
            }
            catch { Object.Destroy(go); throw; }
        }
    }
}
