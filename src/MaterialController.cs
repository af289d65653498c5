/*
 * Gives every mesh renderer and skinned mesh renderer under an object a copy of its material, and
 * remembers that copy so callers can swap in another material and later restore it. Renderers that
 * started with the same material share one copy. Copies are made on demand, can get a fixed render
 * queue and a shader swap, and are destroyed along with the component.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MaterialController : MonoBehaviour
{
    /// <summary>
    /// -1 means no override: copies keep Unity's -1 queue, which defers to the shader, and
    /// SetMaterial and RevertMaterial skip the queue step.
    /// </summary>
    private int RenderQueue = -1;
    public MaterialLink[] links = new MaterialLink[0];
    /// <summary>
    /// Maps each original shared material to its copy. It is never cleared, so repeated Setup calls
    /// reuse the existing copies.
    /// </summary>
    private Dictionary<Material, Material> Instances = new Dictionary<Material, Material>();

    public static MaterialController CreateAndLink(GameObject baseObj, int renderQueue = -1)
    {
        MaterialController controller = baseObj.GetComponent<MaterialController>();
        if (!controller)
        {
            controller = baseObj.AddComponent<MaterialController>();
        }
        controller.Setup(baseObj, renderQueue);
        return controller;
    }

    public void Setup(GameObject baseObj, int renderQueue = -1)
    {
        this.RenderQueue = renderQueue;
        List<MaterialLink> list = new List<MaterialLink>();
        // The true argument includes inactive children.
        foreach (SkinnedMeshRenderer renderer in baseObj.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            list.Add(new MaterialLink(renderer, this.Get(renderer.sharedMaterial)));
        }
        foreach (MeshRenderer meshRenderer in baseObj.GetComponentsInChildren<MeshRenderer>(true))
        {
            list.Add(new MaterialLink(meshRenderer, this.Get(meshRenderer.sharedMaterial)));
        }
        this.links = list.ToArray();
    }

    private Material Get(Material Base)
    {
        if (!this.Instances.ContainsKey(Base))
        {
            Material item = new Material(Base) { renderQueue = this.RenderQueue };
            // Only copies that use the "Custom/Player" shader are switched to "Custom/PlayerUI";
            // all others keep their shader.
            if (item.shader.name == "Custom/Player")
            {
                item.shader = Shader.Find("Custom/PlayerUI");
            }
            this.Instances.Add(Base, item);
        }
        return this.Instances[Base];
    }

    public void OnDestroy()
    {
        foreach (KeyValuePair<Material, Material> pair in this.Instances)
        {
            // Object.Destroy is not allowed outside play mode, so the editor path uses
            // DestroyImmediate.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(pair.Value);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(pair.Value);
            }
        }
    }

    public void SetMaterial(Material mat)
    {
        for (int i = 0; i < this.links.Length; i++)
        {
            this.links[i].SetMaterial(mat);
            // The queue is set after the swap so that it lands on the newly assigned material.
            if ((this.RenderQueue != -1) && (this.links[i].renderer.sharedMaterial != null))
            {
                this.links[i].renderer.sharedMaterial.renderQueue = this.RenderQueue;
            }
        }
    }

    public void RevertMaterial()
    {
        for (int i = 0; i < this.links.Length; i++)
        {
            this.links[i].RevertMaterial();
            if ((this.RenderQueue != -1) && (this.links[i].renderer.sharedMaterial != null))
            {
                this.links[i].renderer.sharedMaterial.renderQueue = this.RenderQueue;
            }
        }
    }

    public void EnableKeyword(string keyword)
    {
        // Only the copies receive the keyword; materials passed to SetMaterial do not.
        foreach (KeyValuePair<Material, Material> pair in this.Instances)
        {
            pair.Value.EnableKeyword(keyword);
        }
    }

    public class MaterialLink
    {
        public Renderer renderer;
        public Texture defaultTexture;
        private Material Instantiated;

        public MaterialLink(Renderer renderer, Material Instantiated)
        {
            this.Instantiated = Instantiated;
            this.renderer = renderer;
            // Assigning here means that creating a link already switches the renderer to the copy.
            renderer.sharedMaterial = Instantiated;
        }

        public void SetMaterial(Material mat)
        {
            this.renderer.sharedMaterial = mat;
        }

        public void RevertMaterial()
        {
            // Restores the copy made in Setup, not the renderer's original material.
            this.renderer.sharedMaterial = this.Instantiated;
        }
    }
}
