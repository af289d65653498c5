/*
 * Builds the multiplayer arena through a Generator. Init creates the generator once with the seed
 * and starts loading the Arena block at the origin; Update advances it every frame, and OnDestroy
 * disposes it.
 */
using UnityEngine;

public class ArenaGenerator : MonoBehaviour
{
    public static GameObject Resource
    {
        get { return Resources.Load<GameObject>("Networking/ArenaGenerator"); }
    }

    public float seed = 0;

    private Generator g;
	public void Init (int seed)
    {
        this.seed = seed;

        // A second Init keeps the first generator and its seed and only starts another block load.
        if (g == null)
        {
            g = new Generator(seed, null);
        }

        g.BeginLoadBlock(new Generator.BlockGenArgs()
        {
            id = "Arena",
            First = true,
            position = default(Generator.Coord),
            Rot = 0
        });
	}

    void Update () 
    {
        if (g != null)
            g.Update();
	}

    void OnDestroy()
    {
        if (g != null)
            g.Dispose();
    }
}
