/*
 * Checks start-up: the constructor boots the game to the Loading screen before each test, and the
 * tests then check the imported catalogs and localization, the worker loop behind Cor_Handle, the
 * six plugins and their state, and that save data survive a reload from PlayerPrefs.json in the
 * data folder.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class BootTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from a fresh boot to
    /// Loading.
    /// </summary>
    public BootTests() => Play.BootToLoading();

    [Fact] // J1
    public void SplashImportsTheCatalogsAndLocalizationThenOpensLoading()
    {
        Assert.Equal(new[] { "Loading(Clone)" }, Play.StackAtLoading);
        Assert.NotEmpty(ItemCatalog.Catalog<Rubble_Item>.GetInstance("Rubble").Data);
        Assert.NotEmpty(ItemCatalog.Catalog<Rampage_PalletItem>.GetInstance("RPI").Data);
        Assert.NotEmpty(ItemCatalog.Catalog<AudioItem>.GetInstance("Audio").Data);
        Assert.NotEmpty(ItemCatalog.Catalog<ShardHandle.Definition>.GetInstance("Shards").Data);
        Assert.Equal("English", Localization.Manager.Language);
        // A known key must not come back as "***", which is what an unknown key returns, as the
        // next line shows.
        Assert.NotEqual("***", Localization.Manager.Get("Vocab_Version"));
        Assert.Equal("***", Localization.Manager.Get("No_Such_Key"));
    }

    [Fact] // J4
    public void WorkerThreadsAnswerTheCorLoopWait()
    {
        Assert.Single(Object.FindObjectsOfType<ThreadManager>());
        IEnumerator wait = Cor_Handle.WaitForCorLoop();
        int frames = 0;
        while (wait.MoveNext() && frames++ < 300) Host.Frame();
        Assert.True(frames < 300, "Cor_Handle's worker never finished a loop");
    }

    [Fact] // J70
    public void PluginManagerCreatesAndInitialisesTheSixPlugins()
    {
        var plugins = PM.GetAll<IPluginInitalize>();
        // The names are compared in order, so both the set and the creation order of the plugins
        // are checked.
        Assert.Equal(new[] { "SelrolinAnalytics", "LanraLio", "Facebook_Ramp", "Unity_IAP", "PlayGames", "IronSource_Rampage" },
            plugins.Select(p => p.GetType().Name));
        // PlayGames is left out of the Initalized check; it is checked by LoggedIn instead.
        Assert.All(plugins.Where(p => !(p is PlayGames)), p => Assert.Equal(InitalizeState.Initalized, p.InitalizeState));
        Assert.True(PM.Get<PlayGames>().LoggedIn);
        Assert.NotNull(PM.Get<IServiceAds>());
        Assert.NotNull(PM.Get<IStore>());
    }

    [Fact] // J63
    public void SaveDataKeepsPlayerPrefsInTheDataFolder()
    {
        int before = SaveData.Coins;
        SaveData.Coins = 321;
        SaveData.Save();
        // Reload re-reads the prefs, so the next assert sees the saved value and not only the one
        // held in memory.
        PlayerPrefs.Reload();
        Assert.Equal(321, SaveData.Coins);
        Assert.Contains("\"Coins\":321", File.ReadAllText(Path.Combine(Play.DataFolder, "PlayerPrefs.json")));
        SaveData.Coins = before; // the main menu's coin text is checked elsewhere
    }
}
