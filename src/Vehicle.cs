/*
 * Runs a traffic vehicle. It picks a type from the static LoaderInfo table, instantiates that
 * prefab as a child model, and drives the patrol graph one link at a time; each finished path
 * calls OnDestReached to choose the next link. Update handles honking, the alert icon and coasting
 * after death. Damage messages and the loss of fracture fragments both lead to Kill, which plays
 * the explosion, can award score and deal area damage, and throws out a rider ragdoll. Parked
 * vehicles only resolve their type by name and skip movement and most of Kill.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TorlaNex.Networking.Messages.GoBoom;
using UnityEngine;
using UnityEngine.Events;

public class Vehicle : AIMovement, iFractureListener
{
    /// <summary>
    /// Settings for one type. deathCceleration is subtracted from speed each second after death. An
    /// explosionRadius above zero turns death into area damage. explosionOffset and riderOffset are
    /// in the vehicle's local space.
    /// </summary>
    public class VehicleLoader
    {
        public string tag = string.Empty; // can help track certain kinds of cars
        public string resourcePath = "GameAssets/Prefabs/WorldBuilding/Car01";
        public string explosionLookup = "Car_Explode";
        public string explodeSound = "Boom_Vehicles_Car";
        public string[] idleSounds = new string[] { "SFX_Vehicle_IdleB1", "SFX_Vehicle_IdleB2", "SFX_Vehicle_IdleB3" };
        public string[] riderLookups = new string[0]; // can specify any rider with AIBase
        public PatrolManager.TraverseType myType = PatrolManager.TraverseType.SmallVehicle; // this will be used to determine area(s) they can traverse
        public float chooseOdds = 0.2f;
        public float prefSpeed = 100f;
        public float deathCceleration = 100f;
        public float explosionRadius;
        public Vector3 explosionOffset = new Vector3(0f, 0f, 8f);
        public Vector3 riderOffset = new Vector3(0f, 10f, 0f);
    }

    /// <summary>
    /// prefabIndex indexes this array, so reordering entries changes which type a stored index
    /// means. chooseOdds are relative weights. The weighted draw never lands on a zero-weight
    /// entry, because its running sum equals the sum of the entry before it; those types are
    /// reached by index or through GetIndex(tag).
    /// </summary>
    public static VehicleLoader[] LoaderInfo = new VehicleLoader[]
    {
        new VehicleLoader(){resourcePath="GameAssets/Prefabs/PWB/Vehicles/Car01", myType=PatrolManager.TraverseType.SmallVehicle, chooseOdds=0.25f, prefSpeed=25f, deathCceleration=5f, explosionOffset=new Vector3(0, 0, 5), riderLookups = new string[]{"002","003"}},
        new VehicleLoader(){resourcePath="GameAssets/Prefabs/PWB/Vehicles/Car02", myType=PatrolManager.TraverseType.SmallVehicle, chooseOdds=0.25f, prefSpeed=25f, deathCceleration=5f, explosionOffset=new Vector3(0, 0, 3.75f), riderLookups = new string[]{"002","003"}},
        new VehicleLoader(){resourcePath="GameAssets/Prefabs/PWB/Vehicles/BoxTruck", explosionLookup="BoxTruck_Explode", explodeSound="Boom_Vehicles_Large", myType=PatrolManager.TraverseType.LargeVehicle, chooseOdds=0.1f, prefSpeed=25f, deathCceleration=5f, explosionOffset=new Vector3(0, 0, 9.7f), riderLookups = new string[]{"002","003"}},
        new VehicleLoader(){resourcePath="GameAssets/Prefabs/PWB/Vehicles/Truck", explosionLookup="Truck_Explode", explodeSound="Boom_Vehicles_Large", myType=PatrolManager.TraverseType.SmallVehicle, chooseOdds=0.1f, prefSpeed=25f, deathCceleration=5f, explosionOffset=new Vector3(0, 0, 4.75f), riderLookups = new string[]{"002","003"}},
        new VehicleLoader(){resourcePath="GameAssets/Prefabs/PWB/Vehicles/Van", explosionLookup="Van_Explode", myType=PatrolManager.TraverseType.MediumVehicle, chooseOdds=0.2f, prefSpeed=25f, deathCceleration=5f, explosionOffset=new Vector3(0, 0, 4.75f), riderLookups = new string[]{"002","003"}},
        new VehicleLoader(){resourcePath="GameAssets/Prefabs/PWB/Vehicles/BoomTruck", explosionLookup="BoomTruck_Explode", explodeSound="Boom_Vehicles_Large", myType=PatrolManager.TraverseType.LargeVehicle, idleSounds=null, chooseOdds=0.1f, prefSpeed=25f, deathCceleration=5f, explosionRadius=30, explosionOffset=new Vector3(0, 0, 9.7f)},
        new VehicleLoader(){resourcePath="GameAssets/Prefabs/PWB/Vehicles/IceCream_Truck", explosionLookup="BoxTruck_Explode", explodeSound="Boom_Vehicles_Large", myType=PatrolManager.TraverseType.LargeVehicle, idleSounds=null, chooseOdds=0.05f, prefSpeed=25f, deathCceleration=5f, explosionOffset=new Vector3(0, 0, 4.5f), riderLookups=new string[]{"053"}},
        new VehicleLoader(){resourcePath="GameAssets/Prefabs/PWB/Vehicles/SchoolBus", explosionLookup="BoxTruck_Explode", explodeSound="Boom_Vehicles_Large", myType=PatrolManager.TraverseType.LargeVehicle, chooseOdds=0.05f, prefSpeed=25f, deathCceleration=5f, explosionOffset=new Vector3(0, 0, 8f)},
        new VehicleLoader(){resourcePath="GameAssets/Prefabs/PWB/Vehicles/TacoTruck", explosionLookup="BoxTruck_Explode", myType=PatrolManager.TraverseType.LargeVehicle, chooseOdds=0.05f, prefSpeed=25f, deathCceleration=5f, explosionOffset=new Vector3(0, 0, 7)},
        new VehicleLoader(){tag="Cop", resourcePath="GameAssets/Prefabs/PWB/Vehicles/Car_Police",  idleSounds=null, myType=PatrolManager.TraverseType.CopChase, chooseOdds=0, prefSpeed=100f, deathCceleration=40f, explosionOffset=new Vector3(0f, 0f, 5.5f), riderLookups = new string[]{"065"}},
        new VehicleLoader(){tag="Speeder", resourcePath="GameAssets/Prefabs/PWB/Vehicles/Speeder", idleSounds=null, myType=PatrolManager.TraverseType.CopChase, chooseOdds=0, prefSpeed=100f, deathCceleration=40f, explosionOffset=new Vector3(0f, 0f, 4.8f), riderLookups = new string[]{"026"}},
        new VehicleLoader(){tag="FireTruck", resourcePath="GameAssets/Prefabs/PWB/Vehicles/FireTruck", explosionLookup="FireTruck_Explode", explodeSound="Boom_Vehicles_Large", idleSounds=null, myType=PatrolManager.TraverseType.CopChase, chooseOdds=0, prefSpeed=100f, deathCceleration=40f, explosionOffset=new Vector3(0f, 0f, 8.5f), riderLookups = new string[]{"066"}},
        new VehicleLoader(){tag="Ambulance", resourcePath="GameAssets/Prefabs/PWB/Vehicles/Ambulance", explosionLookup="BoxTruck_Explode", explodeSound="Boom_Vehicles_Large", idleSounds=null, myType=PatrolManager.TraverseType.CopChase, chooseOdds=0, prefSpeed=100f, deathCceleration=40f, explosionOffset=new Vector3(0f, 0f, 4.5f), riderLookups = new string[]{"067"}},
        

        // test trucks
        new VehicleLoader(){resourcePath="GameAssets/Prefabs/PWB/Vehicles/BigRig",    explosionLookup="BoxTruck_Explode", explodeSound="Boom_Vehicles_Large", myType=PatrolManager.TraverseType.CopChase, chooseOdds=0, explosionOffset=new Vector3(0f, 7.8f, 19.7f), riderLookups = new string[]{"002","003"}},
        new VehicleLoader(){resourcePath="GameAssets/Prefabs/PWB/Vehicles/FlatBedTruck",     explosionLookup="BoxTruck_Explode", explodeSound="Boom_Vehicles_Large", myType=PatrolManager.TraverseType.CopChase, chooseOdds=0, explosionOffset=new Vector3(0f, 6.7f, 10.8f), riderLookups = new string[]{"002","003"}},
        new VehicleLoader(){resourcePath="GameAssets/Prefabs/PWB/Vehicles/Construction_Truck",     explosionLookup="BoxTruck_Explode", explodeSound="Boom_Vehicles_Large", myType=PatrolManager.TraverseType.CopChase, chooseOdds=0, explosionOffset=new Vector3(0f, 6.5f, 7.5f), riderLookups = new string[]{"002","003"}},
        new VehicleLoader(){resourcePath="GameAssets/Prefabs/PWB/Vehicles/Forklift",     explosionLookup="BoxTruck_Explode", explodeSound="Boom_Vehicles_Large", myType=PatrolManager.TraverseType.CopChase, chooseOdds=0, explosionOffset=new Vector3(0f, 4.5f, -2.3f), riderLookups = new string[]{"002","003"}},
        // done test trucks
        
    };

    /// <summary>
    /// Score sent to the killer in Kill, only when the child VehicleCollider has canDestroy set.
    /// </summary>
    public float speederPointValue = 5f;

    /// <summary>
    /// Share of the peak fragment count that must be lost before RemoveFrag kills the vehicle.
    /// </summary>
    public float desctructionTilDead = 0.5f;
    /// <summary>
    /// Chance of a honk per window; each window lasts a random time between honkCDMin and honkCDMax
    /// seconds.
    /// </summary>
    public float honkOdds = 0.1f;
    public float honkCDMin = 3.0f;
    public float honkCDMax = 10.0f;

    /// <summary>
    /// Seconds the alert icon stays open once Update first sees the vehicle as visible.
    /// </summary>
    public float alertTimer = 0.5f;

    public float riderLaunchForce = 20f;
    public float riderTorqueMultiplier = 10f;

    public float explosionRadius;

    public bool isParked = false;
    public bool canDestroy;
    
    /// <summary>
    /// Index into LoaderInfo; -1 means no type is chosen yet, so Start or OnSpawn draws one.
    /// </summary>
    public int prefabIndex = -1;

    private float honkCDCurrent = 0f;
    private float deathCel = 50f;
    /// <summary>
    /// Alert countdown state: -1 means idle, and a positive value is the seconds left before the
    /// icon closes.
    /// </summary>
    private float AlertTimer = -1f;

    private GameObject loadedModel;
    private AudioSource attachedAudio;

    public Vector3 riderLaunchAngle = new Vector3(0, 1, 1f);

    /// <summary>
    /// After each path is set, this is switched to the far end of currentLink, which is where that
    /// path ends.
    /// </summary>
    private PNode currentNode;
    private PLink currentLink;
    /// <summary>
    /// maxFrags is the highest fragment count seen since the last spawn and the base of the
    /// destruction ratio.
    /// </summary>
    private int maxFrags, fragments;

    /// <summary>
    /// Parked vehicles only work out their type from the object name and then return, so they load
    /// no model, take no path and skip base.Start. Other vehicles draw a type if none is set, load
    /// its model once, and start from the nearest patrol node.
    /// </summary>
    protected override void Start()
    {
        messenger.AddRecieveEvent("RecieveDamage", TakeDamage);

        if (isParked)
        {
            if (gameObject == null)
                return;

            string go_name = gameObject.name;

            // Only the last 7 or 11 characters are cut, so each marker must end the name.
            // Stripping in this order turns "Car01_SansLights(Clone)" into "Car01", which matches
            // the path ending in "/Car01".
            if (go_name.Contains("(Clone)"))
            {
                go_name = go_name.Substring(0, go_name.Length - 7);
            }

            if (go_name.Contains("_SansLights"))
            {
                go_name = go_name.Substring(0, go_name.Length - 11);
            }

            for (int i = 0; i < LoaderInfo.Length; i++)
            {
                if (LoaderInfo[i].resourcePath.EndsWith("/" + go_name))
                {
                    prefabIndex = i;
                    break;
                }
            }

            return;
        }

        // take this opportunity to set up the type
        if (prefabIndex == -1)
        {
            // Weighted draw. The table's weights total 1.15. A draw of 0.55 meets running sums
            // 0.25, 0.5 and 0.6, so it stops at index 2, the box truck. Index 0 is the fallback
            // when no running sum reaches the draw.
            float chooseSum=0f, currentSum=0f, percentage = 0f;

            for (int i = 0; i < LoaderInfo.Length; i++)
            {
                chooseSum += LoaderInfo[i].chooseOdds;
            }
            
            percentage = Generator.Range(0f, chooseSum);

            for (int i = 0; i < LoaderInfo.Length; i++)
            {
                currentSum += LoaderInfo[i].chooseOdds;
                if (currentSum >= percentage)
                {
                    prefabIndex = i;
                    break;
                }
            }

            if (prefabIndex == -1)
            {
                prefabIndex = 0;
            }
        }

        // The model is parented to the vehicle, and the type's speed, radius and deceleration are
        // copied. An idle sound is attached only when the type lists some.
        if (loadedModel == null)
        {
            loadedModel = Instantiate(Resources.Load(LoaderInfo[prefabIndex].resourcePath), transform.position, transform.rotation, transform) as GameObject;
            speed = LoaderInfo[prefabIndex].prefSpeed;
            explosionRadius = LoaderInfo[prefabIndex].explosionRadius;
            deathCel = LoaderInfo[prefabIndex].deathCceleration;

            if (LoaderInfo[prefabIndex].idleSounds != null && LoaderInfo[prefabIndex].idleSounds.Length > 0)
                attachedAudio = AudioManager.AttachSoundEffect(LoaderInfo[prefabIndex].idleSounds[Generator.Range(0, LoaderInfo[prefabIndex].idleSounds.Length)], transform.position, transform, false);
        }

        if (!isParked && currentNode == null)
        {
            // The nearest node of any traverse type is used, and the vehicle is snapped onto it
            // before the link for its own type is chosen.
            currentNode = PatrolManager.instance.GetClosestNode(transform.position, PatrolManager.TraverseType.All);
            if (currentNode != null)
            {
                currentLink = currentNode.GetNext(LoaderInfo[prefabIndex].myType);
                transform.position = currentNode.pos;
                SetPath(currentLink.GeneratePath(currentNode, debug));

                // The path runs toward the other end of the link, so OnDestReached continues from
                // there.
                if (currentNode == currentLink.A)
                {
                    currentNode = currentLink.B;
                }
                else
                {
                    currentNode = currentLink.A;
                }
            }
        }

        // Each completed path calls OnDestReached to pick the next link.
        onDestinationReached += OnDestReached;
        
        VehicleCollider vehicleCol = gameObject.GetComponentInChildren<VehicleCollider>(true);
        if (vehicleCol != null )
        {
            vehicleCol.canDestroy = canDestroy;
        }

        base.Start();
    }

    /// <summary>
    /// Returns the first entry whose tag is equal, or -1. Untagged entries keep string.Empty, so an
    /// empty tag returns 0.
    /// </summary>
    public static int GetIndex(string tag)
    {
        for (int i = 0; i < LoaderInfo.Length; i++)
        {
            if (tag == LoaderInfo[i].tag)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Uses the same weighted draw as Start but returns the index; it returns 0 when no running sum
    /// reaches the draw.
    /// </summary>
    public static int GetIndex()
    {
        float chooseSum = 0f, currentSum = 0f, percentage = 0f;

        for (int i = 0; i < LoaderInfo.Length; i++)
        {
            chooseSum += LoaderInfo[i].chooseOdds;
        }

        percentage = Generator.Range(0f, chooseSum);

        for (int i = 0; i < LoaderInfo.Length; i++)
        {
            currentSum += LoaderInfo[i].chooseOdds;
            if (currentSum >= percentage)
            {
                return i;
            }
        }

        return 0;
    }

    /// <summary>
    /// Matches a scene object to its table entry by name, using the same suffix stripping as the
    /// parked branch of Start. Returns null when no resource path ends in that name.
    /// </summary>
    public static VehicleLoader FindInfoForObject( GameObject go )
    {
        if (go == null)
            return null;

        string go_name = go.name;

        if (go_name.Contains("(Clone)"))
        {
            go_name = go_name.Substring(0, go_name.Length - 7);
        }

        if (go_name.Contains("_SansLights"))
        {
            go_name = go_name.Substring(0, go_name.Length - 11);
        }

        for (int i = 0; i < LoaderInfo.Length; i++)
        {
            if (LoaderInfo[i].resourcePath.EndsWith("/" + go_name))
            {
                return LoaderInfo[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Reuses a vehicle for a new spawn. The old model is dropped if it has lost fragments since
    /// its peak or if a different type is requested, and OnSpawn then loads a fresh one. A kept
    /// model is turned to face along the first segment of myLink's path. OnSpawn then picks the
    /// link from myNode again.
    /// </summary>
    public void VehicleSpawn( int index, PNode myNode, PLink myLink )
    {
        if ( fragments != maxFrags || (prefabIndex != index && loadedModel) )
        {
            Destroy(loadedModel);
            loadedModel = null;
        }

        prefabIndex = index;
        currentNode = myNode;
        currentLink = myLink;

        if (loadedModel && currentLink != null && currentNode != null)
        {
            List<Vector3> myPath = currentLink.GeneratePath(currentNode, false);
            if ( myPath.Count > 1 )
            {
                Vector3 placeHold = (myPath[1] - myPath[0]).normalized;
                // Y is zeroed so the vehicle turns only about the vertical axis.
                RotateTowards(new Vector3(placeHold.x, 0f, placeHold.z), true);
            }
        }

        OnSpawn();
    }

    /// <summary>
    /// Parked vehicles keep their state. The idle sound object is destroyed so that OnSpawn can
    /// attach one for the next type.
    /// </summary>
    public override void Reset()
    {
        if (isParked)
            return;

        canDestroy = false;
        if (attachedAudio != null)
        {
            Destroy(attachedAudio.gameObject);
        }

        AlertTimer = -1f;
        base.Reset();
    }

    /// <summary>
    /// Draws a type when prefabIndex is -1 and loads a model if none is present. It then places the
    /// vehicle on a patrol node as Start does, and resets the fragment counts and the honk delay.
    /// </summary>
    public override void OnSpawn(EasyDictionary ed = null)
    {
        if (prefabIndex == -1)
        {
            if (loadedModel)
            {
                Destroy(loadedModel);
            }
            loadedModel = null;

            float chooseSum = 0f, currentSum = 0f, percentage = 0f;

            for (int i = 0; i < LoaderInfo.Length; i++)
            {
                chooseSum += LoaderInfo[i].chooseOdds;
            }

            percentage = Generator.Range(0f, chooseSum);

            for (int i = 0; i < LoaderInfo.Length; i++)
            {
                currentSum += LoaderInfo[i].chooseOdds;
                if (currentSum >= percentage)
                {
                    prefabIndex = i;
                    break;
                }
            }

            if (prefabIndex == -1)
            {
                prefabIndex = 0;
            }
        }

        if (loadedModel == null)
        {
            // A failed load is logged and spawning continues without a model; the type's speed and
            // other settings are still applied.
            try
            {
                loadedModel = Instantiate(Resources.Load(LoaderInfo[prefabIndex].resourcePath), transform.position, transform.rotation, transform) as GameObject;
            }
            catch
            {
                DC.Error("unable to load in Vehicle at: " + LoaderInfo[prefabIndex].resourcePath, DC.Person.All, "AI"); 
            }
            speed = LoaderInfo[prefabIndex].prefSpeed;
            explosionRadius = LoaderInfo[prefabIndex].explosionRadius;
            deathCel = LoaderInfo[prefabIndex].deathCceleration;

            if (LoaderInfo[prefabIndex].idleSounds != null && LoaderInfo[prefabIndex].idleSounds.Length > 0)
                attachedAudio = AudioManager.AttachSoundEffect(LoaderInfo[prefabIndex].idleSounds[ Generator.Range(0, LoaderInfo[prefabIndex].idleSounds.Length)], transform.position, transform, false);

            if (currentNode != null && currentLink != null)
            {
                List<Vector3> myPath = currentLink.GeneratePath(currentNode, false);
                if (myPath.Count > 1)
                {
                    Vector3 placeHold = (myPath[1] - myPath[0]).normalized;
                    RotateTowards(new Vector3(placeHold.x, 0f, placeHold.z), true);
                }
            }
        }

        // VehicleSpawn may supply the node; otherwise the nearest node of any type is used.
        if (currentNode == null)
        {
            currentNode = PatrolManager.instance.GetClosestNode(transform.position, PatrolManager.TraverseType.All);
        }

        if ( currentNode != null )
        {
            currentLink = currentNode.GetNext(LoaderInfo[prefabIndex].myType);
            transform.position = currentNode.pos;
            SetPath(currentLink.GeneratePath(currentNode, debug));

            if (currentNode == currentLink.A)
            {
                currentNode = currentLink.B;
            }
            else
            {
                currentNode = currentLink.A;
            }
        }

        // The counts restart; fractures that register afterwards raise maxFrags again through
        // Fragments.
        fragments = 0;
        maxFrags = 0;

        VehicleCollider vehicleCol = gameObject.GetComponentInChildren<VehicleCollider>(true);
        if (vehicleCol != null)
        {
            vehicleCol.canDestroy = canDestroy;
        }

        // The first honk check waits a full random window.
        honkCDCurrent = Generator.Range(honkCDMin, honkCDMax);
        base.OnSpawn();
    }

    /// <summary>
    /// Parked vehicles skip all of this, including base.Update. A dead vehicle keeps moving forward
    /// while losing deathCel speed per second: at speed 25 and deathCel 5 it stops after about 5
    /// seconds.
    /// </summary>
    protected override void Update()
    {
        if (isParked)
            return;

        if (isDead)
        {
            if (speed > 0f)
            {
                speed -= deathCel * Time.deltaTime;
                transform.position += transform.forward * speed * Time.deltaTime;
            }
        }
        else
        {
            if (alertIcon != null && IsVisible)
            {
                if (!alertIcon.isClosed)
                {
                    // While the icon is open, the countdown starts the first time
                    // AIManager.IsVisible with -15 reports true. The icon closes alertTimer
                    // seconds later and the timer returns to -1. A closed icon reopens once
                    // IsVisible with 0 reports false.
                    if (AlertTimer == -1f && AIManager.IsVisible(gameObject.transform.position, -15f))
                    {
                        AlertTimer = alertTimer;
                    }
                    else if (AlertTimer > 0f)
                    {
                        AlertTimer -= Time.deltaTime;
                        if (AlertTimer <= 0f)
                        {
                            alertIcon.Close();
                            AlertTimer = -1;
                        }
                    }
                }
                else if (alertIcon.isClosed && !AIManager.IsVisible(gameObject.transform.position, 0.0f))
                {
                    alertIcon.Open();
                }
            }

            honkCDCurrent -= Time.deltaTime;
            if (honkCDCurrent <= 0f)
            {
                // When a window ends, a honk plays with probability honkOdds, and a new window is
                // drawn either way.
                if (Generator.Range(0f, 1f) <= honkOdds)
                {
                    AudioManager.PlaySoundEffect("Vehicles_Honk", transform.position, true);
                }
                honkCDCurrent = Generator.Range(honkCDMin, honkCDMax);
            }
        }
        
        base.Update();
    }

    /// <summary>
    /// Passes the current link to GetNext together with the type, then moves currentNode to the far
    /// end of the new link, as Start and OnSpawn do.
    /// </summary>
    private void OnDestReached( AIMovement m )
    {
        currentLink = currentNode.GetNext(LoaderInfo[prefabIndex].myType, currentLink);
        SetPath( currentLink.GeneratePath(currentNode, debug) );

        if (currentNode == currentLink.A)
        {
            currentNode = currentLink.B;
        }
        else
        {
            currentNode = currentLink.A;
        }
    }

    /// <summary>
    /// The setter also keeps maxFrags at the highest count reached. RemoveFrag lowers the field
    /// directly, so the peak is kept.
    /// </summary>
    public int Fragments
    {
        get { return fragments; }
        set
        {
            fragments = value;
            if (maxFrags < fragments)
                maxFrags = fragments;
        }
    }

    /// <summary>
    /// Explosion effects come first, so parked vehicles still show them. Parked vehicles then only
    /// set isDead and skip base.Kill, scoring, area damage and the rider. Because isDead is checked
    /// on entry, repeated kills do nothing.
    /// </summary>
    protected override void Kill(EasyDictionary FromEventData)
    {
        if (isDead)
            return;
        AudioManager.PlaySoundEffect("Vehicle_ExplodeSFX", transform.position, true, 1.0f, true);
        // The offset is rotated by the vehicle's rotation: an offset of (0, 0, 5) on a car facing
        // world +X places the explosion 5 units along +X.
        if (prefabIndex!=-1 && LoaderInfo.Length >= prefabIndex && LoaderInfo[prefabIndex] != null && !string.IsNullOrEmpty(LoaderInfo[prefabIndex].explosionLookup))
            AssetCatalog.Instantiate(LoaderInfo[prefabIndex].explosionLookup, transform.position + (Quaternion.Euler(transform.eulerAngles) * LoaderInfo[prefabIndex].explosionOffset), -1f);
        if (prefabIndex!=-1 && LoaderInfo.Length >= prefabIndex && LoaderInfo[prefabIndex] != null && !string.IsNullOrEmpty(LoaderInfo[prefabIndex].explodeSound))
            AudioManager.PlaySoundEffect(LoaderInfo[prefabIndex].explodeSound, transform.position, true, 1.0f, true);
        
        if (isParked)
        {
            isDead = true;
            return;
        }

        base.Kill(FromEventData);
        

        // Score goes to the last sender recorded in the event data, and only when that sender is
        // an IHavePlayer.
        if (speederPointValue > 0f)
        {
            var vehicleCol = gameObject.GetComponentInChildren<VehicleCollider>(true);
            if ( vehicleCol && vehicleCol.canDestroy )
            {
                IMessenger senderMessenger = Messenger.Events.Tools.ExtractLastSender(FromEventData, null);
                if (senderMessenger != null && senderMessenger is IHavePlayer)
                {
                    messenger.SendEvent( senderMessenger, 
                        Messenger.Events.RecieveScore.Build(speederPointValue));
                }
            }
        }
        
        // Only types with a radius above zero damage everything in range. FromEventData is passed
        // along with the new damage message.
        if ( explosionRadius > 0f )
        {
            if (GameMenuInstance.active != null)
                GameMenuInstance.active.TryShock(transform.position, explosionRadius);

            Messenger.Global.SendMessageInRange(transform.position, explosionRadius, this,
                Messenger.Events.RecieveDamage.Build(1, transform.position, explosionRadius, 10f, "Hazard_Explosion"), FromEventData);
        }

        if ( prefabIndex!=-1 && LoaderInfo[prefabIndex].riderLookups.Length>0 )
        {
            SpawnRider();
        }
    }

    /// <summary>
    /// Any RecieveDamage message kills the vehicle outright unless it is already dead or IsVisible
    /// is false.
    /// </summary>
    public void TakeDamage(IMessenger sender, EasyDictionary data)
    {
        if (isDead||!IsVisible)
            return;

        Kill(data);
    }

    /// <summary>
    /// Picks a random rider lookup and spawns that character at riderOffset in vehicle space,
    /// facing along the vehicle's -right. The rider keeps only its first collider, made a trigger,
    /// and loses its Exploder and PlayerHurtBox components. A new parent with a Rigidbody then gets
    /// a velocity change along riderLaunchAngle in the rider's local space, plus random torque.
    /// </summary>
    void SpawnRider()
    {
        DC.Log("try spawning rider?");
        if (LoaderInfo[prefabIndex].riderLookups.Length == 0)
            return;

        string riderLookup = LoaderInfo[prefabIndex].riderLookups[UnityEngine.Random.Range(0,LoaderInfo[prefabIndex].riderLookups.Length)];
        if (string.IsNullOrEmpty(riderLookup))
            return;

        var info = CharacterManager.FindCharacter(riderLookup);
        if (info == null)
            return;
        GameObject newGO = GameObject.Instantiate(info.GetResource(), transform.position + ( Quaternion.Euler(transform.eulerAngles) * LoaderInfo[prefabIndex].riderOffset ), Quaternion.LookRotation(-transform.right, transform.up));
        newGO.name += "_rider";
        DC.Log("Rider spawned: " + newGO.name);

        // remove any unnecessary components
        Collider[] cols = newGO.GetComponentsInChildren<Collider>(true);
        // Starting at 1 keeps cols[0], which is made a trigger below.
        for (int i = 1; i < cols.Length; i++ )
        {
            Destroy(cols[i]);
        }

        Exploder[] exploders = newGO.GetComponentsInChildren<Exploder>(true);
        for ( int i = 0; i < exploders.Length; i++ )
        {
            Destroy(exploders[i]);
        }

        PlayerHurtBox[] hurtBoxes = newGO.GetComponentsInChildren<PlayerHurtBox>(true);
        for ( int i = 0; i < hurtBoxes.Length; i++ )
        {
            Destroy(hurtBoxes[i]);
        }

        cols[0].isTrigger = true;

        var newParent = new GameObject { name = newGO.name };
        newParent.transform.position = newGO.transform.position;
        newGO.transform.parent = newParent.transform;

        var newRB = newParent.AddComponent<Rigidbody>();
        newRB.constraints = RigidbodyConstraints.None;
        newRB.AddForce(newGO.transform.TransformVector(riderLaunchAngle.normalized) * riderLaunchForce, ForceMode.VelocityChange);
        newRB.AddTorque(new Vector3(Generator.Range(-1f, 1f), Generator.Range(-1f, 1f), Generator.Range(-1f, 1f)) * riderTorqueMultiplier, ForceMode.Force);
        // play dead animation

        var anim = newGO.GetComponentInChildren<Animator>();
        if ( anim )
        {
            anim.SetInteger(DeathHash, 1);
        }

        // Runs on AIManager, so the check does not depend on this vehicle staying active.
        AIManager.instance.StartCoroutine(RiderKillCheck(newParent));
    }

    /// <summary>
    /// Each frame, destroys the rider once AIManager.IsVisible with 15 reports false. While gravity
    /// applies, it also destroys the rider when it is at or below the generator's ground height.
    /// GetComponentInChildren also finds the Rigidbody on the parent itself.
    /// </summary>
    IEnumerator RiderKillCheck(GameObject rider)
    {
        Rigidbody rb = rider.GetComponentInChildren<Rigidbody>();
        while (true)
        {
            yield return null;
            if (!AIManager.IsVisible(rider, 15f))
            {
                Destroy(rider);
                yield break;
            }

            if (rb.useGravity && Generator.active != null)
            {
                float adjustHeight = Generator.active.getHeight(rider.transform.position);
                if (rider.transform.position.y <= adjustHeight)
                {
                    Destroy(rider);
                    yield break;
                }
            }
        }
    }

    /// <summary>
    /// Each fragment that registers raises the count and, through Fragments, the peak.
    /// </summary>
    public void RegisterFrag(FractureBB frag)
    {
        Fragments=Fragments+1;
    }

    /// <summary>
    /// Kills the vehicle once the lost share reaches desctructionTilDead. With maxFrags 20 and the
    /// default 0.5, removing the tenth fragment leaves 10, and 1 - 10/20 = 0.5 triggers Kill.
    /// </summary>
    public void RemoveFrag(FractureBB frag, Vector3 source, EasyDictionary fromEvent)
    {
        fragments--;

        if ( (!isDead) && (1f-((float)fragments/(float)maxFrags) >= desctructionTilDead) )
        {
            Kill(fromEvent);
        }
    }
}
