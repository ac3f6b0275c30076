/*
 * Plugin entry point. Awake loads the asset bundle, builds the config, registers the Baldi enemy
 * with its spawn weight and bestiary entry, registers the network prefabs, and then applies the
 * Harmony patches. The order matters: the config must exist before its spawn weight is read, and
 * Assets must be loaded before any LoadAsset call. It also offers a lookup from a network client
 * id to a player script.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dawn;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;


namespace BaldiPlus;

public static class BaldiPlusKeys {
    /// <summary>
    /// Key under which the enemy is defined, and through which its registered info is identified.
    /// </summary>
    public static readonly NamespacedKey<DawnEnemyInfo> BaldiEnemy = NamespacedKey<DawnEnemyInfo>.From("mitarel_baldiplus", "baldi");
}
[BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
[BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.rune580.LethalCompanyInputUtils", BepInDependency.DependencyFlags.HardDependency)]
public class BaldiPlus : BaseUnityPlugin {
    public static BaldiPlus Instance { get; private set; } = null;
    internal new static ManualLogSource Logger { get; private set; } = null;
    public static AssetBundle Assets { get; private set; } = null;
    public static string BaseAssetPath { get; private set; } = "Assets/Projects/BaldiPlus/";
    public static string AssemblyLocation { get; private set; } = null;

    public static GameObject creditsCounterPrefab;

    internal static BaldiConfig PluginConfig { get; private set; } = null;

    internal static Harmony Harmony { get; set; }

    void Awake() {
        Logger = base.Logger;
        Instance = this;
        // Creating this here is what makes BaldiInput.Instance usable by the InputUtilsCompat
        // accessors.
        BaldiInput.Instance = new BaldiInput();

        AssemblyLocation = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        Assets = AssetBundle.LoadFromFile(System.IO.Path.Combine(AssemblyLocation, "mitarel_baldiplus_assets"));

        PluginConfig = new BaldiConfig(Config);

        EnemyType enemy = Assets.LoadAsset<EnemyType>($"{BaseAssetPath}BaldiPlus.asset");
        DawnEnemyInfo enemyInfo = DawnLib.DefineEnemy(
            key: BaldiPlusKeys.BaldiEnemy,
            enemyType: enemy,
            builder => builder.DefineInside(locBuilder => locBuilder.SetWeights(
                weights => weights.SetGlobalWeight(PluginConfig.baldiSpawnWeight.Value))).CreateBestiaryNode(ExtraData.baldiBestiary).CreateNameKeyword("Baldi"));

        DawnLib.RegisterNetworkPrefab(Assets.LoadAsset<GameObject>($"{BaseAssetPath}NotebookPickup/NotebookPickup.prefab"));
        DawnLib.RegisterNetworkPrefab(Assets.LoadAsset<GameObject>($"{BaseAssetPath}BaldiEnemyAssets/BaldiPlusEnemy.prefab"));

        TerminalNode bestiaryNode = enemyInfo.BestiaryNode;
        // The video and sound are only attached when a bestiary node was created.
        if (bestiaryNode != null) {
            bestiaryNode.displayVideo = Assets.LoadAsset<UnityEngine.Video.VideoClip>($"{BaseAssetPath}BaldiEnemyAssets/BestiaryBaldi.mp4");
            bestiaryNode.loadImageSlowly = true;
            bestiaryNode.playClip = Assets.LoadAsset<AudioClip>($"{BaseAssetPath}BaldiEnemyAssets/Audio/BAL_Terminal.wav");
        }

        //credits
        creditsCounterPrefab = Assets.LoadAsset<GameObject>($"{BaseAssetPath}UIAssets/CompanyCreditsPopup.prefab");

        Patch();

        Logger.LogInfo($"{MyPluginInfo.PLUGIN_GUID} v{MyPluginInfo.PLUGIN_VERSION} has loaded!");
    }

    internal static void Patch() {
        // Reuses the existing Harmony instance on repeated calls, so patching twice does not
        // create a second id.
        Harmony ??= new Harmony(MyPluginInfo.PLUGIN_GUID);

        Logger.LogDebug("Patching...");

        Harmony.PatchAll();

        Logger.LogDebug("Finished patching!");
    }

    internal static void Unpatch() {
        Logger.LogDebug("Unpatching...");

        // Removes only patches made under this plugin's id. It does nothing if Patch never ran.
        Harmony?.UnpatchAll(Harmony.Id);

        Logger.LogDebug("Finished unpatching!");
    }

    /// <summary>
    /// Returns null before a round object exists or when the id is not in ClientPlayerList.
    /// Otherwise the mapped value indexes allPlayerScripts.
    /// </summary>
    public static PlayerControllerB GetPlayerByClientID(ulong clientID) {
        if (StartOfRound.Instance == null) {
            return null;
        }
        
        int playerObjIndex = -1;
        if (StartOfRound.Instance.ClientPlayerList.ContainsKey(clientID))
            playerObjIndex = StartOfRound.Instance.ClientPlayerList[clientID];
        else
            return null;

        return StartOfRound.Instance.allPlayerScripts[playerObjIndex];
    }

}
