/*
 * Tests how the Mannequin takes damage. Heavy prop hits and beam slams each break one limb, in the
 * order left upper arm, right upper arm, head, until the configured hit count kills it. Light,
 * slow, player and enemy colliders are ignored. On death it collapses, scatters its pieces and
 * despawns, while its orb spot follows the body or a pit rim. Every test starts from Standing,
 * which leaves only the one Mannequin spawned here and runs past its spawn phase before any hit
 * lands.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace Mannequin.Tests
{
    public class DamageTests : World
    {
        /// <summary>
        /// Set by Standing; the slam test later puts a collider on it to check that hitting the
        /// player is not a slam.
        /// </summary>
        private PlayerAvatar player;

        private MannequinAI Standing(string settings = "")
        {
            // PoolWeight = 0 keeps the regular draw from adding a second Mannequin. Extra settings
            // are appended after the Spawn section, so they must open with their own section
            // header.
            Settings("[Spawn]\nPoolWeight = 0\n" + settings);
            Load();
            player = Level();
            // The player stands at z = -19 and faces -z, while the Mannequin spawns at z = +5,
            // behind the player.
            Stand(player, new Vector3(0f, 0f, -19f), Vector3.back);
            var ai = Spawn(new Vector3(0f, 0f, 5f));
            // 2.1 s is just past the two-second Spawn state, so hits from here on count.
            Run(2.1f);
            return ai;
        }

        /// <summary>
        /// A broken limb is hidden by deactivating its joint, so activeSelf tells whether the limb
        /// is still attached.
        /// </summary>
        private static bool Shown(MannequinAI ai, string limb) => Joint(ai, limb).gameObject.activeSelf;
        /// <summary>
        /// Each broken limb, and each piece scattered on death, appears as an object named
        /// "Mannequin Limb".
        /// </summary>
        private static int Pieces() => Engine.Find("Mannequin Limb").Length;

        [Fact]
        public void Heavy_hits_break_the_arms_then_the_head_and_the_last_one_kills()
        {
            var ai = Standing();
            var crate = Prop(3f);
            // 3 kg at 5 m/s counts as heavy. With the default of three hits, the first one drops
            // the left arm as one physics piece and logs 1/3.
            Hit(ai, crate, 5f);

            Assert.False(Shown(ai, "upperarm_l"));
            Assert.True(Shown(ai, "upperarm_r"));
            Assert.Contains("[Mannequin] Heavy hit by Crate (3.0 kg at 5.0 m/s): 1/3.", Log);
            Assert.Contains(Sound.Played, p => p.sound == Sounds.Crack);
            Assert.Equal(1, Pieces());
            Assert.NotNull(Engine.Find("Mannequin Limb")[0].GetComponent<Rigidbody>());
            // The 0.7 s gap matters: two hits delivered without a pause count only once.
            Run(0.7f);
            Hit(ai, crate, 5f);
            Assert.False(Shown(ai, "upperarm_r"));
            Run(0.7f);
            // The third hit reaches 3/3 and kills, instead of dropping the head.
            Hit(ai, crate, 5f);

            Assert.True(ai.GetComponent<EnemyHealth>().dead);
            Assert.Contains("3/3.", Log);
            // The scattered piece is gone after 25 s.
            Run(25f);
            Assert.Equal(0, Pieces());
        }

        [Fact]
        public void With_five_hits_to_break_three_limbs_drop_and_the_fifth_hit_kills()
        {
            var ai = Standing("[Counterplay]\nHeavyHitsToBreak = 5\n");
            var crate = Prop(3f);
            // With five hits to break, hits 1 to 3 drop both arms and the head and hit 4 only
            // counts up, since no more than three limbs can drop. Hit 5 kills.
            for (int i = 1; i <= 4; i++) { Hit(ai, crate, 5f); Run(0.7f); Assert.Contains(i + "/5.", Log); }
            Assert.False(Shown(ai, "head"));
            Assert.Equal(3, Pieces());
            Assert.False(ai.GetComponent<EnemyHealth>().dead);
            Hit(ai, crate, 5f);
            Assert.Contains("5/5.", Log);
            Assert.True(ai.GetComponent<EnemyHealth>().dead);
        }

        [Fact]
        public void Light_slow_players_and_enemies_do_nothing_and_hits_count_once_and_not_in_spawn()
        {
            var ai = Standing();
            // These four hits set bounds on the thresholds. 1.5 kg at 10 m/s is too light and 3 kg
            // at 3.5 m/s is too slow. An 80 kg player body and another Mannequin's 5 kg body are
            // ignored whatever their mass.
            Hit(ai, Prop(1.5f), 10f);
            Hit(ai, Prop(3f), 3.5f);
            var avatar = Prop(80f, "Player body");
            avatar.gameObject.AddComponent<PlayerAvatar>();
            Hit(ai, avatar, 10f);
            var other = Body(Spawn(new Vector3(0f, 0f, 20f)));
            other.GetComponent<Rigidbody>().mass = 5f;
            Hit(ai, other.GetComponentInChildren<Collider>(), 10f);
            Assert.DoesNotContain("Heavy hit", Log);

            // Two hits in the same instant log only one heavy hit.
            Hit(ai, Prop(3f), 5f);
            Hit(ai, Prop(3f), 5f);
            Assert.Equal(1, Count(Log, "Heavy hit"));

            // DebugBring puts it back into its Spawn state, so a heavy hit 0.7 s later is still
            // ignored even though the arm is showing again.
            Joint(ai, "upperarm_l").gameObject.SetActive(true);
            ai.DebugBring(Body(ai).position);
            Run(0.7f);
            Hit(ai, Prop(3f), 5f);
            Assert.Equal(1, Count(Log, "Heavy hit"));
        }

        [Fact]
        public void The_beam_holds_it_still_and_slams_break_a_limb_while_held_or_just_thrown()
        {
            var ai = Standing();
            var wall = new GameObject("Wall").AddComponent<BoxCollider>();
            var beam = new GameObject("Beam").AddComponent<PhysGrabber>();
            // A 20 m/s wall contact that is neither held nor thrown is not a slam.
            Hit(ai, wall, 20f);
            Assert.DoesNotContain("Slammed", Log);

            // While the beam holds it, its body stays exactly where it was grabbed.
            beam.Grab(Body(ai).GetComponent<PhysGrabObject>());
            var held = Body(ai).position;
            Run(2f);
            Assert.Equal(held, Body(ai).position);
            // The slam threshold lies between 5 and 7 m/s; the default SlamSpeed of 6 is restored
            // further down.
            Hit(ai, wall, 5f);
            Assert.DoesNotContain("Slammed", Log);
            Hit(ai, wall, 7f);
            Assert.Contains("[Mannequin] Slammed at 7.0 m/s: 1/3.", Log);
            Assert.False(Shown(ai, "upperarm_l"));

            // 0.8 s after release it still counts as just thrown and stays in place. At 1.6 s a
            // slam no longer breaks the head, and by 2.6 s it moves again.
            beam.ReleaseObject(0, 1f);
            Run(0.8f);
            Hit(ai, wall, 7f);
            Assert.False(Shown(ai, "upperarm_r"));
            Assert.Equal(held, Body(ai).position);
            Run(0.8f);
            Hit(ai, wall, 7f);
            Assert.True(Shown(ai, "head"));
            Run(1f);
            Assert.NotEqual(held, Body(ai).position);

            // SlamSpeed is static, so it is put back to 6 afterwards. At 0 even a 20 m/s held slam
            // breaks nothing.
            HeavyImpact.SlamSpeed = 0f;
            beam.Grab(Body(ai).GetComponent<PhysGrabObject>());
            Run(0.1f);
            Hit(ai, wall, 20f);
            Assert.True(Shown(ai, "head"));
            HeavyImpact.SlamSpeed = 6f;
            Hit(ai, player.gameObject.AddComponent<BoxCollider>(), 20f);
            Assert.True(Shown(ai, "head"));
        }

        [Fact]
        public void On_death_it_collapses_scatters_and_is_despawned_with_the_orb_spot_at_the_body()
        {
            var ai = Standing();
            var enemy = ai.GetComponent<Enemy>();
            Run(0.2f);
            // While alive, the orb spot is kept on the body within 0.2 s.
            Assert.Equal(Body(ai).position, enemy.CustomValuableSpawnTransform.position);
            // 1000 damage is enough to kill from full health.
            ai.GetComponent<EnemyHealth>().Hurt(1000, Vector3.forward);

            Assert.Contains(Sound.Played, p => p.sound == Sounds.Collapse);
            Assert.All(ai.GetComponentInParent<EnemyParent>().GetComponentsInChildren<ParticleSystem>(true), ps => Assert.True(ps.isPlaying));
            // Death scatters five pieces, starts every particle system in the enemy and despawns
            // it.
            Assert.Equal(5, Pieces());
            Assert.False(ai.GetComponentInParent<EnemyParent>().Spawned);
            Assert.False(ai.gameObject.activeInHierarchy);
        }

        [Fact]
        public void Over_a_pit_the_orb_spot_sits_on_the_rim_and_is_kept_at_death()
        {
            var ai = Standing();
            var enemy = ai.GetComponent<Enemy>();
            // The floors leave a gap from z = 0 to z = 3. The body is held over the floor at z =
            // -1, then moved low over the gap at z = 1.5, and the spot is kept on the floor side
            // at (0, 0.6, -1.2).
            NavMesh.Clear();
            NavMesh.AddFloor(-20f, -20f, 20f, 0f);
            NavMesh.AddFloor(-20f, 3f, 20f, 20f);
            new GameObject("Beam").AddComponent<PhysGrabber>().Grab(Body(ai).GetComponent<PhysGrabObject>());
            Body(ai).position = new Vector3(0f, 0.5f, -1f);
            Run(0.2f);
            Body(ai).position = new Vector3(0f, 0.3f, 1.5f);
            Run(0.2f);
            Assert.Equal(new Vector3(0f, 0.6f, -1.2f), enemy.CustomValuableSpawnTransform.position);

            // Raised to 2 m over the gap, the spot follows the body again; only a low body over
            // the pit pins it to the rim.
            Body(ai).position = new Vector3(0f, 2f, 1.5f);
            Run(0.2f);
            Assert.Equal(Body(ai).position, enemy.CustomValuableSpawnTransform.position);
            Body(ai).position = new Vector3(0f, 0.3f, 1.5f);
            Run(0.2f);
            // Killed low over the pit, it keeps the rim spot and logs it.
            ai.GetComponent<EnemyHealth>().Hurt(1000, Vector3.forward);
            Assert.Contains("[Mannequin] Killed over a pit: its orb appears on the edge, at (0.0, 0.6, -1.2)", Log);
            Assert.Equal(new Vector3(0f, 0.6f, -1.2f), enemy.CustomValuableSpawnTransform.position);
        }

        [Fact]
        public void An_orb_spot_that_something_else_set_is_left_alone()
        {
            var ai = Standing();
            var enemy = ai.GetComponent<Enemy>();
            var theirs = new GameObject("Their spot").transform;
            // A spot that another component assigned is neither replaced nor moved, and this is
            // logged only once over 0.5 s.
            enemy.CustomValuableSpawnTransform = theirs;
            Run(0.5f);
            Assert.Same(theirs, enemy.CustomValuableSpawnTransform);
            Assert.Equal(Vector3.zero, theirs.position);
            Assert.Equal(1, Count(Log, "[Mannequin] Orb spot already set by something else: left alone."));
        }
    }
}
