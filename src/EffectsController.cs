/*
 * Switches a character's trail renderers on and off by counting enables, so overlapping abilities
 * can each turn a trail on and off without cutting the other off. Every controller keeps its count
 * in the parent's enableCounter under its lookup key, and Init registers that key. Reading or
 * setting Enabled with a lookup before Init has run is therefore not allowed. Enable runs Init
 * itself when it is given a parent. Awake initialises every array, and the rampage, boomblast and
 * ability methods then drive counts, widths, lifetimes and colours, while the context-menu methods
 * build and de-duplicate the arrays in the editor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class EffectsController : MonoBehaviour
{
    [Serializable]
    public class FXController {
        /// <summary>
        /// Local count, used only when lookup is empty; a value above zero means the effect is on.
        /// </summary>
        protected int enabled = 0;
        public bool hasInit = false;

        public EffectsController parent;
        /// <summary>
        /// A non-empty lookup makes every controller with the same string share one count in
        /// parent.enableCounter.
        /// </summary>
        public string lookup = string.Empty;

        /// <summary>
        /// Each true adds one and each false removes one, clamped at zero. After two enables, one
        /// disable leaves 1 and the effect stays on. Disabling at 0 stays at 0, so a single later
        /// enable turns it on.
        /// </summary>
        public virtual bool Enabled {
            get { 
                if(string.IsNullOrEmpty(this.lookup)) {
                    return enabled > 0;
                } else {
                    return parent.enableCounter[this.lookup] > 0;
                }
            }
            set { 
                if(!string.IsNullOrEmpty(this.lookup)) {
                    parent.enableCounter[this.lookup] = Mathf.Max(0, parent.enableCounter[this.lookup] + (value ? 1 : -1));
                } else {
                    enabled = Mathf.Max(0, enabled + (value ? 1 : -1));
                }
            }
        }
        /// <summary>
        /// Adds the key with count 0 only if it is absent, so a second controller sharing the key
        /// keeps the existing count; only the local count is reset.
        /// </summary>
        public virtual void Init(EffectsController parent){
            hasInit = true;
            enabled = 0;
            this.parent = parent;
            if(parent.enableCounter.ContainsKey(lookup) == false) {
                parent.enableCounter.Add(this.lookup, 0);
            }
        }

        /// <summary>
        /// Adds one to the count and initialises first with the given parent if needed. Without
        /// Init and without a parent, it logs an error and changes nothing.
        /// </summary>
        public virtual void Enable(EffectsController parent = null) { 
            if(hasInit == false && parent == null) {
                DC.Error("BadCall on FXControlller enable, not inited and parent is null", DC.Person.All, "Effects");
                return;
            }
            if(hasInit == false) {
                Init(parent);
            }
            this.Enabled = true;
        }

        //fullDisable forces value back to 0 instead of decrementing
        public virtual void Disable(bool fullDisable=false) { 
            // Zeroing the count first (the shared one when there is a lookup) lets the decrement
            // below stay at 0, so one call cancels any number of earlier Enable calls.
            if(fullDisable) {
                if(string.IsNullOrEmpty(this.lookup)) {
                    this.enabled = 0;
                } else {
                    parent.enableCounter[this.lookup] = 0;
                }
            }
            this.Enabled = false;
        }

        /// <summary>
        /// This only runs when a MonoBehaviour starts it as a coroutine, as ToggleBoomblastTrail
        /// does. It waits the delay in scaled time and then removes one count.
        /// </summary>
        public virtual IEnumerator DelayedDisable(bool fullDisable, float delay) {
            yield return new WaitForSeconds(delay);
            this.Disable(fullDisable);
        }
    }

    
    /// <summary>
    /// Wraps one TrailRenderer, keeping renderer.enabled in step with the count and remembering its
    /// width and lifetime so rampage changes can be reverted.
    /// </summary>
    [Serializable]
    public class TrailRendererController : FXController {
        public TrailRenderer linkedRenderer;
        private float cachedWidth, cachedTime;
        /// <summary>
        /// -1 means leave this trail's width or time alone during rampage; EnableRampage applies
        /// any other value.
        /// </summary>
        public float rampageWidth = -1, rampageTime = -1;

        /// <summary>
        /// Caches the renderer's current width and time; Init caches them again, so the reverted
        /// values are the ones present at Init time.
        /// </summary>
        public TrailRendererController(TrailRenderer tr) {
            this.linkedRenderer = tr;
            this.cachedWidth = tr.widthMultiplier;
            this.cachedTime = tr.time;
        }

        public override bool Enabled {
            get {
                return base.Enabled;
            }
            // Sets renderer.enabled from the count after the change, so the trail turns off only
            // when the count reaches 0. The log reads transform.parent.name, so the renderer is
            // expected to have a parent.
            set {
                base.Enabled = value;
                linkedRenderer.enabled = this.Enabled;
                DC.Log(linkedRenderer.name + "->" + linkedRenderer.transform.parent.name + ", Enabled: " + (string.IsNullOrEmpty(this.lookup) ? this.enabled : this.parent.enableCounter[this.lookup]), DC.Person.All, "Effects");
            }
        }

        public override void Init (EffectsController parent) {
            // Returning early means a controller reached from several arrays is set up once and
            // its count is not reset to 0.
            if(hasInit) {
                return;
            }
            // Defaults the key to the renderer's GameObject name, so renderers with equal names
            // share one count.
            if(string.IsNullOrEmpty(this.lookup)) {
                this.lookup = linkedRenderer.name;
            }
            cachedWidth = this.linkedRenderer.widthMultiplier; 
            cachedTime = this.linkedRenderer.time;
            base.Init(parent);
        }

        public void SetWidth(float width) {
            this.linkedRenderer.widthMultiplier = width;
        }
        public void RevertWidth() {
            this.linkedRenderer.widthMultiplier = cachedWidth;
        }

        public void SetTime(float time) {
            this.linkedRenderer.time = time;
        }

        public void RevertTime() {
            this.linkedRenderer.time = cachedTime;
        }

        /// <summary>
        /// Replaces every colour key with c and keeps the alpha keys, giving a solid tint with the
        /// original fade. The gradient is assigned back so the renderer receives the edited keys.
        /// </summary>
        public void SetColor(Color c) {
            Gradient g = this.linkedRenderer.colorGradient;
            GradientColorKey[] cKeys = g.colorKeys;
            GradientAlphaKey[] aKeys = g.alphaKeys;

            for(var i = 0; i < g.colorKeys.Length; i++) {
                cKeys[i].color = c;
            }

            g.SetKeys(cKeys, aKeys);

            this.linkedRenderer.colorGradient = g;
        }
    }

    /// <summary>
    /// A set of ability trails that ToggleAbility finds by its name.
    /// </summary>
    [Serializable]
    public class NamedTrailRendererControllerArray {
        //Named Arrays EX. Invuln VFX
        public string name;
        public TrailRendererController[] fxControllers;
    }

    //Reference EffectsController.cs here when making changes
    public bool hasInit = false;
    /// <summary>
    /// Asset id that AddRampageTR instantiates on each hand.
    /// </summary>
    public string rampageTRLookup = "RampageHandTrail";
    public string overrideRampageTrail = string.Empty;
    public string overrideBoomblastTrail = string.Empty;

    //ability specific trails
    public TrailRendererController[] rampageRenderers = new TrailRendererController[0];
    public TrailRendererController[] boomblastRenderers = new TrailRendererController[0];
    /// <summary>
    /// Ordinary trails: Enable and Disable switch them, and SetTRWidth and rampage resize them.
    /// </summary>
    public TrailRendererController[] trailRenderers = new TrailRendererController[0];
    /// <summary>
    /// Starts with three named entries and no controllers; Init and Disable skip entries without
    /// controllers, and ToggleAbility returns for them.
    /// </summary>
    public NamedTrailRendererControllerArray[] abilityTrails = new NamedTrailRendererControllerArray[] {
        new NamedTrailRendererControllerArray() {
            name = "Invulnerability",
        }, 
        new NamedTrailRendererControllerArray() {
            name = "SpeedBoost",
        }, 
        new NamedTrailRendererControllerArray() {
            name = "CoinMagnet",
        }
    };

    /// <summary>
    /// Shared counts keyed by lookup; only FXController.Init adds entries.
    /// </summary>
    protected Dictionary<string, int> enableCounter = new Dictionary<string, int>();
    /// <summary>
    /// Init is public and guarded, so if something already called it, this does nothing.
    /// </summary>
    private void Awake() {
        if(this.hasInit == false) {
            Init();
        }
    }

    //Reference EffectsController.cs here when making changes
    public void Init(){
        if(hasInit) {
            return;     //don't try to re-init, too easy to double init
        }
        // The order of arrays does not matter because each controller's own Init returns when
        // already initialised, so an instance shared between arrays is set up once.
        for(int i = 0; i < this.trailRenderers.Length; i++) {
            this.trailRenderers[i].Init(this);
        }
        for(int i = 0; i < this.rampageRenderers.Length; i++) {
            this.rampageRenderers[i].Init(this);
        }
        for(int i = 0; i < this.boomblastRenderers.Length; i++) {
            this.boomblastRenderers[i].Init(this);
        }
        for(int i = 0; i < this.abilityTrails.Length; i++) {
            if(this.abilityTrails[i] != null && this.abilityTrails[i].fxControllers != null) {
                for(int j = 0; j < this.abilityTrails[i].fxControllers.Length; j++) {
                    if(this.abilityTrails[i].fxControllers[j] != null) {
                        this.abilityTrails[i].fxControllers[j].Init(this);
                    }
                }

            }
        }
        this.hasInit = true;
    }

    //for speed boost
    public void SetTRWidth(float newWidth) {
        //set trail renderer widths
        for(int i = 0; i < this.trailRenderers.Length; i++) {
            // Only trailRenderers are resized; rampage, boomblast and ability trails keep their
            // width.
            this.trailRenderers[i].SetWidth(newWidth);
        }
    }

    public void RevertTRWidth() {
        //set trail renderer width
        for(int i = 0; i < this.trailRenderers.Length; i++) {
            // Restores the width cached at Init, which also undoes a rampageWidth applied by
            // EnableRampage.
            this.trailRenderers[i].RevertWidth();
        }
    }

    //Reference EffectsController.cs here when making changes
    public void EnableRampage(string colorkey) {
        DC.Log("Enabling Rampage for ", this.gameObject);
        // Turns the colour key string into an ObjectKey and looks it up in the RPI palette
        // catalog. If the lookup fails, the rampage trails are tinted white.
        ObjectKey key = new ObjectKey();
        Tools_Shared.ToKey(ref key, colorkey);
        Rampage_PalletItem palletItem = null;
        Color rampageColor = Color.white;
        if(ItemCatalog.Catalog<Rampage_PalletItem>.GetInstance("RPI").GetItem(ref key, out palletItem) == true) {
            rampageColor = (Color)palletItem.Color;
        }
        // Ordinary trails take their rampage width and time only where these were set away from
        // -1; DisableRampage reverts all of them regardless.
        for(int i = 0; i < this.trailRenderers.Length; i++) {
            if(this.trailRenderers[i].rampageWidth != -1.0f) {
                this.trailRenderers[i].SetWidth(this.trailRenderers[i].rampageWidth);
            }
            if(this.trailRenderers[i].rampageTime != -1.0f) {
                this.trailRenderers[i].SetTime(this.trailRenderers[i].rampageTime);
            }
        }
        // Each call adds one to every rampage trail's count and DisableRampage removes one, so the
        // calls must be paired or the trails stay on. Enable(this) also initialises a trail added
        // after Init.
        for(int i = 0; i < this.rampageRenderers.Length; i++) {
            this.rampageRenderers[i].Enable(this);
            this.rampageRenderers[i].SetColor(rampageColor);
        }
    }
    //Reference EffectsController.cs here when making changes
    public void DisableRampage() {
        DC.Log("Disabling Rampage for ", this.gameObject);
        // Reverts to the width and time cached at Init, which also cancels any SetTRWidth change.
        for(int i = 0; i < this.trailRenderers.Length; i++) {
            this.trailRenderers[i].RevertWidth();
            this.trailRenderers[i].RevertTime();
        }
        for(int i = 0; i < this.rampageRenderers.Length; i++) {
            this.rampageRenderers[i].Disable();
        }
    }

    //Reference EffectsController.cs here when making changes
    public void Enable() {
        // Only the ordinary trails are counted up; rampage, boomblast and ability trails are left
        // alone.
        for(int i = 0; i < this.trailRenderers.Length; i++) {
            this.trailRenderers[i].Enable(this);
        }
    }
    //Reference EffectsController.cs here when making changes
    public void Disable(bool fullDisable = true) {
        // Passes fullDisable to every controller in every array, skipping null ability entries and
        // null controllers.
        for(int i = 0; i < this.trailRenderers.Length; i++) {
            this.trailRenderers[i].Disable(fullDisable);
        }
        for(int i = 0; i < this.rampageRenderers.Length; i++) {
            this.rampageRenderers[i].Disable(fullDisable);
        }
        for(int i = 0; i < this.boomblastRenderers.Length; i++) {
            this.boomblastRenderers[i].Disable(fullDisable);
        }
        for(int i = 0; i < this.abilityTrails.Length; i++) {
            if(this.abilityTrails[i] != null && this.abilityTrails[i].fxControllers != null) {
                for(int j = 0; j < this.abilityTrails[i].fxControllers.Length; j++) {
                    if(this.abilityTrails[i].fxControllers[j] != null) {
                        this.abilityTrails[i].fxControllers[j].Disable(fullDisable);
                    }
                }
            }
        }
    }
    //Reference EffectsController.cs here when making changes
    public void ToggleBoomblastTrail(bool toggleOn, float delay=0.0f) {
        // Turning off with a positive delay starts one coroutine per renderer that removes a count
        // later. If the count is 1, toggling off with a 2 second delay and then on right away
        // gives 2. After 2 seconds the count is 1, and the trail stays on.
        for(int i = 0; i < this.boomblastRenderers.Length; i++) {
            if(toggleOn) {
                this.boomblastRenderers[i].Enable(this);
            } else {
                if(delay <= 0.0f) {
                    this.boomblastRenderers[i].Disable();
                } else {
                    this.StartCoroutine(this.boomblastRenderers[i].DelayedDisable(false, delay));
                }
            }
        }
    }

    //Reference EffectsController.cs here when making changes
    //also careful here, don't force anything on, that's how it got broken before
    public void ToggleAbility(string abilityName, bool toggleOn) {
        DC.Log("toggling trails for: " + abilityName, DC.Person.All, "Effects");
        TrailRendererController[] abilityTrailControllers = null;
        // Only the first entry whose name equals abilityName exactly is used; an unknown name or
        // an empty set returns without changes.
        for (int i = 0; i < this.abilityTrails.Length; i++) {
            if(this.abilityTrails[i] != null && this.abilityTrails[i].name == abilityName) {
                abilityTrailControllers = this.abilityTrails[i].fxControllers;
                break;
            }
        } 
        if(abilityTrailControllers == null || abilityTrailControllers.Length == 0) {
            return;
        }
        DC.Log("found trails for: " + abilityName, DC.Person.All, "Effects");
        // Adds or removes one count per controller and never sets a value directly, so counts held
        // by other callers survive.
        for (int i = 0; i < abilityTrailControllers.Length; i++) {
            if(toggleOn) {
                abilityTrailControllers[i].Enable(this);
            } else {
                abilityTrailControllers[i].Disable();
            }
        }
    }







    //creation and linking below this line
    [ContextMenu("Add Rampage TrailRenderers")]         //Reference EffectsController.cs here when making changes
    public void AddRampageTR(){
        //Find all hand colliders, get their TR's, hook them up to Controllers
        Collider[] handColliders = this.GetComponentsInChildren<Collider>();
        List<TrailRendererController> rampageTRFound = new List<TrailRendererController>();
        // Only colliders whose parent's name contains "Hand" count, and they are grouped by that
        // parent so each hand gets a single trail.
        for(int i = 0; i < handColliders.Length; i++) {
            if(handColliders[i].transform.parent == null || handColliders[i].transform.parent.name.Contains("Hand") == false) {
                continue;
            }
            // Skips a hand that already received a trail from an earlier collider.
            bool doesContain = false;
            foreach(TrailRendererController tc in rampageTRFound) {
                if(tc.linkedRenderer.transform.parent == handColliders[i].transform.parent) {
                    doesContain = true;
                    break;
                }
            }
            if(doesContain) {
                continue;
            }
            GameObject go = AssetCatalog.Instantiate(this.rampageTRLookup, handColliders[i].transform.parent.position);
            go.transform.parent = handColliders[i].transform.parent;
            // Wraps the first TrailRenderer under the new object. The key uses the collider index,
            // so each hand gets its own count, such as Ramp0 and Ramp3.
            TrailRendererController tr = new TrailRendererController(go.GetComponentInChildren<TrailRenderer>());
            tr.lookup = "Ramp" + i;
            // Initialises right away only if the component already has; otherwise Init reaches it
            // later through rampageRenderers.
            if(this.hasInit) {
                tr.Init(this);
            }
            rampageTRFound.Add(tr);
        }
        // Replaces the whole array with the controllers just created.
        this.rampageRenderers = rampageTRFound.ToArray();
    }

    [ContextMenu("Find TrailRenderers")]            //Reference EffectsController.cs here when making changes
    void FindTR() {
        //don't add the ramp ones, those are what we're saying go before everything else if needed
        TrailRenderer[] renderers = this.GetComponentsInChildren<TrailRenderer>();
        // Collects every TrailRenderer under this object except those already wrapped in
        // rampageRenderers, so AddRampageTR should run first or its trails end up here as well.
        List<TrailRendererController> funRend = new List<TrailRendererController>();
        for(int i = 0; i < renderers.Length; i++) {
            bool shouldAdd = true;
            //i don't have the dictionary so i need to do this dumb ass shit
            for(int j = 0; j < this.rampageRenderers.Length; j++) {
                if(this.rampageRenderers[j].linkedRenderer == renderers[i]) {
                    shouldAdd = false;
                    break;
                }
            }
            if(!shouldAdd) {
                continue;
            }
            funRend.Add(new TrailRendererController(renderers[i]));
        }

        // Replaces trailRenderers with fresh controllers, whose rampageWidth and rampageTime start
        // at -1.
        this.trailRenderers = funRend.ToArray();
    }

    [ContextMenu("Link TrailRenderers")]            //Reference EffectsController.cs here when making changes
    void LinkTrailRenderers() {
        // First pass keeps the first controller seen for each renderer, looking at rampage, then
        // boomblast, then ability trails; trailRenderers are not included.
        List<TrailRendererController> unique = new List<TrailRendererController>();
        for(int i = 0; i < this.rampageRenderers.Length; i++) {
            if(this.rampageRenderers[i] != null && this.rampageRenderers[i].linkedRenderer != null && !ListContainsRenderer(unique, this.rampageRenderers[i].linkedRenderer)) {
                unique.Add(this.rampageRenderers[i]);
            }
        }
        for(int i = 0; i < this.boomblastRenderers.Length; i++) {
            if(this.boomblastRenderers[i] != null && this.boomblastRenderers[i].linkedRenderer != null && !ListContainsRenderer(unique, this.boomblastRenderers[i].linkedRenderer)) {
                unique.Add(this.boomblastRenderers[i]);
            }
        }

        for(int i = 0; i < this.abilityTrails.Length; i++) {
            if(this.abilityTrails[i] != null && this.abilityTrails[i].fxControllers != null) {
                for(int j = 0; j < this.abilityTrails[i].fxControllers.Length; j++) {
                    if(this.abilityTrails[i].fxControllers[j] != null && this.abilityTrails[i].fxControllers[j].linkedRenderer != null && !ListContainsRenderer(unique, this.abilityTrails[i].fxControllers[j].linkedRenderer)) {
                        unique.Add(this.abilityTrails[i].fxControllers[j]);
                    }
                }
            }
        }

        //Do the linky thing
        foreach(TrailRendererController tc in unique) {
            
            // Second pass points every slot with a matching renderer at the kept instance. If
            // rampageRenderers[0] and an ability controller both wrap renderer R, both slots end
            // up holding the rampage controller. They then share its count, cached values and
            // rampage settings.
            for(int i = 0; i < this.rampageRenderers.Length; i++) {
                if(this.rampageRenderers[i] != null && this.rampageRenderers[i].linkedRenderer != null && this.rampageRenderers[i].linkedRenderer == tc.linkedRenderer) {
                    this.rampageRenderers[i] = tc;
                    //don't break, could have more than one set off
                }
            }

            for(int i = 0; i < this.boomblastRenderers.Length; i++) {
                if(this.boomblastRenderers[i] != null && this.boomblastRenderers[i].linkedRenderer != null && this.boomblastRenderers[i].linkedRenderer == tc.linkedRenderer) {
                    this.boomblastRenderers[i] = tc;
                    //don't break, could have more than one set off
                }
            }

            for(int i = 0; i < this.abilityTrails.Length; i++) {
                if(this.abilityTrails[i] != null && this.abilityTrails[i].fxControllers != null) {
                    for(int j = 0; j < this.abilityTrails[i].fxControllers.Length; j++) {
                        if(this.abilityTrails[i].fxControllers[j] != null && this.abilityTrails[i].fxControllers[j].linkedRenderer != null && this.abilityTrails[i].fxControllers[j].linkedRenderer == tc.linkedRenderer) {
                            this.abilityTrails[i].fxControllers[j] = tc;
                            //don't break, could have more than one set off
                        }
                    }
                }
            }
        }
        
    }

    /// <summary>
    /// Matches by renderer reference, not by controller instance.
    /// </summary>
    private bool ListContainsRenderer(List<TrailRendererController> list, TrailRenderer trail) {
        foreach(TrailRendererController tc in list) {
            if(tc.linkedRenderer == trail) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The same reference search as ListContainsRenderer, over an array.
    /// </summary>
    private bool ArrayContainsRenderer(TrailRendererController[] array, TrailRenderer trail) {
        foreach(TrailRendererController tc in array) {
            if(tc.linkedRenderer == trail) {
                return true;
            }
        }
        return false;
    }
}
