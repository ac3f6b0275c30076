// Does the game's part for the tests: one load of the plugins through the stand-in loader for the
// whole run (BaldiPlus.Awake runs once per process), and a fresh round for each test.
using System;
using System.IO;
using System.Reflection;
using BaldiPlus;
using BaldiPlus.UI;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    public static readonly string ConfigFile;

    static Host()
    {
        // The player's config already holds an edited spawn weight before the first start.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "baldiplus-tests-" + Guid.NewGuid());
        ConfigFile = Path.Combine(Paths.ConfigPath, "mitarel.baldiplus.cfg");
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(ConfigFile, "[General]\nBaldi Spawn Weight = 7\n");
        Chainloader.Start(AppContext.BaseDirectory);
    }

    public static void Load() { }

    /// <summary>A new round with its players and Baldi spawned at the position given; no frame has run yet.</summary>
    public static BaldiEnemyAI Round(Vector3 baldiAt, int players = 1, int seed = 1)
    {
        Load();
        NotebookMinigame.inMinigame = false;
        BaldiEnemyAI.inKillAnimClient = false;
        UnityEngine.Random.InitState(seed);
        RoundSetup.Create(players);
        return (BaldiEnemyAI)RoundManager.Instance.SpawnInsideEnemy(baldiAt);
    }

    /// <summary>A round in which Baldi, 300 m off and out of sight, is already angry.</summary>
    public static BaldiEnemyAI AngryRound(int players = 1)
    {
        BaldiEnemyAI baldi = Round(new Vector3(0, 0, 300), players);
        Engine.Step(0.02f);
        Anger(baldi);
        return baldi;
    }

    /// <summary>An angry round with a notebook Baldi dropped, put 1.5 m in front of player 0.</summary>
    public static NotebookPickup Notebook(out BaldiEnemyAI baldi, int players = 1)
    {
        baldi = AngryRound(players);
        baldi.SpawnNotebookRpc();
        NotebookPickup notebook = UnityEngine.Object.FindObjectOfType<NotebookPickup>();
        notebook.transform.position = new Vector3(0, 0.5f, 1.5f);
        Engine.Step(0.02f);
        return notebook;
    }

    public static NotebookMinigame Pad => UnityEngine.Object.FindObjectOfType<NotebookMinigame>();

    /// <summary>Player 0 interacts with the notebook he faces, and the pad starts.</summary>
    public static NotebookMinigame OpenPad()
    {
        Player().Interact_performed(default);
        Engine.Step(0.02f);
        return Pad;
    }
    public static string Text(NotebookMinigame pad, string field) => Get<TMPro.TextMeshProUGUI>(pad, field).text;

    /// <summary>Presses a key for one frame and lets it go the next.</summary>
    public static void Key(string name)
    {
        UnityEngine.InputSystem.Keyboard.current[name].Press();
        Engine.Step(0.02f);
        UnityEngine.InputSystem.Keyboard.current[name].Release();
        Engine.Step(0.02f);
    }

    public static void Type(string text)
    {
        foreach (char c in text) Key(c.ToString());
    }

    public static string Answer(NotebookPickup notebook, int question)
    {
        NotebookPickup.QuestionObject q = notebook.questions[question];
        return (q.equationOperator == NotebookPickup.Operators.Addition ? q.num1 + q.num2 : q.num1 - q.num2).ToString();
    }

    /// <summary>What the plugins log while the action runs.</summary>
    public static string Log(Action action)
    {
        var output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }); }
        return output.ToString();
    }

    public static GameNetcodeStuff.PlayerControllerB Player(int index = 0) => StartOfRound.Instance.allPlayerScripts[index];

    public static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
    public static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
    public static BaldiEnemyAI.State State(BaldiEnemyAI baldi) => Get<BaldiEnemyAI.State>(baldi, "currentState");

    /// <summary>Baldi as the end of his count leaves him: roaming, standing still.</summary>
    public static void Anger(BaldiEnemyAI baldi)
    {
        typeof(BaldiEnemyAI).GetMethod("SetStateRpc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(baldi, new object[] { BaldiEnemyAI.State.Roaming });
        baldi.agent.speed = 0;
    }
}
