// Stand-in for Unity's old networking (UNet, com.unity.multiplayer-hlapi.Runtime): network ids,
// the server that hands them out, the host's own client scene that finds objects by id, and RPCs
// that reach the host's client through that scene.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value) => Value = value;

        public uint Value { get; }

        public bool IsEmpty() => Value == 0;

        public override string ToString() => Value.ToString();
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId { get; internal set; }

        // The host's own client runs an RPC on the object its client scene has under this
        // netId; with none there, the RPC is dropped.
        protected void SendRPCInternal(string rpcName)
        {
            var local = ClientScene.FindLocalObject(netId);
            if (local == null)
            {
                Debug.LogWarning("Did not find target for RPC message for " + netId);
                return;
            }
            GetType().GetMethod(rpcName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(local.GetComponent(GetType()), null);
        }
    }

    public static class NetworkServer
    {
        private static uint lastId;

        // This stand-in always plays as a host with its own client, as a single-player game does.
        public static bool localClientActive => true;

        // Gives the object's network behaviours a new id and registers the object with the host's
        // own client.
        public static void Spawn(GameObject obj)
        {
            var id = new NetworkInstanceId(++lastId);
            foreach (var b in obj.GetComponents<NetworkBehaviour>()) b.netId = id;
            ClientScene.SetLocalObject(id, obj);
        }
    }

    public static class ClientScene
    {
        private static readonly Dictionary<NetworkInstanceId, GameObject> localObjects = new Dictionary<NetworkInstanceId, GameObject>();

        public static GameObject FindLocalObject(NetworkInstanceId netId) => localObjects.TryGetValue(netId, out var obj) ? obj : null;

        // A null object forgets the id.
        public static void SetLocalObject(NetworkInstanceId netId, GameObject obj)
        {
            if (ReferenceEquals(obj, null)) localObjects.Remove(netId);
            else localObjects[netId] = obj;
        }
    }
}
