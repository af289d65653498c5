/*
 * Supplies local-space bounds for the Pathfinding bounds interface: the mesh filter's shared mesh
 * bounds when present, else the box collider's center and size. Each component is cached once
 * found, and the class never asks for grid changes.
 */
using UnityEngine;
using Pathfinding;

//simple render bounds grabber. Assumes a single meshfilter and/or box collider
public class SimpleRenderingBounds : MonoBehaviour, IHaveBounds
{
    #region implemented abstract members of IHaveBounds

    private MeshFilter mf;
    private BoxCollider bc;
    public Bounds bounds
    {
        get
        {
            if (!mf)
                mf = GetComponent<MeshFilter>();
            if (mf && mf.sharedMesh)
                return mf.sharedMesh.bounds;

            if (!bc)
                bc = GetComponent<BoxCollider>();
            if (bc)
            {
                return new Bounds(bc.center, bc.size);
            }

            // With neither a mesh nor a box collider, zero-size bounds at the origin come back.
            return new Bounds();
        }
    }

    public bool modifyGrid { get { return false; } }

    Transform IHaveBounds.transform { get { return transform; } }
    #endregion
    
}
