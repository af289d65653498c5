/*
 * A boss that, while activated, drops a shell at a random point around dropPos every bombCDMin to
 * bombCDMax seconds. Activate arms the countdown in bombCD, Update counts it down and calls
 * SpawnBomb, and a countdown at zero or below means no bomb is pending.
 */
using System;
using UnityEngine;

public class Boss_Bomber : AIBoss
{
    public GameObject dropPos;

    public string bombPrefab = "BomberShell";
    public float bombingAreaExtent = 100f;

    public float bombCDMin = 4f;
    public float bombCDMax = 6f;
    private float bombCD;


    protected override void Update()
    {
        base.Update();

        if (bombCD > 0f)
        {
            bombCD -= Time.deltaTime;
            if (bombCD <= 0f)
            {
                SpawnBomb();
                // The countdown is rearmed only while activated, so a boss deactivated
                // mid-countdown still drops that last shell and then stops.
                if (isActivated)
                {
                    bombCD = Generator.Range(bombCDMin, bombCDMax);
                }
            }
        }

        // The debug outline is a square of half-width bombingAreaExtent drawn 5 units above the
        // boss itself, not around dropPos.
        if (debug)
        {
            Vector3 pointA = transform.position + Vector3.up * 5f - Vector3.right * bombingAreaExtent + Vector3.forward * bombingAreaExtent;
            Vector3 pointB = transform.position + Vector3.up * 5f + Vector3.right * bombingAreaExtent + Vector3.forward * bombingAreaExtent;
            Vector3 pointC = transform.position + Vector3.up * 5f - Vector3.right * bombingAreaExtent - Vector3.forward * bombingAreaExtent;
            Vector3 pointD = transform.position + Vector3.up * 5f + Vector3.right * bombingAreaExtent - Vector3.forward * bombingAreaExtent;
            Debug.DrawLine(pointA, pointB, Color.blue);
            Debug.DrawLine(pointB, pointD, Color.blue);
            Debug.DrawLine(pointC, pointD, Color.blue);
            Debug.DrawLine(pointC, pointA, Color.blue);
        }
    }


    public override void Activate()
    {
        // A countdown that is already running is kept, so activating again does not delay the next
        // drop.
        if (bombCD <= 0)
        {
             bombCD = Generator.Range(bombCDMin, bombCDMax);
        }
        base.Activate();
    }

    private void SpawnBomb()
    {
        Vector3 spawnPos = dropPos.transform.position;
        // The offsets along world X and Z are drawn separately, so a drop lands anywhere in a
        // square reaching bombingAreaExtent from dropPos on each axis.
        spawnPos += Vector3.right * Generator.Range(-bombingAreaExtent, bombingAreaExtent);
        spawnPos += Vector3.forward * Generator.Range(-bombingAreaExtent, bombingAreaExtent);
        GameObject g = Instantiate(Resources.Load("GameAssets/Prefabs/Hazards/" + bombPrefab), spawnPos, Quaternion.identity) as GameObject;
        Bullet b = g.GetComponent<Bullet>();
        b.onDropCatalogLookup = "SFX_AI_BomberFall";
        b.Fire(Vector3.zero, 0f, this);
    }
}
