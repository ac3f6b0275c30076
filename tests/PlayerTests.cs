/*
 * Exercises how the player's actions reach Baldi: noises from doors, dropped items, noisemakers
 * and voice, and the player inputs that stay locked while the pad is open or a kill animation
 * plays. Helpers build bare props, doors and angry Baldis at set positions, so that the distances
 * in each test decide who hears what. TryEveryInput fires each lockable input once and reports
 * which ones changed player state, so a test can require all locked or all free. Changed
 * PluginConfig and noise settings are restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaldiPlus;
using BaldiPlus.UI;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;
using static BaldiPlus.BaldiPlus;
using State = BaldiPlus.BaldiEnemyAI.State;

public class PlayerTests
{
    /// <summary>
    /// Builds a grabbable prop at a position, owned by the given client, with an AudioSource and an
    /// Item whose drop sound is the given clip. A null clip makes a silent drop.
    /// </summary>
    static T Prop<T>(string name, Vector3 at, AudioClip sound, ulong owner = 0) where T : GrabbableObject
    {
        var go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<NetworkObject>().ChangeOwnership(owner);
        go.AddComponent<AudioSource>();
        var prop = go.AddComponent<T>();
        prop.itemProperties = new Item { dropSFX = sound };
        return prop;
    }

    /// <summary>
    /// Builds a door whose InteractTrigger calls OpenOrCloseDoor through a persistent call, so an
    /// interact from the player toggles it the same way real door use does.
    /// </summary>
    static DoorLock Door(Vector3 at)
    {
        var go = new GameObject("Door");
        go.transform.position = at;
        var door = go.AddComponent<DoorLock>();
        go.AddComponent<InteractTrigger>().onInteract.calls.Add(new PersistentCall { target = door, methodName = "OpenOrCloseDoor" });
        return door;
    }

    static BaldiEnemyAI AngryBaldi(Vector3 at)
    {
        var baldi = (BaldiEnemyAI)RoundManager.Instance.SpawnInsideEnemy(at);
        // One frame is stepped before angering, so the new Baldi is set up before his state is
        // changed.
        Engine.Step(0.02f);
        Host.Anger(baldi);
        return baldi;
    }

    [Fact]
    public void NoisesReachTheAngryBaldisInRangeWhoGoToTheLoudestWithItsMaker()
    {
        // The Baldi from the round starts inviting, 100 units behind the player, so the last
        // noisemaker can check that a Baldi who is not angry ignores noise.
        BaldiEnemyAI inviting = Host.Round(new Vector3(0, 0, -100));
        PlayerControllerB player = Host.Player();
        BaldiEnemyAI near = AngryBaldi(new Vector3(0, 0, 100)), far = AngryBaldi(new Vector3(0, 0, 400));
        DoorLock door = Door(new Vector3(0, 1, 20));
        Vector3 Target(BaldiEnemyAI baldi) => Host.Get<Vector3>(baldi, "targetPosition");
        // The chance is set to 1 so that the hearing quote always plays and its clip can be
        // checked; the finally block resets it to 0.02.
        BaldiHearing.noiseData[BaldiHearing.NoiseType.Door].quoteChance = 1;
        try { door.OpenOrCloseDoor(player); }
        finally { BaldiHearing.noiseData[BaldiHearing.NoiseType.Door].quoteChance = 0.02f; }
        Assert.True(door.isDoorOpened);
        Assert.Equal(State.Chasing, Host.State(near));
        Assert.Equal(new Vector3(0, 0, 20), Target(near));
        Assert.Same(player, near.targetPlayer);
        Assert.Contains(near.audSrc_voice.clip, near.aud_hear);
        // The far Baldi at 400 units is out of the door's range and keeps roaming.
        Assert.Equal(State.Roaming, Host.State(far));

        Prop<GrabbableObject>("Item", new Vector3(0, 0, 95), near.aud_slap).PlayDropSFX();
        // The dropped item's noise replaces the door target. A later door noise does not take it
        // back.
        Assert.Equal(new Vector3(0, 0, 95), Target(near));
        door.OpenOrCloseDoor(player);
        Assert.Equal(new Vector3(0, 0, 95), Target(near));

        Prop<GrabbableObject>("Silent item", new Vector3(0, 0, 390), null).PlayDropSFX();
        // A silent drop and a drop from an item owned by another client (owner 1) both leave the
        // far Baldi roaming.
        Prop<GrabbableObject>("Someone else's item", new Vector3(0, 0, 390), near.aud_slap, owner: 1).PlayDropSFX();
        Assert.Equal(State.Roaming, Host.State(far));
        var noisemaker = Prop<NoisemakerProp>("Noisemaker", new Vector3(0, 0, 360), null);
        noisemaker.noiseSFX = new[] { near.aud_slap };
        noisemaker.ItemActivate(true);
        Assert.Same(near.aud_slap, noisemaker.GetComponent<AudioSource>().oneShots.Single().clip);
        Assert.Equal(State.Chasing, Host.State(far));
        // The noisemaker reaches the far Baldi, and he heads to (0,0,359), not to the prop's
        // position, while targeting the player who made the noise.
        Assert.Equal(new Vector3(0, 0, 359), Target(far));
        Assert.Same(player, far.targetPlayer);

        Prop<NoisemakerProp>("Noisemaker", new Vector3(0, 0, -90), null).noiseSFX = new[] { near.aud_slap };
        Object.FindObjectsOfType<NoisemakerProp>().Last().ItemActivate(true);
        // A noisemaker beside the inviting Baldi leaves him inviting.
        Assert.Equal(State.Inviting, Host.State(inviting));
    }

    [Fact]
    public void LoudVoiceIsHeardAtMostTwiceASecondAndOnlyAboveTheAverage()
    {
        Host.Round(new Vector3(0, 0, 2000));
        Engine.Step(0.02f);
        BaldiEnemyAI baldi = AngryBaldi(new Vector3(0, 0, 30));
        StartOfRound round = StartOfRound.Instance;
        VoicePlayerState voice = round.voiceChatModule.FindPlayer(round.voiceChatModule.LocalPlayerName);
        // Setting the round's average amplitude to 0.01 gives a fixed baseline; 0.2 stays unheard
        // and 0.3 counts as loud.
        round.averageVoiceAmplitude = 0.01f;
        voice.IsSpeaking = true;
        int Heard(float amplitude)
        {
            voice.Amplitude = amplitude;
            // Heard counts the hearing log lines over 0.98 seconds.
            string log = Host.Log(() => Engine.Run(0.98f));
            return log.Split('\n').Count(l => l.Contains("Baldi heard noise of type: Player Speak"));
        }
        Assert.Equal(0, Heard(0.2f));
        Assert.Equal(State.Roaming, Host.State(baldi));
        // A loud voice held for almost a second is heard twice.
        Assert.Equal(2, Heard(0.3f));
        Assert.Equal(State.Chasing, Host.State(baldi));
        Assert.Same(Host.Player(), baldi.targetPlayer);
    }

    /// <summary>Tries each input the patches can lock, and tells which took effect.</summary>
    static bool[] TryEveryInput(PlayerControllerB player)
    {
        // A default context is enough, because the handlers called below are invoked directly and
        // not through the input system.
        var context = default(InputAction.CallbackContext);
        // The door is placed 1.5 units ahead of the player at head height, so it can be hit by
        // Interact_performed.
        DoorLock door = Door(player.transform.position + player.transform.forward * 1.5f + Vector3.up);
        player.currentlyHeldObjectServer = Prop<GrabbableObject>("Held", player.transform.position, null);
        player.activatingItem = false;
        var took = new List<bool>();
        // Each try records whether the chosen state differs before and after the input; no change
        // means the input was blocked.
        void Try(Action input, Func<object> state) { object before = state(); input(); took.Add(!Equals(before, state())); }
        Try(() => { InputSystem.actions.FindAction("Move").Feed(new Vector2(0, 1)); player.Update(); }, () => player.transform.position);
        Try(() => player.Interact_performed(context), () => door.isDoorOpened);
        Try(() => player.ItemSecondaryUse_performed(context), () => player.itemInteractionsLeft);
        Try(() => player.ItemTertiaryUse_performed(context), () => player.itemInteractionsRight);
        Try(() => player.ActivateItem_performed(context), () => player.activatingItem);
        // Cancel is only tried after activatingItem is set to true, so a cancel that goes through
        // changes it to false.
        player.activatingItem = true;
        Try(() => player.ActivateItem_canceled(context), () => player.activatingItem);
        Try(() => player.InspectItem_performed(context), () => player.IsInspectingItem);
        Try(() => player.Discard_performed(context), () => player.currentlyHeldObjectServer);
        Try(() => player.Jump_performed(context), () => player.isJumping);
        Try(() => player.Crouch_performed(context), () => player.isCrouching);
        Try(() => player.PerformEmote(context, 1), () => player.performingEmote);
        Try(() => { player.playerActions.Movement.Look.Feed(new Vector2(100, 0)); player.PlayerLookInput(); }, () => player.transform.rotation);
        // Inputs are reset and the door destroyed so that a second call in the same test starts
        // from the same conditions.
        player.playerActions.Movement.Look.Reset();
        InputSystem.actions.FindAction("Move").Reset();
        Object.Destroy(door.gameObject);
        return took.ToArray();
    }

    [Fact]
    public void OpenPadLocksThePlayersInputsAndStaminaRegenUntilItCloses()
    {
        Host.Notebook(out _);
        PlayerControllerB player = Host.Player();
        Host.OpenPad();
        player.transform.rotation = Quaternion.Euler(0, 180, 0);
        Assert.All(TryEveryInput(player), Assert.False);
        player.isHoldingInteract = true;
        player.ClickHoldInteraction();
        Assert.False(player.isHoldingInteract);
        // Holding interact is cleared and scanning is refused while the pad is open.
        Assert.False(HUDManager.Instance.CanPlayerScan());
        player.sprintMeter = 0.5f;
        Engine.Run(1);
        // With regen locked, stamina stays at 0.5 while the player stands still, but sprinting
        // still drains it to 0.4 in a second.
        Assert.Equal(0.5f, player.sprintMeter);
        player.isSprinting = true;
        Engine.Run(1);
        Assert.Equal(0.4f, player.sprintMeter, 2);
        player.isSprinting = false;

        Host.Key("q");
        // After the pad closes, every input works again, and stamina regenerates from 0.4 to above
        // 0.45.
        Assert.All(TryEveryInput(player), Assert.True);
        player.ClickHoldInteraction();
        Assert.True(player.isHoldingInteract);
        Assert.True(HUDManager.Instance.CanPlayerScan());
        Engine.Run(1);
        Assert.True(player.sprintMeter > 0.45f);

        // With disableRegenNotebook off, stamina regenerates during the pad as well; the finally
        // block turns the setting back on.
        PluginConfig.disableRegenNotebook.Value = false;
        try
        {
            Host.Notebook(out _);
            Host.OpenPad();
            Host.Player().sprintMeter = 0.5f;
            Engine.Run(1);
            Assert.True(NotebookMinigame.inMinigame);
            Assert.True(Host.Player().sprintMeter > 0.55f);
        }
        finally { PluginConfig.disableRegenNotebook.Value = true; }
    }

    [Fact]
    public void KillAnimationLocksInputsAndOtherDeathsThenTheKillGoesThrough()
    {
        // Baldi spawns half a unit from the player, so angering him starts the kill animation on
        // the next frame.
        BaldiEnemyAI baldi = Host.Round(new Vector3(0, 0, -0.5f));
        PlayerControllerB player = Host.Player();
        Engine.Step(0.02f);
        Host.Anger(baldi);
        Engine.Step(0.02f);
        Assert.True(BaldiEnemyAI.inKillAnimClient);
        Assert.All(TryEveryInput(player), Assert.False);
        // During the kill animation the inputs stay locked, but holding interact and scanning
        // still work, unlike while the pad is open.
        player.ClickHoldInteraction();
        Assert.True(player.isHoldingInteract);
        Assert.True(HUDManager.Instance.CanPlayerScan());
        // Another death during the kill animation is held off; the player dies once Baldi's kill
        // completes about a second later.
        player.KillPlayer(Vector3.zero);
        Assert.False(player.isPlayerDead);
        Engine.Run(1);
        Assert.True(player.isPlayerDead);
    }
}
