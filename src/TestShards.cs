/*
 * Editor test component that fires the shards named by ShardName at its own position. It uses a
 * color dictionary that is reevaluated whenever ThemeManager pushes a new theme. OnEnable creates
 * the handle and subscribes; OnDisable destroys the spawned systems and unsubscribes.
 */
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class TestShards : MonoBehaviour, IHaveTheme
{
	public string ShardName;
    public ComplexMeshColor.ColorDict dictionary;
	ShardHandle handle;

    public string baseTheme = "Default";
    public string BaseTheme {
        get { return baseTheme; }
        set { baseTheme = value; ReEvaluateDictionary(); }
    }

    void Awake()
    {
        if (dictionary == null)
            dictionary = new ComplexMeshColor.ColorDict(this);
    }
    public void Test()
    {
		// Needs OnEnable to have created the handle first.
		List<ParticleMesh> meshes = handle.CreateShards(ShardName, dictionary, transform.position);
    }

    public void ReEvaluateDictionary()
    {
        dictionary.Reevaluate();
    }

	System.Collections.Generic.LinkedListNode<IHaveTheme> ThisNode;
	void OnEnable()
	{
		handle = new ShardHandle(transform);
		ThisNode = ThemeManager.Sub(this);
	}

	void OnDisable()
	{
		handle.Dispose();
		ThemeManager.Remove(ThisNode);
	}
}
