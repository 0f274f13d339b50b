/*
 * Tests the hunting behavior: it freezes while watched, closes on the nearest player and strikes
 * within a reach and height gate. It loses interest when its prey hides, can't be reached or stays
 * in view past the focus time, and it rights itself after tipping over. Hunter turns off the
 * regular draw, puts the host at the origin facing +z and spawns one Mannequin at a chosen point.
 * Some tests run time forward and read its state, log and body position; others call private
 * methods by name through Call to check one rule at exact distances.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Mannequin.Tests
{
    public class HuntTests : World
    {
        private PlayerAvatar player;

        private MannequinAI Hunter(string settings, Vector3 at)
        {
            Settings("[Spawn]\nPoolWeight = 0\n" + settings);
            Load();
            player = Level();
            // The host faces +z, so a Mannequin spawned at positive z is in view and one at
            // negative z is behind.
            Stand(player, Vector3.zero, Vector3.forward);
            return Spawn(at);
        }

        [Fact]
        public void It_stays_still_while_watched_and_moves_after_the_grace_time()
        {
            var ai = Hunter("", new Vector3(0f, 0f, 10f));
            // At 2.5 s it is hunting, but in view it does not move for the next 3 s.
            Run(2.5f);
            var still = Body(ai).position;
            Run(3f);
            Assert.Equal(MannequinAI.State.Hunt, ai.state);
            Assert.Equal(still, Body(ai).position);

            // Once the host turns away it is still frozen after 0.25 s and has moved more than 0.5
            // m toward the host by 0.75 s, so the grace time ends between the two.
            Stand(player, Vector3.zero, Vector3.back);
            Run(0.25f);
            Assert.Equal(still, Body(ai).position);
            Run(0.5f);
            Assert.True(Body(ai).position.z < still.z - 0.5f);
        }

        [Fact]
        public void It_hunts_the_nearest_player_and_strikes_in_reach()
        {
            // It spawns 6 m behind the host, in reach of a short walk.
            var ai = Hunter("", new Vector3(0f, 0f, -6f));
            Run(2.1f);
            Assert.Contains("[Mannequin] Hunting Host", Log);
            RunUntil(() => ai.state == MannequinAI.State.Strike);
            // Within 0.2 s of entering Strike the left upper arm turns by more than 45 degrees.
            var arm = Joint(ai, "upperarm_l").localRotation;
            Run(0.2f);
            Assert.True(Quaternion.Angle(arm, Joint(ai, "upperarm_l").localRotation) > 45f);
            Run(0.3f);

            Assert.Contains("[Mannequin] Hunt -> Strike", Log);
            Assert.Contains("[Mannequin] Hit Host (70).", Log);
            // The default 70 damage takes the host from 100 to 30, tumbles them and pushes toward
            // +z, away from the Mannequin at negative z.
            Assert.Equal(30, player.playerHealth.health);
            Assert.True(player.tumble.isTumbling);
            Assert.True(player.impulse.z > 0f);
            Assert.Contains(Sound.Played, p => p.sound == Sounds.Blow);
            Run(1f);
            // With default settings a strike ends in Bored.
            Assert.Contains("[Mannequin] Strike -> Bored", Log);

            // Log keeps growing across Fresh, so the offset saved in earlier limits the count to
            // entries from the second scene.
            Fresh();
            int earlier = Log.Length;
            // Damage = 100 kills the host in one blow. BoredAfterHit = false keeps it in Hunt, so
            // it moves on to the guest and hits the host only once.
            ai = Hunter("[Attack]\nDamage = 100\n[Mannequin]\nBoredAfterHit = false\n", new Vector3(0f, 0f, -6f));
            var guest = Example.Host.AddPlayer("Guest", new Vector3(3f, 0f, -12f), false);
            Stand(guest, guest.transform.position, Vector3.back);
            RunUntil(() => player.deadSet);
            RunUntil(() => Log.Contains("[Mannequin] Hunting Guest"), 2f);
            Assert.Equal(1, Count(Log.Substring(earlier), "[Mannequin] Hit Host"));
            Assert.Equal(MannequinAI.State.Hunt, ai.state);
        }
    
        [Fact]
        public void A_player_who_steps_out_of_reach_is_missed_and_it_strikes_again_a_second_later()
        {
            var ai = Hunter("", new Vector3(0f, 0f, -6f));
            RunUntil(() => ai.state == MannequinAI.State.Strike);
            float struck = Time.time;
            // Stepping to z = +3 during the wind-up makes the blow miss: no damage, and a creak at
            // its body.
            Stand(player, new Vector3(0f, 0f, 3f), Vector3.forward);
            Run(0.5f);

            Assert.Equal(100, player.playerHealth.health);
            Assert.Contains(Sound.Played, p => p.sound == Sounds.Creak && p.position == Body(ai).position);
            // Back in reach, the next Strike starts no earlier than 1.2 s after the first one.
            Stand(player, Body(ai).position + new Vector3(0f, -0.5f, 1f), Vector3.forward);
            RunUntil(() => ai.state != MannequinAI.State.Strike);
            RunUntil(() => ai.state == MannequinAI.State.Strike);
            Assert.True(Time.time - struck >= 1.2f);
        }

        [Fact]
        public void Sight_range_shrinks_with_stance_walls_hide_and_arms_length_feels()
        {
            var ai = Hunter("", new Vector3(0f, 0f, -20f));
            var me = Body(ai).position;
            // Puts the host d metres along +z from the Mannequin, facing away from it, then asks
            // the private Perceives check.
            bool Perceives(float d, bool crouch = false, bool crawl = false)
            {
                Stand(player, new Vector3(me.x, 0f, me.z + d), Vector3.forward);
                player.isCrouching = crouch;
                player.isCrawling = crawl;
                return (bool)Call(ai, "Perceives", player);
            }
            // Standing range lies between 25 and 35 m, crouching between 14 and 16 m and crawling
            // between 7 and 8 m.
            Assert.True(Perceives(25f));
            Assert.False(Perceives(35f));
            Assert.True(Perceives(14f, crouch: true));
            Assert.False(Perceives(16f, crouch: true));
            Assert.True(Perceives(7f, crawl: true));
            Assert.False(Perceives(8f, crawl: true));

            // A wall 1 m ahead hides a standing host at 10 m. At 1.8 m it still senses a standing
            // host through the wall but not a crawling one.
            Wall(new Vector3(me.x, 1f, me.z + 1f));
            Assert.False(Perceives(10f));
            Assert.True(Perceives(1.8f));
            Assert.False(Perceives(1.8f, crawl: true));
        }

        /// <summary>
        /// Builds a 6 x 3 x 0.3 box collider on the given layer, wide and tall enough to cut the
        /// test lines.
        /// </summary>
        private static GameObject Wall(Vector3 at, string layer = "Default")
        {
            var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer(layer) };
            wall.transform.position = at;
            wall.AddComponent<BoxCollider>().size = new Vector3(6f, 3f, 0.3f);
            return wall;
        }

        /// <summary>
        /// Reach.Solid reports whether something solid lies between two points. Walls block. A free
        /// prop on the PhysGrabObject layer blocks at 6 kg but not at 2 kg, and stops blocking once
        /// it is held. Without its PhysGrabObject it stops blocking, but made kinematic it blocks
        /// again.
        /// </summary>
        [Fact]
        public void Walls_and_heavy_free_props_block_a_line_light_held_or_loose_ones_do_not()
        {
            Load();
            Vector3 a = new Vector3(0f, 1f, -3f), b = new Vector3(0f, 1f, 3f);
            Assert.False(Reach.Solid(a, b));
            var wall = Wall(Vector3.up);
            Assert.True(Reach.Solid(a, b));
            Object.DestroyImmediate(wall);

            var prop = Wall(Vector3.up, "PhysGrabObject");
            var rb = prop.AddComponent<Rigidbody>();
            var grab = prop.AddComponent<PhysGrabObject>();
            rb.mass = 2f;
            Assert.False(Reach.Solid(a, b));
            rb.mass = 6f;
            Assert.True(Reach.Solid(a, b));
            // The third argument names objects to skip, such as its own target's prop.
            Assert.False(Reach.Solid(a, b, o => o == grab));
            var holder = new GameObject("Beam").AddComponent<PhysGrabber>();
            holder.Grab(grab);
            Assert.False(Reach.Solid(a, b));
            Object.DestroyImmediate(grab);
            Assert.False(Reach.Solid(a, b));
            rb.isKinematic = true;
            Assert.True(Reach.Solid(a, b));
        }

        [Fact]
        public void The_strike_reaches_only_within_range_and_the_height_gate()
        {
            var ai = Hunter("", new Vector3(0f, 0f, -10f));
            var body = Body(ai).position;
            bool InReach(Vector3 offset)
            {
                player.transform.position = body + offset;
                // The reach distance passed in is 1.3.
                return (bool)Call(ai, "InReach", player, 1.3f);
            }
            // At 1 m ahead it is in reach and at 1.4 m it is not. At 1 m ahead, heights from 1 m
            // above to 0.5 m below pass, while 1.15 m above or 2.15 m below fail the height gate.
            Assert.True(InReach(new Vector3(0f, -0.5f, 1f)));
            Assert.False(InReach(new Vector3(0f, -0.5f, 1.4f)));
            Assert.True(InReach(new Vector3(0f, 1f, 1f)));
            Assert.False(InReach(new Vector3(0f, 1.15f, 1f)));
            Assert.False(InReach(new Vector3(0f, -2.15f, 1f)));
        }

        [Fact]
        public void Two_on_one_player_take_flank_slots_and_the_farther_of_a_close_pair_holds_back()
        {
            // Two Mannequins about 0.6 m apart are both aimed at the host. Their approach points
            // come out 1.2 m apart and each about 0.6 m from the host, which puts them on opposite
            // flanks.
            var a = Hunter("", new Vector3(-0.3f, 0f, -10f));
            var b = Spawn(new Vector3(0.3f, 0f, -10.5f));
            Set(a, "target", player);
            Set(b, "target", player);
            var pa = (Vector3)Call(a, "ApproachPoint", player.transform.position);
            var pb = (Vector3)Call(b, "ApproachPoint", player.transform.position);
            Assert.Equal(1.2f, Vector3.Distance(pa, pb), 2);
            Assert.InRange(Vector3.Distance(pa, player.transform.position), 0.58f, 0.62f);
            Assert.InRange(Vector3.Distance(pb, player.transform.position), 0.58f, 0.62f);

            // b starts 0.5 m farther from the host, so b is the one that holds back.
            Assert.False((bool)Call(a, "YieldToOther"));
            Assert.True((bool)Call(b, "YieldToOther"));
        }
    
        [Fact]
        public void A_hidden_prey_is_followed_to_its_last_spot_then_it_turns_bored_and_hunts_again()
        {
            // Short timings keep the lose, search and bored phases within a few seconds.
            var ai = Hunter("[Mannequin]\nLoseSightTime = 1\nSearchTime = 2\nBoredTime = 3\n", new Vector3(0f, 0f, -10f));
            Run(2.1f);
            Assert.Contains("[Mannequin] Hunting Host", Log);
            // Crawling 15 m away puts the host past the 7 to 8 m crawl range, so it is hidden.
            player.isCrawling = true;
            Stand(player, new Vector3(0f, 0f, 15f), Vector3.forward);
            RunUntil(() => ai.state == MannequinAI.State.Bored);

            Assert.Contains("[Mannequin] Lost Host (hidden): loses interest.", Log);
            var lost = Body(ai).position;
            // It walked from z = -10 to past z = -2, toward the last spot where it saw the host at
            // the origin.
            Assert.True(lost.z > -2f);
            // While bored it wanders more than 2 m, then returns to Hunt within the 3 s BoredTime
            // plus margin.
            Run(2f);
            Assert.True(Vector3.Distance(lost, Body(ai).position) > 2f);
            RunUntil(() => ai.state == MannequinAI.State.Hunt, 2f);
            Assert.Contains("[Mannequin] Bored -> Hunt", Log);
        }

        [Fact]
        public void Focus_time_caps_a_hunt_in_plain_view_and_an_unreachable_prey_bores_it()
        {
            // With FocusTime = 5 and the host watching from the start, it is still hunting 4.5 s
            // into the hunt and bored by 5.1 s.
            var ai = Hunter("[Mannequin]\nFocusTime = 5\n", new Vector3(0f, 0f, 10f));
            Run(2.1f);
            Assert.Contains("[Mannequin] Hunting Host", Log);
            Run(4.5f);
            Assert.Equal(MannequinAI.State.Hunt, ai.state);
            Run(0.6f);
            Assert.Equal(MannequinAI.State.Bored, ai.state);

            Fresh();
            int earlier = Log.Length;
            ai = Hunter("", new Vector3(0f, 0f, -6f));
            // A host 3 m up can't be reached, so it gives up within 8 s without dealing damage.
            Stand(player, new Vector3(0f, 3f, 0f), Vector3.forward);
            Run(2.1f);
            RunUntil(() => ai.state == MannequinAI.State.Bored, 8f);
            Assert.Contains("[Mannequin] Can't reach Host: loses interest.", Log);
            Assert.Equal(100, player.playerHealth.health);
        }

        [Fact]
        public void Tipped_over_for_two_and_a_half_seconds_it_stands_up()
        {
            var ai = Hunter("", new Vector3(0f, 0f, 10f));
            Run(1f);
            var body = Body(ai);
            var erb = body.GetComponent<EnemyRigidbody>();
            // Turning off position and rotation following for 10 s keeps the tipped pose from
            // being corrected by anything else.
            erb.DisableFollowPosition(10f, 1f);
            erb.DisableFollowRotation(10f, 1f);
            body.rotation = Quaternion.Euler(80f, 30f, 0f);
            var at = body.position;
            Run(2.4f);
            // At 2.4 s it is still tipped; by 2.6 s it is upright, keeps its 30-degree yaw and
            // sits 0.3 m higher.
            Assert.True(Vector3.Dot(body.up, Vector3.up) < 0.8f);
            Run(0.2f);

            Assert.True(Vector3.Dot(body.up, Vector3.up) > 0.999f);
            Assert.Equal(30f, body.rotation.eulerAngles.y, 1);
            Assert.Equal(at.y + 0.3f, body.position.y, 3);
        }

        [Fact]
        public void Walking_animates_the_joints_with_creaks_and_steps_and_stopping_winds_down()
        {
            var ai = Hunter("", new Vector3(0f, 0f, -12f));
            // Spawned behind the host, it walks, so the thigh joint turns and creak and step
            // sounds play.
            Run(2.5f);
            var thigh = Joint(ai, "thigh_l");
            var before = thigh.localRotation;
            Run(0.3f);
            Assert.True(Quaternion.Angle(before, thigh.localRotation) > 1f);
            Assert.Contains(Sound.Played, p => p.sound == Sounds.Creak);
            Assert.Contains(Sound.Played, p => p.sound == Sounds.Step);

            // When the host turns to face it, it plays the freeze sound and keeps the thigh pose
            // unchanged for the next second.
            Stand(player, Vector3.zero, Vector3.back);
            Run(0.3f);
            Assert.Contains(Sound.Played, p => p.sound == Sounds.Freeze);
            var held = thigh.localRotation;
            Run(1f);
            Assert.Equal(held, thigh.localRotation);

            // Damage plays the hurt sound. The creak set holds four clips, and the first one is
            // 0.25 s long.
            ai.GetComponent<EnemyHealth>().Hurt(10, Vector3.forward);
            Assert.Contains(Sound.Played, p => p.sound == Sounds.Hurt);
            Assert.Equal(0.25f, Sounds.Creak.Sounds[0].length, 4);
            Assert.Equal(4, Sounds.Creak.Sounds.Length);
        }
    }
}
