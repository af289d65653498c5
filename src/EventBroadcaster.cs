/*
 * Routes named events to IRemoteCall items. The base class drops Broadcast calls, and
 * SinglePlayerBroadcaster invokes RemoteCall directly. BroadcastWithLocal defaults to Broadcast,
 * and isNetwork checks whether the active broadcaster is the network type.
 */
using System.Collections;
using System.Collections.Generic;

public class EventBroadcaster {
    public static EventBroadcaster active;
    public static bool isNetwork { get { return active is DualClient.NetBroad; } }
    
    public virtual void Broadcast(IRemoteCall item, string Event, IMessenger player = null, IDictionary data = null) { }

    public virtual void BroadcastWithLocal(IRemoteCall item, string Event, IMessenger player = null, IDictionary data = null) {
        Broadcast(item, Event, player, data);
    }

    /// <summary>
    /// Performs remote calls directly from the caller
    /// </summary>
    public class SinglePlayerBroadcaster : EventBroadcaster {
        public override void Broadcast(IRemoteCall item, string Event, IMessenger player = null, IDictionary data = null) {
            item.RemoteCall(Event, player, data);
        }
    }
}
