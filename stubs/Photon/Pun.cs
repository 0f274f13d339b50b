// Stand-in for Photon PUN, written for this project from what the plug-in calls: there is one peer
// here, so an RPC runs the [PunRPC] method on this peer when its target includes it, and what it
// sends to the other peers is kept in PhotonNetwork.Sent for the host (a test) to read or deliver.
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public bool IsMasterClient;
        public int ActorNumber;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Player Sender;
        public PhotonView photonView;
    }

    public static class PhotonNetwork
    {
        // Whether this peer is the host; the host program (or a test) picks.
        public static bool IsMasterClient = true;
        public static Player LocalPlayer => new Player { IsMasterClient = IsMasterClient, ActorNumber = IsMasterClient ? 1 : 2 };
        // RPCs sent to the other peers: the view, the method, the target and the arguments.
        public static readonly List<(PhotonView view, string method, RpcTarget target, object[] args)> Sent = new List<(PhotonView, string, RpcTarget, object[])>();

        // An RPC that another peer sent arrives here.
        public static void Receive(PhotonView view, string method, object[] args, Player sender) => view.Invoke(method, args, sender);
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        private static int nextId = 1;
        public int ViewID;

        private void Awake() { if (ViewID == 0) ViewID = nextId++; views[ViewID] = this; }
        private void OnDestroy() { views.Remove(ViewID); }

        public static PhotonView Find(int viewId) => views.TryGetValue(viewId, out var v) && v ? v : null;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool toAll = target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.AllViaServer || target == RpcTarget.AllBufferedViaServer;
            bool toMe = toAll || target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient;
            if (!(target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient)) PhotonNetwork.Sent.Add((this, methodName, target, parameters));
            if (toMe) Invoke(methodName, parameters, PhotonNetwork.LocalPlayer);
        }

        internal void Invoke(string methodName, object[] args, Player sender)
        {
            foreach (var c in GetComponents<MonoBehaviour>())
                for (var t = c.GetType(); t != null; t = t.BaseType)
                    foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != methodName || m.GetCustomAttribute<PunRPC>() == null) continue;
                        var ps = m.GetParameters();
                        var call = new object[ps.Length];
                        for (int i = 0; i < ps.Length; i++)
                            call[i] = i < args.Length ? args[i]
                                : ps[i].ParameterType == typeof(PhotonMessageInfo) ? new PhotonMessageInfo { Sender = sender, photonView = this }
                                : ps[i].DefaultValue;
                        m.Invoke(c, call);
                        return;
                    }
        }
    }
}
