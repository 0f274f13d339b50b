/*
 * Tests multiplayer sync over Photon. The host sends MannequinStateRPC to others with state,
 * target view ID and broken-limb count, and MannequinEventRPC to everyone for effects such as the
 * limb crack. A client applies what it receives from the master and sends nothing on. Multiplayer
 * sets gameMode to 1 before Level so the multiplayer path is taken. Deliver replays a message onto
 * a Mannequin's PhotonView as if HostPeer, the master client, had sent it.
 */
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace Mannequin.Tests
{
    public class NetworkTests : World
    {
        /// <summary>
        /// Messages count only from the master client; the test that uses a bare Player sender
        /// shows others are ignored.
        /// </summary>
        private static readonly Player HostPeer = new Player { IsMasterClient = true, ActorNumber = 1 };
        private PlayerAvatar player;

        private MannequinAI Multiplayer()
        {
            Settings("[Spawn]\nPoolWeight = 0\n");
            Load();
            GameManager.gameMode = 1;
            player = Level();
            Stand(player, Vector3.zero, Vector3.forward);
            return Spawn(new Vector3(0f, 0f, -8f));
        }

        private static void Deliver(MannequinAI to, string method, params object[] args) =>
            PhotonNetwork.Receive(to.GetComponent<PhotonView>(), method, args, HostPeer);

        [Fact]
        public void The_host_sends_state_and_events_and_a_client_applies_them_without_sending_on()
        {
            var host = Multiplayer();
            Run(2.5f);
            Hit(host, Prop(3f), 5f);
            var states = PhotonNetwork.Sent.Where(m => m.method == "MannequinStateRPC").ToList();
            Assert.All(states, m => Assert.Equal(RpcTarget.Others, m.target));
            // After one heavy hit the last state says Hunt, targeting the host's view, with one
            // limb broken.
            Assert.Equal(new object[] { (int)MannequinAI.State.Hunt, player.photonView.ViewID, 1 }, states.Last().args);
            // The single event message is the limb break, sent to All so the host also plays the
            // crack.
            var limb = PhotonNetwork.Sent.Single(m => m.method == "MannequinEventRPC");
            Assert.Equal(RpcTarget.All, limb.target);
            Assert.Contains(Sound.Played, p => p.sound == Sounds.Crack);

            // Spawned after IsMasterClient is cleared, this copy acts as a client. Sent is emptied
            // so that anything the client sends would show.
            PhotonNetwork.IsMasterClient = false;
            var client = Spawn(new Vector3(5f, 0f, -8f));
            PhotonNetwork.Sent.Clear();
            foreach (var m in states) Deliver(client, m.method, m.args);
            Deliver(client, limb.method, limb.args);
            Assert.Equal(MannequinAI.State.Hunt, client.state);
            Assert.False(Joint(client, "upperarm_l").gameObject.activeSelf);

            var arm = Joint(client, "upperarm_r").localRotation;
            Deliver(client, "MannequinStateRPC", (int)MannequinAI.State.Strike, player.photonView.ViewID, 1);
            Run(0.2f);
            Assert.Equal(MannequinAI.State.Strike, client.state);
            Assert.True(Quaternion.Angle(arm, Joint(client, "upperarm_r").localRotation) > 45f);
            Assert.Empty(PhotonNetwork.Sent);
        }

        [Fact]
        public void A_client_drops_each_limb_once_and_no_more_than_three_and_ignores_other_senders()
        {
            var ai = Multiplayer();
            PhotonNetwork.IsMasterClient = false;
            // The third value is the broken-limb count. Repeating 1 drops one limb only; 9 stops
            // at three, with the head gone.
            Deliver(ai, "MannequinStateRPC", (int)MannequinAI.State.Hunt, -1, 1);
            Deliver(ai, "MannequinStateRPC", (int)MannequinAI.State.Hunt, -1, 1);
            Assert.Single(Engine.Find("Mannequin Limb"));
            Deliver(ai, "MannequinStateRPC", (int)MannequinAI.State.Hunt, -1, 9);
            Assert.Equal(3, Engine.Find("Mannequin Limb").Length);
            Assert.False(Joint(ai, "head").gameObject.activeSelf);

            // A sender that is not the master is ignored: state and limbs stay as they were.
            PhotonNetwork.Receive(ai.GetComponent<PhotonView>(), "MannequinStateRPC", new object[] { (int)MannequinAI.State.Bored, -1, 0 }, new Player());
            Assert.Equal(MannequinAI.State.Hunt, ai.state);
            Assert.False(Joint(ai, "head").gameObject.activeSelf);
        }

        [Fact]
        public void In_single_player_nothing_is_sent_and_events_run_directly()
        {
            // gameMode is left at single player, so the crack plays locally and nothing is sent.
            Settings("[Spawn]\nPoolWeight = 0\n");
            Load();
            Level();
            var ai = Spawn(new Vector3(0f, 0f, 8f));
            Run(2.5f);
            Hit(ai, Prop(3f), 5f);
            Assert.Contains(Sound.Played, p => p.sound == Sounds.Crack);
            Assert.Empty(PhotonNetwork.Sent);
        }
    }
}
