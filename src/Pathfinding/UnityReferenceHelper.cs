/*
 * Gives each helper in a scene a GUID string that is saved with the scene. On Awake it makes sure
 * that GUID is set and is not shared by any other loaded helper. When an object is duplicated, the
 * copy carries the same saved string, and the duplicate check in Reset catches that case.
 */
using UnityEngine;
using Pathfinding.Util;

namespace Pathfinding {
	/** Simple helper script to access e.g Unity components like Collider2D, Rigidbody2D and so on directly from Pathfinding scripts.
	  *
	  * This component is usually going to be managed by the graph itself and it should not be removed manually.
      * Generally when some graphs are scanned they require these UnityReferenceHelpers to hold references to objects
	  * and when scanning took place in the editor, these components will be serialized and saved with the scene.
	  * Unity forgets references sometimes so this component persists references by saving the node's guid number instead.
	  *
	  * \bug A GameObject is only allowed to have one UnityReferenceHelper attached, this is a limitation because GetComponent (Pathfinding.UnityReferenceHelper)
	  * is faster than GetComponents (Pathfinding.UnityReferenceHelper).
	  */
	[ExecuteInEditMode]
	public class UnityReferenceHelper : MonoBehaviour {
		/** Identifier string.
		  * Stored as a string because Unity cannot serialize a 128 bit number for some odd reason */
		[HideInInspector]
		[SerializeField]
		private string guid;

		public string GetGUID () {
			return guid;
		}

		/// <summary>
		/// Reset runs again on every load, so a GUID duplicated while the scene was closed is
		/// caught the next time the scene opens.
		/// </summary>
		public void Awake () {
			Reset();
		}

		/** Generates a new GUID if none is set.
		  *
		  * If another GameObject is referencing the same GUID this object will create a new GUID in the hope
		  * to make it unique. Note that this does not update references in e.g a link component.
		  *
		  * \warning This will create garbage
		  */
		public void Reset () {
			if (string.IsNullOrEmpty(guid)) {
				guid = Pathfinding.Util.Guid.NewGuid().ToString();
				Debug.Log("Created new GUID - "+guid);
			} else {
				UnityReferenceHelper[] helpers = FindObjectsOfType(typeof(UnityReferenceHelper)) as UnityReferenceHelper[];

				foreach (UnityReferenceHelper u in helpers) {
					// Only the helper that runs this check first takes a new GUID. Its partner
					// then finds no match and keeps the old GUID, so exactly one of each
					// duplicated pair changes.
					if (u != this && guid == u.guid) {
						guid = Pathfinding.Util.Guid.NewGuid().ToString();
						Debug.Log("Created new GUID - "+guid);
						return;
					}
				}
			}
		}
	}
}
