/*
 * Why something came loose: sent by an event (LastSenderData holds that event's data and send
 * history) or left without support (Gravity). LastSenderData is never null.
 */
public class DetachEventArgs
{
	public enum Type { EventSender, Gravity }

	public EasyDictionary _LastSenderData;
	public Type type;

	public EasyDictionary LastSenderData
	{
		get { return _LastSenderData ?? (_LastSenderData = new EasyDictionary()); }
		set { _LastSenderData = value; }
	}
}
