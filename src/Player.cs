/*
 * Holds one player's gameplay state for the object behind an IHavePlayer component: it loads the
 * character model, registers message handlers for score, coins, damage, abilities and property
 * changes, and runs the per-frame logic in Update. Start must run first, because it sets
 * Component, wires the handlers, creates the AoE_Ability and loads the model; Begin then makes the
 * player live. Damage flows from TakeDamage or Net_TakeDamage into DealDamage, which calls End
 * once health reaches zero; Respawn rebuilds the model in a coroutine and calls Begin again. The
 * nested Charge_Ability and AoE_Ability classes drive the rampage meter and boom blast,
 * Temp_Ability subclasses are timed power-ups kept in _TempAbilities, and the death-data classes
 * run death movement coroutines. Local and OnDeath are static and shared across all players.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class Player
{
    /// <summary>
    /// Owner of this player; transform and props are read through it and both return null while it
    /// is unset, so nearly every method needs Start to have run.
    /// </summary>
    public IHavePlayer Component;
    /// <summary>
    /// Raised by TakeDamage only when this player is Local, just before DealDamage. It fires for
    /// any hit that passes TakeDamage's filters, not only for fatal ones.
    /// </summary>
    public static Messenger.MessengerTriggeredEvent OnDeath;
    public ShardHandle shardHandle;
    private EffectsController effectsController;
    private AlertIcon alertIcon;
    private AlertIcon playerIcon;
    private CharacterController cc;
    private BoxCollider MainCollider;
    protected MagnetHitbox magnetHitbox;
    public Material PlayerMat;
    /// <summary>
    /// Ticked at the top of Update whenever it is set.
    /// </summary>
    public ShardHandle.Profiler SP;
    /// <summary>
    /// Death presets picked by DoDeath from the damage type; drowning and lava reuse the
    /// FallDeathData shape with their own values.
    /// </summary>
    public ScreenFlyDeathData screenFlyDeathData;
    public FallDeathData fallDeathData;
    public FallDeathData drownDeathData;
    public FallDeathData lavaDeathData;
    public AnimationCurve destroyLoopSFXFalloff;
    /// <summary>
    /// True from Respawn until the end of RespawnEnum. Death coroutines check it so they do not
    /// deactivate an object whose respawn has already begun.
    /// </summary>
    protected bool inRespawn;
    /// <summary>
    /// Summed from DestoryedItem messages during a frame, then consumed and reset to zero in
    /// Update.
    /// </summary>
    private int FrameVoxelDestroyedAmount;
    public int collectedCoins;
    /// <summary>
    /// Seconds spent vulnerable in a row; Update reaches vulnerableTimeTilNuke with it and resets
    /// it when the player stops being vulnerable.
    /// </summary>
    private float timeVulnerable;
    /// <summary>
    /// Retry flag for the loop in MoveTo; AddIterationHit sets it whenever it records a new
    /// collider.
    /// </summary>
    private bool CCDidHit;
    /// <summary>
    /// Remaining cooldown for DoGroundParticle, counted down in Update.
    /// </summary>
    private float groundPSCD;
    /// <summary>
    /// Tracks whether rampage effects are on, so ScaleChange calls EnableRampage and DisableRampage
    /// only on transitions.
    /// </summary>
    private bool rampFXEnabled;
    private Charge_Ability _CurrentAbility;
    /// <summary>
    /// Seconds left in the smash pose; each destroyed item resets it to SmashAnimCooldown.
    /// </summary>
    private float smashAnimCD;
    /// <summary>
    /// Blend value from 0 to 1 sent to the animator's smash parameter.
    /// </summary>
    private float smashAnimCrossfade;
    /// <summary>
    /// Multiplies FinalSpeed and Animator speed; SetNetwonInfluence derives it from CurrentNewtons.
    /// </summary>
    public float NewtonInfluence;
    public float CurrentNewtons;
    public float Speed = 10f;
    public float animSpeed = 1f;
    [HideInInspector]
    public float animSpeedMultiplier = 1f;
    /// <summary>
    /// Speed threshold used by isVulnerable: it is the distance moved since the last MoveTo divided
    /// by this frame's deltaTime.
    /// </summary>
    public float vulnerableSpeed = 1f;
    public float vulnerableTimeTilRemind = 1.5f;
    public float vulnerableTimeTilNuke = 3f;
    public float cameraLeadSpeedMultiplier = 0.1f;
    public float cameraLeadSpeedAccel = 5f;
    private int selectedCharacter = -1;
    /// <summary>
    /// Icons that Update places above the player every frame.
    /// </summary>
    public List<AlertIcon> cachedIcons = new List<AlertIcon>();
    public float destroyLoopSFXTime = 1f;
    /// <summary>
    /// Index read by ColorMod_Str and used in effect names. Temp abilities in single player set it
    /// to their own value and reset it to 5 when they end.
    /// </summary>
    protected int colorMod = 5;
    /// <summary>
    /// Position from before the last MoveTo, used by isVulnerable. It starts at -Vector3.one.
    /// </summary>
    private Vector3 lastPos = -Vector3.one;
    /// <summary>
    /// Colliders already hit during the current MoveTo; it is cleared at the start of each move.
    /// </summary>
    private List<Collider> IterationHit = new List<Collider>();
    public float groundParticleCD = 0.5f;
    /// <summary>
    /// Last scale passed to ScaleChange; ability particles multiply their local scale by it.
    /// </summary>
    protected float currentScale = 1f;
    private List<Temp_Ability> _TempAbilities = new List<Temp_Ability>();
    /// <summary>
    /// Seconds that each destroyed item holds the smash pose; the two crossfade fields below are
    /// blend times in seconds toward and away from it.
    /// </summary>
    public float SmashAnimCooldown = 0.5f;
    public float SmashAnimCrossfade2Smash = 0.25f;
    public float SmashAnimCrossfade2Normal = 0.5f;
    /// <summary>
    /// Newton settings: CurrentNewtons is clamped to MinNewtons..MaxNewtons, drains at
    /// NewtonRefillRate per second and gains 10 per destroyed item, and NewtonInfluence ranges from
    /// MinNewtonInfluence to MaxNewtonInfluence.
    /// </summary>
    public float MinNewtonInfluence = 0.66f;
    public float MaxNewtonInfluence = 1.16f;
    public float MinNewtons = -100f;
    public float MaxNewtons = 100f;
    public float NewtonRefillRate = -100f;

    /// <summary>
    /// Animator parameter hashes, computed once so per-frame calls avoid string lookups.
    /// </summary>
    public static int SpeedHash = Animator.StringToHash("NormalizedSpeed");
    public static int RampageHash = Animator.StringToHash("IsRampaging");
    public static int DeathHash = Animator.StringToHash("IsDead");
    public static int SmashHash = Animator.StringToHash("IsSmashing");
    public static int SelectHash = Animator.StringToHash("MenuSelect");

    public Player()
    {
    }

    /// <summary>
    /// Player marked local in Start; many paths compare against it to do local-only work such as
    /// camera, UI, screenshots and death data.
    /// </summary>
    public static Player Local { get; private set; }

    public Transform transform
    {
        get { return Tools_Shared.IsInterfaceNull(Component) ? null : Component.transform; }
    }

    public IPlayerProperties props
    {
        get { return Tools_Shared.IsInterfaceNull(Component) ? null : Component.props; }
    }

    /// <summary>
    /// Example: Speed 10, SpeedAdd 55 from a speed boost and NewtonInfluence 1 give 65. Throws if
    /// props is null.
    /// </summary>
    public float FinalSpeed
    {
        get { return (Speed + props.SpeedAdd) * NewtonInfluence; }
    }

    public float TimeInGame { get; private set; }

    /// <summary>
    /// The -1 sentinel makes the first read take CharacterManager.Selected. Setting a value reloads
    /// the model at once.
    /// </summary>
    public int SelectedCharacter
    {
        get
        {
            if (selectedCharacter == -1)
            {
                selectedCharacter = CharacterManager.Selected;
            }
            return selectedCharacter;
        }
        set
        {
            selectedCharacter = value;
            LoadModel(value);
        }
    }

    public Animator Anim { get; private set; }

    public GameObject loadedModel { get; private set; }

    public int ColorMod_Int
    {
        get { return colorMod; }
        set { colorMod = value; }
    }

    /// <summary>
    /// Used as a suffix for charge and blast particle names; any index outside 0..9 falls back to
    /// "Purple", the same name as the default 5.
    /// </summary>
    public string ColorMod_Str
    {
        get
        {
            switch (colorMod)
            {
                case 0: return "Red";
                case 1: return "Green";
                case 2: return "Blue";
                case 3: return "Yellow";
                case 4: return "Orange";
                case 5: return "Purple";
                case 6: return "Pink";
                case 7: return "Black";
                case 8: return "Cyan";
                case 9: return "White";
                default: return "Purple";
            }
        }
    }

    /// <summary>
    /// IsLocal only decides whether Local points here. Handler registration below depends on
    /// Component.isLocalPlayer instead.
    /// </summary>
    public void Start(IHavePlayer Component, bool IsLocal)
    {
        if (IsLocal)
        {
            Local = this;
        }
        this.Component = Component;
        shardHandle = new ShardHandle(Component.transform);
        cc = Component.gameObject.GetComponentInChildren<CharacterController>();
        Anim = Component.gameObject.GetComponentInChildren<Animator>();
        // Score, coin, destroy and damage messages are handled only on the local player; ability,
        // property and particle messages are wired on every copy.
        if (Component.isLocalPlayer)
        {
            Component.messenger.AddRecieveEvent("RecieveScore", new Messenger.RecieveAction(IncreaseScore));
            Component.messenger.AddRecieveEvent("DestoryedItem", new Messenger.RecieveAction(DestoryedItem));
            Component.messenger.AddRecieveEvent("RecieveCoins", new Messenger.RecieveAction(IncreaseCoins));
            Component.messenger.AddRecieveEvent("RecieveDamage", new Messenger.RecieveAction(TakeDamage));
        }
        Component.messenger.AddRecieveEvent("RecieveAbility", new Messenger.RecieveAction(ReceiveAbility));
        Component.messenger.AddRecieveEvent("ModProperty", new Messenger.RecieveAction(ModProperty));
        Component.messenger.AddRecieveEvent("SpawnEventParticle", new Messenger.RecieveAction(SpawnEventParticle));
        // The AoE_Ability constructor writes props.RampageMeterTotal, so Component.props must be
        // valid by this point.
        _CurrentAbility = new AoE_Ability(this);
        if (Generator.active != null)
        {
            Generator.active.UpdatePlayerPosition(props.position);
        }
        // The search includes inactive children. The hitbox starts deactivated until
        // CoinMagnet_Ability turns it on.
        magnetHitbox = Component.transform.GetComponentInChildren<MagnetHitbox>(true);
        if (magnetHitbox != null)
        {
            magnetHitbox.playerRef = this;
            magnetHitbox.Deactivate();
        }
        // Goes through the property so the -1 sentinel resolves to CharacterManager.Selected.
        LoadModel(SelectedCharacter);
    }

    /// <summary>
    /// Replaces the visible model: destroys the old one and the rampage icon, instantiates the
    /// character prefab under Component, enables its exploders and hurt boxes, makes sure an
    /// EffectsController exists and starts disabled, adds footsteps, shrinks the main collider,
    /// applies the shared material and claims a new rampage icon.
    /// </summary>
    public void LoadModel(int lookup)
    {
        if (loadedModel != null)
        {
            Object.Destroy(loadedModel);
        }
        if (alertIcon != null)
        {
            Object.Destroy(alertIcon.gameObject);
        }
        // lookup indexes allCharacters directly, so it must be a valid index.
        var character = CharacterManager.allCharacters[lookup];
        loadedModel = Object.Instantiate<GameObject>(character.GetResource(), Component.gameObject.transform);
        Anim = loadedModel.GetComponentInChildren<Animator>();
        foreach (Exploder exploder in loadedModel.GetComponentsInChildren<Exploder>(true))
        {
            exploder.enabled = true;
        }
        foreach (PlayerHurtBox hurtBox in loadedModel.GetComponentsInChildren<PlayerHurtBox>(true))
        {
            hurtBox.enabled = true;
        }
        foreach (Collider modelCollider in loadedModel.GetComponentsInChildren<Collider>(true))
        {
            // Every collider in the model, including inactive ones, is moved to layer 12.
            modelCollider.gameObject.layer = 12;
        }
        MultiModelSwapper swapper = Component.gameObject.GetComponentInChildren<MultiModelSwapper>();
        if (swapper)
        {
            swapper.ForceSwap();
        }
        effectsController = loadedModel.GetComponentInChildren<EffectsController>(true);
        // An existing controller gets rampage trail renderers only if it has none. A missing
        // controller is added and given them, so both paths end up initialised and disabled.
        if (effectsController)
        {
            if (effectsController.rampageRenderers.Length == 0)
            {
                effectsController.AddRampageTR();
            }
            effectsController.Init();
            // An exception from Disable is logged and not rethrown, so model loading goes on.
            try
            {
                effectsController.Disable(true);
            }
            catch (System.Exception ex)
            {
                DC.Error(ex.Message, DC.Person.All, "Effects", null, false);
            }
        }
        else
        {
            effectsController = loadedModel.AddComponent<EffectsController>();
            effectsController.AddRampageTR();
            effectsController.Init();
            try
            {
                effectsController.Disable(true);
            }
            catch (System.Exception ex)
            {
                DC.Error(ex.Message, DC.Person.All, "Effects", null, false);
            }
        }
        // A FootstepSFX is added to the Animator's object of the newly instantiated model and fed
        // that character's normal and rampage step sounds.
        FootstepSFX footsteps = Anim.gameObject.AddComponent<FootstepSFX>();
        footsteps.playerRef = this;
        footsteps.normalSFX = character.footstepSFX;
        footsteps.rampageSFX = character.rampagestepSFX;
        // SetMainBoxCollider uses this reference without a check, so the prefab root needs a
        // BoxCollider.
        MainCollider = loadedModel.GetComponent<BoxCollider>();
        SetMainBoxCollider(true);
        SharedMaterials.setMaterialOnObject("Player", loadedModel);
        Component.props.OnModelLoaded(loadedModel);
        // Claimed closed-or-open by AlertIcon; Update opens it when the rampage meter is full and
        // closes it otherwise.
        alertIcon = AlertIcon.Claim("RampageIcon", Component.transform.position, false);
    }

    /// <summary>
    /// Brings the player live again. The local player's health is set to startingHearts, which
    /// defaults to 0. A remote player gets a PlayerIcon tinted with the palette colour named
    /// "Multiplayer_Player_" plus its colour index.
    /// </summary>
    public void Begin(int startingHearts = 0)
    {
        inRespawn = false;
        Component.props.isDead = false;
        if (Component.isLocalPlayer)
        {
            props.Health = startingHearts;
        }
        else
        {
            playerIcon = AlertIcon.Claim("PlayerIcon", transform.position, true);
            UnityEngine.UI.Image iconImage = playerIcon.GetComponentInChildren<UnityEngine.UI.Image>(true);
            if (iconImage)
            {
                ObjectKey key = new ObjectKey();
                Tools_Shared.ToKey(ref key, "Multiplayer_Player_" + ColorMod_Int);
                Rampage_PalletItem palletItem;
                // If the palette lookup fails, the icon keeps its prefab colour.
                if (ItemCatalog.Catalog<Rampage_PalletItem>.GetInstance("RPI").GetItem(ref key, out palletItem, true, null))
                {
                    iconImage.color = (Color)palletItem.Color;
                }
            }
        }
        if (effectsController != null)
        {
            effectsController.Enable();
        }
    }

    /// <summary>
    /// Renderer.material returns a per-renderer material instance, so turning GLOSS_ON on and off
    /// later affects only this player. GLOSS_ON is cleared here because DoEffect enables it.
    /// </summary>
    public void BeginGame()
    {
        SkinnedMeshRenderer skinnedRenderer = loadedModel.GetComponentInChildren<SkinnedMeshRenderer>();
        if (skinnedRenderer)
        {
            PlayerMat = skinnedRenderer.material;
        }
        if (PlayerMat)
        {
            PlayerMat.name = skinnedRenderer.name;
        }
        if (PlayerMat && PlayerMat.IsKeywordEnabled("GLOSS_ON"))
        {
            PlayerMat.DisableKeyword("GLOSS_ON");
        }
    }

    /// <summary>
    /// Resets the object after death: the model and any Animation component added by FallDeathData
    /// are removed, the transform is reset, and the object is reactivated because a death may have
    /// disabled it. Then the rest runs as a coroutine on Component.Behaviour.
    /// </summary>
    public void Respawn(int startingHearts = 0, float delay = 0f)
    {
        inRespawn = true;
        if (loadedModel != null)
        {
            Object.Destroy(loadedModel);
        }
        Animation deathAnimation = transform.GetComponent<Animation>();
        if (deathAnimation)
        {
            Object.Destroy(deathAnimation);
        }
        transform.localScale = Vector3.one;
        transform.rotation = Quaternion.identity;
        transform.gameObject.SetActive(true);
        Component.Behaviour.StartCoroutine(RespawnEnum(startingHearts, delay));
    }

    /// <summary>
    /// Moves the player to a claimed start position, clears nearby enemies, zeroes pad velocity and
    /// snaps the local camera. It waits for loading to settle, reloads the model, blinks it for 2
    /// seconds and keeps it shown to 3 seconds, then calls Begin.
    /// </summary>
    private IEnumerator RespawnEnum(int startingHearts, float initialDelay)
    {
        if (initialDelay > 0f)
        {
            yield return new WaitForSeconds(initialDelay);
        }
        Vector3 newPos = Generator.active.ClaimStartPosition(transform.position);
        props.Respawn(newPos);
        // Enemies of the listed types within 50 units of the new position are cleared, so the
        // player does not respawn into them.
        AIManager.ClearArea(newPos, 50f, Component, new AIManager.AIType[]
        {
            AIManager.AIType.Soldier,
            AIManager.AIType.Kamikaze,
            AIManager.AIType.Jumper,
            AIManager.AIType.LineBomber,
            AIManager.AIType.CarpetBomber
        });
        (GameInput.current as GamePad).Velocity = Vector2.zero;
        if (Local == this)
        {
            CameraRampage.Instance.TrackPlayerPosition = true;
            CameraRampage.Instance.ForceSnap();
        }
        // Waits one frame, then waits frame by frame while the generator has loaders, while
        // AsyncLoader is loading and while the Cor_Handle loop still has steps. The loader check
        // runs again afterwards, so a load that started in between is also waited out.
        yield return null;
        while (Generator.active.Loaders > 0)
        {
            yield return null;
        }
        while (AsyncLoader.IsLoading)
        {
            yield return null;
        }
        IEnumerator loadLoop = Cor_Handle.WaitForCorLoop();
        while (loadLoop.MoveNext())
        {
            yield return null;
        }
        yield return null;
        while (AsyncLoader.IsLoading)
        {
            yield return null;
        }
        yield return null;
        GameMenuInstance.active.ToggleLoad(false);
        Rampage_Tools.SpawnParticle("Respawn_Purple", transform.position, Quaternion.identity);
        // Uses the field instead of the SelectedCharacter property, so the -1 sentinel is not
        // resolved here.
        LoadModel(selectedCharacter);
        // Blink example: with secsTilToggle 0.25 the period is 0.5, so at time 0.1 the model is
        // shown (0.1 < 0.25) and at 0.3 it is hidden. From 2 seconds on it stays shown, and the
        // loop exits once time passes 3.
        float fullDelay = 3f;
        float tilFullOpaque = 2f;
        float secsTilToggle = 0.25f;
        float time = 0f;
        while (time <= fullDelay)
        {
            yield return null;
            time += Time.deltaTime;
            loadedModel.gameObject.SetActive(time >= tilFullOpaque || time % (secsTilToggle * 2f) < secsTilToggle);
        }
        inRespawn = false;
        Begin(startingHearts);
    }

    /// <summary>
    /// Each message adds 10 Newtons and restarts the smash pose whatever the Amount. The amount
    /// itself goes to the per-frame shake sum.
    /// </summary>
    public void DestoryedItem(IMessenger sender, EasyDictionary data)
    {
        if (!data.Has<int>("Amount"))
        {
            return;
        }
        int amount = data.Get<int>("Amount");
        FrameVoxelDestroyedAmount += amount;
        AddNewtons(10f);
        smashAnimCD = SmashAnimCooldown;
        // Sounds play whenever any local player exists, at the sender's position; the loop clip
        // uses destroyLoopSFXTime and the falloff curve.
        if (Local != null)
        {
            if (data.Has<string>("SFX_Loop"))
            {
                AudioManager.PlayContinuous(data.Get<string>("SFX_Loop"), sender.transform.position, destroyLoopSFXTime, destroyLoopSFXFalloff);
            }
            if (data.Has<string>("SFX_OneShot"))
            {
                AudioManager.PlaySoundEffect(data.Get<string>("SFX_OneShot"), sender.transform.position, true, 1f, true);
            }
        }
    }

    /// <summary>
    /// Index 0, or no index, is normal coins: Amount times PassiveManager.CoinMultiplier goes to
    /// collectedCoins, props.Coins and any active coin challenge. Index 1 adds the raw Amount to
    /// CharacterEventManager.Collected. Any other index is ignored.
    /// </summary>
    public void IncreaseCoins(IMessenger sender, EasyDictionary data)
    {
        if (!data.Has<int>("Amount"))
        {
            return;
        }
        int index = 0;
        if (data.Has<int>("Index"))
        {
            index = data.Get<int>("Index");
        }
        switch (index)
        {
            case 0:
                collectedCoins += data.Get<int>("Amount") * PassiveManager.CoinMultiplier;
                props.Coins += data.Get<int>("Amount") * PassiveManager.CoinMultiplier;
                if (ChallengeManager.CoinChallenge != null)
                {
                    ChallengeManager.CoinChallenge.AdvanceCount(data.Get<int>("Amount") * PassiveManager.CoinMultiplier, false);
                }
                break;
            case 1:
                CharacterEventManager.Collected += data.Get<int>("Amount");
                break;
        }
    }

    /// <summary>
    /// Adds to props.Score. Each enabled character-unlock whose threshold the score reaches has its
    /// currentValue set to its unlockValue; the second unlock also needs the loaded model's name to
    /// contain "041". The same amount feeds the rampage meter when the ability is enabled.
    /// </summary>
    public void IncreaseScore(IMessenger sender, EasyDictionary data)
    {
        if (!data.Has<float>("Amount"))
        {
            return;
        }
        float amount = data.Get<float>("Amount");
        props.Score += amount;
        if (CharacterUnlockManager.EricUnlock.enabled && props.Score >= CharacterUnlockManager.EricUnlock.unlockValue)
        {
            CharacterUnlockManager.EricUnlock.currentValue = CharacterUnlockManager.EricUnlock.unlockValue;
        }
        if (loadedModel != null && loadedModel.name.Contains("041") && CharacterUnlockManager.DrRubikUnlock.enabled && props.Score >= CharacterUnlockManager.DrRubikUnlock.unlockValue)
        {
            CharacterUnlockManager.DrRubikUnlock.currentValue = CharacterUnlockManager.DrRubikUnlock.unlockValue;
        }
        if (_CurrentAbility != null && _CurrentAbility.IsEnabled())
        {
            _CurrentAbility.AddRampage(amount);
        }
    }

    /// <summary>
    /// Accepts an ability object under "FullAbility" or a name under "AbilityName". Matching
    /// entries are refreshed and every other non-null entry is ended, so afterwards only the
    /// received kind stays active. Ended entries stay in the list; only EndTempAbility removes
    /// entries.
    /// </summary>
    public void ReceiveAbility(IMessenger sender, EasyDictionary data)
    {
        if (data.Has<Temp_Ability>("FullAbility"))
        {
            Temp_Ability ability = data.Get<Temp_Ability>("FullAbility");
            if (ability == null)
            {
                return;
            }
            bool refreshed = false;
            for (int i = 0; i < _TempAbilities.Count; i++)
            {
                if (_TempAbilities[i] != null && _TempAbilities[i].Lookup == ability.Lookup)
                {
                    _TempAbilities[i].Refresh();
                    refreshed = true;
                }
                else if (_TempAbilities[i] != null)
                {
                    _TempAbilities[i].OnServerEnd(false);
                }
            }
            if (refreshed)
            {
                return;
            }
            // A new object is owned here and started only when no existing entry with its Lookup
            // was refreshed.
            ability.owner = this;
            _TempAbilities.Add(ability);
            ability.OnServerBegin();
        }
        else if (data.Has<string>("AbilityName"))
        {
            string abilityName = data.Get<string>("AbilityName");
            // InstantRampage is not a temp ability. It acts only on Local and does not end the
            // other temp abilities: while rampaging it refills the meter, otherwise it fills the
            // meter and triggers the rampage over the network props or directly.
            if (abilityName == "InstantRampage")
            {
                if (this == Local)
                {
                    if (props.IsRampaging)
                    {
                        _CurrentAbility.RefreshRampage();
                    }
                    else
                    {
                        // AddRampage clamps at RampageMeterTotal, so adding the full total always
                        // makes RampageReady true unless a rampage is already running.
                        _CurrentAbility.AddRampage(props.RampageMeterTotal);
                        if (props is DualClient.NetPlayerProps)
                        {
                            (props as DualClient.NetPlayerProps).Discharge();
                        }
                        else
                        {
                            _CurrentAbility.DoEffect(_CurrentAbility.RampageReady);
                            _CurrentAbility.DoEvents(_CurrentAbility.RampageReady);
                        }
                    }
                }
                return;
            }
            bool refreshed = false;
            for (int i = 0; i < _TempAbilities.Count; i++)
            {
                if (_TempAbilities[i] != null && _TempAbilities[i].Lookup == abilityName)
                {
                    _TempAbilities[i].Refresh();
                    refreshed = true;
                }
                else if (_TempAbilities[i] != null)
                {
                    _TempAbilities[i].OnServerEnd(false);
                }
            }
            if (refreshed)
            {
                return;
            }
            // Unknown names create nothing, although the loop above has already ended the other
            // abilities.
            Temp_Ability newAbility = null;
            switch (abilityName)
            {
                case "SpeedBoost":
                    newAbility = new Speed_Ability() { owner = this };
                    break;
                case "Invulnerability":
                    newAbility = new Shield_Ability() { owner = this };
                    break;
                case "CoinMagnet":
                    newAbility = new CoinMagnet_Ability() { owner = this };
                    break;
            }
            if (newAbility != null)
            {
                _TempAbilities.Add(newAbility);
                newAbility.OnServerBegin();
            }
        }
    }

    /// <summary>
    /// Filters run in order: invulnerability unless InstantKill, player-collision and rampage
    /// damage types (handled by Net_TakeDamage), a repeat delivery of the same data, rampage or
    /// shield protection, and finally this player's own boom-blast chains. Anything left raises
    /// OnDeath for Local and goes to DealDamage.
    /// </summary>
    public void TakeDamage(IMessenger sender, EasyDictionary data)
    {
        bool instantKill = data.Has<bool>("InstantKill") && data.Get<bool>("InstantKill");
        if (!instantKill && props.InVulnerable > 0f)
        {
            return;
        }
        DC.Log("---------TD-------\n" + instantKill + ":\n" + data.ToString() + "\n" + Messenger.Events.Tools.ExtractHistory(data), DC.Person.All, "Player", null);
        string damageType = data.Get<string>("DamageType", string.Empty);
        if (Tools_Shared.FastEquals(damageType, "Collide_Player") || Tools_Shared.FastEquals(damageType, "Collide_PlayerMiniRampage") || Tools_Shared.FastEquals(damageType, "Collide_PlayerRampage") || Tools_Shared.FastEquals(damageType, "MiniRampage") || Tools_Shared.FastEquals(damageType, "Explosion_Rampage"))
        {
            return;
        }
        // "PlayersReacted" travels inside the data, so when the same dictionary reaches this
        // player again it is ignored.
        if (data.Has<List<Player>>("PlayersReacted"))
        {
            List<Player> reacted = data.Get<List<Player>>("PlayersReacted");
            if (reacted.Contains(this))
            {
                return;
            }
            reacted.Add(this);
        }
        else
        {
            data.Add("PlayersReacted", new List<Player>() { this });
        }
        // Rampaging or shielding absorbs any hit that is not an instant kill. Water and lava
        // hazards still spawn their splash, limited by the ground particle cooldown.
        if (props.IsRampaging || props.IsShielding)
        {
            if (!instantKill)
            {
                switch (damageType)
                {
                    case "Hazard_Drown":
                        DoGroundParticle("WaterDeath");
                        break;
                    case "Hazard_Lava":
                        DoGroundParticle("LavaDeath");
                        break;
                }
                return;
            }
        }
        // If the event chain began with this player and its first damage type was MiniRampage, the
        // hit is ignored unless the current type is Building_Explosion. So a player's own boom
        // blast can hurt it only through building explosions.
        Messenger.EventHistory firstEvent = Messenger.Events.Tools.ExtractFirstSenderData(data);
        if (!firstEvent.isEmpty && (object)firstEvent.sender == Component)
        {
            string firstDamageType = firstEvent.data.Get<string>("DamageType", string.Empty);
            if (Tools_Shared.FastEquals(firstDamageType, "MiniRampage") && damageType != "Building_Explosion")
            {
                return;
            }
        }
        if (OnDeath != null && Local == this)
        {
            OnDeath.Invoke(sender, Component);
        }
        DealDamage(sender, data);
    }

    /// <summary>
    /// Counterpart for player-versus-player damage: only MiniRampage, Explosion_Rampage and
    /// Collide_PlayerRampage pass. Invulnerability and the shield block them, but being in a
    /// rampage does not.
    /// </summary>
    public void Net_TakeDamage(IMessenger sender, EasyDictionary data)
    {
        if (props.InVulnerable > 0f)
        {
            return;
        }
        if (props.IsShielding)
        {
            return;
        }
        string damageType = data.Get<string>("DamageType", string.Empty);
        if (damageType == "MiniRampage" || damageType == "Explosion_Rampage" || damageType == "Collide_PlayerRampage")
        {
            DC.Log("DealDamage", DC.Person.All, "Player", null);
            DealDamage(sender, data);
        }
    }

    /// <summary>
    /// Needs an int "Amount" and does nothing once dead. props.DoDeath is called on every hit, not
    /// only fatal ones. Example: Health 3 and Amount 1 leave 2, plus 3 seconds of invulnerability
    /// and a reset charge; Health 1 and Amount 1 leave 0, which calls End.
    /// </summary>
    private void DealDamage(IMessenger sender, EasyDictionary data)
    {
        if (!data.Has<int>("Amount"))
        {
            return;
        }
        if (props.isDead)
        {
            return;
        }
        int amount = data.Get<int>("Amount");
        DC.Log("health before: " + props.Health, DC.Person.All, "Player", null);
        props.Health -= amount;
        DC.Log("health after: " + props.Health, DC.Person.All, "Player", null);
        DC.Log("Damage amount = " + data.Get<int>("Amount"), DC.Person.All, "Player", null);
        props.DoDeath(GenerateArgs(sender, data));
        if (props.Health <= 0)
        {
            // The local player tags the data with the source object's name and, for enemies or
            // vehicles, their type and model indices. It then stores the data for the tally
            // screen.
            if (Local == this)
            {
                IMessenger lastSender = Messenger.Events.Tools.ExtractLastSender(data, null);
                if (lastSender != null)
                {
                    data.Add("DBSourceName", lastSender.gameObject.name);
                    if (lastSender is AIBase)
                    {
                        data.Add("DBAIType", (lastSender as AIBase).myAIType).Add("DBAIIndex", (lastSender as AIBase).loadModelIndex);
                    }
                    if (lastSender is Vehicle)
                    {
                        data.Add("DBVehicleIndex", (lastSender as Vehicle).prefabIndex);
                    }
                }
                TallyMenu.cachedDeathData = data;
            }
            End();
            DC.Log("---------Player Death Events-------\n" + Messenger.Events.Tools.ExtractHistory(data), DC.Person.All, "Player", null);
        }
        else
        {
            DC.Log("Current Health " + props.Health, DC.Person.All, "Player", null);
            props.InVulnerable = 3f;
            // CurrentAbility returns a fresh base Charge_Ability when none is set, so these calls
            // have an object to work on.
            CurrentAbility.OnServerEnded(false);
            CurrentAbility.ResetCharge();
        }
    }

    /// <summary>
    /// Each ShardOptions entry makes shards at its world position, all using the same "colors"
    /// entry.
    /// </summary>
    public void SpawnEventParticle(IMessenger sender, EasyDictionary data)
    {
        if (data.Has<List<ShardOptions>>("Shards"))
        {
            foreach (ShardOptions shard in data.Get<List<ShardOptions>>("Shards"))
            {
                shardHandle.CreateShards(shard.Keyword, data.Get<MeshCatalog.IColorMeshDict>("colors"), shard.WorldPosition);
            }
        }
    }

    /// <summary>
    /// SpeedAdd is added to the current value, so senders pass deltas and must send matching
    /// negatives to undo them. DamageType replaces the current value.
    /// </summary>
    public void ModProperty(IMessenger sender, EasyDictionary data)
    {
        if (data.Has<float>("SpeedAdd"))
        {
            props.SpeedAdd += data.Get<float>("SpeedAdd");
        }
        if (data.Has<string>("DamageType"))
        {
            props.DamageType = data.Get<string>("DamageType");
        }
    }

    /// <summary>
    /// True while the player is not rampaging and moves no faster than vulnerableSpeed. Example:
    /// 0.01 units moved in a 0.016 second frame gives 0.625, which is vulnerable at the default of
    /// 1.
    /// </summary>
    public bool isVulnerable
    {
        get
        {
            return (CurrentAbility == null || !props.IsRampaging) && Vector3.Distance(lastPos, transform.position) / Time.deltaTime <= vulnerableSpeed;
        }
    }

    /// <summary>
    /// Runs in order: profiler, dead-player early exit, ability ticks, Newton drain, shake from
    /// destroyed voxels, input and camera lead for the local player, the vulnerability timer, the
    /// smash crossfade, then icon placement. Anim must be set, so LoadModel has to have run.
    /// </summary>
    public void Update(bool isServer, bool isLocalPlayer)
    {
        if (SP != null)
        {
            SP.Update();
        }
        // A dead player only reports its position to the generator and closes its player icon.
        if (props.isDead)
        {
            Generator.active.UpdatePlayerPosition(props.position);
            if (playerIcon != null)
            {
                playerIcon.Close(true, -1f);
                playerIcon = null;
            }
            return;
        }
        if (_CurrentAbility != null)
        {
            _CurrentAbility.Update();
        }
        for (int i = 0; i < _TempAbilities.Count; i++)
        {
            if (_TempAbilities[i] != null && _TempAbilities[i].isActive)
            {
                _TempAbilities[i].Update(Time.deltaTime);
            }
        }
        // NewtonRefillRate is negative, so each frame drains Newtons toward MinNewtons and raises
        // NewtonInfluence toward its maximum.
        AddNewtons(NewtonRefillRate * Time.deltaTime);
        if (FrameVoxelDestroyedAmount > 0)
        {
            // The frame's amount is squared and times 20. Example: 1 voxel gives 20 and animSpeed
            // times 0.999^20, about 0.98; 3 voxels give 180 and about 0.835. The result never
            // drops below 0.5.
            FrameVoxelDestroyedAmount = FrameVoxelDestroyedAmount * FrameVoxelDestroyedAmount * 20;
            if (FrameVoxelDestroyedAmount > 1)
            {
                animSpeed = Mathf.Max(0.5f, animSpeed * Mathf.Pow(0.999f, FrameVoxelDestroyedAmount));
            }
            else
            {
                animSpeed = Mathf.Max(0.5f, animSpeed * 0.999f);
            }
            float minShakeSpeed = 0.7f;
            float maxShakeSpeed = 0.9f;
            // animSpeed 0.8 gives a ratio of (0.8-0.7)/0.2 = 0.5 and a shake of 0.5. At 0.7 or
            // below the shake is 1, at 0.9 or above it is 0.
            float shakeRatio = (Mathf.Clamp(animSpeed, minShakeSpeed, maxShakeSpeed) - minShakeSpeed) / (maxShakeSpeed - minShakeSpeed);
            if (CameraRampage.Instance)
            {
                CameraRampage.Instance.CameraShake(1f - shakeRatio, false);
            }
            FrameVoxelDestroyedAmount = 0;
        }
        if (animSpeed != 1f)
        {
            // Eases animSpeed back toward 1 by ten times deltaTime of the gap each frame.
            animSpeed += (1f - animSpeed) * Time.deltaTime * 10f;
        }
        Anim.speed = NewtonInfluence * animSpeedMultiplier;
        if (GameInput.current && isLocalPlayer)
        {
            TimeInGame += Time.deltaTime;
            // Input is read relative to the main camera. The player faces the movement only when
            // it is non-zero, so standing still keeps the heading.
            Vector3 movement = GameInput.current.getMovement(Camera.main.transform.localToWorldMatrix);
            if (movement != Vector3.zero)
            {
                Component.gameObject.transform.forward = movement;
            }
            if (Anim)
            {
                Anim.SetFloat(SpeedHash, movement.sqrMagnitude);
            }
            float step = FinalSpeed * Time.deltaTime;
            // props.input holds this frame's displacement, movement times FinalSpeed times
            // deltaTime.
            props.input = movement * step;
            if (movement != Vector3.zero && CameraRampage.Instance != null)
            {
                // The camera lead moves toward FinalSpeed times cameraLeadSpeedMultiplier at
                // cameraLeadSpeedAccel units per second. Example: FinalSpeed 10 gives a target of
                // 1, which is reached from 0 in 0.2 seconds.
                float targetLead = FinalSpeed * cameraLeadSpeedMultiplier;
                if (CameraRampage.Instance.LeadFollowDist < targetLead)
                {
                    CameraRampage.Instance.LeadFollowDist = Mathf.Min(CameraRampage.Instance.LeadFollowDist + Time.deltaTime * cameraLeadSpeedAccel, targetLead);
                }
                else if (CameraRampage.Instance.LeadFollowDist > targetLead)
                {
                    CameraRampage.Instance.LeadFollowDist = Mathf.Max(CameraRampage.Instance.LeadFollowDist - Time.deltaTime * cameraLeadSpeedAccel, targetLead);
                }
            }
        }
        if (groundPSCD > 0f)
        {
            groundPSCD -= Time.deltaTime;
        }
        // Only counts once SaveData.TutorialLevel is at least 1000. After vulnerableTimeTilNuke
        // seconds a NukeBomber is spawned at the player and the timer restarts.
        if (isVulnerable && SaveData.TutorialLevel >= 1000)
        {
            timeVulnerable += Time.deltaTime;
            if (timeVulnerable >= vulnerableTimeTilNuke)
            {
                DC.Log("Spawn Nuke?", DC.Person.All, string.Empty, null);
                AIManager.SpawnAIOfType(AIManager.AIType.NukeBomber, new EasyDictionary().Add("Pos", transform.position).Add("AstarCheck", false).Add("CheckZone", false));
                timeVulnerable = 0f;
            }
            else if (isLocalPlayer && timeVulnerable > vulnerableTimeTilRemind && timeVulnerable - Time.deltaTime < vulnerableTimeTilRemind && GameMenuInstance.active != null && GameMenuInstance.active is GameMenu)
            {
                GameMenu gameMenu = GameMenuInstance.active as GameMenu;
                gameMenu.dragHand.Open();
            }
        }
        else if (timeVulnerable > 0f)
        {
            timeVulnerable = 0f;
        }
        // During the smash cooldown the blend rises by deltaTime over SmashAnimCrossfade2Smash up
        // to 1. Afterwards it falls over SmashAnimCrossfade2Normal down to 0. A zero duration
        // jumps the whole way in one frame.
        if (smashAnimCD > 0f)
        {
            smashAnimCD -= Time.deltaTime;
            if (smashAnimCrossfade < 1f)
            {
                smashAnimCrossfade += SmashAnimCrossfade2Smash > 0f ? Time.deltaTime / SmashAnimCrossfade2Smash : 1f;
            }
            if (smashAnimCrossfade > 1f)
            {
                smashAnimCrossfade = 1f;
            }
            Anim.SetFloat(SmashHash, smashAnimCrossfade);
        }
        else if (smashAnimCrossfade > 0f)
        {
            smashAnimCrossfade -= SmashAnimCrossfade2Normal > 0f ? Time.deltaTime / SmashAnimCrossfade2Normal : 1f;
            if (smashAnimCrossfade < 0f)
            {
                smashAnimCrossfade = 0f;
            }
            Anim.SetFloat(SmashHash, smashAnimCrossfade);
        }
        // The rampage icon is open exactly while the meter is full and follows the player, offset
        // upward along the camera's up axis by the character's icon offset.
        if (alertIcon != null)
        {
            if (_CurrentAbility.RampageReady && alertIcon.isClosed)
            {
                alertIcon.Open();
            }
            else if (!_CurrentAbility.RampageReady && !alertIcon.isClosed)
            {
                alertIcon.Close(false, 0f);
            }
            if (!alertIcon.isClosed)
            {
                alertIcon.updateWorldPos(transform.position + Camera.main.transform.up * CharacterManager.allCharacters[SelectedCharacter].alertIconOffset);
            }
        }
        if (playerIcon != null)
        {
            // The icon is opened when the player is not visible and closed when it is, so it marks
            // off-screen players.
            bool onScreen = AIManager.IsVisible(transform.position, 15f);
            if (onScreen != playerIcon.isClosed)
            {
                if (playerIcon.isClosed)
                {
                    playerIcon.Open();
                }
                else
                {
                    playerIcon.Close(false, -1f);
                }
            }
            playerIcon.updateWorldPos(transform.position + Camera.main.transform.up * CharacterManager.allCharacters[SelectedCharacter].alertIconOffset);
        }
        if (cachedIcons != null && cachedIcons.Count > 0)
        {
            foreach (AlertIcon icon in cachedIcons)
            {
                icon.updateWorldPos(transform.position + Camera.main.transform.up * CharacterManager.allCharacters[SelectedCharacter].alertIconOffset);
            }
        }
    }

    /// <summary>
    /// Records each collider once. A new one makes MoveTo's loop run again, so a retry happens only
    /// after a collider not yet seen in this move.
    /// </summary>
    public void AddIterationHit(Collider c)
    {
        if (!IterationHit.Contains(c))
        {
            IterationHit.Add(c);
            CCDidHit = true;
        }
    }

    /// <summary>
    /// Repeats the CharacterController move from the same start while new colliders are reported,
    /// then snaps y to terrain height unless dead. The generator always gets the ground-height
    /// position; transform and props.position get the final result.
    /// </summary>
    public void MoveTo(Vector3 pos)
    {
        lastPos = transform.position;
        Vector3 delta = pos - transform.position;
        Vector3 start = transform.position;
        CCDidHit = true;
        IterationHit.Clear();
        while (CCDidHit)
        {
            CCDidHit = false;
            transform.position = start;
            cc.Move(delta);
        }
        Vector3 result = transform.position;
        if (Generator.active != null)
        {
            float height = Generator.active.getHeight(result);
            if (!props.isDead)
            {
                result.y = height;
            }
            Generator.active.UpdatePlayerPosition(new Vector3(result.x, height, result.z));
        }
        transform.position = result;
        props.position = result;
    }

    /// <summary>
    /// Limited to one spawn per groundParticleCD seconds, 0.5 by default.
    /// </summary>
    private void DoGroundParticle(string particle)
    {
        if (groundPSCD > 0f)
        {
            return;
        }
        Rampage_Tools.SpawnParticle(particle, props.position, Quaternion.identity);
        groundPSCD = groundParticleCD;
    }

    /// <summary>
    /// Scales the whole Component object uniformly and records the value for particle sizing.
    /// Rampage effects switch only when isRamp changes against rampFXEnabled.
    /// </summary>
    public void ScaleChange(float s, bool isRamp)
    {
        Component.transform.localScale = Vector3.one * s;
        currentScale = s;
        if (effectsController != null)
        {
            if (!isRamp && rampFXEnabled)
            {
                effectsController.DisableRampage();
                rampFXEnabled = false;
            }
            else if (isRamp && !rampFXEnabled)
            {
                effectsController.EnableRampage("Multiplayer_Player_" + ColorMod_Int);
                rampFXEnabled = true;
            }
        }
    }

    /// <summary>
    /// Both boxes rest on the local origin: the small one spans y 0 to 16 (centre 8, height 16) and
    /// the large one spans 0 to 50.
    /// </summary>
    public void SetMainBoxCollider(bool small)
    {
        Vector3 center;
        Vector3 size;
        if (small)
        {
            center = new Vector3(0f, 8f, 0f);
            size = new Vector3(7f, 16f, 7f);
        }
        else
        {
            center = new Vector3(0f, 25f, 0f);
            size = new Vector3(7f, 50f, 7f);
        }
        MainCollider.center = center;
        MainCollider.size = size;
    }

    /// <summary>
    /// Runs once per life because isDead is checked and set first. The charge ability and every
    /// temp ability end with killed true; local UI and end-game follow for Local.
    /// </summary>
    public void End()
    {
        if (props.isDead)
        {
            return;
        }
        props.isDead = true;
        if (_CurrentAbility != null)
        {
            _CurrentAbility.OnServerEnded(true);
        }
        // Iterates over a copy, so the loop is not affected if an ability's end handling changes
        // _TempAbilities. Entries stay in the list.
        Temp_Ability[] abilities = _TempAbilities.ToArray();
        for (int i = 0; i < abilities.Length; i++)
        {
            if (abilities[i] != null)
            {
                abilities[i].OnServerEnd(true);
            }
        }
        if (playerIcon != null)
        {
            playerIcon.Close(true, -1f);
        }
        playerIcon = null;
        if (Local == this)
        {
            EndLocal();
        }
    }

    public void EndLocal()
    {
        if (Anim)
        {
            Anim.SetFloat(SpeedHash, 0f);
        }
        if (alertIcon != null && !alertIcon.isClosed)
        {
            alertIcon.Close(false, 0f);
        }
        if (GameMenuInstance.active != null)
        {
            GameMenuInstance.active.Finish();
        }
        // Guarantees the tally screen has a dictionary even for deaths that did not pass through
        // DealDamage.
        if (TallyMenu.cachedDeathData == null)
        {
            TallyMenu.cachedDeathData = new EasyDictionary();
        }
        props.EndGame();
    }

    /// <summary>
    /// Start is the player's XZ position. Pushing damage types set End 100 units away from the
    /// sender in XZ; others mark End.x as int.MinValue. Example: player at (0,0,0) and sender at
    /// (3,0,4) give away (-0.6,0,-0.8) times 100, so End is (-60,-80).
    /// </summary>
    private DeathArgs GenerateArgs(IMessenger sender, EasyDictionary data)
    {
        DeathArgs args = new DeathArgs();
        args.Type = data.Get<string>("DamageType");
        // mpSource is set only when the sender is a player whose props are network props.
        args.mpSource = (sender as IHavePlayer)?.props as DualClient.NetPlayerProps;
        args.Start = new Vector2(transform.position.x, transform.position.z);
        switch (args.Type)
        {
            case "Hazard_Explosion":
            case "Collide_Fire":
            case "Collide_PlayerRampage":
            case "MiniRampage":
            case "Building_Explosion":
            case "Explosion_Rampage":
            case "Explosion_Bullet":
            case "Hazard_Lava":
                Vector3 away = transform.position - sender.transform.position;
                away.Normalize();
                away *= 100f;
                args.End.x = args.Start.x + away.x;
                args.End.y = args.Start.y + away.z;
                break;
            default:
                args.End = new Vector2(int.MinValue, 0f);
                break;
        }
        return args;
    }

    /// <summary>
    /// Plays the death matching args.Type. Explosive and collision types either run the screen-fly
    /// coroutine or, like the default, hide the object, spawn a death particle and destroy the
    /// model after 0.63 seconds. Water, lava and falls run their FallDeathData. The local player
    /// also takes a screenshot with a per-style index.
    /// </summary>
    public void DoDeath(DeathArgs args)
    {
        DC.Error("Final Death " + args, DC.Person.All, string.Empty, null, false);
        string sound = string.Empty;
        GameObject deathParticle = null;
        switch (args.Type)
        {
            case "Collide_AI":
                sound = "SFX_Death_Explode";
                Component.gameObject.gameObject.SetActive(false);
                deathParticle = Rampage_Tools.SpawnParticle("Player_Death", props.position, Quaternion.identity);
                Object.Destroy(loadedModel, 0.63f);
                if (this == Local)
                {
                    InGameScreenshot.DoScreenShot(Component, 2, true, "UI/Misc/ScreenshotSetup");
                }
                break;
            case "Collide_Vehicle":
            case "Explosion_Bullet":
            case "Hazard_Explosion":
            case "Collide_Fire":
            case "Collide_Boss":
            case "MiniRampage":
            case "Explosion_Rampage":
            case "Collide_PlayerRampage":
                // CanRun lets only the local player fly, and only some of the time; otherwise this
                // falls back to the plain explosion.
                if (screenFlyDeathData.CanRun(this, props.position))
                {
                    sound = "SFX_Death_ExplodeFly";
                    args.Routine = Component.Behaviour.StartCoroutine(screenFlyDeathData.Run(this));
                    if (this == Local)
                    {
                        InGameScreenshot.DoScreenShot(Component, 0, true, "UI/Misc/ScreenshotSetup");
                    }
                }
                else
                {
                    sound = "SFX_Death_Explode";
                    Component.gameObject.gameObject.SetActive(false);
                    deathParticle = Rampage_Tools.SpawnParticle("Player_Death", props.position, Quaternion.identity);
                    if (this == Local)
                    {
                        InGameScreenshot.DoScreenShot(Component, 2, true, "UI/Misc/ScreenshotSetup");
                    }
                    Object.Destroy(loadedModel, 0.63f);
                }
                break;
            case "Hazard_Drown":
                sound = "SFX_Death_Water";
                args.Routine = Component.Behaviour.StartCoroutine(drownDeathData.Run(this));
                if (this == Local)
                {
                    InGameScreenshot.DoScreenShot(Component, 1, true, "UI/Misc/ScreenshotSetup");
                }
                break;
            case "Hazard_Lava":
                sound = "SFX_Death_Lava";
                args.Routine = Component.Behaviour.StartCoroutine(lavaDeathData.Run(this));
                if (this == Local)
                {
                    InGameScreenshot.DoScreenShot(Component, 1, true, "UI/Misc/ScreenshotSetup");
                }
                break;
            case "Hazard_Fall":
                sound = "SFX_Death_Hole";
                args.Routine = Component.Behaviour.StartCoroutine(fallDeathData.Run(this));
                if (this == Local)
                {
                    InGameScreenshot.DoScreenShot(Component, 1, true, "UI/Misc/ScreenshotSetup");
                }
                break;
            default:
                Component.gameObject.gameObject.SetActive(false);
                deathParticle = Rampage_Tools.SpawnParticle("Player_Death", props.position, Quaternion.identity);
                Object.Destroy(loadedModel, 0.63f);
                if (this == Local)
                {
                    InGameScreenshot.DoScreenShot(Component, 2, true, "UI/Misc/ScreenshotSetup");
                }
                break;
        }
        // Death particles are coloured from the player's ComplexMeshColor dictionary when one
        // exists.
        ComplexMeshColor meshColor = Component.gameObject.GetComponentInChildren<ComplexMeshColor>();
        EasyDictionary particleProperties = new EasyDictionary();
        if (meshColor)
        {
            particleProperties.Add("PlayerColors", meshColor.dictionary);
        }
        if (deathParticle)
        {
            Rampage_Tools.SetPropertiesOn(deathParticle, "OnDeath", particleProperties);
        }
        if (!string.IsNullOrEmpty(sound))
        {
            // The local player's sound follows its transform; others play at a fixed position.
            if (this == Local && transform != null)
            {
                AudioManager.AttachSoundEffect(sound, props.position, transform, false, 1f);
            }
            else
            {
                AudioManager.PlaySoundEffect(sound, props.position, true, 1f, true);
            }
        }
        if (effectsController != null)
        {
            effectsController.Disable(true);
        }
        // Counts every call toward the saved death statistic.
        SaveData.Statistics.Deaths++;
    }

    /// <summary>
    /// Never returns null: when no ability is set it returns a new base Charge_Ability, whose hooks
    /// do nothing. That object is not stored, so each read gets a different one.
    /// </summary>
    public Charge_Ability CurrentAbility
    {
        get
        {
            if (_CurrentAbility == null)
            {
                return new Charge_Ability(this);
            }
            return _CurrentAbility;
        }
    }

    public List<Temp_Ability> TempAbilities
    {
        get
        {
            if (_TempAbilities == null)
            {
                return new List<Temp_Ability>();
            }
            return _TempAbilities;
        }
    }

    /// <summary>
    /// Blocked while invulnerable; otherwise the request goes through props.AddChargeFunnel.
    /// </summary>
    public void AddCharge()
    {
        if (props != null && props.InVulnerable > 0f)
        {
            return;
        }
        Component.props.AddChargeFunnel();
    }

    /// <summary>
    /// AoE_Ability overrides AddCharge with an empty body, so with the ability made in Start this
    /// call has no effect.
    /// </summary>
    public void AddChargeServer()
    {
        if (props.isDead)
        {
            return;
        }
        if (_CurrentAbility != null)
        {
            _CurrentAbility.AddCharge();
        }
    }

    public void Discharge()
    {
        if (props.isDead)
        {
            return;
        }
        if (props.InVulnerable > 0f)
        {
            return;
        }
        props.Discharge();
    }

    /// <summary>
    /// Removes only the first entry with a matching Lookup and calls its OnLocalEnd first.
    /// </summary>
    public void EndTempAbility(string lookup, bool killed)
    {
        for (int i = 0; i < _TempAbilities.Count; i++)
        {
            if (_TempAbilities[i] != null && _TempAbilities[i].Lookup == lookup)
            {
                _TempAbilities[i].OnLocalEnd(killed);
                _TempAbilities.RemoveAt(i);
                return;
            }
        }
    }

    /// <summary>
    /// Maps the Newton range to 0..1 in reverse: at -100 it is 1, at 0 it is 0.5, at 100 it is 0.
    /// </summary>
    public float NewtonRatio
    {
        get { return 1f - (CurrentNewtons - MinNewtons) / (MaxNewtons - MinNewtons); }
    }

    /// <summary>
    /// Newtons are frozen while rampaging, so the influence keeps the value ClearNewtons gave it at
    /// rampage start.
    /// </summary>
    private void AddNewtons(float amount)
    {
        if (props.IsRampaging)
        {
            return;
        }
        CurrentNewtons = Mathf.Clamp(CurrentNewtons + amount, MinNewtons, MaxNewtons);
        SetNetwonInfluence(NewtonRatio);
    }

    /// <summary>
    /// Piecewise linear: ratio 0 gives MinNewtonInfluence, 0.5 gives 1 and 1 gives
    /// MaxNewtonInfluence. Example: ratio 0.25 gives 0.5 times 0.34 plus 0.66, which is 0.83.
    /// </summary>
    private void SetNetwonInfluence(float r)
    {
        if (r < 0.5f)
        {
            NewtonInfluence = r / 0.5f * (1f - MinNewtonInfluence) + MinNewtonInfluence;
        }
        else
        {
            r -= 0.5f;
            NewtonInfluence = r / 0.5f * (MaxNewtonInfluence - 1f) + 1f;
        }
    }

    /// <summary>
    /// Zero Newtons means a ratio of 0.5 and an influence of exactly 1.
    /// </summary>
    private void ClearNewtons()
    {
        CurrentNewtons = 0f;
        SetNetwonInfluence(NewtonRatio);
    }

    /// <summary>
    /// Looks for a child named "Root", then "root", then the first direct child whose lowercase
    /// name contains "root". It falls back to the model itself, or to Component's transform when no
    /// model is loaded.
    /// </summary>
    public Transform GetRootInLoadedModel()
    {
        Transform root;
        if (loadedModel == null)
        {
            root = Component.transform;
        }
        else
        {
            root = loadedModel.transform.Find("Root");
            if (root == null)
            {
                root = loadedModel.transform.Find("root");
            }
            if (root == null && loadedModel.transform.childCount > 0)
            {
                for (int i = 0; i < loadedModel.transform.childCount; i++)
                {
                    if (loadedModel.transform.GetChild(i).name.ToLower().Contains("root"))
                    {
                        root = loadedModel.transform.GetChild(i);
                        break;
                    }
                }
            }
            if (root == null)
            {
                root = loadedModel.transform;
            }
        }
        return root;
    }

    /// <summary>
    /// Base rampage ability: it owns the rampage meter and, while rampaging on the local player,
    /// drains it, blinks the scale near the end and ends the rampage. The other hooks are virtual
    /// no-ops for subclasses.
    /// </summary>
    public class Charge_Ability
    {
        public float CD;
        public Player owner;
        public float rMeterCurrent;
        /// <summary>
        /// Grace time after the meter empties before the rampage ends. AoE_Ability resets it to 0.5
        /// whenever a rampage starts.
        /// </summary>
        public float FatFinger = 0.5f;
        public float RampageTime = 7f;

        public Charge_Ability(Player p)
        {
            owner = p;
        }

        /// <summary>
        /// Drain rate that empties a full meter in RampageTime seconds. Example: total 50 over 7
        /// seconds is about 7.14 per second.
        /// </summary>
        public float amountPerSec
        {
            get { return owner.props.RampageMeterTotal / RampageTime; }
        }

        public virtual void AddCharge()
        {
        }

        public virtual void ResetCharge()
        {
        }

        public virtual void OnChargeRatioChange(float r)
        {
        }

        public virtual bool ValidForTrigger()
        {
            return false;
        }

        public virtual void DoEvents(bool RampageReady)
        {
        }

        public virtual void DoEffect(bool RampageReady)
        {
        }

        public virtual void Update()
        {
            if (owner.props.IsRampaging && owner.Component.isLocalPlayer)
            {
                if (RampageMeter > 0f)
                {
                    RampageMeter -= amountPerSec * Time.deltaTime;
                }
                // In the last second of meter the scale switches between 1 and rampage scale every
                // tenth of the remaining fraction. Example: meter 3.5 at 7.14 per second leaves
                // 0.49, which is 4, even, so normal size.
                if (RampageMeter < amountPerSec && RampageMeter > 0f)
                {
                    float remaining = RampageMeter / amountPerSec;
                    bool blinkSmall = (int)(remaining * 10f) % 2 == 0;
                    owner.ScaleChange(blinkSmall ? 1f : CharacterManager.allCharacters[owner.SelectedCharacter].rampageScale, !blinkSmall);
                }
                else if (RampageMeter <= 0f)
                {
                    // The rampage ends on the frame FatFinger drops below zero. Once it is not
                    // above zero no further end call comes from here.
                    if (FatFinger > 0f)
                    {
                        FatFinger -= Time.deltaTime;
                        if (FatFinger < 0f)
                        {
                            DC.Log("End Rampage", DC.Person.All, "Player", null);
                            OnServerEnded(false);
                        }
                    }
                }
                else
                {
                    owner.ScaleChange(CharacterManager.allCharacters[owner.SelectedCharacter].rampageScale, true);
                }
            }
        }

        /// <summary>
        /// The tutorial banner appears when the meter crosses 25 while SaveData.TutorialLevel is
        /// exactly 500; leaving the banner moves the level to 750. Amounts are ignored during a
        /// rampage.
        /// </summary>
        public virtual void AddRampage(float amount)
        {
            if (RampageMeter < 25f && RampageMeter + amount >= 25f && SaveData.TutorialLevel == 500)
            {
                NotificationBanner.Set(new NotificationBanner.EventBanner("Rampage") { textID = "Tut03a", minimumLife = 3f, onExit = SetTutorialLevelPastRampage });
            }
            if (!owner.props.IsRampaging)
            {
                RampageMeter += amount;
            }
        }

        public virtual void RefreshRampage()
        {
            if (owner.props.IsRampaging)
            {
                RampageMeter = owner.props.RampageMeterTotal;
            }
        }

        public virtual void OnLocalEnd(bool killed)
        {
        }

        /// <summary>
        /// killed empties the meter; otherwise the leftover meter stays. The rampage flag and
        /// animator bool are cleared and props is told the ability ended.
        /// </summary>
        public virtual void OnServerEnded(bool killed)
        {
            if (killed)
            {
                RampageMeter = 0f;
            }
            owner.props.IsRampaging = false;
            owner.Anim.SetBool(RampageHash, false);
            owner.props.AbilityEndLocal(killed);
        }

        public virtual bool IsEnabled()
        {
            return true;
        }

        private void SetTutorialLevelPastRampage()
        {
            SaveData.TutorialLevel = 750;
        }

        public float rRatio { get; private set; }

        /// <summary>
        /// Exact equality works because the RampageMeter setter clamps: adding 30 to 40 with a
        /// total of 50 stores exactly 50.
        /// </summary>
        internal bool RampageReady
        {
            get { return rMeterCurrent == owner.props.RampageMeterTotal; }
        }

        /// <summary>
        /// Every write clamps to 0..RampageMeterTotal, updates rRatio and notifies props. Reads
        /// return the stored value.
        /// </summary>
        private float RampageMeter
        {
            get { return rMeterCurrent; }
            set
            {
                rMeterCurrent = Mathf.Clamp(value, 0f, owner.props.RampageMeterTotal);
                rRatio = rMeterCurrent / owner.props.RampageMeterTotal;
                owner.props.NotifyRampageMeter(rMeterCurrent);
            }
        }
    }

    /// <summary>
    /// Boom-blast ability: a charge particle shows once the cooldown is nearly over, and triggering
    /// either does a small blast with a short speed burst or, with a full meter, starts a rampage
    /// with a larger blast and growth. Speed changes are sent as ModProperty deltas through the
    /// owner's messenger.
    /// </summary>
    public class AoE_Ability : Charge_Ability
    {
        public const float MiniMaxAoERange = 20f;
        public const float RampMaxAoERange = 40f;
        private float CurrentSpeed;
        private float _CurrentChargeValue;
        private float ChargeSFXLifetime;
        private GameObject CurrentCharge;
        private GameObject Trail;
        private AudioSource ChargeSound;
        private float oldV;
        protected bool fxBoomTrailActive;
        private Vector3 CurrentRotation;
        private bool WaitOne;
        private float MaxCharge = 1f;
        private float ShowChargeParticleAt = 0.5f;

        public AoE_Ability(Player p) : base(p)
        {
            // Sets the owner's meter size to 50 at construction. OnServerEnded doubles it after
            // each offline rampage.
            p.props.RampageMeterTotal = 50f;
        }

        private float CurrentChargeValue
        {
            get { return _CurrentChargeValue; }
            set
            {
                _CurrentChargeValue = value;
                SetCharge(CurrentChargeValue / MaxCharge);
            }
        }

        /// <summary>
        /// Skips repeated values, so OnChargeRatioChange and props.Charge update only on change.
        /// </summary>
        private void SetCharge(float val)
        {
            if (oldV == val)
            {
                return;
            }
            oldV = val;
            OnChargeRatioChange(val);
            owner.props.Charge = val;
        }

        public override bool IsEnabled()
        {
            return SaveData.TutorialLevel >= 500;
        }

        public override void AddCharge()
        {
        }

        public override void ResetCharge()
        {
            CurrentChargeValue = 0f;
            SetCharge(0f);
        }

        /// <summary>
        /// Requires the cooldown to be exactly 0; Update clamps it there once it runs out.
        /// </summary>
        public override bool ValidForTrigger()
        {
            if (owner.props.IsRampaging)
            {
                return false;
            }
            return CD == 0f;
        }

        /// <summary>
        /// With no charge particle and no rampage, a full meter attaches the rampage charge and a
        /// ratio of at least ShowChargeParticleAt attaches the boom-blast charge. Its Delay is the
        /// remaining charge, so r 0.6 gives 0.4. A ratio of 0 removes the particle.
        /// </summary>
        public override void OnChargeRatioChange(float r)
        {
            if (!CurrentCharge && !owner.props.IsRampaging)
            {
                string particleName = string.Empty;
                EasyDictionary centerProperties = new EasyDictionary();
                if (RampageReady)
                {
                    particleName = "RampageCharge_" + owner.ColorMod_Str;
                }
                else if (r >= ShowChargeParticleAt)
                {
                    particleName = "BoomBlastCharge_" + owner.ColorMod_Str;
                    centerProperties.Add("Delay", MaxCharge - r * MaxCharge);
                }
                if (particleName != string.Empty)
                {
                    CurrentCharge = Rampage_Tools.AttachParticle(particleName, owner.Component.transform);
                    Rampage_Tools.SetPropertiesOn(CurrentCharge, "Center", centerProperties);
                }
                AttachChargeSound();
            }
            else if (r == 0f && CurrentCharge)
            {
                Object.Destroy(CurrentCharge);
            }
        }

        private void SpawnChargeParticle()
        {
            string particleName = (RampageReady ? "RampageCharge_" : "BoomBlastCharge_") + owner.ColorMod_Str;
            CurrentCharge = Rampage_Tools.AttachParticle(particleName, owner.Component.transform);
            Rampage_Tools.SetPropertiesOn(CurrentCharge, "Center", new EasyDictionary());
            AttachChargeSound();
        }

        /// <summary>
        /// Starts the charge sound only if none is playing and a charge particle exists, then
        /// schedules the swap to the looping sound 0.95 seconds later.
        /// </summary>
        private void AttachChargeSound()
        {
            if (ChargeSound == null && CurrentCharge != null)
            {
                ChargeSound = AudioManager.AttachSoundEffect(RampageReady ? "SFX_BigBoomCharge" : "SFX_BoomBlastCharge", CurrentCharge.transform.position, CurrentCharge.transform, false, 1f);
                if (ChargeSound)
                {
                    ChargeSound.time = 0f;
                }
                owner.Component.Behaviour.StartCoroutine(DelayedSoundSwap(0.95f));
            }
        }

        private IEnumerator DelayedSoundSwap(float delay)
        {
            yield return new WaitForSeconds(delay);
            if (ChargeSound != null)
            {
                Object.Destroy(ChargeSound.gameObject);
            }
            // The loop sound is attached only if the charge particle still exists and charge is
            // above zero; the one-shot is removed either way.
            if (CurrentCharge != null && CurrentChargeValue > 0f)
            {
                ChargeSound = AudioManager.AttachSoundEffect(RampageReady ? "SFX_BigBoomLoop" : "SFX_BoomBlastLoop", CurrentCharge.transform.position, CurrentCharge.transform, false, 1f);
                if (ChargeSound)
                {
                    ChargeSound.time = 0f;
                }
            }
        }

        /// <summary>
        /// Visual and audio side of a trigger: it clears charge effects, spawns the blast particle,
        /// turns on gloss and plays the boom. A full meter uses the rampage blast and trail
        /// override. Otherwise single player with a boom-blast range override above 20 also uses
        /// the rampage blast particle, and the boom-blast trail is turned on once.
        /// </summary>
        public override void DoEffect(bool RampageReady)
        {
            NotificationBanner.CheckEvent("Discharge", 0f);
            if (RampageReady)
            {
                NotificationBanner.CheckEvent("Rampage", 0f);
            }
            if (CurrentCharge)
            {
                Object.Destroy(CurrentCharge);
            }
            if (ChargeSound)
            {
                Object.Destroy(ChargeSound.gameObject);
            }
            string blastName = string.Empty;
            string trailName = string.Empty;
            if (RampageReady)
            {
                blastName = "RampageBlast_" + owner.ColorMod_Str;
                if (!string.IsNullOrEmpty(owner.effectsController.overrideRampageTrail))
                {
                    trailName = owner.effectsController.overrideRampageTrail;
                }
                if (owner.PlayerMat)
                {
                    owner.PlayerMat.EnableKeyword("GLOSS_ON");
                }
                AudioManager.PlaySoundEffect("SFX_BigBoomBoom", owner.props.position, false, 1f, true);
            }
            else
            {
                blastName = (owner.Component is SinglePlayer && PassiveManager.OverrideBoomBlastRange > MiniMaxAoERange ? "RampageBlast_" : "BoomBlast_") + owner.ColorMod_Str;
                if (!string.IsNullOrEmpty(owner.effectsController.overrideBoomblastTrail))
                {
                    trailName = owner.effectsController.overrideBoomblastTrail;
                }
                if (owner.PlayerMat)
                {
                    owner.PlayerMat.EnableKeyword("GLOSS_ON");
                }
                AudioManager.PlaySoundEffect("SFX_BoomBlastBoom", owner.props.position, false, 1f, true);
                if (!fxBoomTrailActive)
                {
                    owner.effectsController.ToggleBoomblastTrail(true, 0f);
                    fxBoomTrailActive = true;
                }
            }
            if (blastName != string.Empty)
            {
                Rampage_Tools.SpawnParticle(blastName, owner.props.position, Quaternion.identity);
            }
            // Rubble is spawned only above quality level 0.
            if (Rampage_Quality.CurrentQuality > 0)
            {
                AssetCatalog.Instantiate("Rubble_BoomBlast", owner.props.position, Quaternion.identity, -1f);
            }
            if (trailName != string.Empty)
            {
                if (Trail != null)
                {
                    Object.Destroy(Trail);
                }
                Trail = Rampage_Tools.AttachParticle(trailName, owner.Component.transform);
                if (Trail != null)
                {
                    ParticleEventManager particleEvents = Trail.GetComponentInChildren<ParticleEventManager>();
                    if (particleEvents)
                    {
                        // Each particle born in the trail takes the owner's rotation recorded in
                        // Update, so the trail follows the player's facing.
                        particleEvents.ParticleWasBorn += AlignToTransform;
                    }
                }
            }
        }

        /// <summary>
        /// Gameplay side of a trigger, skipped during a rampage. A full meter starts a rampage: it
        /// zeroes Newtons, counts the rampage and sends Explosion_Rampage damage over 40 units.
        /// Otherwise it sends MiniRampage damage over 20 units or the single-player override.
        /// Either way it sets a 1.25 second cooldown.
        /// </summary>
        public override void DoEvents(bool RampageReady)
        {
            if (owner.props.IsRampaging)
            {
                return;
            }
            if (RampageReady)
            {
                owner.ClearNewtons();
                owner.props.IsRampaging = true;
                FatFinger = 0.5f;
                SaveData.RampagesUsed++;
            }
            owner.Anim.SetBool(RampageHash, true);
            string damageType;
            Vector3 center = owner.props.position;
            float previousSpeed = CurrentSpeed;
            if (owner.props.IsRampaging)
            {
                Messenger.Global.SendMessageInCollisionRange(center, RampMaxAoERange, owner.Component, Messenger.Events.RecieveDamage.Build(1, center, RampMaxAoERange, MiniMaxAoERange, "Explosion_Rampage"), null, false, false);
                damageType = "Collide_PlayerRampage";
                owner.ScaleChange(CharacterManager.allCharacters[owner.SelectedCharacter].rampageScale, true);
                CurrentSpeed = MiniMaxAoERange;
            }
            else
            {
                float range = owner.Component is SinglePlayer && PassiveManager.OverrideBoomBlastRange != -1f ? PassiveManager.OverrideBoomBlastRange : MiniMaxAoERange;
                Messenger.Global.SendMessageInCollisionRange(center, range, owner.Component, Messenger.Events.RecieveDamage.Build(1, center, range, 10f, "MiniRampage"), null, false, false);
                damageType = "Collide_PlayerMiniRampage";
                CurrentSpeed = 500f;
            }
            // Only the difference from the previous speed is sent. Example: from 0, a mini blast
            // adds 500 and a rampage adds 20.
            owner.Component.messenger.SendEvent((IMessenger)owner.Component, Messenger.Events.ModProperty.Build(new EasyDictionary() { { "SpeedAdd", CurrentSpeed - previousSpeed }, { "DamageType", damageType } }), null, true);
            CurrentChargeValue = 0f;
            SetCharge(0f);
            DC.Log("Set CD", DC.Person.All, string.Empty, null);
            CD = 1.25f;
        }

        private void AlignToTransform(ref ParticleSystem.Particle p)
        {
            p.rotation3D = CurrentRotation;
        }

        /// <summary>
        /// Counts down the cooldown, attaches the charge particle once it is under
        /// ShowChargeParticleAt or idle at 0, and runs the base meter logic. Outside a rampage it
        /// decays the speed burst and ends the blast when the burst reaches zero.
        /// </summary>
        public override void Update()
        {
            if (CD > 0f)
            {
                CD -= Time.deltaTime;
                if (CD < 0f)
                {
                    CD = 0f;
                }
                if (CD < ShowChargeParticleAt && CurrentCharge == null)
                {
                    SpawnChargeParticle();
                }
            }
            else if (CD == 0f && CurrentCharge == null && !owner.props.IsRampaging)
            {
                SpawnChargeParticle();
            }
            base.Update();
            CurrentRotation = owner.Component.transform.eulerAngles;
            if (CurrentSpeed > 0f && !owner.props.IsRampaging)
            {
                if (!WaitOne)
                {
                    // Each frame takes ten times deltaTime of the burst. Example: 500 at 0.016
                    // seconds removes 80, leaving 420. A step under 0.1 or larger than the burst
                    // removes all of it, so the burst lands on exactly 0.
                    float speedChange = CurrentSpeed * Time.deltaTime * 10f;
                    if (speedChange > CurrentSpeed || speedChange < 0.1f)
                    {
                        speedChange = CurrentSpeed;
                    }
                    speedChange *= -1f;
                    owner.Component.messenger.SendEvent((IMessenger)owner.Component, Messenger.Events.ModProperty.Build(new EasyDictionary() { { "SpeedAdd", speedChange } }), null, true);
                    CurrentSpeed += speedChange;
                    if (CurrentSpeed == 0f && !owner.props.IsRampaging)
                    {
                        OnServerEnded(false);
                    }
                }
                else
                {
                    WaitOne = false;
                }
            }
            // A rampage never keeps the charge particle.
            if (owner.props.IsRampaging && CurrentCharge)
            {
                Object.Destroy(CurrentCharge);
            }
        }

        /// <summary>
        /// Cleans up effects on the local side: charge particle, trail (at once when killed),
        /// boom-blast trail toggle and gloss keyword.
        /// </summary>
        public override void OnLocalEnd(bool killed)
        {
            DC.Log("Locally ended, killed? " + killed, DC.Person.All, "Player", null);
            if (CurrentCharge != null)
            {
                Object.Destroy(CurrentCharge);
            }
            if (killed)
            {
                CurrentChargeValue = 0f;
            }
            if (Trail)
            {
                EndTrail(killed);
            }
            owner.effectsController.ToggleBoomblastTrail(false, 0f);
            fxBoomTrailActive = false;
            if (owner.PlayerMat && owner.PlayerMat.IsKeywordEnabled("GLOSS_ON"))
            {
                owner.PlayerMat.DisableKeyword("GLOSS_ON");
            }
            base.OnLocalEnd(killed);
        }

        /// <summary>
        /// Removes any speed burst still applied, resets the damage type to Collide_Player and,
        /// after a rampage, restores scale. Offline it doubles RampageMeterTotal, 50 then 100 then
        /// 200, so each later rampage needs more score.
        /// </summary>
        public override void OnServerEnded(bool killed)
        {
            DC.Log("Server ended, killed? " + killed, DC.Person.All, "Player", null);
            EasyDictionary changes = new EasyDictionary() { { "DamageType", "Collide_Player" } };
            if (CurrentSpeed > 0f)
            {
                changes.Add("SpeedAdd", -CurrentSpeed);
                CurrentSpeed = 0f;
            }
            owner.Component.messenger.SendEvent((IMessenger)owner.Component, Messenger.Events.ModProperty.Build(changes), null, true);
            if (owner.props.IsRampaging)
            {
                owner.ScaleChange(1f, false);
                if (!EventBroadcaster.isNetwork)
                {
                    owner.props.RampageMeterTotal *= 2f;
                }
            }
            base.OnServerEnded(killed);
            // A death also runs the local cleanup, because no separate local end follows.
            if (killed)
            {
                OnLocalEnd(killed);
            }
        }

        /// <summary>
        /// Stops emission on every system in the trail. Existing particles are left 2 seconds to
        /// fade unless immediate is set.
        /// </summary>
        public void EndTrail(bool immediate = false)
        {
            ParticleSystem[] systems = Trail.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem system in systems)
            {
                ParticleSystem.EmissionModule emission = system.emission;
                emission.enabled = false;
            }
            if (!immediate)
            {
                Object.Destroy(Trail, 2f);
            }
            else
            {
                DC.Log("Immediately killing trail", DC.Person.All, "Player", null);
                Object.Destroy(Trail);
            }
        }
    }

    /// <summary>
    /// Timed power-up with timeTilEnd seconds of effect and a FatFinger grace period after that.
    /// Player.Update ticks it only while isActive is set.
    /// </summary>
    public class Temp_Ability
    {
        protected float fatFinger;
        public bool isActive;
        public Player owner;
        public GameObject Particle;
        protected float timeLeft;
        public float timeTilEnd = 10f;

        public Temp_Ability()
        {
        }

        public virtual string Lookup
        {
            get { return string.Empty; }
        }

        public virtual string IconUI
        {
            get { return "<sprite name=RampageFontSprites_5>"; }
        }

        public virtual int ColorMod
        {
            get { return owner.ColorMod_Int; }
        }

        public virtual float FatFinger
        {
            get { return 0.5f; }
        }

        /// <summary>
        /// Example: timeLeft 10 of 10 shows a full UI timer that runs down to 0. At zero the
        /// particle goes and the single-player colour returns to 5. The next frames spend
        /// fatFinger, then OnServerEnd runs.
        /// </summary>
        public virtual void Update(float deltaTime)
        {
            if (timeLeft > 0f)
            {
                timeLeft -= deltaTime;
                if (owner == Local && GameMenuInstance.active != null)
                {
                    GameMenuInstance.active.SetAbilityTimer(owner.Component, Mathf.Max(0f, timeLeft) / timeTilEnd, ColorMod);
                }
                if (timeLeft <= 0f)
                {
                    if (Particle != null)
                    {
                        Object.Destroy(Particle);
                    }
                    if (owner.Component is SinglePlayer)
                    {
                        owner.ColorMod_Int = 5;
                    }
                }
            }
            else if (timeLeft <= 0f)
            {
                if (fatFinger > 0f)
                {
                    fatFinger -= deltaTime;
                }
                if (fatFinger <= 0f)
                {
                    OnServerEnd(false);
                }
            }
        }

        /// <summary>
        /// The effect toggle fires only on the first activation; every call restarts the timer and
        /// grace period, which is why Refresh reuses it.
        /// </summary>
        public virtual void OnServerBegin()
        {
            if (!isActive)
            {
                owner.effectsController.ToggleAbility(Lookup, true);
            }
            timeLeft = timeTilEnd;
            isActive = true;
            fatFinger = FatFinger;
        }

        public virtual void Refresh()
        {
            OnServerBegin();
        }

        /// <summary>
        /// Clears isActive, removes the particle, clears the UI timer, resets the single-player
        /// colour, turns off the effect and tells props. Calling it again repeats these steps.
        /// </summary>
        public virtual void OnServerEnd(bool killed)
        {
            DC.Log("Server Ended, killed: " + killed, DC.Person.All, "Player", null);
            isActive = false;
            if (Particle != null)
            {
                Object.Destroy(Particle);
            }
            if (owner == Local && GameMenuInstance.active != null)
            {
                GameMenuInstance.active.SetAbilityTimer(owner.Component, -1f, ColorMod);
            }
            if (owner.Component is SinglePlayer)
            {
                owner.ColorMod_Int = 5;
            }
            owner.effectsController.ToggleAbility(Lookup, false);
            owner.props.TempAbilityEndLocal(Lookup, killed);
        }

        public virtual void OnLocalEnd(bool killed)
        {
        }
    }

    /// <summary>
    /// Sets IsShielding, which TakeDamage and Net_TakeDamage check to block damage. The shield
    /// particle is parented to the model and scaled by currentScale.
    /// </summary>
    public class Shield_Ability : Temp_Ability
    {
        public Shield_Ability()
        {
        }

        public override string Lookup
        {
            get { return "Invulnerability"; }
        }

        public override string IconUI
        {
            get { return "<sprite name=RampageFontSprites_7>"; }
        }

        public override int ColorMod
        {
            get { return 1; }
        }

        /// <summary>
        /// The particle is made only once, so a refresh keeps the existing one.
        /// </summary>
        public override void OnServerBegin()
        {
            owner.props.IsShielding = true;
            if (Particle == null)
            {
                Particle = AssetCatalog.Instantiate("Boost_ShieldParticle", owner.loadedModel.transform.position, -1f);
                if (Particle != null)
                {
                    Particle.transform.parent = owner.loadedModel.transform;
                    Particle.transform.localRotation = Quaternion.identity;
                    Particle.transform.localScale *= owner.currentScale;
                }
            }
            if (owner.Component is SinglePlayer)
            {
                owner.ColorMod_Int = 1;
            }
            base.OnServerBegin();
        }

        public override void OnServerEnd(bool killed)
        {
            owner.props.IsShielding = false;
            base.OnServerEnd(killed);
        }
    }

    /// <summary>
    /// Adds speedGained to SpeedAdd and doubles animation speed while active.
    /// </summary>
    public class Speed_Ability : Temp_Ability
    {
        public float speedGained = 55f;

        public Speed_Ability()
        {
        }

        public override string Lookup
        {
            get { return "SpeedBoost"; }
        }

        public override string IconUI
        {
            get { return "<sprite name=RampageFontSprites_9>"; }
        }

        public override int ColorMod
        {
            get { return 3; }
        }

        public override void OnServerBegin()
        {
            // The boost is sent only when becoming active, so a refresh does not stack it.
            // Example: Speed 10 plus 55 gives a FinalSpeed of 65 at influence 1.
            if (!isActive)
            {
                owner.Component.messenger.SendEvent((IMessenger)owner.Component, Messenger.Events.ModProperty.Build(new EasyDictionary() { { "SpeedAdd", speedGained } }), null, true);
            }
            if (Particle == null)
            {
                Particle = AssetCatalog.Instantiate("Boost_Speed", owner.loadedModel.transform.position, -1f);
                if (Particle != null)
                {
                    Particle.transform.parent = owner.loadedModel.transform;
                    Particle.transform.localRotation = Quaternion.identity;
                    Particle.transform.localScale *= owner.currentScale;
                }
            }
            if (owner.Component is SinglePlayer)
            {
                owner.ColorMod_Int = 3;
            }
            owner.animSpeedMultiplier = 2f;
            base.OnServerBegin();
        }

        public override void OnServerEnd(bool killed)
        {
            // The boost is removed only while still active, so ending twice does not subtract it
            // twice.
            if (isActive)
            {
                owner.Component.messenger.SendEvent((IMessenger)owner.Component, Messenger.Events.ModProperty.Build(new EasyDictionary() { { "SpeedAdd", -speedGained } }), null, true);
                owner.animSpeedMultiplier = 1f;
            }
            base.OnServerEnd(killed);
        }
    }

    /// <summary>
    /// Turns on the magnet hitbox found in Start for the ability's duration; unlike Start, it does
    /// not check that the hitbox exists.
    /// </summary>
    public class CoinMagnet_Ability : Temp_Ability
    {
        public CoinMagnet_Ability()
        {
        }

        public override string Lookup
        {
            get { return "CoinMagnet"; }
        }

        public override string IconUI
        {
            get { return "<sprite name=RampageFontSprites_8>"; }
        }

        public override int ColorMod
        {
            get { return 4; }
        }

        public override void OnServerBegin()
        {
            owner.magnetHitbox.Activate();
            if (Particle == null)
            {
                Particle = AssetCatalog.Instantiate("Boost_CoinMagnet", owner.loadedModel.transform.position, -1f);
                if (Particle != null)
                {
                    Particle.transform.parent = owner.loadedModel.transform;
                    Particle.transform.localRotation = Quaternion.identity;
                    Particle.transform.localScale *= owner.currentScale;
                }
            }
            if (owner.Component is SinglePlayer)
            {
                owner.ColorMod_Int = 4;
            }
            base.OnServerBegin();
        }

        public override void OnServerEnd(bool killed)
        {
            owner.magnetHitbox.Deactivate();
            base.OnServerEnd(killed);
        }
    }

    /// <summary>
    /// Death where the body flies along a curve into the camera while spinning around the model's
    /// root.
    /// </summary>
    [System.Serializable]
    public class ScreenFlyDeathData
    {
        public float rotationMultiplierMin;
        public float rotationMultiplierMax;
        public float angleOffGround;
        public float angleOffCamera;
        public float magnitudeOffGround;
        public float magnitudeOffCamera;
        public float flySpeed;
        public float maxAngleDelta = 180f;
        public float willRunOdds = 0.25f;

        public ScreenFlyDeathData()
        {
        }

        /// <summary>
        /// Only the local player can fly. It runs when Generator.Range(0,1) is at most willRunOdds,
        /// 0.25 by default.
        /// </summary>
        public bool CanRun(Player p, Vector3 hitPoint)
        {
            DC.Log("Doing sky fly check", DC.Person.All, "Player", null);
            if (p != Local)
            {
                return false;
            }
            if (Generator.Range(0f, 1f) > willRunOdds)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Cubic Bezier in Bernstein form: t 0 returns cp1 and t 1 returns cp4.
        /// </summary>
        private static Vector3 BezierPoint(float t, Vector3 cp1, Vector3 cp2, Vector3 cp3, Vector3 cp4)
        {
            return Mathf.Pow(1f - t, 3f) * cp1 + 3f * Mathf.Pow(1f - t, 2f) * t * cp2 + 3f * (1f - t) * Mathf.Pow(t, 2f) * cp3 + Mathf.Pow(t, 3f) * cp4;
        }

        /// <summary>
        /// Stops camera tracking, attaches a smoke trail and picks a random spin axis and speed. It
        /// flies from the player to the camera, then hides the object unless a respawn has started.
        /// </summary>
        public IEnumerator Run(Player p)
        {
            DC.Log("starting sky fly run", DC.Person.All, "Player", null);
            p.Anim.SetInteger(DeathHash, 1);
            CameraRampage cameraRampage = Camera.main.GetComponent<CameraRampage>();
            if (cameraRampage)
            {
                cameraRampage.TrackPlayerPosition = false;
                cameraRampage.LeadFollowDist = 0f;
            }
            GameObject smokeTrail = AssetCatalog.Instantiate("SmokeTrail", p.props.position, Quaternion.identity, -1f);
            if (smokeTrail)
            {
                smokeTrail.transform.parent = p.transform;
            }
            Vector3 forward = Camera.main.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            Vector3 rotAngle = new Vector3(Generator.Range(-1f, 1f), Generator.Range(-1f, 1f), Generator.Range(-1f, 1f));
            rotAngle.Normalize();
            float rotMagnitude = Generator.Range(rotationMultiplierMin, rotationMultiplierMax) * 10f;
            Transform root = p.GetRootInLoadedModel();
            Vector3 cp1 = p.props.position;
            // cp2 lies behind the player, opposite the flattened camera forward, tilted by
            // angleOffGround around the camera's right axis. cp3 lies ahead of the camera along
            // its tilted forward.
            Vector3 cp2 = p.props.position + Quaternion.AngleAxis(angleOffGround, Camera.main.transform.right) * -forward * magnitudeOffGround;
            Vector3 cp3 = Camera.main.transform.position + Quaternion.AngleAxis(-angleOffCamera, Camera.main.transform.right) * Camera.main.transform.forward * magnitudeOffCamera;
            Vector3 cp4 = Camera.main.transform.position;

            // The curve length is approximated by 20 straight segments, so advancing t by flySpeed
            // times deltaTime over that length gives a roughly constant world speed.
            float distance = 0f;
            int segments = 20;
            Vector3 previousPoint = BezierPoint(0f, cp1, cp2, cp3, cp4);
            for (int i = 0; i < segments; i++)
            {
                Vector3 nextPoint = BezierPoint((float)(i + 1) / segments, cp1, cp2, cp3, cp4);
                distance += (nextPoint - previousPoint).magnitude;
                previousPoint = nextPoint;
            }

            float previousT = -1f;
            float t = 0f;
            // Runs until t passes 1.2, so the body continues past the camera point along the
            // extended curve. Example: length 100 and flySpeed 50 advance t by 0.5 per second,
            // about 2.4 seconds.
            while (previousT < 1.2f)
            {
                previousT = t;
                t += flySpeed * Time.deltaTime / distance;
                p.props.position = BezierPoint(t, cp1, cp2, cp3, cp4);
                // Ends quietly if the player object or the root went away during the flight.
                if (p.Component == null || p.Component.transform == null || root == null)
                {
                    yield break;
                }
                p.Component.transform.RotateAround(root.position, rotAngle, rotMagnitude * Time.deltaTime);
                yield return null;
            }
            if (!p.inRespawn)
            {
                p.Component.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Death where the body plays a scale animation, waits fallDelay, optionally spawns a particle
    /// and sinks at fallSpeed for fallTime seconds. Example: speed 5 for 3 seconds sinks 15 units.
    /// </summary>
    [System.Serializable]
    public class FallDeathData
    {
        public float fallDelay;
        public float fallSpeed;
        public string particleLookup = string.Empty;
        public string animationLookup = "Animations/DeathScale";
        public float fallTime = 3f;

        public FallDeathData()
        {
        }

        public IEnumerator Run(Player p)
        {
            if (!string.IsNullOrEmpty(animationLookup))
            {
                // Adds a legacy Animation component that Respawn later finds and destroys.
                Animation deathAnimation = p.transform.gameObject.AddComponent<Animation>();
                deathAnimation.AddClip(Resources.Load<AnimationClip>(animationLookup), "DeathScale");
                deathAnimation.Play("DeathScale");
                DC.Log("Animation added", DC.Person.All, "Player", null);
            }
            p.Anim.SetInteger(DeathHash, 1);
            CameraRampage cameraRampage = Camera.main.GetComponent<CameraRampage>();
            if (cameraRampage)
            {
                cameraRampage.TrackPlayerPosition = false;
                cameraRampage.LeadFollowDist = 0f;
            }
            if (fallDelay > 0f)
            {
                yield return new WaitForSeconds(fallDelay);
            }
            if (!string.IsNullOrEmpty(particleLookup))
            {
                AssetCatalog.Instantiate(particleLookup, p.Component.transform.position, -1f);
            }
            float timer = fallTime;
            while (timer > 0f)
            {
                timer -= Time.deltaTime;
                if (p.Component == null || p.Component.transform == null)
                {
                    yield break;
                }
                p.Component.transform.position += -Vector3.up * fallSpeed * Time.deltaTime;
                yield return null;
            }
            // As in the flying death, the object is hidden only if no respawn has begun.
            if (!p.inRespawn)
            {
                p.Component.gameObject.SetActive(false);
            }
        }
    }
}
