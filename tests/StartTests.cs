/*
 * xUnit tests that run Host.Load and then check what plugin start-up left behind: the enemy and
 * bestiary entry, network prefabs, Harmony patch count, input bindings, the written config file,
 * and the refusal of a second load that lacks a dependency. Each test calls Host.Load first, so
 * every assertion reads state from that call.
 */
using System.IO;
using System.Linq;
using BaldiPlus;
using BepInEx.Bootstrap;
using Dawn;
using HarmonyLib;
using LethalCompanyInputUtils;
using Unity.Netcode;
using Xunit;

public class StartTests
{
    [Fact]
    public void AwakeDefinesTheEnemyRegistersItsPrefabsAndAppliesThePatches()
    {
        Host.Load();
        DawnEnemyInfo baldi = DawnLib.Enemies.Single(e => e.Key == BaldiPlusKeys.BaldiEnemy);
        Assert.Equal(7, baldi.InsideWeight);
        Assert.Equal("Baldi", baldi.EnemyType.enemyName);
        Assert.Equal(ExtraData.baldiBestiary, baldi.BestiaryNode.displayText);
        Assert.Equal("BestiaryBaldi", baldi.BestiaryNode.displayVideo.name);
        Assert.Equal("BAL_Terminal", baldi.BestiaryNode.playClip.name);
        Assert.Equal("Baldi", baldi.NameKeyword);
        // Assert.Equal compares sequences in order, so the notebook prefab must be registered
        // before the enemy prefab, and no other network prefab may exist.
        Assert.Equal(new[] { "NotebookPickup", "BaldiPlusEnemy" }, NetworkManager.Singleton.NetworkPrefabs.Select(p => p.name));
        Assert.Equal("CompanyCreditsPopup", BaldiPlus.BaldiPlus.creditsCounterPrefab.name);
        Assert.Equal(21, BaldiPlus.BaldiPlus.Harmony.GetPatchedMethods().Count());

        Assert.Equal("Notebook - Exit", InputUtilsCompat.input_nb_exit.name);
        Assert.Equal("<Keyboard>/q", InputUtilsCompat.input_nb_exit.bindings[0].effectivePath);
        Assert.Equal("<Keyboard>/enter", InputUtilsCompat.input_nb_enter.bindings[0].effectivePath);
        Assert.Equal("<Keyboard>/c", InputUtilsCompat.input_nb_clear.bindings[0].effectivePath);
    }

    [Fact]
    public void ConfigFileHoldsEveryEntryAndKeepsTheEditedValue()
    {
        Host.Load();
        string[] lines = File.ReadAllLines(Host.ConfigFile);
        // Twelve lines containing " = " means twelve config entries, grouped under four section
        // headers counted by their leading bracket.
        Assert.Equal(12, lines.Count(l => l.Contains(" = ")));
        Assert.Equal(4, lines.Count(l => l.StartsWith("[")));
        Assert.Contains("Baldi Spawn Weight = 7", lines);
        Assert.Contains("## Global spawn weight for the Baldi enemy.", lines);
        Assert.Contains("Anger per Minute = 1.2", lines);
        Assert.Equal(1.2f, BaldiPlus.BaldiPlus.PluginConfig.angerPerMinute.Value);
    }

    [Fact]
    public void WithoutInputUtilsBaldiPlusIsNotLoaded()
    {
        Host.Load();
        BaldiPlus.BaldiPlus loaded = BaldiPlus.BaldiPlus.Instance;
        // This load lists only DawnLibPlugin and the plugin, without the input library, so
        // Chainloader must reject it; the Assert.Same below shows the first instance was kept.
        string log = Host.Log(() => Chainloader.LoadPlugins(new[] { typeof(DawnLibPlugin), typeof(BaldiPlus.BaldiPlus) }));
        Assert.Contains("Could not load [BaldiPlus 1.0.0] because it has missing dependencies: com.rune580.LethalCompanyInputUtils", log);
        Assert.Same(loaded, BaldiPlus.BaldiPlus.Instance);
    }
}
