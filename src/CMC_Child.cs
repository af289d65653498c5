/*
 * MeshFilter version of the recolour child: the base class calls Init in Awake and reads or writes
 * sharedMesh, which here maps onto the attached MeshFilter.
 */
using UnityEngine;
using UnityEngine.Rendering;

// Changes the vertex color of a mesh to this child vertex color.  Does not do anything if the mesh is null or there is no parent
[ExecuteInEditMode]
[RequireComponent(typeof(MeshFilter))]
public class CMC_Child : CMC_Child_Base
{
    MeshFilter mf;

    public override void Init()
    {
        mf = GetComponent<MeshFilter>();
    }

    //Returns the shared mesh (or null if no mf) and updates the mesh to require the mesh filter be attached
    public override Mesh sharedMesh
    {
        get { return mf ? mf.sharedMesh : base.sharedMesh; }
        set
        {
            // Without a cached filter it looks one up again before assigning; with none the value
            // is dropped.
            if (gameObject == null)
                return;

            //require mf
            if (!mf)
                mf = GetComponent<MeshFilter>();

            if (mf)
                mf.sharedMesh = value;
        }
    }

}// recolor child
