/*
 * Fracturing building whose Start removes all immunities and disables debris and immediate
 * destruction.
 */
using UnityEngine;

public class Car : FractureBB {

    public override void Start()
    {
        base.Start();
        
        DamageTypeImmune.Clear();   //no immunities, all damage counts.
        DoDebris = false;
        ImmediateDestroy = false;
    }
}
