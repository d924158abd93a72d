// Stand-in for Photon PUN: views with an id given when they are made, RPCs to All (run here and sent)
// or Others (sent only), an outbox of sent calls that a host reads, and Deliver, which runs a call on
// a view by id as if it came from a given sender. Single player unless the host says otherwise.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public Player(int actorNumber) { ActorNumber = actorNumber; }
        public bool IsMasterClient => Pun.PhotonNetwork.MasterClient?.ActorNumber == ActorNumber;
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public enum RpcTarget { All, Others }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Player Sender;
    }

    public static class PhotonNetwork
    {
        public struct SentCall { public int ViewID; public string Method; public RpcTarget Target; public object[] Args; }
        /// <summary>The calls this client sent, in order.</summary>
        public static readonly List<SentCall> Outbox = new List<SentCall>();
        public static Player LocalPlayer { get; set; } = new Player(1);
        public static Player MasterClient { get; set; } = LocalPlayer;
        public static bool IsMasterClient => MasterClient?.ActorNumber == LocalPlayer.ActorNumber;

        public static void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);

        /// <summary>Runs a call that arrived from sender on the view with this id.</summary>
        public static void Deliver(int viewId, string method, Player sender, params object[] args) =>
            PhotonView.Find(viewId).Invoke(method, sender, args);
    }

    public class PhotonView : Behaviour
    {
        static int nextId = 1;
        public int ViewID { get; private set; } = nextId++;
        internal override void Cloned() { base.Cloned(); ViewID = nextId++; }

        public static PhotonView Find(int viewId) => Engine.All<PhotonView>().FirstOrDefault(v => v.ViewID == viewId);

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.Outbox.Add(new PhotonNetwork.SentCall { ViewID = ViewID, Method = methodName, Target = target, Args = parameters });
            if (target == RpcTarget.All)
                Invoke(methodName, PhotonNetwork.LocalPlayer, parameters);
        }

        internal void Invoke(string methodName, Player sender, object[] args)
        {
            var info = new PhotonMessageInfo { Sender = sender };
            foreach (var c in GetComponents<MonoBehaviour>())
            {
                var m = c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(x => x.Name == methodName && x.GetCustomAttribute<PunRPC>() != null);
                if (m == null) continue;
                var ps = m.GetParameters();
                var call = args.Concat(ps.Length > args.Length && ps[args.Length].ParameterType == typeof(PhotonMessageInfo) ? new object[] { info } : new object[0]).ToArray();
                m.Invoke(c, call);
            }
        }
    }
}
