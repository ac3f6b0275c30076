/*
 * Declares the mod's adjustable settings and binds each one to a BepInEx config file with a
 * section, key, default and description. The constructor takes the ConfigFile and fills every
 * readonly entry, so an instance is only usable once construction has finished. Other code then
 * reads the current settings through each entry's Value. Settings are grouped into general,
 * client, Baldi anger and notebook sections.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BaldiPlus {
    /// <summary>
    /// Holds one ConfigEntry per setting. The fields are readonly, so they are assigned only in the
    /// constructor, and the same entry objects are kept for the lifetime of the instance.
    /// </summary>
    internal class BaldiConfig {
        public readonly ConfigEntry<int> baldiSpawnWeight;
        public readonly ConfigEntry<float> startingAnger;
        public readonly ConfigEntry<float> angerPerMinute;
        /// <summary>
        /// Time per counted number: with the default of 2, the ten counts take 2 × 10 = 20 before
        /// "ready or not", as the entry's description states.
        /// </summary>
        public readonly ConfigEntry<float> countingInterval;
        public readonly ConfigEntry<float> completedNotebookBonus;
        public readonly ConfigEntry<float> failedNotebookPenalty;
        public readonly ConfigEntry<float> angerReductionOnKill;
        public readonly ConfigEntry<bool> disableRegenNotebook;
        public readonly ConfigEntry<bool> restoreStaminaNotebook;
        public readonly ConfigEntry<int> notebookCreditBonus;
        public readonly ConfigEntry<float> jumpscareVolume;
        public readonly ConfigEntry<float> yctpSensitivity;

        public BaldiConfig(ConfigFile cfg) {
            // Saving is suspended while binding so the twelve Bind calls below do not each write
            // the config file; it is written once at the end, then saving is turned back on.
            cfg.SaveOnConfigSet = false;

            // Bind treats the section and key pair as the setting's identity. If the file already
            // holds a value for that pair, the stored value is loaded instead of the default, so
            // changing a default here leaves existing files unchanged, and renaming a key leaves
            // the old value behind.
            baldiSpawnWeight = cfg.Bind(
                "General",
                "Baldi Spawn Weight",
                15,
                $"Global spawn weight for the Baldi enemy."
            );
            // The two "General - Client" entries share one section, which keeps the jumpscare
            // volume and cursor sensitivity apart from the gameplay settings in the file.
            jumpscareVolume = cfg.Bind(
                "General - Client",
                "Jumpscare Volume",
                1.0f,
                $"Volume of the jumpscare sound when killed by Baldi."
            );
            yctpSensitivity = cfg.Bind(
                "General - Client",
                "YCTP Cursor Sensitivity",
                1.0f,
                $"Sensitivity of the cursor when completing math problems on the YouCanThinkPad™"
            );
            startingAnger = cfg.Bind(
                "Mechanics - Baldi",
                "Starting Anger",
                1f,
                $"The anger level that Baldi starts at upon beginning Hide & Seek."
            );
            angerPerMinute = cfg.Bind(
                "Mechanics - Baldi",
                "Anger per Minute",
                1.2f,
                $"The speed at which Baldi's anger increases over time (additive), measured per minute."
            );
            countingInterval = cfg.Bind(
                "Mechanics - Baldi",
                "Counting Interval",
                2f,
                $"The time it takes for Baldi to count down per number."
                + $"(multiply by 10 for the total countdown sequence length excluding \"ready or not\")"
            );

            // All three anger amounts below have positive defaults; only their descriptions say
            // whether anger goes down or up.
            completedNotebookBonus = cfg.Bind(
                "Mechanics - Notebook",
                "Completed Notebook Bonus",
                1f,
                $"The amount that Baldi's anger is decreased when successfully completing a notebook."
            );
            failedNotebookPenalty = cfg.Bind(
                "Mechanics - Notebook",
                "Failed Notebook Penalty",
                1.2f,
                $"The amount that Baldi's anger is increased when failing a notebook."
            );
            angerReductionOnKill = cfg.Bind(
                "Mechanics - Notebook",
                "Anger Reduction on Kill",
                1.5f,
                $"The amount that Baldi's anger is decreased upon killing a player."
            );
            // Both stamina switches default to true, so each behavior stays on unless the file
            // sets it to false.
            disableRegenNotebook = cfg.Bind(
                "Mechanics - Notebook",
                "Disable Stamina Regen during Notebook",
                true,
                $"Disable stamina regeneration while having a notebook opened."
            );
            restoreStaminaNotebook = cfg.Bind(
                "Mechanics - Notebook",
                "Restore Stamina upon Notebook Completion",
                true,
                $"Fully restore a player's stamina meter when successfully completing a notebook."
            );
            notebookCreditBonus = cfg.Bind(
                "Mechanics - Notebook",
                "Notebook Credit Bonus",
                25,
                $"The amount of bonus credits awarded when successfully completing a notebook.\n(Doesn't contribute to the quota)\n(Set to 0 to disable the credit bonus)"
            );

            // Written once after every entry is bound, then saving is turned back on so later
            // changes to any entry are written to disk as usual. If a Bind call above throws,
            // these lines are never reached and saving stays off.
            cfg.Save();
            cfg.SaveOnConfigSet = true;
        }
    }
}
