/*
 * Exercises Baldi's behaviour over a round: inviting while unseen, stalking quotes, the counting
 * after a tag, roaming and chasing while angry, slap-timed movement, and the kill. Each test
 * places Baldi and the players at set positions, steps time through Engine, and reads his private
 * fields through Host to check state, target and anger. Multi-player cases check which client owns
 * Baldi and which client's player can act on him. Config values changed for timing are restored in
 * finally blocks.
 */
using System.Collections.Generic;
using System.Linq;
using BaldiPlus;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static BaldiPlus.BaldiPlus;
using State = BaldiPlus.BaldiEnemyAI.State;

public class RoundTests
{
    [Fact]
    public void InvitingBaldiWalksUpOnlyWhileUnseenAndSpeedsUp()
    {
        BaldiEnemyAI baldi = Host.Round(new Vector3(0, 0, 20));
        PlayerControllerB player = Host.Player();
        // The player faces away so that Baldi stays unseen and keeps walking up.
        player.transform.rotation = Quaternion.Euler(0, 180, 0);
        Engine.Run(5);
        float z = baldi.transform.position.z;
        // In five seconds he covers about half of the 20 units, and his speed has risen above
        // invitingSpeed.
        Assert.InRange(z, 9, 11);
        Assert.True(baldi.agent.speed > baldi.invitingSpeed);

        player.transform.rotation = Quaternion.identity;
        // One frame of being looked at stops him: his position stays the same for the next two
        // seconds and he remains inviting.
        Engine.Step(0.02f);
        z = baldi.transform.position.z;
        Engine.Run(2);
        Assert.Equal(z, baldi.transform.position.z);
        Assert.Equal(State.Inviting, Host.State(baldi));
    }

    [Fact]
    public void StalkingQuotePlaysOncePerSightingWithItsChanceAndCooldown()
    {
        BaldiEnemyAI baldi = Host.Round(new Vector3(0, 0, 40));
        PlayerControllerB player = Host.Player();
        void Sighting(float angle) { player.transform.rotation = Quaternion.Euler(0, angle, 0); Engine.Run(0.1f); }
        // Quoted stops the voice after reading it, so each check only sees a quote started since
        // the last one.
        bool Quoted() { bool quoted = baldi.audSrc_voice.isPlaying; baldi.audSrc_voice.Stop(); return quoted; }

        baldi.stalkingQuoteChance = 0;
        Sighting(0);
        Assert.False(Quoted());
        // Looking away ends the sighting, so the next look counts as a new sighting, now with the
        // chance set to 1.
        Sighting(180);
        baldi.stalkingQuoteChance = 1;
        Sighting(0);
        Assert.Contains(baldi.audSrc_voice.clip, baldi.aud_stalk);
        Assert.True(Quoted());
        Engine.Run(1);
        Assert.False(Quoted());
        Sighting(180);
        Sighting(0);
        // Within the cooldown a new sighting does not quote, even with the chance at 1. After
        // stalkingQuoteCooldown passes it quotes again.
        Assert.False(Quoted());
        Sighting(180);
        Engine.Run(baldi.stalkingQuoteCooldown);
        Sighting(0);
        Assert.True(Quoted());
    }

    [Fact]
    public void TagStartsTheCountOneCountingIntervalApartThenRoaming()
    {
        Host.Load();
        PluginConfig.countingInterval.Value = 1.5f;
        try
        {
            BaldiEnemyAI baldi = Host.Round(new Vector3(0, 0, 0.5f));
            var started = new List<(float time, string clip)>();
            AudioClip last = null;
            // The loop is capped at 30 seconds of 20 ms frames. It logs each time the voice clip
            // changes, until Baldi starts roaming.
            for (int frame = 0; frame < 30 * 50 && Host.State(baldi) != State.Roaming; frame++)
            {
                if (baldi.audSrc_voice.clip != last) started.Add((Time.time, (last = baldi.audSrc_voice.clip).name));
                Engine.Step(0.02f);
            }
            // The expected order is the start line, the count from 10 down to 1, then the closing
            // line.
            string[] expected = new[] { "BAL_StartCounting" }.Concat(Enumerable.Range(1, 10).Reverse().Select(i => "BAL_Count" + i)).Append("BAL_ReadyOrNot").ToArray();
            Assert.Equal(expected, started.Select(s => s.clip));
            // With countingInterval at 1.5, each count starts 1.5 seconds after the one before.
            for (int i = 2; i <= 10; i++) Assert.Equal(1.5f, started[i].time - started[i - 1].time, 1);
            // The first count comes 3.6 seconds after the start line, and roaming begins 3 seconds
            // after the last clip starts.
            Assert.Equal(3 + 0.6f, started[1].time - started[0].time, 1);
            Assert.Equal(2 + 1f, Time.time - started[11].time, 1);
            Assert.True(baldi.IsAngry);

            // Another client's player tags him on that client, not here; this client's player
            // tags him, and the server counts though the other client owns him.
            baldi = Host.Round(new Vector3(4, 0, 0.5f), players: 2);
            Engine.Run(1);
            // With two players, client 1 owns this Baldi. This client's player then touches him,
            // and he is counting within four seconds.
            Assert.Equal(1ul, baldi.OwnerClientId);
            Assert.False(baldi.audSrc_voice.isPlaying);
            Host.Player(0).transform.position = baldi.transform.position;
            Engine.Run(4);
            Assert.Equal(State.Counting, Host.State(baldi));
        }
        finally { PluginConfig.countingInterval.Value = 2f; }
    }

    [Fact]
    public void HuntRoamsToNodesAttacksTheNearestSeenAndChasesWhereHeWent()
    {
        BaldiEnemyAI baldi = Host.Round(new Vector3(0, 0, 10), players: 2);
        PlayerControllerB near = Host.Player(0), far = Host.Player(1);
        Engine.Step(0.02f);
        Host.Anger(baldi);
        // Setting his target to where he stands makes him pick a new one, and that target must be
        // an inside AI node.
        Host.Set(baldi, "targetPosition", baldi.transform.position);
        Engine.Run(0.2f);
        Vector3 node = Host.Get<Vector3>(baldi, "targetPosition");
        Assert.Contains(RoundManager.Instance.insideAINodes, n => n.transform.position == node);
        Assert.Equal(State.Roaming, Host.State(baldi));

        near.transform.position = new Vector3(0, 0, 30);
        far.transform.position = new Vector3(3, 0, 40);
        Engine.Run(0.2f);
        // Of two players in sight, the nearer one (z 30 against z 40) is attacked.
        Assert.Equal(State.Attacking, Host.State(baldi));
        Assert.Same(near, baldi.targetPlayer);

        far.transform.position = new Vector3(0, 0, -1000);
        near.transform.position = new Vector3(0, 0, 250);
        // Holding forward moves the target player while Baldi attacks, until he loses sight and
        // starts a chase.
        InputSystem.actions.FindAction("Move").Feed(new Vector2(0, 1));
        while (Host.State(baldi) == State.Attacking) Engine.Step(0.02f);
        InputSystem.actions.FindAction("Move").Reset();
        Assert.Equal(State.Chasing, Host.State(baldi));
        Vector3 chasePoint = Host.Get<Vector3>(baldi, "targetPosition");
        // The chase point is the player's last position moved 0.25 along z, the way the player was
        // moving.
        Assert.Equal(near.transform.position + new Vector3(0, 0, 0.25f), chasePoint);

        near.transform.position = new Vector3(0, 0, 1000);
        baldi.transform.position = chasePoint;
        Engine.Run(0.2f);
        // When he reaches the chase point and sees no one, he goes back to roaming.
        Assert.Equal(State.Roaming, Host.State(baldi));

        baldi.transform.position = new Vector3(0, 0, 10);
        near.transform.position = new Vector3(0, 0, 40);
        far.transform.position = new Vector3(0, 0, 20);
        Engine.Run(0.2f);
        // With the second player now nearer, that player is targeted, and client 1 takes ownership
        // of Baldi.
        Assert.Same(far, baldi.targetPlayer);
        Assert.Equal(1ul, baldi.OwnerClientId);
    }

    [Fact]
    public void AngryBaldiMovesOnlyAtSlapsWhoseGapFollowsTheSpeedCurveAtHisAnger()
    {
        Host.Load();
        // At 60 anger per minute, anger rises by one each second, so eight seconds take it from 1
        // to 9; the finally block restores 1.2.
        PluginConfig.angerPerMinute.Value = 60;
        try
        {
            BaldiEnemyAI baldi = Host.Round(new Vector3(0, 0, 0));
            Host.Player().transform.position = new Vector3(0, 0, -500);
            Engine.Step(0.02f);
            Host.Anger(baldi);
            Host.Set(baldi, "targetPosition", new Vector3(0, 0, 400));
            var slaps = new List<(float time, float anger)>();
            Vector3 before = baldi.transform.position;
            float lastSlap = 0;
            // Runs 8 seconds at 20 ms frames and logs each new slap one-shot with the time and the
            // anger at that moment.
            for (int frame = 0; frame < 8 * 50; frame++)
            {
                int count = baldi.audSrc_sfx.oneShots.Count;
                Engine.Step(0.02f);
                if (baldi.audSrc_sfx.oneShots.Count > count)
                {
                    Assert.Same(baldi.aud_slap, baldi.audSrc_sfx.oneShots.Last().clip);
                    slaps.Add((lastSlap = Time.time, Host.Get<float>(baldi, "anger")));
                }
                bool moved = baldi.transform.position != before;
                // Any movement must come within 0.14 seconds of the last slap, so he only moves as
                // the slap sounds.
                Assert.True(!moved || Time.time - lastSlap <= 0.14f, $"moved {Time.time - lastSlap:F2} s after a slap");
                before = baldi.transform.position;
            }
            Assert.Equal(1 + 8, Host.Get<float>(baldi, "anger"), 1);
            Assert.True(slaps.Count > 5);
            for (int i = 1; i < slaps.Count; i++)
                Assert.Equal(baldi.speedCurve.Evaluate(slaps[i - 1].anger), slaps[i].time - slaps[i - 1].time, 1);
        }
        finally { PluginConfig.angerPerMinute.Value = 1.2f; }
    }

    [Fact]
    public void AngryTouchBuzzesShowsTheKillCamForASecondThenKillsUnlessTheRoundForbidsDeath()
    {
        Host.Load();
        PluginConfig.jumpscareVolume.Value = 0.8f;
        try
        {
            BaldiEnemyAI baldi = Host.Round(new Vector3(0, 0, 0.5f));
            PlayerControllerB player = Host.Player();
            Engine.Step(0.02f);
            Host.Anger(baldi);
            Host.Set(baldi, "anger", 2f);
            // While the round forbids local death, touching does nothing for two seconds: no buzz
            // and no kill.
            StartOfRound.Instance.allowLocalPlayerDeath = false;
            Engine.Run(2);
            Assert.Empty(baldi.audSrc_sfx.oneShots);
            Assert.False(player.isPlayerDead);

            StartOfRound.Instance.allowLocalPlayerDeath = true;
            Engine.Step(0.02f);
            // With death allowed, the touch plays the first buzz clip at volume 0.6, switches to
            // the kill camera and sets anger to 0.75.
            Assert.Equal((baldi.aud_buzz[0], 0.6f), baldi.audSrc_sfx.oneShots.Single());
            Assert.True(BaldiEnemyAI.inKillAnimClient);
            Assert.Equal("KillCam", StartOfRound.Instance.activeCamera.name);
            Assert.Equal(0.75f, Host.Get<float>(baldi, "anger"));
            Engine.Run(0.9f);
            // The player is still alive 0.9 seconds later and dead by 1.1 seconds, and the
            // kill-animation flag is cleared.
            Assert.False(player.isPlayerDead);
            Engine.Run(0.2f);
            Assert.True(player.isPlayerDead);
            Assert.False(BaldiEnemyAI.inKillAnimClient);
        }
        finally { PluginConfig.jumpscareVolume.Value = 1f; }
    }

    [Fact]
    public void GetPlayerByClientIDFindsThePlayerOfAClientOnlyInARound()
    {
        Host.Round(new Vector3(0, 0, 50), players: 2);
        Assert.Same(Host.Player(1), GetPlayerByClientID(1));
        // An unknown client id gives null, and after Engine.Reset no player is found even for
        // client 0.
        Assert.Null(GetPlayerByClientID(7));
        Engine.Reset();
        Assert.Null(GetPlayerByClientID(0));
    }
}
