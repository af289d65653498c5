/*
 * A fracture piece that detonates. Start links it to its FracturedObject, sets its layer, and
 * makes it immune to player collisions unless it sits under a vehicle collider. Detaching zeroes
 * its health before the base handling runs. An Explode call shocks and shakes the camera for the
 * local player and plays a blast sound when a player caused it. It then builds a damage event from
 * optional Data overrides, sends area damage around the piece, and spawns one explosion effect per
 * fractured object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class TNTBuilding : FractureBB {

    private float KillRangeRadius = 30;

    public override void Start() {
        obj = GetComponentInParent<FracturedObject>();
        base.Start();
        gameObject.layer = 22;
        if(!GetComponentInParent<VehicleCollider>())
            DamageTypeImmune.Add("Collide_Player");
    }

    public override void OnDetach(DetachEventArgs args)
    {
        Health = 0;
        base.OnDetach(args);
    }

    public override void RemoteCall(string command, IMessenger player, IDictionary Data) {
        base.RemoteCall(command, player, Data);

        if (Tools_Shared.FastEquals(command, "Explode")) {
            if (player is IHavePlayer) {
                IHavePlayer p = player as IHavePlayer;
                if(p.Player == Player.Local) {
                    if (GameMenuInstance.active != null) {
                        GameMenuInstance.active.TryShock(transform.position, KillRangeRadius);
                    }
                    if(CameraRampage.Instance)
                        CameraRampage.Instance.CameraShake(transform.position, 1);
                }
                AudioManager.PlaySoundEffect("Boom_Large", transform.position, true);
            }

            Vector3 pos = transform.position;
            float range = 5.0f;
            float maxDamage = 3000.0f;
            string exType = "Building_Explosion";

            // Each value is parsed through ToString, so strings and boxed numbers both work; a
            // missing key keeps its default.
            if (Data.Contains("Px")) {
                pos.x = float.Parse(Data["Px"].ToString());
            }
            if (Data.Contains("Py")) {
                pos.y = float.Parse(Data["Py"].ToString());
            }
            if (Data.Contains("Pz")) {
                pos.z = float.Parse(Data["Pz"].ToString());
            }
            if (Data.Contains("r")) {
                range = float.Parse(Data["r"].ToString());
            }
            if (Data.Contains("w")) {
                maxDamage = float.Parse(Data["w"].ToString());
            }
            if (Data.Contains("t")) {
                exType = Data["t"].ToString();
            }

            EasyDictionary stack = Messenger.Events.RecieveDamage.Build(1, pos, range, maxDamage, exType);
            if (player != null) {
                stack.Add("SendStack", new List<Messenger.EventHistory> { new Messenger.EventHistory(player, stack) });
            }
            // The damage sent uses the piece's own position, KillRangeRadius and a maximum of 10.
            // The Data-built event travels along as the stack argument.
            Messenger.Global.SendMessageInRange(transform.position, KillRangeRadius, this, Messenger.Events.RecieveDamage.Build(1, transform.position, KillRangeRadius, 10.0f, "Building_Explosion"), stack, false, false);
            // obj is shared by every piece under the same FracturedObject, so this flag allows
            // only one explosion effect per object.
            if(!obj.TNTExplodeFlag) {
                obj.TNTExplodeFlag = true;
                AssetCatalog.Instantiate("BoomFactory_Explode", obj.transform.position, Quaternion.identity, -1.0f);
            }
        }
    }
}
