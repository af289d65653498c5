/*
 * Routes named events between game objects that implement IMessenger. Each Messenger wraps one
 * owner, keeps a handler table keyed by event name, and joins a global list while enabled. Senders
 * build an EasyDictionary with an EventName through the Events builders. SendEvent appends the
 * sender to a SendStack history inside the data and passes it to the owner's DetermineSendMessage,
 * which reaches the receiver's RecieveEvent. Global broadcasts the same way to every subscribed
 * messenger within a distance, or to every collider overlapping a sphere.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

public class Messenger
{
	public IMessenger Parent;

	/// <summary>
	/// Node returned by Global.Sub in OnEnable; OnDisable hands it back so this owner leaves the
	/// global list.
	/// </summary>
	private LinkedListNode<IMessenger> ThisNode;

	/// <summary>
	/// Maps each event name to its single handler.
	/// </summary>
	private Dictionary<string, RecieveAction> Lookup = new Dictionary<string, RecieveAction>();

	/// <summary>
	/// When false, RecieveEvent also checks the SendStack through Events.Tools.HistoryContains
	/// before dispatching.
	/// </summary>
	internal bool AbleToRecieveMessagesSentFromSelf = true;

	public Messenger(IMessenger Parent)
	{
		this.Parent = Parent;
	}

	public void AddRecieveEvent(string key, RecieveAction action)
	{
		// A second handler for the same key is rejected with an error, and the first one stays.
		if (!Lookup.ContainsKey(key))
		{
			Lookup.Add(key, action);
		}
		else
		{
			DC.Error("Unable to add key " + key + " to action due to conflict", DC.Person.All, "Messaging");
		}
	}

	public void RecieveEvent(IMessenger sender, string name, EasyDictionary data)
	{
		// Both points are lifted 5 units. If a ray from sender to owner hits anything in the given
		// layer mask within their distance, the event is dropped without notice.
		Vector3 posa = sender.position + Vector3.up * 5f;
		Vector3 posb = Parent.position + Vector3.up * 5f;
		Vector3 offset = posb - posa;
		if (Physics.Raycast(posa, offset.normalized, offset.magnitude, 4194304))
		{
			return;
		}
		if (!AbleToRecieveMessagesSentFromSelf && data.Has<List<EventHistory>>("SendStack") && Messenger.Events.Tools.HistoryContains(data.Get<List<EventHistory>>("SendStack"), this))
		{
			return;
		}
		// Events with no registered handler are ignored.
		if (Lookup.ContainsKey(name))
		{
			Lookup[name](sender, data);
		}
	}

	internal void SendEvent(GameObject reciever, EasyDictionary data, EasyDictionary lastData)
	{
		IMessenger m = reciever.GetComponentInParent<IMessenger>();
		if (m != null)
		{
			SendEvent(m, data, lastData);
		}
	}

	internal void SendEvent(IMessenger reciever, EasyDictionary data, EasyDictionary lastData)
	{
		List<EventHistory> h;
		// Copies the earlier event's SendStack, so the new history continues the old one without
		// changing the old list.
		if (lastData.Has<List<EventHistory>>("SendStack"))
		{
			h = new List<EventHistory>(lastData.Get<List<EventHistory>>("SendStack"));
		}
		else
		{
			h = new List<EventHistory>();
		}
		SendEvent(reciever, data, h);
	}

	internal void SendEvent(GameObject reciever, EasyDictionary data, List<EventHistory> CurrentHistory = null, bool autoAddToHistory = true)
	{
		IMessenger m = reciever.GetComponentInParent<IMessenger>();
		if (m != null)
		{
			SendEvent(m, data, CurrentHistory, autoAddToHistory);
		}
	}

	/// <summary>
	/// With autoAddToHistory, this owner and the data are appended to the history, which is stored
	/// under SendStack before delivery by EventName. The Global broadcasts pass false because they
	/// have already added that entry.
	/// </summary>
	internal void SendEvent(IMessenger reciever, EasyDictionary data, List<EventHistory> CurrentHistory = null, bool autoAddToHistory = true)
	{
		if (autoAddToHistory)
		{
			if (CurrentHistory == null)
			{
				CurrentHistory = new List<EventHistory>();
			}
			CurrentHistory.Add(new EventHistory(Parent, data));
			data.Add("SendStack", CurrentHistory);
		}
		// Data without an EventName is reported as an error and not delivered.
		if (!data.Has<string>("EventName"))
		{
			DC.Error("Malformed event! " + CurrentHistory.Last(), DC.Person.All, "Messaging");
		}
		else
		{
			string name = data.Get<string>("EventName");
			Parent.DetermineSendMessage(Parent, reciever, name, data);
		}
	}

	/// <summary>
	/// The node from Sub must be kept, because UnSub needs that exact node to leave the list.
	/// </summary>
	public void OnEnable()
	{
		ThisNode = Global.Sub(Parent);
	}

	public void OnDisable()
	{
		Global.UnSub(ThisNode);
	}

	/// <summary>
	/// Holds the name constants, parameter keys and Build helpers for each event type. Every Build
	/// sets NetType and EventName, so SendEvent can route the result.
	/// </summary>
	public class Events
	{
		public class RecieveDamage
		{
			public class Parameters
			{
				public const string Amount = "Amount";

				public const string Position = "Position";

				public const string Radius = "Radius";

				public const string Power = "Power";

				public const string InstantKill = "InstantKill";

				public class DamageType
				{
					public const string _Name = "DamageType";

					public const string Collide_AI = "Collide_AI";

					public const string Collide_Boss = "Collide_Boss";

					public const string Collide_Fire = "Collide_Fire";

					public const string Collide_Vehicle = "Collide_Vehicle";

					public const string Collide_Player = "Collide_Player";

					public const string Collide_PlayerRampage = "Collide_PlayerRampage";

					public const string Collide_PlayerMiniRampage = "Collide_PlayerMiniRampage";

					public const string Explosion_MiniRampage = "MiniRampage";

					public const string Explosion_Rampage = "Explosion_Rampage";

					public const string Explosion_Bullet = "Explosion_Bullet";

					public const string Hazard_Drown = "Hazard_Drown";

					public const string Hazard_Fall = "Hazard_Fall";

					public const string Hazard_Lava = "Hazard_Lava";

					public const string Hazard_Explosion = "Hazard_Explosion";

					public const string Building_Explosion = "Building_Explosion";

					public const string Multiplayer_Win = "Multiplayer_Win";

					public const string Multiplayer_TimeOut = "Multiplayer_TimeOut";

					public const string Multiplayer_Disconnect = "Multiplayer_Disconnect";

					public const string Instant_Death = "Instant_Death";
				}
			}

			public const string Name = "RecieveDamage";

			public const string NetType = "RPC";

			/// <summary>
			/// Base damage event that the overloads below chain onto, each adding one key. For
			/// example, Build(10, pos, 5f, 2f, type) holds Amount, DamageType, Position, Radius and
			/// Power.
			/// </summary>
			public static EasyDictionary Build(int amount, string type)
			{
				return new EasyDictionary
				{
					{ _NetType, "RPC" },
					{ EventName, "RecieveDamage" },
					{ "Amount", amount },
					{ "DamageType", type }
				};
			}

			public static EasyDictionary Build(int amount, bool instantKill, string type)
			{
				return Build(amount, type).Add("InstantKill", instantKill);
			}

			public static EasyDictionary Build(int amount, Vector3 position, string type)
			{
				return Build(amount, type).Add("Position", position);
			}

			public static EasyDictionary Build(int amount, Vector3 position, float radius, string type)
			{
				return Build(amount, position, type).Add("Radius", radius);
			}

			public static EasyDictionary Build(int amount, Vector3 position, float radius, float power, string type)
			{
				return Build(amount, position, radius, type).Add("Power", power);
			}
		}

		public class ZoneEvent
		{
			public class Parameters
			{
				public class ZoneType
				{
					public const string _Name = "ZoneType";

					public const string Fear = "Fear";
				}
			}

			public const string Name = "ZoneEvent";

			public const string Name_Entered = "ZoneEvent_Entered";

			public const string Name_Exited = "ZoneEvent_Exited";

			public const string NetType = "Command";

			/// <summary>
			/// Entry and exit use separate event names, and the ZoneType key says which zone.
			/// </summary>
			public static EasyDictionary Build(string zonetype, bool entered)
			{
				return new EasyDictionary
				{
					{ _NetType, "Command" },
					{
						EventName,
						entered ? "ZoneEvent_Entered" : "ZoneEvent_Exited"
					},
					{ "ZoneType", zonetype }
				};
			}
		}

		public class NetTypeEnum
		{
			public const string RPC = "RPC";

			public const string Command = "Command";
		}

		public class DestoryedItem
		{
			public class Parameters
			{
				public const string Amount = "Amount";
			}

			public const string Name = "DestoryedItem";

			public const string NetType = "RPC";

			public static EasyDictionary Build(int influence)
			{
				return new EasyDictionary
				{
					{ _NetType, "RPC" },
					{ EventName, "DestoryedItem" },
					{ "Amount", influence }
				};
			}
		}

		public class RecieveCoins
		{
			public class Parameters
			{
				public const string Amount = "Amount";

				public const string Index = "Index";
			}

			public const string Name = "RecieveCoins";

			public const string NetType = "Command";

			public static EasyDictionary Build(int amount, int collectableIndex = 0)
			{
				return new EasyDictionary
				{
					{ _NetType, "Command" },
					{ EventName, "RecieveCoins" },
					{ "Amount", amount },
					{ "Index", collectableIndex }
				};
			}
		}

		public class RecieveScore
		{
			public class Parameters
			{
				public const string Amount = "Amount";
			}

			public const string Name = "RecieveScore";

			public const string NetType = "Command";

			public static EasyDictionary Build(float amount)
			{
				return new EasyDictionary
				{
					{ _NetType, "Command" },
					{ EventName, "RecieveScore" },
					{ "Amount", amount }
				};
			}
		}

		public class RecieveAbility
		{
			public class Parameters
			{
				public const string AbilityName = "AbilityName";

				public const string FullAbility = "FullAbility";

				public class Abilities
				{
					public const string Invulnerability = "Invulnerability";

					public const string SpeedBoost = "SpeedBoost";

					public const string CoinMagnet = "CoinMagnet";

					public const string InstantRampage = "InstantRampage";
				}
			}

			public const string Name = "RecieveAbility";

			public const string NetType = "Command";

			public static EasyDictionary Build(string ability)
			{
				return new EasyDictionary
				{
					{ _NetType, "Command" },
					{ EventName, "RecieveAbility" },
					{ "AbilityName", ability }
				};
			}

			/// <summary>
			/// Carries a whole Player.Temp_Ability under FullAbility instead of an ability name.
			/// </summary>
			public static EasyDictionary Build(Player.Temp_Ability fullAbility)
			{
				return new EasyDictionary
				{
					{ _NetType, "Command" },
					{ EventName, "RecieveAbility" },
					{ "FullAbility", fullAbility }
				};
			}
		}

		public class SpawnEventParticle
		{
			public class Parameters
			{
				public const string Shards = "Shards";

				public const string Colors = "colors";
			}

			public const string Name = "SpawnEventParticle";

			public const string NetType = "RPC";

			public static EasyDictionary Build(List<ShardOptions> options)
			{
				return new EasyDictionary
				{
					{ _NetType, "RPC" },
					{ EventName, "SpawnEventParticle" },
					{ "Shards", options }
				};
			}

			public static EasyDictionary Build(List<ShardOptions> options, ComplexMeshColor cmc)
			{
				// The colors key is added only when a ComplexMeshColor is given.
				return (cmc == null) ? Build(options) : Build(options).Add("colors", cmc.dictionary);
			}
		}

		public class HitByFracturedObject
		{
			public const string Name = "HitByFracturedObject";

			public const string NetType = "RPC";

			public static EasyDictionary Build()
			{
				return new EasyDictionary
				{
					{ _NetType, "RPC" },
					{ EventName, "HitByFracturedObject" }
				};
			}
		}

		public class ModProperty
		{
			public const string Name = "ModProperty";

			public const string NetType = "Command";

			/// <summary>
			/// Adds the routing keys to the caller's own dictionary and returns that same object.
			/// </summary>
			public static EasyDictionary Build(EasyDictionary data)
			{
				data.Add(_NetType, "Command");
				data.Add(EventName, "ModProperty");
				return data;
			}
		}

		public const string EventName = "EventName";

		/// <summary>
		/// Key under which the list of EventHistory entries travels with the data; the Tools
		/// helpers read it.
		/// </summary>
		public const string SenderStack = "SendStack";

		public const string _NetType = "NetType";

		public class Tools
		{
			/// <summary>
			/// Builds the text newest entry first, one entry per line.
			/// </summary>
			public static string ExtractHistory(EasyDictionary data)
			{
				if (!data.Has<List<EventHistory>>("SendStack"))
				{
					return "Empty History";
				}
				List<EventHistory> eventHistory = data.Get<List<EventHistory>>("SendStack");
				string history = string.Empty;
				for (int i = eventHistory.Count - 1; i >= 0; i--)
				{
					history = history + eventHistory[i].ToString() + "\n";
				}
				return history;
			}

			public static bool HistoryContains(List<EventHistory> list, Messenger m)
			{
				for (int i = 0; i < list.Count; i++)
				{
					if (list[i].sender == m.Parent)
					{
						return true;
					}
				}
				return false;
			}

			/// <summary>
			/// Entry 0 is the origin of the chain. Returns EventHistory.Empty when the history is
			/// missing or empty.
			/// </summary>
			public static EventHistory ExtractFirstSenderData(EasyDictionary data)
			{
				if (!data.Has<List<EventHistory>>("SendStack"))
				{
					return EventHistory.Empty;
				}
				List<EventHistory> eventHistory = data.Get<List<EventHistory>>("SendStack");
				if (eventHistory.Count == 0)
				{
					return EventHistory.Empty;
				}
				return eventHistory[0];
			}

			/// <summary>
			/// Falls back to Current when there is no first sender.
			/// </summary>
			public static IMessenger ExtractFirstSender(EasyDictionary data, IMessenger Current)
			{
				EventHistory hist = ExtractFirstSenderData(data);
				if (!hist.isEmpty)
				{
					return hist.sender;
				}
				return Current;
			}

			/// <summary>
			/// Returns the most recent sender, or Current when the history is missing or empty.
			/// </summary>
			public static IMessenger ExtractLastSender(EasyDictionary data, IMessenger Current)
			{
				if (!data.Has<List<EventHistory>>("SendStack"))
				{
					return Current;
				}
				List<EventHistory> eventHistory = data.Get<List<EventHistory>>("SendStack");
				if (eventHistory.Count == 0)
				{
					return Current;
				}
				return eventHistory.Last().sender;
			}
		}
	}

	/// <summary>
	/// One step of a send chain: who sent it and the data they sent. An entry with a null sender
	/// counts as empty.
	/// </summary>
	public struct EventHistory
	{
		public IMessenger sender;

		public EasyDictionary data;

		public bool isEmpty => sender == null;

		public static EventHistory Empty => new EventHistory(null, null);

		public override string ToString()
		{
			// Strips SendStack from a copy before printing, because the data holds the history
			// that holds this entry.
			EasyDictionary d = data.Copy();
			d.Remove("SendStack");
			return sender.ToString() + "->" + d.ToString();
		}

		public EventHistory(IMessenger sender, EasyDictionary data)
		{
			this.sender = sender;
			this.data = data;
		}
	}

	/// <summary>
	/// Process-wide registry of enabled messengers, used by the range broadcasts.
	/// </summary>
	public static class Global
	{
		private static LinkedList<IMessenger> AllMessengers = new LinkedList<IMessenger>();

		/// <summary>
		/// Unsubscribes that arrive while IsIterating is set are queued here instead of removing
		/// nodes mid-walk.
		/// </summary>
		private static List<LinkedListNode<IMessenger>> ToRemove = new List<LinkedListNode<IMessenger>>();

		private static bool IsIterating = false;

		public static LinkedListNode<IMessenger> Sub(IMessenger m)
		{
			return AllMessengers.AddLast(m);
		}

		public static void UnSub(LinkedListNode<IMessenger> m)
		{
			CheckUnsub(m);
		}

		public static void SendMessageInRange(Vector3 position, float Range, IMessenger sender, EasyDictionary data, EasyDictionary FromEvent, bool includeself = false, bool _debug = false)
		{
			List<EventHistory> currentHistory = null;
			if (FromEvent.Has<List<EventHistory>>("SendStack"))
			{
				currentHistory = new List<EventHistory>(FromEvent.Get<List<EventHistory>>("SendStack"));
			}
			SendMessageInRange(position, Range, sender, data, currentHistory, includeself, _debug);
		}

		/// <summary>
		/// Range is padded by 2 and squared to compare with squared distances, so 10 becomes 12 and
		/// then 144. The sender is added to the history once, and each receiver gets its own copy
		/// of the list with autoAddToHistory false.
		/// </summary>
		public static void SendMessageInRange(Vector3 position, float Range, IMessenger sender, EasyDictionary data, List<EventHistory> CurrentHistory = null, bool includeself = false, bool _debug = false)
		{
			bool outerWalk = !IsIterating;
			IsIterating = true;
			try
			{
				LinkedListNode<IMessenger> current = AllMessengers.First;
				Range += 2f;
				if (_debug)
				{
					// Debug mode pauses the editor and drops a sphere whose diameter is the padded
					// range.
					Debug.Break();
					GameObject dgo = GameObject.CreatePrimitive(PrimitiveType.Sphere);
					dgo.transform.position = position;
					dgo.transform.localScale = Vector3.one * (Range + Range);
					DC.Log("EventData " + data.ToString(), DC.Person.All, "Messaging");
				}
				Range *= Range;
				if (CurrentHistory == null)
				{
					CurrentHistory = new List<EventHistory>();
				}
				CurrentHistory.Add(new EventHistory(sender, data));
				data.Add("SendStack", CurrentHistory);
				while (current != null)
				{
					// Skips null entries and, unless includeself is set, the sender; the Unity bool
					// cast below also skips destroyed objects.
					if (current.Value == null)
					{
						current = current.Next;
						continue;
					}
					if (current.Value == sender && !includeself)
					{
						current = current.Next;
						continue;
					}
					if ((bool)(UnityEngine.Object)current.Value && (current.Value.position - position).sqrMagnitude <= Range)
					{
						if (_debug)
						{
							DC.Log("Sending event To " + current.Value, DC.Person.All, "Messaging");
						}
						sender.messenger.SendEvent(current.Value, data, new List<EventHistory>(CurrentHistory), false);
					}
					current = current.Next;
				}
			}
			finally
			{
				if (outerWalk)
				{
					EndIteration();
				}
			}
		}

		/// <summary>
		/// Finds receivers through physics instead of the registry. Only colliders overlapping the
		/// sphere whose own GameObject carries an IMessenger are reached, and Range is not padded.
		/// </summary>
		public static void SendMessageInCollisionRange(Vector3 position, float Range, IMessenger sender, EasyDictionary data, List<EventHistory> CurrentHistory = null, bool includeself = false, bool _debug = false)
		{
			if (CurrentHistory == null)
			{
				CurrentHistory = new List<EventHistory>();
			}
			CurrentHistory.Add(new EventHistory(sender, data));
			data.Add("SendStack", CurrentHistory);
			Collider[] rangeCols = Physics.OverlapSphere(position, Range);
			bool outerWalk = !IsIterating;
			IsIterating = true;
			try
			{
				for (int i = 0; i < rangeCols.Length; i++)
				{
					IMessenger m = rangeCols[i].gameObject.GetComponent<IMessenger>();
					if (m != null)
					{
						if (m == sender && !includeself)
						{
							continue;
						}
						sender.messenger.SendEvent(m, data, new List<EventHistory>(CurrentHistory), false);
					}
				}
			}
			finally
			{
				if (outerWalk)
				{
					EndIteration();
				}
			}
		}

		/// <summary>
		/// Removes the node at once unless a walk is in progress, in which case the node is queued
		/// only once.
		/// </summary>
		private static void CheckUnsub(LinkedListNode<IMessenger> m)
		{
			if (IsIterating)
			{
				if (!ToRemove.Contains(m))
				{
					ToRemove.Add(m);
				}
			}
			else
			{
				AllMessengers.Remove(m);
			}
		}

		private static void StartIteration()
		{
			ToRemove.Clear();
			IsIterating = true;
		}

		private static void EndIteration()
		{
			// The flag is cleared before the queued nodes are removed, and the queue is emptied
			// afterward.
			IsIterating = false;
			for (int i = 0; i < ToRemove.Count; i++)
			{
				AllMessengers.Remove(ToRemove[i]);
			}
			ToRemove.Clear();
		}
	}

	public delegate void MessengerTriggeredEvent(IMessenger sender, IMessenger receiver);

	/// <summary>
	/// Signature of the handlers registered with AddRecieveEvent.
	/// </summary>
	public delegate void RecieveAction(IMessenger sender, EasyDictionary data);
}
