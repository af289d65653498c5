/*
 * Watches the fracture pieces below it: each piece registers at start and reports when it is
 * removed, with the position of what removed it.
 */
using UnityEngine;

public interface iFractureListener
{
	void RegisterFrag(FractureBB frag);
	void RemoveFrag(FractureBB frag, Vector3 source, EasyDictionary fromEvent);
}
