/*
 * Spawns prefabs into child transforms of this object through asynchronous loading, one scene
 * object per hook. In play mode, enabling spawns either one random hook, every missing hook at
 * once, or, above MaxPerFrame hooks, a batch per frame; edit mode always spawns every missing
 * hook. Spawned objects are marked DontSave and positioned locally from the stored values unless
 * an IsPrefab flag keeps the prefab's own value. With characterVariant above zero, the component
 * follows character changes to add hooks or cut them down to one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class PrefabHook : MonoBehaviour
{
    [Serializable]
    public class Prefab_Hook
    {
        public string AssetID = string.Empty;
        public string ResourcePath = string.Empty;
        [NonSerialized]
        public GameObject _Prefab;
        /// <summary>
        /// Path under the parent; its first character is dropped before Transform.Find.
        /// </summary>
        public string TransformPath;
        public bool IsPrefabPosition;
        public bool IsPrefabRotation;
        public bool IsPrefabScale;
        public Vector3 Position;
        public Vector3 Rotation;
        public Vector3 Scale;
        [NonSerialized]
        public GameObject SceneObject;
        private static string[] splitChar = new string[]{ "/" };

        public void SpawnObject(Transform Parent)
        {
            // Does nothing if an object already exists or the path is not found. Because loading
            // is asynchronous, two calls before the callback can both instantiate, and createPlay
            // then destroys the older object.
            if (!(bool)SceneObject)
            {
                Transform tform = Parent.Find(TransformPath.Substring(1));
                if (!(bool)tform) {
                    return;
                }
				AsyncLoader.Load<GameObject>(this.ResourcePath, (go) => {
					if((bool)go) { 
						AsyncLoader.Instantiate<GameObject>(go, createPlay, tform, false);
					}
				});
            }
        }

        private void createPlay(UnityEngine.Object go)
        {
            if (this == null) {
                if (go != null) {
                    UnityEngine.Object.Destroy(go);
                }
                return;
            }
            //this already has some object assigned, kill it if it's there, now
            if ((bool)SceneObject) {
                UnityEngine.Object.Destroy(SceneObject);
            }
			this.SceneObject = (GameObject)go;
			// DontSave keeps the spawned object out of saved scenes, which matters because this
			// component also runs in edit mode.
			this.SceneObject.hideFlags = HideFlags.DontSave;
            // Each IsPrefab flag keeps the prefab's own value; otherwise the stored local value
            // replaces it, with rotation built from Euler angles.
            if (!IsPrefabPosition) {
                SceneObject.transform.localPosition = Position;
            }
            if (!IsPrefabRotation) {
                SceneObject.transform.localRotation = Quaternion.Euler(Rotation);
            }
            if (!IsPrefabScale) {
                SceneObject.transform.localScale = Scale;
            }
        }

        public void DespawnObject() {
            if (SceneObject != null) {
                UnityEngine.Object.Destroy(SceneObject);
            }
        }
    }

    public bool OnlySpawnOne;
    public int characterVariant = 0;
    /// <summary>
    /// Awake sets this so the first OnEnable after creation skips BuildHook, while later re-enables
    /// call it.
    /// </summary>
    private bool Skip;
    /// <summary>
    /// With more than this many hooks, SpawnObjects spreads spawning over several frames.
    /// </summary>
    private const int MaxPerFrame = 25;
    public List<Prefab_Hook> Hooks = new List<Prefab_Hook>();
    public bool AttemptSmoothInstantiate = true;

    private void Awake() {
        Skip = true;
    }

    private void OnEnable() {
        // Subscribes only when characterVariant is above zero, matching the unsubscribe in
        // OnDisable so the handler does not stay attached while the component is disabled.
        if (characterVariant > 0) {
            CharacterManager.onCharacterChange += OnCharacterChanged;
        }
        if (Skip == false) {
            BuildHook(this, false);
        } else {
            Skip = false;
        }
        SpawnObjects();
    }

    private void OnDisable() {
        if (characterVariant > 0) {
            CharacterManager.onCharacterChange -= OnCharacterChanged;
        }
    }

    private void OnCharacterChanged() {
        if(EventBroadcaster.active is DualClient.NetBroad) {
            return;     //no funny dunny goes on netBroad, server is going to fuck us anyway ha ha!
        }
        switch(CharacterManager.Current.devName.Substring(0, 3)) {
            case "022":
                //Lady Luck
                if(characterVariant == 1) {
                    // With the 022 prefix and variant 1, every hook without an object is spawned.
                    for(int i = 0; i < this.Hooks.Count; i++) {
                        if(this.Hooks[i].SceneObject == null) {
                            this.Hooks[i].SpawnObject(this.transform);
                        }
                    }
                }
                break;

            default:
                if (characterVariant == 1 && Hooks.Count > 1 && OnlySpawnOne == true) {
                    // With three live objects and rand equal to 1, hooks 0 and 2 are despawned and
                    // hook 1 is kept. If hook 1 was empty, it is spawned instead.
                    int total = 0;
                    for (int i = 0; i < Hooks.Count; i++) {
                        if (Hooks[i].SceneObject != null) {
                            total++;
                        }
                    }
                    //if we have more than one, out of multiples, cut it down to one
                    if (total > 1) {
                        int rand = UnityEngine.Random.Range(0, Hooks.Count);
                        for (int i = 0; i < Hooks.Count; i++) {
                            if (Hooks[i].SceneObject != null && i != rand) {
                                Hooks[i].DespawnObject();
                            } else if (Hooks[i].SceneObject == null && i == rand) {
                                Hooks[i].SpawnObject(transform);
                            }
                        }
                    }
                }
                break;
        }
    }

    private void SpawnObjects() {
        if (Application.isPlaying == true) {
            //only do random one when running, we should have stuff in the hook when running on startup
            bool doRandom = (OnlySpawnOne && Hooks.Count > 0);
            //never do random if we're in single-player and ghost 22
            if(EventBroadcaster.active is EventBroadcaster.SinglePlayerBroadcaster) {
                doRandom &= !(characterVariant == 1 && CharacterManager.Current.devName.Substring(0, 3) == "022");
            }
            if(doRandom) {
                // No hook is spawned while any hook already has an object, so re-enabling
                // does not stack copies.
                int pick = Generator.GenRange(0, Hooks.Count);
                if (!Hooks.Exists(h => (bool)h.SceneObject)) Hooks[pick].SpawnObject(this.transform);   //spawn up to 1 randomly on the next frame
            }
            else if (AttemptSmoothInstantiate && Hooks.Count > MaxPerFrame) {
                //don't overload, do it in increments over enough frames
                this.StartCoroutine(this.SmoothInstantiate());
            } else {
                for (int i = 0; i < Hooks.Count; i++) {
                    if (!Hooks[i].SceneObject) {
                        Hooks[i].SpawnObject(transform);
                    }
                }
            }
        } else {
            //run on start
            for (int i = 0; i < Hooks.Count; i++) {
                // Edit mode ignores OnlySpawnOne and fills every missing hook.
                if (!Hooks[i].SceneObject) {
                    Hooks[i].SpawnObject(transform);
                }
            }
        }
    }

    /// <summary>
    /// The check runs before the count goes up, so each frame handles 26 hooks; with 60 hooks, the
    /// frames cover 0-25, 26-51 and 52-59. Hooks that already hold an object still count toward the
    /// batch.
    /// </summary>
    private IEnumerator SmoothInstantiate() {
        int hooksThisFrame = 0;
        for(int i = 0; i < Hooks.Count; i++) {
            //too many hooks this frame, let's put this on hold for a bit
            if(hooksThisFrame > MaxPerFrame) {
                yield return 0;
                hooksThisFrame = 0;
            }
            hooksThisFrame++;
            if(!Hooks[i].SceneObject) {
                Hooks[i].SpawnObject(transform);
            }
        }
    }

    public static void BuildHook(PrefabHook target, bool apply) {
    }
}
