/*
 * Turns a copy of the game's valuable-thrower enemy prefab into a bare shell for a new enemy. Make
 * clones the prefab under Plugin.Holder, removes its behaviour, animator and shown children,
 * renames and configures it, and keeps references to its main parts. Make throws if the expected
 * children or the capsule collider are not found. Body and ParticleColors work on the fields Make
 * fills, and Body also needs the "Center of Mass" object that Make creates.
 */
using System;
using UnityEngine;

namespace Mannequin
{
    /// <summary>The Rugrat prefab stripped down to a quiet, material-free version of itself.</summary>
    struct Shell
    {
        public GameObject Prefab;
        public Transform Enable, Controller, Rigidbody, Visuals;
        public Transform VisionT, Particles;
        public EnemyParent Parent;
        public Enemy Enemy;
        public EnemyHealth Health;
        public EnemyRigidbody Erb;
        public CapsuleCollider Capsule;

        public const float RigidbodyHeight = 0.5f;

        /// <summary>Strips the Rugrat down to a quiet shell</summary>
        public static Shell Make(string enemyName)
        {
            var prefab = Resource.Load<GameObject>("Enemies/Enemy - Valuable Thrower");
            if (prefab == null) throw new Exception("Vanilla prefab 'Enemies/Enemy - Valuable Thrower' not found");
            var s = new Shell();
            // Changes are made to a clone held under Plugin.Holder, so the loaded prefab asset
            // itself is left as it is.
            s.Prefab = UnityEngine.Object.Instantiate(prefab, Plugin.Holder.transform);
            s.Prefab.name = "Enemy - " + enemyName;
            s.Enable = s.Prefab.transform.Find("Enable");
            s.Controller = s.Enable.Find("Controller");
            s.Rigidbody = s.Enable.Find("Rigidbody");
            s.Visuals = s.Enable.Find("Visuals");
            if (s.Controller == null || s.Rigidbody == null || s.Visuals == null) throw new Exception("Unexpected Rugrat hierarchy (game update?)");

            // remove the Rugrat's own behaviour and animation
            Kill(s.Controller.GetComponent<EnemyValuableThrower>());
            Kill(s.Visuals.GetComponent<EnemyValuableThrowerAnim>());
            Kill(s.Visuals.GetComponent<Animator>());

            // visuals: keep the vision point, remove everything else shown on the Rugrat
            s.VisionT = s.Visuals.Find("Vision Transform");
            var kill = new System.Collections.Generic.List<GameObject>();
            // Children are gathered first and destroyed afterwards, because destroying them while
            // looping over the transform would change what is being looped over.
            foreach (Transform c in s.Visuals) if (c != s.VisionT) kill.Add(c.gameObject);
            var env = s.Prefab.transform.Find("Plane"); // level test environment
            if (env) kill.Add(env.gameObject);
            // DestroyImmediate removes the objects at once, so they are gone before this shell is
            // set up any further.
            foreach (var go in kill) UnityEngine.Object.DestroyImmediate(go);

            s.Parent = s.Prefab.GetComponent<EnemyParent>();
            s.Parent.enemyName = enemyName;
            s.Parent.enemyNameLocalized = null;
            // Config values 1 to 3 map to enum values 0 to 2; for example 2 gives 1, 0 or below
            // gives 0, and 5 gives 2.
            s.Parent.difficulty = (EnemyParent.Difficulty)Mathf.Clamp(Plugin.CfgDifficulty.Value - 1, 0, 2);
            s.Enemy = s.Controller.GetComponent<Enemy>();
            s.Health = s.Controller.GetComponent<EnemyHealth>();
            s.Health.spawnValuable = true; // killing it leaves treasure, like vanilla
            s.Erb = s.Rigidbody.GetComponent<EnemyRigidbody>();

            // collider: one capsule, resized by Body
            var col = s.Rigidbody.Find("Collider");
            if (col)
            {
                // The collider transform is reset so that the values Body sets on the capsule are
                // taken directly in the rigidbody's local space.
                col.localScale = Vector3.one;
                col.localPosition = Vector3.zero;
                col.localRotation = Quaternion.identity;
                s.Capsule = col.GetComponent<CapsuleCollider>();
            }
            if (!s.Capsule) throw new Exception("Rugrat collider is not a capsule (game update?)");

            // Body later finds this object by name to place the centre of mass.
            var com = new GameObject("Center of Mass");
            com.transform.SetParent(s.Rigidbody, false);
            s.Particles = s.Prefab.transform.Find("Particles");
            return s;
        }

        /// <summary>Capsule resized to a body's bottom/top/girth (rigidbody-local Y)</summary>
        public void Body(float radius, float bottom, float top, float comY)
        {
            // A height of at least the diameter plus 0.01 keeps the capsule from becoming a
            // sphere. For example, radius 0.3 with bottom 0.2 and top 0.5 gives a height of 0.61.
            float height = Mathf.Max(top - bottom, radius * 2f + 0.01f);
            // bottom and top are measured from a point RigidbodyHeight below the Rigidbody
            // transform, so the capsule sits at their midpoint minus 0.5. For example, 0.2 and 1.6
            // place it at 0.4.
            Capsule.transform.localPosition = new Vector3(0f, (bottom + top) * 0.5f - RigidbodyHeight, 0f);
            Capsule.direction = 1; // Y
            Capsule.radius = radius;
            Capsule.height = height;
            Capsule.center = Vector3.zero;
            // The centre-of-mass height is shifted by the same 0.5 offset as the capsule.
            Rigidbody.Find("Center of Mass").localPosition = new Vector3(0f, comY - RigidbodyHeight, 0f);
        }

        /// <summary>Recolor the Rugrat's particles</summary>
        public void ParticleColors(Color a, Color b)
        {
            if (!Particles) return;
            foreach (var ps in Particles.GetComponentsInChildren<ParticleSystem>(true))
            {
                // main is a handle onto the particle system, so setting startColor on it changes
                // the live system.
                var main = ps.main;
                main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            }
        }

        static void Kill(Component c) { if (c != null) UnityEngine.Object.DestroyImmediate(c); }
    }
}
