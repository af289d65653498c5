/*
 * Drives a Generator from a MonoBehaviour: it seeds it randomly in Awake, ticks it every frame,
 * and disposes it on destroy. Each player position report requests the player's current cell plus
 * any neighbour cells the player is near. TryLoadGrid starts a block load for each of those cells
 * not already in the grid.
 */
using Poly2Tri;
using UnityEngine;
using static Generator;

public class LevelGenerator : MonoBehaviour
{
    Generator g;
    bool first = true;

    void Awake()
    {
        g = new Generator(Random.Range(int.MinValue + 10, int.MaxValue - 10), UpdatePlayerPosition);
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
        CheckMainGrid(PlayerPosition);
    }

    void CheckMainGrid(Vector3 PlayerPosition)
    {
        Generator.Coord point;
        Vector3 ratio;
        g.GetCoordAndRatio(PlayerPosition, out point, out ratio);
        // Neighbours load once the player is past 55% toward an edge. Example: ratio (0.7, 0.3)
        // requests cells (x+1, y-1), (x+1, y), (x, y-1) and the current cell.
        float toMovePercent = 0.55f;
        float notToMovePercent = 1f - toMovePercent;
        if (ratio.x > toMovePercent)
        {
            if (ratio.z > toMovePercent)
            {
                TryLoadGrid(point.x + 1, point.y + 1);
            }
            else if (ratio.z < notToMovePercent)
            {
                TryLoadGrid(point.x + 1, point.y - 1);
            }
            TryLoadGrid(point.x + 1, point.y);
        }
        else if (ratio.x < notToMovePercent)
        {
            if (ratio.z > toMovePercent)
            {
                TryLoadGrid(point.x - 1, point.y + 1);
            }
            else if (ratio.z < notToMovePercent)
            {
                TryLoadGrid(point.x - 1, point.y - 1);
            }
            TryLoadGrid(point.x - 1, point.y);
        }
        if (ratio.z > toMovePercent)
        {
            TryLoadGrid(point.x, point.y + 1);
        }
        else if (ratio.z < notToMovePercent)
        {
            TryLoadGrid(point.x, point.y - 1);
        }
        TryLoadGrid(point.x, point.y);
    }

    void TryLoadGrid(int x, int y)
    {
        Generator.Coord toAddKey = new Generator.Coord(x, y);
        if (!g.CurrentLoadedGrid.ContainsKey(toAddKey))
        {
            Generator.BlockGenArgs args = new Generator.BlockGenArgs();
            args.CharacterID = CharacterManager.Current.myIndex;
            args.position = toAddKey;
            // Only the first request made gets First, which in tutorial mode sets rotation 270.
            args.First = first;
            if (first)
                first = false;
            g.BeginLoadBlock(args);
        }
    }
}
