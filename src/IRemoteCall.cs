/*
 * An object that can run a named command sent to it locally or relayed over the network; the
 * network relay finds it by its hierarchy path and may respawn it when AllowRespawn is set.
 */
using System.Collections;
using UnityEngine;

public interface IRemoteCall
{
	GameObject gameObject { get; }
	bool AllowRespawn { get; }
	void RemoteCall(string command, IMessenger player, IDictionary data);
}
