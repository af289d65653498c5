/*
 * Passes event data to effect objects. A caller gives an EasyDictionary to each SetProperty whose
 * EventName matches. The particle subclass then recolours its referenced systems and sets its own
 * start delay, restarting systems so the changes show.
 */
using UnityEngine;
using System.Collections.Generic;
using static ComplexMeshColor;

#region SetProperty
public class SetProperty : MonoBehaviour
{
    /// <summary>
    /// Compared exactly with the name passed to Rampage_Tools.SetPropertiesOn; only matching
    /// components receive the data.
    /// </summary>
    public string EventName;

    /// <summary>
    /// The base does nothing; subclasses read the keys they understand and ignore the rest.
    /// </summary>
    public virtual void SetProperties(EasyDictionary data)
    {

    }
}
#endregion

#region Particle
public class SetProperty_Particle : SetProperty
{
    public GameObject[] References;

    public override void SetProperties(EasyDictionary data)
    {
        ParticleSystem ps;
        ParticleSystem.MainModule psRef;

        // Set the Colors
        if (data.Has<ColorDict>("PlayerColors"))
        {
            ColorDict colorPick = data.Get<ColorDict>("PlayerColors");
            List<Color> colors = colorPick.GetUnique(References.Length);
            for (int i = 0; i < References.Length; i++)
            {
                ps = References[i].GetComponent<ParticleSystem>();
                if (ps)
                {
                    psRef = ps.main;
                    Color randomColor = colors[Generator.Range(0, colors.Count)];
                    // Removing the picked colour stops two references from getting the same entry;
                    // references without a ParticleSystem are skipped and use up no colour.
                    colors.Remove(randomColor);
                    psRef.startColor = new ParticleSystem.MinMaxGradient(randomColor, randomColor);
                    // Stop then Play restarts the system so the new start colour applies to
                    // freshly emitted particles.
                    ps.Stop();
                    ps.Play();
                }
            }
        }

        // Everything else
        ps = GetComponent<ParticleSystem>();
        if (ps)
        {
            psRef = ps.main;
            // The system is restarted only when a Delay key was applied; without one it keeps
            // running untouched.
            bool reset = false;

            // Set the Delay
            if (data.Has<float>("Delay"))
            {
                psRef.startDelay = data.Get<float>("Delay");
                reset = true;
            }

            // Reset if needed
            if (reset)
            {
                ps.Stop();
                ps.Play();
            }
        }
    }
}
#endregion
