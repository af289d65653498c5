/*
 * A networked behaviour that adds no members of its own.
 */
using UnityEngine.Networking;

public class TileManager : NetworkBehaviour
{
}
