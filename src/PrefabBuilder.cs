using System;
using System.Collections.Generic;
using REPOLib.Modules;
using UnityEngine;

namespace Mannequin
{
    // Builds the mannequin's NetworkPrefab at runtime from the embedded mannequin.mesh
    // (exported from Blender by tools/export_mannequin.py): a Shell stands it up,
    // then the missing pieces are added by hand.
    internal static class PrefabBuilder
    {
        // Kit material slots (must match tools/export_mannequin.py):
        internal const int M_WOOD = 0;
        /// <summary>
        /// These slots are indices into Kit.Materials. The array built below must keep this order:
        /// Wood 0, Brass 1, Dark 2, Tape 3, Pin 4, Cloth 5.
        /// </summary>
        internal const int M_BRASS = 1;
        internal const int M_DARK = 2;
        internal const int M_TAPE = 3;
        internal const int M_PIN = 4;
        internal const int M_CLOTH = 5;

        /// <summary>
        /// Stays null until Build runs.
        /// </summary>
        internal static Dictionary<string, Part> Parts;

        public static GameObject Build()
        {
            var shell = Shell.Make("Mannequin");

            // CollectSounds catches its own exceptions. If one sound fails, the sounds made before
            // it are kept, the rest stay null, and the build goes on.
            CollectSounds();

            // Spawning
            shell.Parent.SpawnedTimeMin = 240f;
            shell.Parent.SpawnedTimeMax = 360f;
            shell.Parent.DespawnedTimeMin = 60f;
            shell.Parent.DespawnedTimeMax = 120f;
            shell.Enemy.Type = EnemyType.Medium;

            // Health
            shell.Health.health = Plugin.CfgHealth.Value;
            shell.Health.objectHurtStun = false;

            // Grabbing: any grab held for a moment stuns, with no force needed, and the grab
            // neither moves nor turns the body.
            shell.Erb.grabStun = true;
            shell.Erb.grabPositionStrength = 0f;
            shell.Erb.grabRotationStrength = 0f;
            var force = ScriptableObject.CreateInstance<GrabForce>();
            force.amount = 0f;
            shell.Erb.grabForceNeeded = force;
            shell.Erb.grabTimeNeeded = 0.15f;
            // Both config values are read when Build runs and copied into the prefab.
            shell.Erb.grabTimeMax = Plugin.CfgHoldTime.Value;
            shell.Erb.positionSpeedIdle = 7f;
            shell.Erb.positionSpeedChase = 7f;
            shell.Erb.distanceWarpIdle = 1.5f;
            shell.Erb.distanceWarpChase = 1.5f;
            shell.Erb.rotationSpeedIdle = 1.2f;
            shell.Erb.rotationSpeedChase = 1.2f;

            // Body
            shell.Body(0.22f, 0f, 1.7f, 0.95f);
            shell.ParticleColors(new Color(0.72f, 0.52f, 0.32f), new Color(0.42f, 0.27f, 0.15f));

            // Model: parts pivoted at the joints
            Parts = Kit.LoadMeshes(Resource.Embedded("Mannequin.mannequin.mesh"));
            Kit.Materials = new[]
            {
                Kit.Mat("Wood", 0.5f),
                Kit.Mat("Brass", 0.75f, 0.9f),
                Kit.Mat("Dark", 0.30f),
                Kit.Mat("Tape", 0.45f),
                Kit.Mat("Pin", 0.7f, 0.5f),
                Kit.Mat("Cloth", 0.05f),
            };
            var root = new GameObject("MannequinModel").transform;
            root.SetParent(shell.Visuals, false);
            // The exported mesh is in model space with the feet at y = 0; the visuals root hangs
            // 0.5 m above the body's root, hence the counter-offset.
            root.localPosition = new Vector3(0f, -Shell.RigidbodyHeight, 0f);
            Kit.Build(root, Parts);

            // Health effects act on the jointed model.
            shell.Health.meshParent = root;

            // Vision point
            if (shell.VisionT)
            {
                shell.VisionT.localPosition = new Vector3(0f, 1.12f, 0.1f);
                shell.VisionT.localRotation = Quaternion.identity;
            }

            // Brain, and the ways it is hurt
            shell.Controller.gameObject.AddComponent<MannequinAI>();
            // The AI goes on the controller object, but HeavyImpact goes on the rigidbody's
            // object, where the collisions happen.
            shell.Rigidbody.gameObject.AddComponent<HeavyImpact>();

            return shell.Prefab;
        }

        private static void CollectSounds()
        {
            try
            {
                Sounds.Creak = Snd.Make("Creak", 0.75f, 1f, 0.12f, "creak_1", "creak_2", "creak_3", "creak_4");
                Sounds.Freeze = Snd.Make("Freeze", 0.55f, 1f, 0.08f, "freeze_1", "freeze_2");
                Sounds.Step = Snd.Make("Step", 0.45f, 1f, 0.15f, "step_1", "step_2");
                Sounds.Swing = Snd.Make("Swing", 0.8f, 1f, 0.08f, "swing");
                Sounds.Blow = Snd.Make("Blow", 1f, 1f, 0.06f, "blow");
                Sounds.Crack = Snd.Make("Crack", 1f, 1f, 0.08f, "crack");
                Sounds.Collapse = Snd.Make("Collapse", 1f, 1f, 0f, "collapse");
                Sounds.Hurt = Snd.Make("Hurt", 0.8f, 1f, 0.1f, "knock");
                // The spawn sound reuses the last creak clip.
                Sounds.Spawn = Snd.Make("Spawn", 0.6f, 1f, 0f, "creak_4");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Could not prepare sounds: {e.Message}"); }
        }
    }

    internal struct Part
    {
        public Mesh Mesh;
        public int[] MatIds;
    }

    internal static class Sounds
    {
        public static Sound Creak, Freeze, Step, Swing, Blow, Crack, Collapse, Hurt, Spawn;
    }
}
