/*
 * A prop that reacts when it comes loose from what holds it (a fractured chunk, a sign, a donut).
 */
public interface IDetachable
{
	void OnDetach(DetachEventArgs args);
}
