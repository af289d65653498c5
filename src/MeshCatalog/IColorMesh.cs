/*
 * A change-subscribable mesh source that also exposes a single Color32 value.
 */
using UnityEngine;

namespace MeshCatalog
{
	public interface IColorMesh : IMeshSub
	{
		Color32 Color { get; }
	}
}
