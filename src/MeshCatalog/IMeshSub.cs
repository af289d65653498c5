/*
 * Registers and removes parameterless Action callbacks; the colour mesh interfaces extend it.
 */
using System;


namespace MeshCatalog
{
	public interface IMeshSub
	{
		void Sub(Action action);
		void UnSub(Action action);
	}
}
