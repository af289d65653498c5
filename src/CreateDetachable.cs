/*
 * Maps the chosen Type to a prefab path under Resources and, on Start, spawns that prefab as a
 * child of this object.
 */
using round;
using System;
using UnityEngine;
using UnityEngine.UI;

public class CreateDetachable : MonoBehaviour
{

    [Serializable]
    public enum Type
    {
        /// <summary>
        /// Values start at 1, so an unset field (0) matches no case, src stays empty and nothing
        /// spawns.
        /// </summary>
        Donut = 1,
        Dumbell,
        Muststash,
        Scissors,
        Sign_Barber,
        Sign_Muststash,
        Sign_Gym,
        Sign_Boom,
        Bomb_BoomGate,
        Diner_Sign,
        Rosies_Sign,
        Pancake_Sign,
        Burger_Sign,
        BombStatue,
        Bugler_Sign,
        NewsPaper,
        Sign_Comic,
        Sign_BomboBoutique1,
        Sign_BomboBoutique2,
        Sign_TacoMexico,
        Taco,
        Soda,
        WaterTowerMetal,
        WaterTowerWood
    }

    /// <summary>
    /// Unity saves the enum as its int value, so reordering or inserting members changes which
    /// prefab existing scenes spawn.
    /// </summary>
    public Type type;

    // Use this for initialization
    void Start()
    {
        string src = string.Empty;

        // Any value without a case leaves src empty, which the check below treats as nothing to
        // spawn.
        switch (type)
        {
            case Type.Donut:
                src = "GameAssets/Prefabs/Detachable/DoNut";
                break;
            case Type.Dumbell:
                src = "GameAssets/Prefabs/Detachable/Gym_Dumbbell";
                break;
            case Type.Muststash:
                src = "GameAssets/Prefabs/Detachable/Muststash";
                break;
            case Type.Scissors:
                src = "GameAssets/Prefabs/Detachable/Scissors";
                break;
            case Type.Sign_Barber:
                src = "GameAssets/Prefabs/Detachable/Barber_Sign";
                break;
            case Type.Sign_Muststash:
                src = "GameAssets/Prefabs/Detachable/Muststash__Sign";
                break;
            case Type.Sign_Gym:
                src = "GameAssets/Prefabs/Detachable/Gym_Sign";
                break;
            case Type.Sign_Boom:
                src = "GameAssets/Prefabs/Detachable/Sign_BoomGate";
                break;
            case Type.Bomb_BoomGate:
                src = "GameAssets/Prefabs/Detachable/Bomb_BoomGate";
                break;
            case Type.Diner_Sign:
                src = "GameAssets/Prefabs/Detachable/Diner_Sign";
                break;
            case Type.Rosies_Sign:
                src = "GameAssets/Prefabs/Detachable/Rosies_Sign";
                break;
            case Type.Pancake_Sign:
                src = "GameAssets/Prefabs/Detachable/Pancake_Sign";
                break;
            case Type.Burger_Sign:
                src = "GameAssets/Prefabs/Detachable/Burger_Sign";
                break;
            case Type.BombStatue:
                src = "GameAssets/Prefabs/Detachable/BombStatue";
                break;
            case Type.Bugler_Sign:
                src = "GameAssets/Prefabs/Detachable/Bugler_Sign";
                break;
            case Type.NewsPaper:
                src = "GameAssets/Prefabs/Detachable/NewsPaper";
                break;
            case Type.Sign_Comic:
                src = "GameAssets/Prefabs/Detachable/Sign_Comic";
                break;
            case Type.Sign_BomboBoutique1:
                src = "GameAssets/Prefabs/Detachable/BomboBoutiqueSign1";
                break;
            case Type.Sign_BomboBoutique2:
                src = "GameAssets/Prefabs/Detachable/BomboBoutiqueSign2";
                break;
            case Type.Sign_TacoMexico:
                src = "GameAssets/Prefabs/Detachable/TacoMexico_Sign";
                break;
            case Type.Taco:
                src = "GameAssets/Prefabs/Detachable/Taco";
                break;
            case Type.Soda:
                src = "GameAssets/Prefabs/Detachable/Soda";
                break;
            case Type.WaterTowerMetal:
                src = "GameAssets/Prefabs/Detachable/WaterTowerMetal";
                break;
            case Type.WaterTowerWood:
                src = "GameAssets/Prefabs/Detachable/WaterTowerWood";
                break;
        }

        if (!string.IsNullOrEmpty(src))
        {
            // Passing false keeps the prefab's local position, rotation and scale relative to this
            // transform; if nothing exists at the path, Resources.Load returns null and
            // Instantiate throws.
            Instantiate(Resources.Load(src), transform, false);
            DC.Log("spawning asset from: " + src, DC.Person.All, "Detachable");
        }
    }
}
