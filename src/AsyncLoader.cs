/*
 * Loads resources in the background and spreads instantiation over frames (a few per frame), on
 * the shared coroutine pump. IsLoading holds while any load or instantiation waits. Clear (on a
 * scene change) forgets everything waiting: those callbacks never run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public static class AsyncLoader
{
	private const int InstantiatesPerFrame = 4;

	private static int loads;
	private static int generation;
	private static readonly Queue<Action> toInstantiate = new Queue<Action>();
	private static bool pumping;

	public static bool IsLoading
	{
		get { return loads > 0 || toInstantiate.Count > 0; }
	}

	public static void Load<T>(string path, Action<T> onLoaded) where T : Object
	{
		loads++;
		Tools_Shared.CoroutinePump.StartCoroutine(DoLoad(path, onLoaded, generation));
	}

	private static IEnumerator DoLoad<T>(string path, Action<T> onLoaded, int gen) where T : Object
	{
		ResourceRequest request = Resources.LoadAsync(path, typeof(T));
		yield return request;
		if (gen != generation)
			yield break;
		loads--;
		if (onLoaded != null)
			onLoaded(request.asset as T);
	}

	public static void Instantiate<T>(GameObject original, Action<Object> onCreated, Transform parent, bool worldPositionStays) where T : Object
	{
		toInstantiate.Enqueue(delegate
		{
			GameObject go = parent ? Object.Instantiate(original, parent, worldPositionStays) : Object.Instantiate(original);
			if (onCreated != null)
				onCreated(go);
		});
		if (!pumping)
		{
			pumping = true;
			Tools_Shared.CoroutinePump.StartCoroutine(Pump());
		}
	}

	private static IEnumerator Pump()
	{
		while (toInstantiate.Count > 0)
		{
			yield return null;
			for (int i = 0; i < InstantiatesPerFrame && toInstantiate.Count > 0; i++)
			{
				try
				{
					toInstantiate.Dequeue()();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
		}
		pumping = false;
	}

	public static void Clear()
	{
		generation++;
		loads = 0;
		toInstantiate.Clear();
	}
}
