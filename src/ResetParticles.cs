/*
 * Sits on a pooled effect. When AssetCatalogPool hands the effect out again, its particle systems
 * drop what the last use emitted and play from the start.
 */
using UnityEngine;

public class ResetParticles : MonoBehaviour, iCanReset
{
    public void Reset()
    {
        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
        {
            ps.Clear();
            ps.Play();
        }
    }
}
