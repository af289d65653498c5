// Stand-in for the fracturing asset (Ultimate Fracturing, as the studio modified it): a FracturedObject
// whose pieces are its child objects carrying FracturedChunk. Explode frees the pieces within the
// radius (pushing those with a Rigidbody) and, when asked, lets pieces with no support left fall
// (a piece is held when it rests on the object's ground line or touches a held piece). A freed
// piece tells its IDetachable components, leaves the list and is unparented at the end of the frame
// (so a network relay in the same frame still finds it by its path). OnDamage is raised the first
// time an object is exploded, once per object.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class FracturedObject : MonoBehaviour
{
	public static event Action<FracturedObject, EasyDictionary> OnDamage;

	public float TotalScore = 1f;
	public string LoopSFX = string.Empty;
	public GOER _rubblePrefab = new GOER();
	public bool CanSpawnFire = true;
	[NonSerialized]
	public bool TNTExplodeFlag;
	[NonSerialized]
	public Action SetCollideFlag;

	private List<FracturedChunk> chunks;
	private readonly List<FracturedChunk> freeChunks = new List<FracturedChunk>();
	private float groundY;
	private bool damaged;

	public bool SpawnedRubble { get; set; }

	public List<FracturedChunk> ListFracturedChunks
	{
		get
		{
			if (chunks == null)
			{
				chunks = new List<FracturedChunk>(GetComponentsInChildren<FracturedChunk>(true));
				groundY = chunks.Count == 0 ? 0f : float.MaxValue;
				foreach (FracturedChunk c in chunks)
					groundY = Mathf.Min(groundY, LocalY(c.WorldBounds().min));
			}
			return chunks;
		}
	}

	// World box around every collider of the object.
	public Bounds bounds
	{
		get
		{
			Collider[] cols = GetComponentsInChildren<Collider>();
			if (cols.Length == 0)
				return new Bounds(transform.position, Vector3.zero);
			Bounds b = cols[0].bounds;
			for (int i = 1; i < cols.Length; i++)
				b.Encapsulate(cols[i].bounds);
			return b;
		}
	}

	void Awake()
	{
		CollidableHelper helper = GetComponent<CollidableHelper>();
		if (!helper)
			helper = gameObject.AddComponent<CollidableHelper>();
		SetCollideFlag = helper.SetCollideFlag;
	}

	public void Explode(Vector3 position, float force, float radius, bool playSound, bool instancePrefabs, bool alsoExplodeFree, bool checkStructureIntegrity, EasyDictionary data)
	{
		if (!damaged)
		{
			damaged = true;
			if (OnDamage != null)
				OnDamage(this, data);
		}
		DetachEventArgs args = new DetachEventArgs { _LastSenderData = data, type = DetachEventArgs.Type.EventSender };
		foreach (FracturedChunk c in ListFracturedChunks.ToArray())
		{
			if (c && c.WorldBounds().SqrDistance(position) <= radius * radius)
			{
				c.DetachFromObject(args, false);
				c.Push(position, force, radius);
			}
		}
		if (alsoExplodeFree)
			foreach (FracturedChunk c in freeChunks)
				if (c && c.WorldBounds().SqrDistance(position) <= radius * radius)
					c.Push(position, force, radius);
		if (checkStructureIntegrity)
			CheckStructureIntegrity(data);
	}

	// Every piece falls (detached by gravity).
	public void CollapseChunks()
	{
		foreach (FracturedChunk c in ListFracturedChunks.ToArray())
			if (c)
				c.DetachFromObject(new DetachEventArgs { type = DetachEventArgs.Type.Gravity }, false);
	}

	// A mesh decoded by MeshCollection goes to the pieces that name its id.
	public void MeshLoaded(Guid id, Mesh mesh)
	{
		string key = id.ToString();
		foreach (FracturedChunk c in ListFracturedChunks)
		{
			if (!c || !string.Equals(c.MeshGuid, key, StringComparison.OrdinalIgnoreCase))
				continue;
			MeshFilter f = c.GetComponent<MeshFilter>();
			if (f)
				f.sharedMesh = mesh;
		}
	}

	internal void Release(FracturedChunk c)
	{
		ListFracturedChunks.Remove(c);
		freeChunks.RemoveAll(x => !x);
		freeChunks.Add(c);
	}

	// Heights are kept in the object's own space, so moving the object after it was built changes nothing.
	private float LocalY(Vector3 world)
	{
		return transform.InverseTransformPoint(world).y;
	}

	internal void CheckStructureIntegrity(EasyDictionary data)
	{
		List<FracturedChunk> left = ListFracturedChunks;
		int n = left.Count;
		Bounds[] b = new Bounds[n];
		bool[] held = new bool[n];
		Queue<int> open = new Queue<int>();
		for (int i = 0; i < n; i++)
		{
			b[i] = left[i] ? left[i].WorldBounds() : new Bounds(Vector3.one * float.MaxValue, Vector3.zero);
			b[i].Expand(0.1f);
			if (left[i] && LocalY(b[i].min) <= groundY + 0.5f)
			{
				held[i] = true;
				open.Enqueue(i);
			}
		}
		while (open.Count > 0)
		{
			int i = open.Dequeue();
			for (int j = 0; j < n; j++)
			{
				if (!held[j] && left[j] && b[i].Intersects(b[j]))
				{
					held[j] = true;
					open.Enqueue(j);
				}
			}
		}
		FracturedChunk[] all = left.ToArray();
		for (int i = 0; i < n; i++)
			if (!held[i] && all[i])
				all[i].DetachFromObject(new DetachEventArgs { _LastSenderData = data, type = DetachEventArgs.Type.Gravity }, false);
	}
}

public class FracturedChunk : MonoBehaviour
{
	public string MeshGuid = string.Empty;

	private FracturedObject owner;
	private bool detached;

	public void DetachFromObject(DetachEventArgs args, bool checkStructureIntegrity)
	{
		if (detached)
			return;
		detached = true;
		if (!owner)
			owner = GetComponentInParent<FracturedObject>();
		if (owner)
			owner.Release(this);
		foreach (IDetachable d in GetComponents<IDetachable>())
			d.OnDetach(args);
		if (checkStructureIntegrity && owner)
			owner.CheckStructureIntegrity(args.LastSenderData);
		if (this && gameObject.activeInHierarchy)
			StartCoroutine(Unparent());
	}

	IEnumerator Unparent()
	{
		yield return new WaitForEndOfFrame();
		transform.parent = null;
	}

	internal void Push(Vector3 from, float force, float radius)
	{
		Rigidbody r = GetComponent<Rigidbody>();
		if (!r || r.isKinematic)
			return;
		Vector3 away = transform.position - from;
		float falloff = radius > 0f ? 1f - Mathf.Clamp01(away.magnitude / radius) : 1f;
		r.AddForce((away.sqrMagnitude > 0f ? away.normalized : Vector3.up) * force * falloff, ForceMode.Force);
	}

	internal Bounds WorldBounds()
	{
		Collider c = GetComponent<Collider>();
		if (c)
			return c.bounds;
		Renderer r = GetComponent<Renderer>();
		return r ? r.bounds : new Bounds(transform.position, Vector3.zero);
	}
}
