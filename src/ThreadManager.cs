/*
 * Keeps one persistent host that starts the Cor_Handle and two mesh catalog workers. It forwards
 * Update and LateUpdate to each and stops them on destroy. Later copies destroy themselves in
 * Awake, so the first instance survives scene loads.
 */
using UnityEngine;

public class ThreadManager : MonoBehaviour 
{
    UnityThread Cor;
	UnityThread MeshManager;
	UnityThread MeshManagerColoring;

	void Awake()
	{
		if(singleton)
		{
			GameObject.Destroy(gameObject);
		}
		else
		{
			// Unparenting comes first because DontDestroyOnLoad applies only to root objects.
			transform.parent = null;
			singleton = this;
			GameObject.DontDestroyOnLoad(this);

			Init();
		}
	}

	void Init()
	{
		if(this != singleton) return;

		Cor = new Cor_Handle();
		Cor.Begin();


        MeshManager = new MeshCatalog.Catalog.Cleaning();
        MeshManager.Begin();


        MeshManagerColoring = new MeshCatalog.Catalog.Coloring();
        MeshManagerColoring.Begin();
    }

    private static ThreadManager singleton;
	void Update()
	{
		if(this != singleton) return;

		if(Cor != null)
			Cor.Update();


		 
		if(MeshManager != null)
			MeshManager.Update();


        if (MeshManagerColoring != null)
            MeshManagerColoring.Update();
    }


	void LateUpdate()
	{
		if(this != singleton) return;

		if(Cor != null)
			Cor.LateUpdate();



		
		if(MeshManager != null)
			MeshManager.LateUpdate();


        if (MeshManagerColoring != null)
            MeshManagerColoring.LateUpdate();
    }


	void OnDestroy()
	{
		// Duplicates that destroy themselves must not stop the shared workers.
		if(this != singleton) return;


		if(Cor != null)
		{
			Cor.Stop();
		}
		
		if(MeshManager != null)
		{
			MeshManager.Stop();
		}

        if (MeshManagerColoring != null)
        {
            MeshManagerColoring.Stop();
        }
	}
}
