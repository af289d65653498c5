/*
 * Spawns particle shards for a named entry in the "Shards" catalog. Every child definition with a
 * shard set loads its mesh, picks a color and emits into a ParticleMesh system. Each system is
 * created once per resource path and kept under the handle's parent transform. Definition holds
 * the per-entry settings, their editor options and a compact hash form for saving. Profiler raises
 * a flag every 500 ms, and UpdateMain turns that flag into a Profile call on all loaded systems.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System;
using ItemCatalog;

public class ShardHandle
{
	private Transform Parent;
	/// <summary>
	/// Static, so every handle reuses one key buffer for catalog lookups.
	/// </summary>
	private static ObjectKey staticKey;
	private Dictionary<string, ParticleMesh> Loaded = new Dictionary<string, ParticleMesh>();

	public ShardHandle(Transform parent) { Parent = parent; }

	public List<ParticleMesh> CreateShards(string keyword, MeshCatalog.IColorMeshDict colors, Vector3 World)
	{
		List<ParticleMesh> meshes = new List<ParticleMesh>();
		Tools_Shared.ToKey(ref staticKey, keyword);
		Definition d;
		Catalog<Definition>.GetInstance("Shards").GetItem(ref staticKey, out d);
		if (d != null)
			foreach(Definition definition in d)
				if (definition.HasDefinition)
					meshes.Add(CreateShards(definition, colors, World));
		return meshes;
	}

	public ParticleMesh CreateShards(Definition d, MeshCatalog.IColorMeshDict colors, Vector3 World)
	{
		Mesh Main;
		// A SubMesh of -1 means the resource is itself a mesh; otherwise it is a prefab, and the
		// mesh comes from the child at that index.
		if(d.SubMesh == -1)
			Main = Resources.Load<Mesh>(d.Resource);
		else
		{
			GameObject go = Resources.Load<GameObject>(d.Resource);
			Main = go.transform.GetChild(d.SubMesh).GetComponent<MeshFilter>().sharedMesh;
		}
		if(!Main)
			return null;

		lock(Loaded)
		{
			// A system that fails to load is never cached, so the load is tried again on each
			// call.
			if(!Loaded.ContainsKey(d.System))
				CreateSystem(d.System);
			if (Loaded.ContainsKey(d.System))
			{
				// The emit key is the color item, or the whole color dictionary when no override
				// applies, followed by the mesh.
				ObjectKey key = new ObjectKey();
				if (d.overrideColor && colors != null)
				{
					Rampage_PalletItem color = colors.GetColorItem(d.ColorKey) as Rampage_PalletItem;
					if(color == null)
					{
						// Falls back to a palette item named from the theme and the default for
						// this color key, looked up in the "RPI" catalog.
						string ColorKeyString = colors.Theme + "_" + ComplexMeshColor.ColorDict.CheckDefault(d.ColorKey);
						if(ColorKeyString != string.Empty)
						{
							Tools_Shared.ToKey(ref staticKey, ColorKeyString);
							Catalog<Rampage_PalletItem>.GetInstance("RPI").GetItem(ref staticKey, out color);
						}
					}
					key.Add(color);
				}
				else
					key.Add(colors);
				key.Add(Main);
				Loaded[d.System].Emit(key, d.Amount, World);
				return Loaded[d.System];
			}
		}
		return null;
	}

	private void CreateSystem(string particle)
	{
		GameObject go = Resources.Load(particle) as GameObject;
		if (!go)
			return;
		// Instantiated under Parent; a prefab without a ParticleMesh is destroyed at once and not
		// cached.
		go = GameObject.Instantiate(go, Parent) as GameObject;
		ParticleMesh m = go.GetComponent<ParticleMesh>();
		if (!m)
		{
			Tools_Shared.Destroy(go);
			return;
		}
		Loaded.Add(particle, m);
	}

	public void Dispose()
	{
		foreach(KeyValuePair<string, ParticleMesh> keypair in Loaded)
			Tools_Shared.Destroy(keypair.Value.gameObject);
		Loaded.Clear();
	}

	public void Profile()
	{
		foreach(KeyValuePair<string, ParticleMesh> keypair in Loaded)
			keypair.Value.Profile();
	}

	public string LogProfile()
	{
		string final = "Shard Handle Profile \n";
		foreach(KeyValuePair<string, ParticleMesh> keypair in Loaded)
			final += keypair.Value.ShowProfile();
		return final;
	}

	public class Definition : Item
	{
		public Mesh EditorMesh;
		public Mesh EditorMainMesh;
		public ParticleMesh EditorSystem;

		public bool HasDefinition = false;
		public bool HasMainMesh = false;

		public string Resource = string.Empty;
		public int SubMesh = -1;
		public string System = string.Empty;
		public int Amount = 1;

		public bool overrideColor = false;
		public Color32 ColorKey = Color.white;

		private IEditorWindow lastWindow;
		
		public Definition() { }

		static List<String> Options = new List<string>() { "MainMesh", "Shard", "Reset Color", "Override Color" };
		public override List<String> GetOptions() { return Options; }

		public override void DoOption(int index)
		{
			if (index > Options.Count)
				return;
			// Option 0 toggles the main mesh flag and clears the shard flag. Option 1 toggles the
			// shard flag, clears the main mesh flag and turns color override on. Option 2 copies
			// the first vertex color of EditorMesh, and option 3 toggles the override.
			switch(index)
			{
				case 0:
					HasDefinition = false;
					HasMainMesh = !HasMainMesh;
					break;
				case 1:
					HasDefinition = !HasDefinition;
					HasMainMesh = false;
					overrideColor = true;
					break;
				case 2:
					if(EditorMesh && EditorMesh.colors.Length > 0)
						ColorKey = EditorMesh.colors[0];
					break;
				case 3:
					overrideColor = !overrideColor;
					break;
			}
		}

		private List<Color> GetColorsInMainMesh()
		{
			Mesh m = null;
			Definition d = this;
			// Walks up the parent chain to the first definition that is marked as main mesh and
			// has an editor mesh.
			while(d != null)
			{
				if(d.HasMainMesh && d.EditorMainMesh != null)
				{
					m = d.EditorMainMesh;
					break;
				}
				d = d.parent as Definition;
			}

			if(m)
				return Rampage_Tools.GetColors(m);
			return null;
		}

		public static Pallet p = new Pallet();
		private static void SetNewPallet(Pallet _p) { p = _p; }
		private void SetNewColor(int x, int y) { ColorKey = p.GetColor(x, y); if (lastWindow != null) lastWindow.Repaint(); }
		private void SetNewColor(Color c) { ColorKey = c; if (lastWindow != null) lastWindow.Repaint(); }

		public static void DrawAfter(float X, float Y)
		{

		}

		
		/// <summary>
		/// Short keys keep the hash small: "mm" for main mesh, "r" for resource, "s" for system,
		/// "a" for amount only when it is not 1, and "c" for color bytes only with override. The
		/// shard fields are written only when HasDefinition is set.
		/// </summary>
		public override void SaveToHash(IDictionary ht)
		{
			if(HasMainMesh)
				ht.Add("mm", true);
			if(!HasDefinition)
				return;
			ht.Add("r", Resource);
			ht.Add("s", System);
			if(Amount != 1)
				ht.Add("a", Amount);
			if(overrideColor)
				ht.Add("c", Tools_Shared.ToByteHash(ColorKey));
		}

		public override void LoadHash(IDictionary data)
		{
			// The presence of "s" alone decides whether the entry is a shard. The main mesh flag
			// is only ever set here, never cleared, and a missing "a" leaves the current Amount.
			if(data.Contains("mm"))
				HasMainMesh = true;
			if(data.Contains("s"))
			{
				HasDefinition = true;
				if(data.Contains("s"))
					System = data["s"].ToString();
				if(data.Contains("r"))
					Resource = data["r"].ToString();
				if(data.Contains("a"))
					Amount = int.Parse(data["a"].ToString());
				if(data.Contains("c"))
				{
					overrideColor = true;
					ColorKey = Tools_Shared.FromByteHash( (IList) data["c"]);
				}
			}
			else
				HasDefinition = false;
		}
	}

	public class Profiler : UnityThread
	{
		private ShardHandle parent;
		public Profiler(ShardHandle parent) {this.parent = parent;}

		/// <summary>
		/// Static, so all Profiler instances share one flag.
		/// </summary>
		private static bool profileDue = false;
		public void Loop()
		{
			// Never returns. Each 500 ms sleep ends by raising the flag, which UpdateMain clears
			// before profiling, so Profile itself runs from UpdateMain.
			while(true)
			{
				Thread.Sleep(500);
				profileDue = true;
			}
		}

		public override void OnStart()
		{
			SetMethod(Loop);
			DoMethod();
		}
		
		public override void UpdateMain()
		{
			if (profileDue)
			{
				profileDue = false;
				parent.Profile();
			}
		}

		public void LogProfile()
		{
			DC.Log(parent.LogProfile(), DC.Person.All, "Particles");
		}
	}
}
