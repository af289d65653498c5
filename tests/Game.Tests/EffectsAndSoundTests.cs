/*
 * Boots once to the main menu of scene Main, then advances the game frame by frame and finds
 * spawned effects and sounds by their exact scene names, for example "Sound " plus a clip name.
 * Waits are given in seconds and turned into frame counts through Frames, so each check allows a
 * little more time than the effect should need. Tests that change engine or save state (mute,
 * platform, screen size, orientation, canvas offsets) put it back in finally blocks, because every
 * test shares the one booted game.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Effects and sounds in scene Main: the asset catalog and its pool, AudioManager over the library and
// the catalog, mute, the music stack, character trails, and the safe area.
public class EffectsAndSoundTests
{
    /// <summary>
    /// Only the first construction boots; later calls return at once, so each test starts from
    /// whatever the previous test left behind.
    /// </summary>
    public EffectsAndSoundTests() => Play.BootToMainMenu();

    /// <summary>
    /// Matches names exactly, so a "(Clone)" suffix or any other suffix makes an object not count.
    /// </summary>
    static int Count(string name) => Engine.SceneObjects().Count(g => g.name == name);
    /// <summary>
    /// Returns null when nothing has that name; the tests rely on Unity's bool conversion of the
    /// result, so a destroyed object also reads as absent.
    /// </summary>
    static GameObject Find(string name) => Engine.SceneObjects().FirstOrDefault(g => g.name == name);
    /// <summary>
    /// Truncates seconds to whole frames and adds two as slack; at 0.25 s per frame, 0.7 s gives
    /// (int)2.8 + 2 = 4 frames.
    /// </summary>
    static int Frames(float seconds) => (int)(seconds / Host.FrameTime) + 2;

    [Fact] // J82
    public void SpawnPointSpawnsItsLabelForItsOverriddenLifetime()
    {
        // Checks the boot log first, so a catalog that failed to load fails here rather than later
        // as a missing effect; the two labels show that catalog content is present.
        Assert.DoesNotContain(Play.Logs, l => l.Contains("Failed to load") || l.Contains("Could not read asset catalog"));
        Assert.True(AssetCatalog.ContainsLabel("MP_DeathFlare_Cyan") && AssetCatalog.ContainsLabel("respawn_purple"));
        // The fields are set after AddComponent, and the effect is only expected after one frame,
        // so the spawn must read them on a later frame and not when the component is created.
        var point = new GameObject("SpawnPoint").AddComponent<AssetSpawnPoint>();
        point.transform.position = new Vector3(3, 4, 5);
        point.assetLabel = "Boost_Speed";
        point.overrideTime = 0.5f;
        Play.Frames(1);
        var effect = Find("Boost_Speed");
        Assert.NotNull(effect);
        // The effect is expected at the spawn point's position, not at the origin where the point
        // was created.
        Assert.Equal(new Vector3(3, 4, 5), effect.transform.position);
        Assert.NotNull(effect.GetComponent<ParticleSystem>());
        // With a 0.5 s override, the wait of Frames(0.7) leaves 0.2 s of slack before the test
        // fails.
        Assert.True(Play.Until(() => !effect, Frames(0.7f)), "the lifetime override did not end the effect");
        Object.Destroy(point.gameObject);
    }

    [Fact]
    public void PooledEffectComesBackResetForTheNextSpawn()
    {
        // Emitting and then stopping lets the effect finish, so it goes back to the pool.
        var first = AssetCatalog.Instantiate("FireWorks_Blue", new Vector3(1, 0, 1));
        var particles = first.GetComponent<ParticleSystem>();
        particles.Emit(3);
        particles.Stop();
        // A finished effect is deactivated and reparented under "Pool Parent"; the wait allows 2.2
        // s for this.
        Assert.True(Play.Until(() => !first.activeSelf, Frames(2.2f)));
        Assert.Equal("Pool Parent", first.transform.parent.name);
        var second = AssetCatalog.Instantiate("FireWorks_Blue", new Vector3(9, 0, 9));
        // A second request for the same label must reuse the pooled object, which keeps the
        // particles reference from above valid.
        Assert.Same(first, second);
        Assert.True(second.activeInHierarchy);
        // Taking an object from the pool is expected to detach it from the pool parent, move it,
        // clear the old particles and start playing again.
        Assert.Null(second.transform.parent);
        Assert.Equal(new Vector3(9, 0, 9), second.transform.position);
        Assert.Equal(0, particles.particleCount);
        Assert.True(particles.isPlaying);
    }

    [Fact]
    public void UnknownLabelGivesNothingAndIsLogged()
    {
        Assert.Null(AssetCatalog.Instantiate("No_Such_Effect"));
        Assert.Contains(Play.Logs, l => l.Contains("A definition with the label \"No_Such_Effect\" could not be found"));
        // Logs grows over the whole run, so the checks below skip every entry written before this
        // point.
        int logged = Play.Logs.Count;
        Assert.False(AssetCatalog.ContainsLabel("No_Such_Sound"));
        // For a name the catalog lacks, AttachSoundEffect returns null and logs only the
        // audio-clip message, not the catalog's "could not be found" one.
        Assert.Null(AudioManager.AttachSoundEffect("No_Such_Sound", Vector3.zero, null));
        Assert.Contains(Play.Logs.Skip(logged), l => l.Contains("does not contain an entry for Audio Clip: No_Such_Sound"));
        Assert.DoesNotContain(Play.Logs.Skip(logged), l => l.Contains("could not be found"));
    }

    [Fact] // J83
    public void FootstepsAndButtonClicksPlayThroughTheAudioLibrary()
    {
        // Waits for footsteps from the player's own walking to end, so the sounds found below come
        // from this test.
        Assert.True(Play.Until(NoFootsteps, Frames(2.5f)));
        var footsteps = Object.FindObjectsOfType<FootstepSFX>().First(f => f.playerRef == Player.Local);
        // Calls DoFootstep the way an animation event would, with an empty AnimationEvent.
        footsteps.SendMessage("DoFootstep", new AnimationEvent());
        var button = new GameObject("Button", typeof(Button), typeof(ButtonClickSFX)).GetComponent<Button>();
        // One frame passes before the click, giving the new button components their start-up frame
        // before onClick is raised.
        Play.Frames(1);
        button.onClick.Invoke();
        Assert.True(Play.Until(() => Find("Sound Player_Footstep_Normal") && Find("Sound ButtonClickSFX"), 10));
        var source = Find("Sound Player_Footstep_Normal").GetComponent<AudioSource>();
        Assert.True(source.isPlaying);
        Assert.Equal("Player_Footstep_Normal", source.clip.name);
        // The footstep sound plays at the footstep component's position.
        Assert.Equal(footsteps.transform.position, source.transform.position);
        Object.Destroy(button.gameObject);
    }

    static bool NoFootsteps() => Engine.SceneObjects().All(g => !g.name.StartsWith("Sound Player_Footstep"));

    [Fact]
    public void AudioItemManagerCapsItsGroupAndGroupsTakeTurns()
    {
        Assert.True(Play.Until(NoFootsteps, Frames(2.5f)));
        // Three different footstep clips are requested at once, but only two may play, and Plop,
        // the last one requested, is the one left out.
        AudioLibrary.SpawnSoundAtPoint("Player_Footstep_Normal", Vector3.zero);
        AudioLibrary.SpawnSoundAtPoint("Player_Footstep_Large", Vector3.zero);
        AudioLibrary.SpawnSoundAtPoint("Player_Footstep_Plop", Vector3.zero);
        var key = new ObjectKey();
        Tools_Shared.ToKey(ref key, "UI_ButtonClick");
        Assert.True(ItemCatalog.Catalog<AudioItem>.GetInstance("Audio").GetItem(ref key, out var group, false));
        // Two spawns from one group must give two different clips, GiftOpen and CharacterOpen,
        // once each, so the group does not repeat a clip.
        group.SpawnAudio(Vector3.zero);
        group.SpawnAudio(Vector3.zero);
        Play.Frames(5);
        Assert.Equal(2, Engine.SceneObjects().Count(g => g.name.StartsWith("Sound Player_Footstep")));
        Assert.Equal(0, Count("Sound Player_Footstep_Plop"));
        Assert.Equal(1, Count("Sound UI_ButtonClick_GiftOpen"));
        Assert.Equal(1, Count("Sound UI_ButtonClick_CharacterOpen"));
        // After the earlier footsteps end there is room under the cap again, so Plop now plays.
        Assert.True(Play.Until(NoFootsteps, Frames(2.5f)));
        AudioLibrary.SpawnSoundAtPoint("Player_Footstep_Plop", Vector3.zero);
        Play.Frames(5);
        Assert.Equal(1, Count("Sound Player_Footstep_Plop"));
    }

    [Fact]
    public void CatalogSoundsPlayAttachWaitAndFadeOut()
    {
        // A one-shot catalog sound plays at once as fully 3D (spatialBlend 1) and must be
        // destroyed within Frames(3.2).
        var boom = AudioManager.PlaySoundEffect("SFX_BigBoomBoom", new Vector3(2, 0, 2), false);
        var source = boom.GetComponent<AudioSource>();
        Assert.Equal("SFX_BigBoomBoom", source.clip.name);
        Assert.True(source.isPlaying);
        Assert.Equal(1f, source.spatialBlend);
        var holder = new GameObject("Holder");
        // The looping source is parented to the holder and carries an AudioSourceManagerLink; it
        // has no lifetime, so it outlives the one-shot.
        var loop = AudioManager.AttachSoundEffect("SFX_BoomBlastLoop", Vector3.zero, holder.transform);
        Assert.Same(holder.transform, loop.transform.parent);
        Assert.True(loop.loop);
        Assert.NotNull(loop.GetComponent<AudioSourceManagerLink>());
        // With a 0.3 s delay, nothing named ClickPromptSFX exists after two frames, and it must
        // appear within Frames(0.4) as a 2D sound.
        AudioManager.PlayDelayedSoundEffect("ClickPromptSFX", Vector3.zero, 0.3f, false);
        // The continuous source plays right away and must stop within Frames(0.6), just over the
        // 0.5 passed here.
        var continuous = AudioManager.PlayContinuous("SFX_BigBoomLoop", Vector3.zero, 0.5f);
        Assert.True(continuous.audioSource.isPlaying);
        Play.Frames(2);
        Assert.Null(Find("ClickPromptSFX"));
        Assert.True(Play.Until(() => Find("ClickPromptSFX"), Frames(0.4f)));
        Assert.Equal(0f, Find("ClickPromptSFX").GetComponent<AudioSource>().spatialBlend);
        Assert.True(Play.Until(() => !continuous.audioSource.isPlaying, Frames(0.6f)));
        Assert.True(Play.Until(() => !boom, Frames(3.2f)), "the sound outlived its lifetime");
        Assert.True(loop, "an attached loop has no lifetime");
        Object.Destroy(holder);
    }

    [Fact] // J84
    public void MuteAudioMutesMusicAndSfxAndIsKept()
    {
        // Created before muting, so the test can see an existing source being disabled and then
        // enabled again.
        var attached = AudioManager.AttachSoundEffect("SFX_Vehicle_IdleB3", Vector3.zero, null);
        try
        {
            // Setting the flag mutes the main and ambient sources, disables attached sources and
            // makes PlaySoundEffect return null.
            SaveData.MuteAudio = true;
            Assert.True(Find("Main Audio Source").GetComponent<AudioSource>().mute);
            Assert.True(Find("Ambient Audio Source").GetComponent<AudioSource>().mute);
            Assert.False(attached.enabled);
            Assert.Null(AudioManager.PlaySoundEffect("SFX_BigBoomBoom", Vector3.zero, false));
            // Reloading PlayerPrefs before reading the flag shows that the setting is stored and
            // not only held in memory.
            PlayerPrefs.Reload();
            Assert.True(SaveData.MuteAudio);
            SaveData.MuteAudio = false;
            Assert.False(Find("Main Audio Source").GetComponent<AudioSource>().mute);
            Assert.True(attached.enabled && attached.isPlaying);
        }
        finally { SaveData.MuteAudio = false; Object.Destroy(attached.gameObject); }
    }

    [Fact] // J85
    public void MusicTracksStackAndPop()
    {
        var main = Find("Main Audio Source").GetComponent<AudioSource>();
        // An unknown track name gives handle 0 and changes nothing.
        Assert.Equal(0u, AudioManager.PushTrackWithLookup("main", "NoSuchTrack"));
        // The lookup resolves to a clip starting with lbf_chasetheme; its full name is kept so it
        // can be compared after the pop.
        uint chase = AudioManager.PushTrackWithLookup("main", "Chase");
        string chaseClip = main.clip.name;
        Assert.StartsWith("lbf_chasetheme", chaseClip);
        // PushTrack takes a resource path and puts that track on top of the "main" channel as a
        // looping track.
        uint menu = AudioManager.PushTrack("main", "Audio/lbf_menumusic");
        Assert.Equal("lbf_menumusic", main.clip.name);
        Assert.True(main.isPlaying && main.loop);
        // Popping by handle brings back the track below it; popping the last one leaves the main
        // source stopped.
        AudioManager.PopTrack("main", menu);
        Assert.Equal(chaseClip, main.clip.name);
        AudioManager.PopTrack("main", chase);
        Assert.False(main.isPlaying);
    }

    /// <summary>
    /// Looks up the local player's palette item under Multiplayer_Player_ followed by ColorMod_Int
    /// and returns its colour, which is the tint the rampage trail must carry.
    /// </summary>
    static Color RampageTint()
    {
        var key = new ObjectKey();
        Tools_Shared.ToKey(ref key, "Multiplayer_Player_" + Player.Local.ColorMod_Int);
        Assert.True(ItemCatalog.Catalog<Rampage_PalletItem>.GetInstance("RPI").GetItem(ref key, out var item));
        return (Color)item.Color;
    }

    [Fact] // J86
    public void RampageSwitchesThePlayersTrailsWithItsTintAndDeathParticlesTakeItsColours()
    {
        // Passing true lets GetComponentInChildren find an EffectsController on an inactive child.
        var model = Player.Local.transform.GetComponentInChildren<EffectsController>(true);
        var rampage = model.transform.Find("RampageTrail").GetComponent<TrailRenderer>();
        var trail = model.transform.Find("Trail").GetComponent<TrailRenderer>();
        // ScaleChange(2, true) turns on the tinted rampage trail and doubles the normal trail's
        // width; ScaleChange(1, false) undoes both.
        Player.Local.ScaleChange(2f, true);
        Assert.True(rampage.enabled);
        Assert.Equal(RampageTint(), rampage.colorGradient.colorKeys[0].color);
        Assert.Equal(2f, trail.widthMultiplier);
        Player.Local.ScaleChange(1f, false);
        Assert.False(rampage.enabled);
        Assert.Equal(1f, trail.widthMultiplier);

        var colours = new ComplexMeshColor.ColorDict(null);
        colours.kvList.Add(new ComplexMeshColor.ColorDict.KeyValue { key = Color.red });
        colours.kvList.Add(new ComplexMeshColor.ColorDict.KeyValue { key = Color.blue });
        var death = AssetCatalog.Instantiate("Player_Death", Vector3.zero);
        Rampage_Tools.SetPropertiesOn(death, "OnDeath", new EasyDictionary().Add("PlayerColors", colours));
        // Ordering by the blue channel makes the check independent of which child got which
        // colour: it only requires that red and blue are both used.
        var picked = new[] { "Chunks", "Sparks" }.Select(n => death.transform.Find(n).GetComponent<ParticleSystem>().main.startColor.colorMax).ToList();
        Assert.Equal(new[] { Color.red, Color.blue }, picked.OrderBy(c => c.b).ToArray());
        var charge = AssetCatalog.Instantiate("BoomBlastCharge_Purple", Vector3.zero);
        // Passing "Center" with Delay 0.4 must set the particle system's constant start delay.
        Rampage_Tools.SetPropertiesOn(charge, "Center", new EasyDictionary().Add("Delay", 0.4f));
        Assert.Equal(0.4f, charge.GetComponent<ParticleSystem>().main.startDelay.constant);
        Object.Destroy(charge);
    }

    [Fact]
    public void SharedTrailCountsKeepATrailOnUntilItsLastUserLetsGo()
    {
        var fx = Player.Local.transform.GetComponentInChildren<EffectsController>(true);
        var ability = fx.transform.Find("AbilityTrail").GetComponent<TrailRenderer>();
        var boom = fx.transform.Find("BoomblastTrail").GetComponent<TrailRenderer>();
        // Both abilities share the ability trail, which stays on while either of them still holds
        // it and goes off only after both have let go.
        fx.ToggleAbility("SpeedBoost", true);
        fx.ToggleAbility("CoinMagnet", true);
        fx.ToggleAbility("SpeedBoost", false);
        Assert.True(ability.enabled);
        fx.ToggleAbility("CoinMagnet", false);
        Assert.False(ability.enabled);
        fx.ToggleBoomblastTrail(true);
        // Turning the trail off with a delay of 0.3 keeps it on right away and switches it off
        // within Frames(0.4).
        fx.ToggleBoomblastTrail(false, 0.3f);
        Assert.True(boom.enabled);
        Assert.True(Play.Until(() => !boom.enabled, Frames(0.4f)));
    }

    [Fact] // J7
    public void SafeAreaInsetsTheCanvasOnAnIPhoneXScreen()
    {
        var canvas = CanvasController.self.GetComponent<RectTransform>();
        var fix = canvas.GetComponent<iPhoneXFix>();
        var scaler = canvas.GetComponent<CanvasScaler>();
        // The original offsets are kept so the finally block can put the canvas back for later
        // tests.
        Vector2 min = canvas.offsetMin, max = canvas.offsetMax;
        try
        {
            Application.platform = RuntimePlatform.IPhonePlayer;
            Screen.width = 2436; Screen.height = 1125;
            // Toggling enabled makes the component apply the new platform and screen size at once,
            // without waiting for a frame.
            fix.enabled = false; fix.enabled = true;
            // Landscape insets are 75 on the left and right, 20 at the bottom and 0 at the top.
            Assert.Equal(new Vector2(75, 20), canvas.offsetMin);
            Assert.Equal(new Vector2(-75, 0), canvas.offsetMax);
            Assert.Equal(0.726f, scaler.matchWidthOrHeight);
            // The change to portrait is picked up within one frame: the insets become 10 at the
            // sides, 20 at the bottom and 45 at the top, and the scaler matches width fully.
            Screen.width = 1125; Screen.height = 2436;
            Input.deviceOrientation = DeviceOrientation.Portrait;
            Play.Frames(1);
            Assert.Equal(new Vector2(10, 20), canvas.offsetMin);
            Assert.Equal(new Vector2(-10, -45), canvas.offsetMax);
            Assert.Equal(0f, scaler.matchWidthOrHeight);
        }
        finally
        {
            // Runs a frame in the restored Android setup before resetting the offsets, so the
            // component's reaction cannot overwrite them.
            Application.platform = RuntimePlatform.Android;
            Screen.width = 1920; Screen.height = 1080;
            Input.deviceOrientation = DeviceOrientation.Unknown;
            Play.Frames(1);
            canvas.offsetMin = min;
            canvas.offsetMax = max;
        }
    }
}
