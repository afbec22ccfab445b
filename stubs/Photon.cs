// Stand-in for Photon PUN 2 (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon). There is no
// server: what would go to the other players is printed, and the host delivers the room's events.
using System;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }

    public class EventData
    {
        public byte Code;
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        /// <summary>The room delivers an event to this client.</summary>
        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public static class PhotonNetwork
    {
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            Debug.Log($"[Photon] event {eventCode} raised to {raiseEventOptions.Receivers}");
            return true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private static int _lastId;
        public int ViewID;

        private void Awake()
        {
            if (ViewID == 0) ViewID = ++_lastId;
        }

        /// <summary>Runs the [PunRPC] method here when the target takes in this client, and prints
        /// what goes to the others.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (PhotonNetwork.InRoom)
                Debug.Log(FormattableString.Invariant($"[Photon] RPC {methodName}({string.Join(", ", parameters.Select(p => FormattableString.Invariant($"{p:0.##}")))}) from view {ViewID} to {target}"));
            if (target == RpcTarget.Others) return;
            foreach (MonoBehaviour b in GetComponents<MonoBehaviour>())
            {
                MethodInfo m = b.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m != null && m.IsDefined(typeof(PunRPC))) m.Invoke(b, parameters);
            }
        }
    }
}
