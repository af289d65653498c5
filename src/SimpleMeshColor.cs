/*
 * Replaces the object's mesh with a catalog mesh built from the base mesh and a palette item found
 * by key string. The mesh goes on a MeshFilter if one is present, or else on a
 * SkinnedMeshRenderer. Enabling, or changing either input, releases the previous catalog mesh and
 * fetches a new one, and catalog updates are copied onto the renderer. Disabling restores the base
 * mesh and drops the subscription. Runs in edit mode too.
 */
using System;
using UnityEngine;

[ExecuteInEditMode]
public class SimpleMeshcolor : MonoBehaviour {

	[SerializeField] private Mesh _baseMesh;

	[SerializeField] private string _ColorKeyString;
	ObjectKey _ColorKey;
	ObjectKey _FinalColorKey;

	public Mesh baseMesh {
		get { return _baseMesh;}
		set
		{
			if(value != _baseMesh)
			{
				_baseMesh = value;
				RebuildMeshKey();
			}
		}
	}

	public string ColorKeyString {
		get { return _ColorKeyString;}
		set
		{
			if(Tools_Shared.FastEquals(_ColorKeyString, value))
				return;
			_ColorKeyString = value;
			// While the object is inactive, only the string is stored; OnEnable converts it later.
			if(gameObject.activeSelf)
			{
				Tools_Shared.ToKey(ref _ColorKey, value);
				RebuildMeshKey();
			}
		}
	}

	public ObjectKey FinalColorKey
	{
		get { return _FinalColorKey;}
	}

	MeshFilter mf;
	SkinnedMeshRenderer sr;
	void Awake()
	{
		mf = GetComponent<MeshFilter>();
		if(mf == null)
			sr = GetComponent<SkinnedMeshRenderer>();
	}

	ObjectKey MeshKey;
	ObjectKey.Hash LastHash;
	MeshCatalog.MeshInstance Subbed;

	/// <summary>
	/// Rebuilds the mesh key. 
	/// ObjectKey Descriptions are spelled in the summary of ObjectKey's Header
	/// </summary>
	void RebuildMeshKey()
	{
		// Releases by the hash saved on the last fetch.
		if(Subbed != null)
		{
			MeshCatalog.Catalog.ReleaseMesh(LastHash);
			Subbed.OnUpdate -= UpdateMesh;
			Subbed = null;
		}

		MeshKey.Clear();

		// GetItem takes the key by reference, so it works on this copy and _ColorKey stays as
		// ToKey built it.
		_FinalColorKey.CopyFrom(_ColorKey);
		Rampage_PalletItem color = null;
		ItemCatalog.Catalog<Rampage_PalletItem>.GetInstance("RPI").GetItem(ref _FinalColorKey, out color);
		MeshKey.Add(color);
		MeshKey.Add(baseMesh);

		Subbed = MeshCatalog.Catalog.GetMesh(ref MeshKey);
		if(Subbed != null)
		{
			Subbed.OnUpdate += UpdateMesh;
			if(mf)
				mf.sharedMesh = Subbed.Mesh;
			else if(sr)
				sr.sharedMesh = Subbed.Mesh;

			// Kept for ReleaseMesh when the mesh is swapped or the component is disabled.
			LastHash = Subbed.CachedHash;
		}
	}

	void UpdateMesh(MeshCatalog.MeshInstance.UpdateType Type)
	{
		// While disabled, updates are ignored so the base mesh set in OnDisable stays.
		if(Type == MeshCatalog.MeshInstance.UpdateType.Mesh && enabled)
		{
			if(mf)
				mf.sharedMesh = Subbed.Mesh;
			else if(sr)
				sr.sharedMesh = Subbed.Mesh;
		}
	}

	void OnEnable()
	{
		Tools_Shared.ToKey(ref _ColorKey, _ColorKeyString);
		RebuildMeshKey();
	}

	void OnDisable()
	{
		if(mf)
			mf.sharedMesh = baseMesh;
		if(sr)
			sr.sharedMesh = baseMesh;

		if(Subbed != null)
		{
			MeshCatalog.Catalog.ReleaseMesh(LastHash);
			Subbed.OnUpdate -= UpdateMesh;
			Subbed = null;
		}

		MeshKey.Clear();
	}
}
