/*
 * SkinnedMeshRenderer version of the recolour child: the base class calls Init in Awake and reads
 * or writes sharedMesh, which here maps onto the attached SkinnedMeshRenderer.
 */
using UnityEngine;
using UnityEngine.Rendering;

// Changes the vertex color of a mesh to this child vertex color.  Does not do anything if the mesh is null or there is no parent
[ExecuteInEditMode]
[RequireComponent(typeof(SkinnedMeshRenderer))]
public class CMC_Child_Skinned : CMC_Child_Base
{
    SkinnedMeshRenderer smr;

    public override void Init()
    {
        smr = GetComponent<SkinnedMeshRenderer>();
    }

    //Returns the shared mesh (or null if no smr) and updates the mesh to require the skinned mesh renderer be attached
    public override Mesh sharedMesh
    {
        get { return smr ? smr.sharedMesh : base.sharedMesh; }
        set
        {
            //require smr
            if (!smr)
                smr = GetComponent<SkinnedMeshRenderer>();

            if (smr)
                smr.sharedMesh = value;
        }
    }

}// recolor child
