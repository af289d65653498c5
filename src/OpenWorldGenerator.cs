/*
 * Builds a Generator and loads the single block "Arena" at cell (0,0); player position reports
 * load nothing further.
 */
using UnityEngine;

public class OpenWorldGenerator : MonoBehaviour
{
    Generator g;

    void Awake()
    {
        g = new Generator(Random.Range(int.MinValue + 10, int.MaxValue - 10), UpdatePlayerPosition);
        g.BeginLoadBlock(new Generator.BlockGenArgs()
        {
            id = "Arena",
            position = default(Generator.Coord)
        });
    }

    void Update()
    {
        g.Update();
    }

    void OnDestroy()
    {
        g.Dispose();
    }

    public void UpdatePlayerPosition(Vector3 PlayerPosition)
    {
    }
}
