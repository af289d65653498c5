/*
 * Holds arena events that work in two steps. BuildServerSideData rolls random values into an
 * EasyDictionary, and Activate reads that dictionary back and acts on it, so every side given the
 * same dictionary plays out the same event. AreaWipeBombing is the only event shown. It drops a
 * napalm shell above every spawn point in a seeded order, with random pauses between drops, as a
 * coroutine run through Tools_Shared.CoroutinePump. The MonoBehaviour keeps the configured bombing
 * areas and publishes itself through the static active reference.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class ArenaEventManager : MonoBehaviour
{
    /// <summary>
    /// Assigned in Update and checked again each frame, so it stays null until some instance has
    /// run Update.
    /// </summary>
    public static ArenaEventManager active;

    [System.Serializable]
    public class ArenaEvent
    {
        /// <summary>
        /// The base event rolls nothing and returns null; a subclass returns whatever its own
        /// Activate expects.
        /// </summary>
        public virtual EasyDictionary BuildServerSideData()
        {
            return null;
        }

        public virtual void Activate(EasyDictionary data)
        {
        }
    }

    [System.Serializable]
    public class AreaWipeBombing : ArenaEvent
    {
        public Transform[] spawnPoints = new Transform[0];

        public float spawnHeight = 200f;

        public float bombStaggerMin;
        public float bombStaggerMax;

        public override EasyDictionary BuildServerSideData()
        {
            EasyDictionary dict = new EasyDictionary();

            if(spawnPoints != null && spawnPoints.Length > 1)
            {
                List<int> divisibles = new List<int>();
                for (int i = 2; i <= spawnPoints.Length; i++)
                    if (spawnPoints.Length % 1 == 0)
                        divisibles.Add(i);

                // The upper bound keeps seed * i far below int.MaxValue for every index under the
                // spawn point count, because the walk in BombingEnum multiplies the seed by the
                // index.
                int seed = Random.Range(spawnPoints.Length + 1, int.MaxValue / spawnPoints.Length / 2);
                // Raises the seed until no entry of divisibles divides it. BombingEnum repeats
                // this search, so a seed that arrives unusable, or missing, is still corrected
                // there.
                while (true)
                {
                    bool isOK = true;
                    foreach (int d in divisibles)
                    {
                        if (seed % d == 0)
                        {
                            isOK = false;
                            break;
                        }
                    }
                    if (isOK)
                        break;
                    else
                        seed++;
                }

                dict.Add("pSeed", seed);
                // The offset picks which spawn point is hit first.
                dict.Add("pSeedOffset", Random.Range(0, spawnPoints.Length));

                List<float> staggers = new List<float>();
                // There is one pause fewer than there are bombs, because pauses fall between drops
                // and none follows the last.
                int total = spawnPoints.Length - 1;
                for(int s = 0; s < total; s++)
                    staggers.Add(Random.Range(0f, 1f));
                dict.Add("staggers", staggers);
            }

            // With one spawn point or none, the dictionary stays empty and Activate falls back to
            // its defaults.
            return dict;
        }

        public override void Activate(EasyDictionary data)
        {
            base.Activate(data);
            // Missing keys leave seed 0, offset 0 and no pauses. For four spawn points,
            // BombingEnum raises seed 0 to 1, which gives the order 0, 1, 2, 3 with no waiting.
            int seed = 0;
            if (data.Has<int>("pSeed"))
                seed = data.Get<int>("pSeed");
            int seedOffset = 0;
            if (data.Has<int>("pSeedOffset"))
                seedOffset = data.Get<int>("pSeedOffset");
            List<float> staggers = new List<float>();
            if (data.Has<List<float>>("staggers"))
                staggers = data.Get<List<float>>("staggers");
            // Maps each roll from 0..1 onto bombStaggerMin..bombStaggerMax. With min 0.5 and max
            // 1.5, a roll of 0.25 becomes 0.75 seconds.
            for (int i = 0; i < staggers.Count; i++)
                staggers[i] = staggers[i] * (bombStaggerMax - bombStaggerMin) + bombStaggerMin;

            Tools_Shared.CoroutinePump.StartCoroutine(BombingEnum(seed, seedOffset, staggers));
        }

        IEnumerator BombingEnum(int seed, int seedOffset, List<float> staggers)
        {
            List<int> divisibles = new List<int>();
            for (int i = 2; i <= spawnPoints.Length; i++)
                if (spawnPoints.Length % 1 == 0)
                    divisibles.Add(i);
            if (spawnPoints.Length > 1)
            {
                while (true)
                {
                    bool isOK = true;
                    foreach (int d in divisibles)
                    {
                        if (seed % d == 0)
                        {
                            isOK = false;
                            break;
                        }
                    }
                    if (isOK)
                        break;
                    else
                        seed++;
                }
            }
            else
            {
                // With a single spawn point, the walk simply hits index 0.
                seed = 1;
                seedOffset = 0;
            }

            // The index is (seed * i + offset) % n. With n = 4, seed 5 and offset 1, the order is
            // 1, 2, 3, 0, and each point is hit once because the seed shares no factor with n.
            for (int i = 0; i < spawnPoints.Length; i++)
            {
                Vector3 pos = spawnPoints[((seed * i) + seedOffset) % spawnPoints.Length].position;
                Bullet b = (Object.Instantiate(Resources.Load("GameAssets/Prefabs/Hazards/NapalmShell"), pos + (Vector3.up * spawnHeight), Quaternion.identity) as GameObject).GetComponent<Bullet>();
                if (b)
                    b.Fire(Vector3.zero, 0f, null);

                // The last bomb finds no pause, so the coroutine ends right after firing it.
                if (staggers != null && i < staggers.Count)
                    yield return new WaitForSeconds(staggers[i]);
            }
            yield break;
        }
    }

    public AreaWipeBombing[] bombAreas = new AreaWipeBombing[0];

    void Update()
    {
        if (active != this)
            active = this;
    }
}
