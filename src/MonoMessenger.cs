/*
 * MonoBehaviour that makes a GameObject an IMessenger. It creates its Messenger lazily, joins and
 * leaves the global list with the component's enable state, and delivers sends directly to the
 * receiver's messenger.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MonoMessenger : MonoBehaviour, IMessenger, IRemoteCall
{
	public bool _AllowRespawn;

	private Messenger _messenger;

	public MonoBehaviour Behaviour => this;

	public Vector3 position => base.transform.position;

	public bool AllowRespawn
	{
		get{return _AllowRespawn;}
		set{_AllowRespawn = value;}
	}

	GameObject IMessenger.gameObject => base.gameObject;

	Transform IMessenger.transform => base.transform;

	GameObject IRemoteCall.gameObject => base.gameObject;

	/// <summary>
	/// Created on first access, so it exists even before OnEnable runs.
	/// </summary>
	public Messenger messenger
	{
		get
		{
			if (_messenger == null)
			{
				_messenger = new Messenger(this);
			}
			return _messenger;
		}
	}

	public virtual void OnEnable()
	{
		messenger.OnEnable();
	}

	public virtual void OnDisable()
	{
		messenger.OnDisable();
	}

	/// <summary>
	/// Local delivery, skipped when the receiver or its messenger is null.
	/// </summary>
	public void DetermineSendMessage(IMessenger sender, IMessenger reciever, string Event, EasyDictionary data)
	{
		if (reciever != null && reciever.messenger != null)
		{
			reciever.messenger.RecieveEvent(sender, Event, data);
		}
	}

	public virtual void RemoteCall(string command, IMessenger player, IDictionary data)
	{
	}
}
