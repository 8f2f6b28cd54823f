// Stand-in for Photon PUN, the network library: PhotonView and its RPCs. Not Photon: every client's
// copy of a networked object lives in the one world here, and an RPC reaches the views that share the
// sender's ViewID. See README.md.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;

        /// <summary>Calls the [PunRPC] method of that name on the components of the views with this
        /// ViewID: the other clients' copies, and this view itself for All.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (PhotonView view in Resources.FindObjectsOfTypeAll<PhotonView>())
            {
                if (view.ViewID != ViewID || (view == this && target == RpcTarget.Others)) continue;
                bool found = false;
                foreach (MonoBehaviour script in view.gameObject.components.OfType<MonoBehaviour>().ToArray())
                {
                    MethodInfo method = script.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (method == null || method.GetCustomAttribute<PunRPC>() == null) continue;
                    found = true;
                    method.Invoke(script, parameters);
                }
                if (!found)
                    StandIn.LogError($"PhotonView with ID {ViewID} has no (non-static) method \"{methodName}\" marked with the [PunRPC](C#) or @RPC(JS) property! Args: {string.Join(", ", parameters.Select(p => p?.GetType().Name))}");
            }
        }
    }
}
