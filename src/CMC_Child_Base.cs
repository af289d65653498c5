/*
 * Base for components that display a recoloured shared mesh supplied by a ComplexMeshColor parent.
 * On enable it registers with the parent, builds a key from the parent's colour item for baseMesh
 * plus baseMesh itself, fetches a shared instance from MeshCatalog and follows its updates; on
 * disable it releases that instance and unregisters. Subclasses supply Init and sharedMesh for
 * their renderer type. IsSubbed stops RebuildMeshKey from subscribing twice until Release clears
 * it.
 */
using UnityEngine;
using System;

// Overridden by both a mesh filter and skinned mesh child, this acts as a middle man for values
public class CMC_Child_Base : MonoBehaviour
{
    //at awake, should set base mesh equal to shared mesh
    public Mesh baseMesh = null;

    //Both will update as parent changes
    ObjectKey MeshKey = new ObjectKey();
    ObjectKey.Hash SubbedKey = null;
    MeshCatalog.MeshInstance Subbed = null;
    bool IsSubbed = false;
    [HideInInspector]
    public ComplexMeshColor Parent = null;


    void Awake()
    {
        // Init runs first so sharedMesh can reach the component; baseMesh then keeps the original
        // mesh before any recoloured one replaces it.
        Init();

        //Cant be null
        if (!baseMesh)
            baseMesh = sharedMesh;

        SetParent(GetComponentInParent<ComplexMeshColor>());
    }// awake

    #region Mesh manipulation
    public void SetMesh(Mesh m)
    {
        // The disable/enable cycle releases the old instance and clears IsSubbed, so the rebuild
        // for the new mesh is not skipped.
        OnDisable();
        baseMesh = m;
        OnEnable();
    }// set mesh
    public virtual void Init() { }
    public virtual Mesh sharedMesh { get { return null; } set { } }
    #endregion

    #region Key and sub
    public void RebuildMeshKey()
    {
        //Check if already subscribed
        if (IsSubbed) return;
        IsSubbed = true;

        //Unsub
        if (Subbed != null)
        {
            MeshCatalog.Catalog.ReleaseMesh(SubbedKey);
            Subbed.OnUpdate -= UpdateMesh;
        }
        Subbed = null;

        //Simple no update required
        if (!baseMesh)
            return;

        MeshKey.Clear();
        // The same base mesh under the same colour item yields the same key, so such children
        // share one catalog instance; without a parent the colour part is null.
        MeshKey.Add(Parent ? Parent.GetColorItem(baseMesh) : null);
        MeshKey.Add(baseMesh);

        Subbed = MeshCatalog.Catalog.GetMesh(ref MeshKey);
        if (Subbed != null)
        {//We did find a match 
            sharedMesh = Subbed.Mesh;
            SubbedKey = Subbed.CachedHash;
            Subbed.OnUpdate += UpdateMesh;
        }
    }// rebuild
    void UpdateMesh(MeshCatalog.MeshInstance.UpdateType Type)
    {
        // Ignored while the component is disabled and for updates other than the mesh.
        if (Type == MeshCatalog.MeshInstance.UpdateType.Mesh && this.enabled)
            sharedMesh = Subbed.Mesh;
    }// update
    #endregion

    #region Tethering
    void OnEnable()
    {
        //Find parent, if it does not have one
        if (!Parent)
        {
            ComplexMeshColor p = GetComponentInParent<ComplexMeshColor>();

            if (p)
            {//found a new parent
                SetParent(p);
                p.addChild(this);
            }
        }

        if (Parent)
        {//add child and rebuild key/get mesh
            Parent.addChild(this);
            RebuildMeshKey();
        }
    }// enable
    void OnDisable()
    {
        Release();

        if (Parent)
            Parent.removeChild(this);
    }// disable

    public void Release()
    {
        //release from mesh catalog
        if (Subbed != null)
        {
            MeshCatalog.Catalog.ReleaseMesh(SubbedKey);
            Subbed.OnUpdate -= UpdateMesh;
        }
        Subbed = null;
        IsSubbed = false;
    }//release mesh
    #endregion

    #region Parent setter
    public void SetParent(ComplexMeshColor p)
    {
        // Acts only on a different non-null parent, so null never clears it; the old parent is
        // released and left before the switch.
        if (p != Parent && p)
        {
            OnDisable();
            Parent = p;
            if (Parent)
                OnEnable();

        }
    }//set tether
    #endregion
}
