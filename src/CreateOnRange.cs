/*
 * Stands in for a prefab loaded by resource path. It spawns the prefab only when its bounds come
 * into camera view, and hides it when they leave. Cor_Handle calls CheckToggle on subscribed
 * instances to detect flips, then DoToggle loads, shows or hides the spawned object. SetThreadSub
 * adds or removes the instance from that list. When not playing, the prefab is instantiated
 * directly to measure bounds, which are then cached in world space for camera checks and for the
 * generator's grid marking.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;

[ExecuteInEditMode]
public class CreateOnRange : MonoBehaviour, IHaveBounds, IRemoteCall
{
	public bool modGrid = true;
	public bool modifyGrid { get { return modGrid; } }

	[NonSerialized]
	public GameObject _Prefab;
	
	[NonSerialized]
	public bool Seen;
	public bool ReadSeen;

	[NonSerialized]
	public GameObject Spawned;

	bool SpawnedOnce;

	[NonSerialized]
	public IDictionary OnCreateArgs;
	
	[SerializeField]
	private string AssetID = string.Empty;
	[SerializeField]
	private string ResourcePath = string.Empty;


	[SerializeField]
	public Vector3 LocalCenter;
	
	[SerializeField]
	public Vector3 LocalSize;
	
	[SerializeField]
	public Bounds LocalBounds;

	public Bounds bounds { get { return LocalBounds; } }
	
	[SerializeField]
	public Bounds CachedWorld;
	
	[SerializeField]
	public Bounds CachedWorldCamera;

	[SerializeField]
	public Bounds CachedWorldCameraDouble;
	
	/// <summary>
	/// This is the handle into Cor_Handle's active list. It is non-null while subscribed and lets
	/// RemoveActiveCor unlink the entry without searching.
	/// </summary>
	LinkedListNode<CreateOnRange> CurrentNode;
	
	public bool isSubbed;

	public bool ActiveThreadState;

	public bool isCached;

	public float ModGridBoxScale = 1f;

	bool SoftDes = false;

	public enum Banner { None, Powerup, Hazard }

	public Banner ShowBannerOnCreate;

	/// <summary>
	/// Banners appear only once TutorialLevel reaches 750. Each kind stops appearing after its
	/// banner exits, because MarkCompleted stores the key that NeedsToSpawn tests.
	/// </summary>
	public static void SetBanner(Banner b)
	{
		if(SaveData.TutorialLevel < 750) return;

		switch(b)
		{
			case Banner.Powerup:
				if(PowerupBanner.NeedsToSpawn())
				{
					NotificationBanner.Set(new PowerupBanner());
				}
				break;
			case Banner.Hazard:
				if(HazardBanner.NeedsToSpawn())
				{
					NotificationBanner.Set(new HazardBanner());
				}
				break;
		}
	}

	public class PowerupBanner : NotificationBanner.BannerData
	{
		public PowerupBanner()
		{
			Priority = 1;
			textID = "Tut05a";
			onExit = MarkCompleted;
			minimumLife = 3;
		}

		void MarkCompleted()
		{
			PlayerPrefs.SetInt("Banner_Powerup", 1);
		}

		public static bool NeedsToSpawn()
		{
			return !PlayerPrefs.HasKey("Banner_Powerup");
		}
	}

	public class HazardBanner : NotificationBanner.BannerData
	{
		public HazardBanner()
		{
			Priority = 1;
			textID = "Tut04a";
			onExit = MarkCompleted;
			minimumLife = 3;
		}

		void MarkCompleted()
		{
			PlayerPrefs.SetInt("Banner_Hazard", 1);
		}

		public static bool NeedsToSpawn()
		{
			return !PlayerPrefs.HasKey("Banner_Hazard");
		}
	}

	public bool AllowRespawn { get { return false; } }
	/// <summary>
	/// When not playing, the prefab is instantiated synchronously to measure bounds. In network
	/// mode it loads at once regardless of view, and ActiveThreadState starts true so the first
	/// flip CheckToggle looks for is leaving view. Otherwise the object only subscribes and waits
	/// for the camera.
	/// </summary>
	void Start()
	{
		CacheBounds();
		if(!Application.isPlaying) // Editor Mode
		{
			CreateObjectBounds(Instantiate(Resources.Load<GameObject>(ResourcePath)));
		}
		else if(EventBroadcaster.isNetwork)// Lan Online Mode
		{	
			ActiveThreadState = true;
			AsyncLoader.Load<GameObject>(ResourcePath, CreateObject);
			SpawnedOnce = true;
			ModGrid(false);
			Generator.active.SubforBlock(this, transform.position);
		}
		else
		{
			Generator.active.SubforBlock(this, transform.position);
		}
	}

	public void SetPrefab(GameObject go)
	{
		if(go == _Prefab || go == null) return;
		
		Debug.LogError("NewPrefab is not Cached on " + gameObject, gameObject);
		_Prefab = go;
		if(Spawned)
		{
			DestroyImmediate(Spawned);
		}
		if(!Application.isPlaying) // Editor Mode
		{
			CreateObjectBounds(Instantiate(go));
		}
	}

	void SetResourcePath()
	{
	}

	/// <summary>
	/// The grid box uses LocalSize times ModGridBoxScale. The camera boxes use twice the size to
	/// enter and four times to leave, so a size of 10 gives 20 and 40. isCached gates CheckToggle.
	/// </summary>
	void CacheBounds()
	{	
		LocalBounds = new Bounds(LocalCenter, LocalSize);
		CachedWorld = Rampage_Tools.LocalBoundsToWorld(new Bounds(LocalCenter, LocalSize * ModGridBoxScale), transform);
		CachedWorldCamera = Rampage_Tools.LocalBoundsToWorld(new Bounds(LocalCenter, LocalSize * 2), transform);
		CachedWorldCameraDouble = Rampage_Tools.LocalBoundsToWorld(new Bounds(LocalCenter, LocalSize * 4), transform);
		isCached = true;
	}

	public void SetThreadSub(bool sub)
	{
		if(!gameObject) return;
		gameObject.SetActive(sub);

		if(Application.isPlaying)
		{
			if(CurrentNode != null && !sub)
			{
				Cor_Handle.RemoveActiveCor(CurrentNode);
				CurrentNode = null;
			}
			else if(CurrentNode == null && sub)
			{
				CurrentNode = Cor_Handle.AddActiveCor(this);
			}
			isSubbed = CurrentNode != null;
		}
	}

	/// <summary>
	/// Returns true only when the state flips: entering when the 2x box is within the camera
	/// planes, leaving only when the 4x box is outside them. The flip is recorded here and acted on
	/// later by DoToggle.
	/// </summary>
	public bool CheckToggle()
	{
		if(!isCached) return false;

		if(!ActiveThreadState)
		{
			if(CameraRampage.Instance.BoundsInPlanes(CachedWorldCamera))
			{
				ActiveThreadState = true;
				return true;
			}
		}
		else
		{
			if(!CameraRampage.Instance.BoundsInPlanes(CachedWorldCameraDouble))
			{
				ActiveThreadState = false;
				return true;
			}
		}
		return false;
	}

	public void DoToggle()
	{
		// Seen tracks what has already been applied, so a call that finds it matching
		// ActiveThreadState does nothing.
		if(Seen == ActiveThreadState) return;

		Seen = ActiveThreadState;
		ReadSeen = Seen;

		if(Seen)
		{
			// The first sighting loads the prefab asynchronously and calls ModGrid(false) on the
			// cached box. Later sightings only reactivate, and after SoftDestroy nothing is
			// loaded.
			if(!SpawnedOnce && !SoftDes)
			{
				AsyncLoader.Load<GameObject>(ResourcePath, CreateObject);
				SpawnedOnce = true;
				ModGrid(false); 
			}
			else if(Spawned)
			{
				Spawned.SetActive(true);
			}
			if(Application.isPlaying)
				SetBanner(ShowBannerOnCreate);
		}
		else if(Spawned)
		{
			Spawned.SetActive(false);
		}
	}

	public void ModGrid(bool value)
	{
		if(Generator.active != null && modifyGrid)
			Generator.active.MarkBounds(CachedWorld, value, true);
	}

	public void SoftDestroy()
	{
		if(SoftDes) return;

		SoftDes = true;

		if(Spawned)
		{
			GameObject.Destroy(Spawned);
		}
	}
	void OnDestroy()
	{
		if(Generator.active != null)
			Generator.active.UnSubforBlock(this, transform.position);
	}

	public void ResetSpawnedItem()
	{
		if(Spawned)
		{
			GameObject.Destroy(Spawned);
		}
		SoftDes = false;
		AsyncLoader.Load<GameObject>(ResourcePath, CreateObject);
	}

	/// <summary>
	/// This path parents the instance, hides it from saving and turns modGrid off. It then replaces
	/// LocalCenter and LocalSize with the union of the spawned object's IHaveBounds, mapped into
	/// its local space, and recaches. The union starts from a zero box at the origin, so the origin
	/// is always inside it.
	/// </summary>
	void CreateObjectBounds(GameObject go)
	{
		if(Spawned != null || string.IsNullOrEmpty(ResourcePath) || !gameObject) return;

		Spawned = go;
		go.transform.parent = transform;
		Rampage_Tools.Reset(Spawned.transform);
		Spawned.hideFlags = HideFlags.HideAndDontSave;
		List<IHaveBounds> bounds = Rampage_Tools.GetInterfacesAC<IHaveBounds>(Spawned);
		
		Bounds newLocalBounds = new Bounds(Vector3.zero, Vector3.zero);
		
		modGrid = false;

		for(int e = 0; e < bounds.Count; e++)
		{
			if(bounds[e] == (IHaveBounds)this) continue;
			newLocalBounds.Encapsulate(Rampage_Tools.WorldBoundsToLocal(Rampage_Tools.LocalBoundsToWorld(bounds[e].bounds, bounds[e].transform), Spawned.transform));
		}

		LocalCenter = newLocalBounds.center;
		LocalSize = newLocalBounds.extents * 2;

		CacheBounds();

		if(OnCreateArgs != null)
		{
			Spawned.BroadcastMessage("SetData", OnCreateArgs, SendMessageOptions.DontRequireReceiver);
		}
	}
	
	void CreateObject(GameObject go)	
	{	
		if(this != null && gameObject != null && go)
			AsyncLoader.Instantiate<GameObject>(go, SetupObject, transform, false);
	}

	/// <summary>
	/// This is the async callback. If this component was destroyed during loading, the new instance
	/// is destroyed rather than left behind.
	/// </summary>
	void SetupObject(UnityEngine.Object go)
	{
		if(this == null)
		{
			if(go != null)
				Destroy(go);
			return;
		}

		if(Spawned != null || string.IsNullOrEmpty(ResourcePath) || !gameObject) return;

		Spawned = (GameObject)go;
		Rampage_Tools.Reset(Spawned.transform);
		if(!Application.isPlaying)
			Spawned.hideFlags = HideFlags.HideAndDontSave;

		if(OnCreateArgs != null)
		{
			Spawned.BroadcastMessage("SetData", OnCreateArgs, SendMessageOptions.DontRequireReceiver);
		}
	}

	/// <summary>
	/// Forgets the spawned object without destroying it. By default it also sets SoftDes, so
	/// DoToggle loads nothing until ResetSpawnedItem.
	/// </summary>
	public void DetachObject(bool softDestroyThis = true)
	{
		Spawned = null;
		if(softDestroyThis)
			SoftDestroy();
	}

	public void RemoteCall(string command, IMessenger player, IDictionary Data)
	{
		switch(command)
		{
			case "Respawn":
				ResetSpawnedItem();
			break;
		}
	}

	GameObject IRemoteCall.gameObject { get { return gameObject; } }
	Transform IHaveBounds.transform { get { return transform; } }
}
