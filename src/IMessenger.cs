/*
 * Something that takes part in event messaging: it owns a Messenger and delivers sends. Every
 * implementer is a UnityEngine.Object (a component), found by GetComponent(InParent)<IMessenger>.
 */
using UnityEngine;

public interface IMessenger
{
	Messenger messenger { get; }
	Vector3 position { get; }
	GameObject gameObject { get; }
	Transform transform { get; }
	MonoBehaviour Behaviour { get; }
	void DetermineSendMessage(IMessenger sender, IMessenger reciever, string Event, EasyDictionary data);
}
