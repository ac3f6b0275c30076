/*
 * Harmony patches that tie the notebook minigame and the kill animation into the game's own
 * player, HUD, door, item, voice and noisemaker code. While NotebookMinigame.inMinigame or
 * BaldiEnemyAI.inKillAnimClient is set, most prefixes return false, and Harmony then skips the
 * original input handler, so the player cannot move, look, interact, jump, crouch, drop, emote or
 * scan. A prefix and postfix pair on LateUpdate undoes stamina regeneration during the minigame.
 * Postfixes on doors, item drops, voice chat and noisemakers pass a position and a NoiseType to
 * BaldiHearing.ActivateNoise. A postfix on HUDManager.Start sets the terminal reference for
 * CreditCounter and adds the credit counter to the HUD.
 */
using System;
using System.Runtime.CompilerServices;
using BaldiPlus.UI;
using GameNetcodeStuff;
using HarmonyLib;
using LethalCompanyInputUtils.Api;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BaldiPlus.Patches
{
    /// <summary>
    /// The prefix and postfix share one value through __state: Harmony hands whatever the prefix
    /// stores to the postfix of the same LateUpdate call.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB))]
    public class DisableSprintRegenPatch
    {
        [HarmonyPatch("LateUpdate")]
        [HarmonyPrefix]
        public static void StoreUnmodifiedStaminaValue(
            PlayerControllerB __instance,
            ref float __state
        )
        {
            // Records the stamina before LateUpdate runs, so the postfix can tell whether
            // LateUpdate raised it.
            __state = __instance.sprintMeter;
        }

        [HarmonyPatch("LateUpdate")]
        [HarmonyPostfix]
        public static void CancelStaminaRegen(PlayerControllerB __instance, float __state)
        {
            // Only an increase is undone, so stamina still drains while the minigame is open.
            // Example: 0.40 before and 0.45 after is set back to 0.40, while 0.40 before and 0.35
            // after is kept.
            if (NotebookMinigame.disableStaminaRegen && NotebookMinigame.inMinigame && __state < __instance.sprintMeter)
            {
                __instance.sprintMeter = __state;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB))]
    public class InputOverridePatches
    {
        /// <summary>
        /// Returns true when neither the notebook minigame nor the kill animation is active. A
        /// prefix that returns this value lets the original method run only in that case.
        /// </summary>
        private static bool GenericMinigameCheck()
        {
            if (NotebookMinigame.inMinigame)
            {
                return false;
            }
            else if (BaldiEnemyAI.inKillAnimClient)
            {
                return false;
            }
            return true;
        }

        [HarmonyPatch("Update")]
        [HarmonyPrefix]
        // Cancels Movement
        private static void CancelMovement()
        {
            if (GenericMinigameCheck() == false)
            {
                // This prefix returns nothing, so Update always runs. Resetting the Move action
                // instead cancels whatever movement input is in progress for that frame.
                InputSystem.actions.FindAction("Move").Reset();
            }
        }

        [HarmonyPatch("Interact_performed")]
        [HarmonyPrefix]
        // Cancels Interactions
        private static bool CancelInteractionA()
        {
            return GenericMinigameCheck();
        }

        [HarmonyPatch("ItemSecondaryUse_performed")]
        [HarmonyPrefix]
        // Cancels Interactions
        private static bool CancelInteractionB()
        {
            return GenericMinigameCheck();
        }

        [HarmonyPatch("ItemTertiaryUse_performed")]
        [HarmonyPrefix]
        // Cancels Interactions
        private static bool CancelInteractionC()
        {
            return GenericMinigameCheck();
        }

        [HarmonyPatch("ActivateItem_performed")]
        [HarmonyPrefix]
        // Cancels Interactions
        private static bool CancelInteractionD()
        {
            return GenericMinigameCheck();
        }

        [HarmonyPatch("ActivateItem_canceled")]
        [HarmonyPrefix]
        // Cancels Interactions
        private static bool CancelInteractionE()
        {
            return GenericMinigameCheck();
        }

        [HarmonyPatch("InspectItem_performed")]
        [HarmonyPrefix]
        // Cancels Interactions
        private static bool CancelInteractionF()
        {
            return GenericMinigameCheck();
        }

        [HarmonyPatch("ClickHoldInteraction")]
        [HarmonyPrefix]
        // Cancels Interactions
        private static bool CancelInteractionG(PlayerControllerB __instance)
        {
            // Only the minigame is checked here, not the kill animation. Any hold already in
            // progress is stopped before the original is skipped, so it does not stay half done.
            if (NotebookMinigame.inMinigame)
            {
                __instance.StopHoldInteractionOnTrigger();
                return false;
            }

            return true;
        }

        [HarmonyPatch("PlayerLookInput")]
        [HarmonyPrefix]
        // Cancels Camera Movement
        private static bool CancelCameraMovement()
        {
            return GenericMinigameCheck();
        }

        [HarmonyPatch("Discard_performed")]
        [HarmonyPrefix]
        // Cancels Drop item input
        private static bool CancelDropInput()
        {
            return GenericMinigameCheck();
        }

        [HarmonyPatch("Jump_performed")]
        [HarmonyPrefix]
        // Cancels Jump input
        private static bool CancelJump()
        {
            return GenericMinigameCheck();
        }

        [HarmonyPatch("Crouch_performed")]
        [HarmonyPrefix]
        // Cancels Crouch input
        private static bool CancelCrouch()
        {
            return GenericMinigameCheck();
        }

        [HarmonyPatch("PerformEmote")]
        [HarmonyPrefix]
        // Cancels Emotes
        private static bool CancelEmote()
        {
            return GenericMinigameCheck();
        }

        [HarmonyPatch("AllowPlayerDeath")]
        [HarmonyPrefix]
        // Prevent player death if touched by baldi
        private static bool CancelPrematureDeath(ref bool __result)
        {
            // Setting __result to false and skipping the original makes AllowPlayerDeath report
            // that the player cannot die while the kill animation plays.
            if (BaldiEnemyAI.inKillAnimClient)
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(HUDManager))]
    public static class HUDPatches
    {
        [HarmonyPatch("CanPlayerScan")]
        [HarmonyPrefix]
        private static bool CancelScan()
        {
            // Scanning is blocked only during the notebook minigame.
            if (NotebookMinigame.inMinigame)
            {
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(DoorLock))]
    public class NoisePatches_Door
    {
        [HarmonyPatch("OpenOrCloseDoor")]
        [HarmonyPostfix]
        public static void CreateNoise_Door(
            DoorLock __instance,
            PlayerControllerB playerWhoTriggered
        )
        {
            // The noise comes from one unit below the door's origin and names the player who
            // opened or closed it.
            BaldiHearing.ActivateNoise(
                __instance.transform.position + Vector3.down,
                BaldiHearing.NoiseType.Door,
                playerWhoTriggered
            );
        }
    }

    [HarmonyPatch(typeof(GrabbableObject))]
    public class NoisePatches_GrabbableObject
    {
        [HarmonyPatch("PlayDropSFX")]
        [HarmonyPostfix]
        public static void CreateNoise_Drop(GrabbableObject __instance)
        {
            // Only the client that owns the item reports the drop, and items with no drop sound
            // make no noise at all.
            if (__instance.IsOwner == false || __instance.itemProperties.dropSFX == null)
                return;

            BaldiHearing.ActivateNoise(
                __instance.transform.position,
                BaldiHearing.NoiseType.ItemDrop,
                null
            );
        }
    }

    [HarmonyPatch(typeof(StartOfRound))]
    public class NoisePatches_StartOfRound
    {
        private static float lastSpeak = 0f;

        [HarmonyPatch("DetectVoiceChatAmplitude")]
        [HarmonyPostfix]
        public static void CreateNoise_Voice(StartOfRound __instance)
        {
            var localPlayer = __instance.voiceChatModule.FindPlayer(
                __instance.voiceChatModule.LocalPlayerName
            );
            // Voice loudness is measured against the average amplitude, which is first clamped to
            // 0.008 to 0.50. Example: an amplitude of 0.2 over an average of 0.001 becomes 0.2 /
            // 0.008 = 25.
            float relativeAmplitude =
                localPlayer.Amplitude
                / Mathf.Clamp(__instance.averageVoiceAmplitude, 0.008f, 0.50f);
            // A noise is made only when the local player is speaking, the game's voice noise
            // cooldown has run out, and the ratio exceeds 22. In the example above, 25 passes.
            if (
                localPlayer.IsSpeaking
                && __instance.voiceChatNoiseCooldown <= 0f
                && relativeAmplitude > 22f
            )
            {
                BaldiHearing.ActivateNoise(
                    GameNetworkManager.Instance.localPlayerController.transform.position,
                    BaldiHearing.NoiseType.PlayerSpeak,
                    GameNetworkManager.Instance.localPlayerController
                );
            }
        }
    }

    [HarmonyPatch(typeof(NoisemakerProp))]
    public class NoisePatches_NoisemakerProp
    {
        [HarmonyPatch("ItemActivate")]
        [HarmonyPostfix]
        public static void CreateNoise_Prop(NoisemakerProp __instance)
        {
            // No noise is made until a local player controller exists, because the noise is
            // attributed to that player.
            if (GameNetworkManager.Instance.localPlayerController == null)
                return;

            // this is the best offset solution i can my brain to do. feel free to change it and submit a PR if you want
            BaldiHearing.ActivateNoise(
                __instance.transform.position - new Vector3(0, 0, 1),
                BaldiHearing.NoiseType.NoisemakerProp,
                GameNetworkManager.Instance.localPlayerController
            );
        }
    }

    [HarmonyPatch]
    public class UILoadingPatches
    {
        [HarmonyPatch(typeof(HUDManager), "Start")]
        [HarmonyPostfix]
        public static void LoadModdedHUDStuff(HUDManager __instance)
        {
            // The terminal is stored statically so that CreditCounter.PlayCreditsAnim can read its
            // group credits later.
            CreditCounter.currentTerminal = __instance.terminalScript;
            var counter = Object.Instantiate(
                BaldiPlus.creditsCounterPrefab,
                __instance.HUDContainer.transform.parent
            );
            // The counter takes QuickMenu's current index, which pushes QuickMenu one place later
            // among its siblings. The quick menu is therefore drawn over the counter.
            counter.transform.SetSiblingIndex(
                __instance.HUDContainer.transform.parent.Find("QuickMenu").GetSiblingIndex()
            );
        }
    }
}
