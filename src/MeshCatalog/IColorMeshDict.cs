/*
 * Themed lookup that maps a Color32 to a colour mesh or to a colour.
 */
using UnityEngine;

namespace MeshCatalog
{
	public interface IColorMeshDict : IMeshSub
	{
		string           Theme                         { get; }

		IColorMesh GetColorItem(Color32 c);
		
		Color32 GetColor(Color32 c);
	}
}
