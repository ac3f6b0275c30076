// The example host: does the game's part. It loads the plugins from its own folder through the
// stand-in BepInEx loader (BaldiPlus after DawnLib and InputUtils), sets up a round with one
// player, lets the round spawn Baldi and runs frames for a span of simulated seconds (the first
// argument, 90 by default), printing once a second what the objects show.
using System;
using System.Globalization;
using BaldiPlus;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

Console.WriteLine("Config folder: " + Paths.ConfigPath);
Chainloader.Start(AppContext.BaseDirectory);

float span = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 90;
RoundSetup.Create(players: 1);
PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[0];
// The player looks away from where Baldi comes in; once Baldi counts, he walks off for a while.
player.transform.rotation = Quaternion.Euler(0, 180, 0);
var baldi = (BaldiEnemyAI)RoundManager.Instance.SpawnInsideEnemy(RoundManager.Instance.insideAINodes[0].transform.position);
if (baldi == null) { Console.WriteLine("The round spawned no Baldi (his spawn weight is 0)."); return; }
InputAction move = InputSystem.actions.FindAction("Move");
float walkFrom = -1;

for (int frame = 1; frame <= span * 50; frame++)
{
    Engine.Step(0.02f);
    AudioSource voice = baldi.audSrc_voice;
    if (walkFrom < 0 && voice.isPlaying && voice.clip == baldi.aud_startCounting) walkFrom = Time.time;
    if (walkFrom >= 0) move.Feed(Time.time - walkFrom < 6 ? new Vector2(0, 1) : Vector2.zero);
    if (frame % 50 != 0) continue;
    float distance = Vector3.Distance(baldi.transform.position, player.transform.position);
    Console.WriteLine($"{Time.time,4:F0}s  Baldi at {baldi.transform.position}, {distance,5:F1} m from the player"
        + $"{(baldi.IsAngry ? ", angry" : "")}{(voice.isPlaying ? ", saying " + voice.clip.name : "")}"
        + $"; the player is {(player.isPlayerDead ? "dead" : "alive")}");
}
