/*
 * Turns a gameplay character instance into a menu preview. It scales the model, forces the model
 * swap, draws materials and particles at render queue 3001, turns off effects, explosions and hurt
 * boxes, and switches the animator to a UI controller when one exists. It returns the added
 * component, which holds the animator and the material controller.
 */
using UnityEngine;

public class CharacterUIMod : MonoBehaviour
{
    public Animator anim;
    public MaterialController matCon;

    public static CharacterUIMod CreateAndLink(GameObject character, float uiScaler = 1)
    {
        CharacterUIMod res = character.AddComponent<CharacterUIMod>();
        // Multiplies the existing scale, so repeated calls compound; a factor of 0.5 on a scale of
        // 2 gives 1.
        character.transform.localScale *= uiScaler;

        MultiModelSwapper ms = character.GetComponentInChildren<MultiModelSwapper>();
        if (ms)
        {
            ms.ForceSwap();
        }

        res.matCon = MaterialController.CreateAndLink(character, 3001);
        if (res.matCon)
        {
            res.matCon.EnableKeyword("LOCAL_NORMAL");
        }

        EffectsController ec = character.GetComponentInChildren<EffectsController>(true);
        if (ec)
        {
            ec.Disable(true);
        }

        ParticleSystemRenderer[] particles = character.GetComponentsInChildren<ParticleSystemRenderer>(true);
        for(int i = 0; i < particles.Length; i++)
        {
            // Reading .material gives each renderer its own material instance, so the queue change
            // does not alter the shared material asset.
            if (particles[i] != null && particles[i].material != null)
                particles[i].material.renderQueue = 3001;
        }

        Exploder[] explodyBois = character.GetComponentsInChildren<Exploder>(true);
        for(int i = 0; i < explodyBois.Length; i++)
        {
            explodyBois[i].enabled = false;
        }

        PlayerHurtBox[] pHurtBoxes = character.GetComponentsInChildren<PlayerHurtBox>(true);
        for(int i = 0; i < pHurtBoxes.Length; i++)
        {
            pHurtBoxes[i].enabled = false;
        }

        res.anim = character.GetComponentInChildren<Animator>();
        if (res.anim)
        {
            // The UI controller is found by name: a controller named X loads Animations/X_UI, and
            // if that is absent the gameplay controller stays.
            string animName = res.anim.runtimeAnimatorController.name;
            RuntimeAnimatorController animUI = Resources.Load<RuntimeAnimatorController>("Animations/" + animName + "_UI");
            if (animUI != null)
                res.anim.runtimeAnimatorController = animUI;
            res.anim.applyRootMotion = false;
        }
        return res;
    } 
}
