// Stand-in for DawnLib, the content library: enemies defined by key with their inside spawn weight,
// bestiary node and name keyword, kept in a registry that the stand-in round spawns from, and
// network prefabs handed to the NetworkManager.
using System;
using System.Collections.Generic;
using BepInEx;
using Unity.Netcode;
using UnityEngine;

namespace Dawn
{
    [BepInPlugin("com.github.teamxiaolan.dawnlib", "DawnLib", "0.0.0")]
    public class DawnLibPlugin : BaseUnityPlugin
    {
        internal static BepInEx.Logging.ManualLogSource Log;
        private void Awake() => Log = Logger;
    }

    public class NamespacedKey
    {
        public string Namespace { get; protected set; }
        public string Key { get; protected set; }
        public override string ToString() => $"{Namespace}:{Key}";
    }

    public class NamespacedKey<T> : NamespacedKey
    {
        public static NamespacedKey<T> From(string @namespace, string key) => new NamespacedKey<T> { Namespace = @namespace, Key = key };
    }

    public class DawnEnemyInfo
    {
        public NamespacedKey<DawnEnemyInfo> Key { get; internal set; }
        public EnemyType EnemyType { get; internal set; }
        /// <summary>Null when the enemy does not spawn inside.</summary>
        public int? InsideWeight { get; internal set; }
        public TerminalNode BestiaryNode { get; internal set; }
        public string NameKeyword { get; internal set; }
    }

    public class WeightsBuilder
    {
        internal int weight;
        public WeightsBuilder SetGlobalWeight(int weight) { this.weight = weight; return this; }
    }

    public class InsideBuilder
    {
        internal readonly WeightsBuilder weights = new WeightsBuilder();
        public InsideBuilder SetWeights(Action<WeightsBuilder> callback) { callback(weights); return this; }
    }

    public class EnemyInfoBuilder
    {
        internal readonly DawnEnemyInfo info = new DawnEnemyInfo();

        public EnemyInfoBuilder DefineInside(Action<InsideBuilder> callback)
        {
            var inside = new InsideBuilder();
            callback(inside);
            info.InsideWeight = inside.weights.weight;
            return this;
        }

        public EnemyInfoBuilder CreateBestiaryNode(string text)
        {
            info.BestiaryNode = new TerminalNode { displayText = text };
            return this;
        }

        public EnemyInfoBuilder CreateNameKeyword(string word)
        {
            info.NameKeyword = word;
            return this;
        }
    }

    public static class DawnLib
    {
        public static readonly List<DawnEnemyInfo> Enemies = new List<DawnEnemyInfo>();

        public static DawnEnemyInfo DefineEnemy(NamespacedKey<DawnEnemyInfo> key, EnemyType enemyType, Action<EnemyInfoBuilder> callback)
        {
            var builder = new EnemyInfoBuilder();
            callback(builder);
            builder.info.Key = key;
            builder.info.EnemyType = enemyType;
            Enemies.Add(builder.info);
            DawnLibPlugin.Log.LogInfo($"Defined enemy {key} ({enemyType.enemyName}), inside weight {builder.info.InsideWeight}");
            return builder.info;
        }

        public static void RegisterNetworkPrefab(GameObject prefab) => NetworkManager.Singleton.AddNetworkPrefab(prefab);
    }
}
