/*
 * Lets Baldi enemies hear noises. A static table maps each noise kind to a priority, hearing
 * range, quote chance and log label. ActivateNoise looks up that entry, finds every Baldi in the
 * scene, and sends the noise with its origin and optional player to each Baldi in range through
 * HearNoiseRpc. Player speech is also throttled per Baldi by a debounce value.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using static BaldiPlus.BaldiHearing;

namespace BaldiPlus {
public class NoiseData {
    public float priority;
    public float range;
    public float quoteChance;
    public string noiseType;

    /// <summary>
    /// Only priority is required, so a noise built with just a priority has an unbounded-looking
    /// range of 9999 and a 2% quote chance.
    /// </summary>
    public NoiseData(float priority, string noiseType = "Unknown", float range = 9999, float quoteChance = 0.02f) {
        this.priority = priority;
        this.range = range;
        this.quoteChance = quoteChance;
        this.noiseType = noiseType;
    }
}
public class BaldiHearing : NetworkBehaviour {
    public enum NoiseType {
        Door, ItemDrop, PlayerSpeak, NoisemakerProp, BadMath
    }

    /// <summary>
    /// All five NoiseType values have an entry here, which the lookup in ActivateNoise depends on.
    /// Bad Math's range of 500 is enough for any distance.
    /// </summary>
    public static Dictionary<NoiseType, NoiseData> noiseData = new Dictionary<NoiseType, NoiseData> {
        { NoiseType.Door, new NoiseData(
            priority: 1,
            noiseType: "Door Open/Close",
            range: 150, // in meters
            quoteChance: .02f //  .02f = 2%,  where 1f = 100%
            ) },
        { NoiseType.ItemDrop, new NoiseData(
            priority: 1.2f,
            noiseType: "Item Dropped",
            range: 35,
            quoteChance: .15f
            ) },
        { NoiseType.PlayerSpeak, new NoiseData(
            priority: 3f,
            noiseType: "Player Speak",
            range: 50,
            quoteChance: .06f
            ) },
        { NoiseType.NoisemakerProp, new NoiseData(
            priority: 3f,
            noiseType: "Noisemaker Prop",
            range: 60,
            quoteChance: .2f
            ) },
        { NoiseType.BadMath, new NoiseData(
            priority: 50f,
            noiseType: "Bad Math",
            range: 500,
            quoteChance: -1f
            ) }
    };

    public static void ActivateNoise(Vector3 origin, NoiseType noise, PlayerControllerB player = null) {
        // The dictionary indexer throws if a noise kind has no entry in the table.
        NoiseData nData = noiseData[noise];

        foreach (BaldiEnemyAI baldi in UnityEngine.Object.FindObjectsOfType<BaldiEnemyAI>())
        {
            // Compares squared distances to avoid a square root. For example, with a range of 50
            // the limit is 2500, so a Baldi 40 m away (1600) hears the noise. Ranges over 5000
            // skip the check entirely.
            if (nData.range>5000 || (baldi.transform.position-origin).sqrMagnitude < System.Math.Pow(nData.range, 2)
            ) {

                if (noise == NoiseType.PlayerSpeak)
                {
                    // While the debounce is positive this Baldi ignores speech. The cooldown is
                    // only restarted when speech is actually heard.
                    if (baldi.speakHearDebounce > 0)
                    {
                        continue;
                    }
                    baldi.UpdateVoiceHearCooldownRpc();
                }
                BaldiPlus.Logger.LogDebug("Baldi heard noise of type: "+nData.noiseType);
                baldi.HearNoiseRpc(origin, noise, player);
            } 
        }
    }
}
}
