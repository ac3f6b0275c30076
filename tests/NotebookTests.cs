/*
 * Exercises the notebook feature end to end: notebooks that an angry Baldi drops, the math pad
 * that opens on a notebook, how the pad grades answers, and the credit popup that shows the
 * reward. Each test sets up a round through Host, opens the pad and drives it by typed keys or by
 * moving a cursor and clicking, then advances time with Engine.Step and Engine.Run. Pad state is
 * shared through the static NotebookMinigame.inMinigame flag, so most checks read that flag. Tests
 * that change PluginConfig values or input bindings undo them in finally blocks, because those
 * settings are static and later tests expect the values written there.
 */
using System.Collections.Generic;
using System.Linq;
using BaldiPlus;
using BaldiPlus.UI;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using static BaldiPlus.BaldiPlus;
using State = BaldiPlus.BaldiEnemyAI.State;

public class NotebookTests
{
    [Fact]
    public void NotebooksAppearAtAngryBaldiSlowerForEachOnTheMapWithCoverAndQuestions()
    {
        // The player is moved far away so that no notebook is picked up and the loop only sees
        // spawns.
        BaldiEnemyAI baldi = Host.AngryRound();
        Host.Player().transform.position = new Vector3(0, 0, -5000);
        var spawned = new List<float>();
        while (spawned.Count < 2)
        {
            Engine.Step(0.02f);
            NotebookPickup[] notebooks = Object.FindObjectsOfType<NotebookPickup>();
            // Nothing new has appeared this frame, so keep stepping. A spawn shows up as a longer
            // array than the count seen so far.
            if (notebooks.Length == spawned.Count) continue;
            spawned.Add(Time.time);
            NotebookPickup notebook = notebooks.Last();
            Assert.Equal(baldi.transform.position + new Vector3(0, 0.5f, 0), notebook.transform.position);
            Assert.Same(RoundManager.Instance.mapPropsContainer.transform, notebook.transform.parent);
            // The cover material and the questions are checked one frame after the spawn, so they
            // may be filled in after the object first appears.
            Engine.Step(0.02f);
            Assert.Contains(Host.Get<SkinnedMeshRenderer>(notebook, "meshRenderer").sharedMaterials[1], Host.Get<List<Material>>(notebook, "coverMats"));
            Assert.Equal(3, notebook.questions.Length);
            // Every question is addition or subtraction, and both operands are single digits from
            // 0 to 9.
            Assert.All(notebook.questions, q => Assert.True(q.equationOperator != NotebookPickup.Operators.Multiplication && q.num1 is >= 0 and < 10 && q.num2 is >= 0 and < 10));
        }
        // The two spawns are 40 seconds apart, checked to whole seconds.
        Assert.Equal(40, spawned[1] - spawned[0], 0);
    }

    [Fact]
    public void PadOpensForOnePlayerAtATimeAndEditsTheAnswer()
    {
        // Two players are created so that the second one can try to open the same notebook while
        // the first one has it open.
        NotebookPickup notebook = Host.Notebook(out _, players: 2);
        NotebookMinigame pad = Host.OpenPad();
        Assert.True(NotebookMinigame.inMinigame);
        Assert.Same(HUDManager.Instance.HUDContainer.transform.parent, pad.transform.parent);
        NotebookPickup.QuestionObject q = notebook.questions[0];
        string op = q.equationOperator == NotebookPickup.Operators.Addition ? "+" : "-";
        // The question text shows the question number, a blank line, then the operands with the
        // operator; for example 7, 5 and Addition give "Solve Math Q1\n\n7+5=?".
        Assert.Equal($"Solve Math Q1\n\n{q.num1}{op}{q.num2}=?", Host.Text(pad, "text_question"));

        // A second player using the notebook while its pad is open must not open another pad.
        notebook.GetComponent<InteractTrigger>().Interact(Host.Player(1).transform);
        Assert.Single(Object.FindObjectsOfType<NotebookMinigame>());

        // The answer field accepts digits and the minus sign, and backspace removes the last
        // character, so "12-3" becomes "12-".
        Host.Type("12-3");
        Host.Key("backspace");
        Assert.Equal("12-", Host.Text(pad, "text_answer"));
        Host.Key("c");
        Assert.Equal("", Host.Text(pad, "text_answer"));
        // Input stops at ten characters: the eleventh digit typed is dropped.
        Host.Type("12345678901");
        Assert.Equal("1234567890", Host.Text(pad, "text_answer"));
    }

    [Fact]
    public void ThreeRightAnswersPraiseCalmPayAndRestoreStamina()
    {
        NotebookPickup notebook = Host.Notebook(out BaldiEnemyAI baldi);
        PlayerControllerB player = Host.Player();
        player.sprintMeter = 0.2f;
        Host.Set(baldi, "anger", 3f);
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        NotebookMinigame pad = Host.OpenPad();
        Host.Type(Host.Answer(notebook, 0));
        Host.Key("enter");
        // A correct answer puts the correct-mark sprite in that question's result slot and moves
        // the pad on to question 2.
        Assert.Same(Host.Get<Sprite>(pad, "spr_correct"), Host.Get<Image[]>(pad, "resultImages")[0].sprite);
        Assert.StartsWith("Solve Math Q2", Host.Text(pad, "text_question"));
        Host.Type(Host.Answer(notebook, 1));
        Host.Key("enter");
        Host.Type(Host.Answer(notebook, 2));
        Host.Key("enter");

        // After the third correct answer the pad shows one of its completion quotes and releases
        // the player while the praise and rewards are applied.
        Assert.Contains(Host.Text(pad, "text_question"), pad.completeQuotes);
        Assert.False(NotebookMinigame.inMinigame);
        Assert.Equal(State.Praising, Host.State(baldi));
        // Praise lowers anger by one: 3 becomes 2.
        Assert.Equal(3 - 1, Host.Get<float>(baldi, "anger"), 1);
        // The terminal's starting 60 credits plus the configured notebook bonus of 25 gives 85.
        Assert.Equal(60 + 25, terminal.groupCredits);
        Assert.Equal(1, player.sprintMeter);
        Engine.Run(2.5f);
        // Unity's overloaded == reports a destroyed object as null, so this shows that the pad and
        // the notebook are both gone 2.5 seconds after completion.
        Assert.True(pad == null && notebook == null);
        Assert.Empty(Host.Get<List<NotebookPickup>>(baldi, "activeNotebooks"));

        // With the bonus set to 0 and the stamina refill turned off, a second completed notebook
        // leaves credits at 60 and stamina low.
        PluginConfig.notebookCreditBonus.Value = 0;
        PluginConfig.restoreStaminaNotebook.Value = false;
        try
        {
            notebook = Host.Notebook(out _);
            Host.Player().sprintMeter = 0.2f;
            Host.OpenPad();
            for (int i = 0; i < 3; i++) { Host.Type(Host.Answer(notebook, i)); Host.Key("enter"); }
            Assert.Equal(60, Object.FindObjectOfType<Terminal>().groupCredits);
            Assert.True(Host.Player().sprintMeter < 0.5f);
        }
        finally
        {
            // Restores the defaults that the other tests rely on.
            PluginConfig.notebookCreditBonus.Value = 25;
            PluginConfig.restoreStaminaNotebook.Value = true;
        }
    }

    [Fact]
    public void WrongAnswerFailsTheNotebookAngersBaldiAndCallsHimOver()
    {
        NotebookPickup notebook = Host.Notebook(out BaldiEnemyAI baldi);
        float anger = Host.Get<float>(baldi, "anger");
        NotebookMinigame pad = Host.OpenPad();
        // Appending a digit to the right answer makes it wrong.
        Host.Type(Host.Answer(notebook, 0) + "1");
        Host.Key("enter");
        Assert.Same(Host.Get<Sprite>(pad, "spr_incorrect"), Host.Get<Image[]>(pad, "resultImages")[0].sprite);
        Assert.Contains(Host.Text(pad, "text_question"), pad.failQuotes);
        // A wrong answer raises anger by 1.2 and sends Baldi chasing toward the notebook's
        // position.
        Assert.Equal(anger + 1.2f, Host.Get<float>(baldi, "anger"), 1);
        Assert.Equal(State.Chasing, Host.State(baldi));
        Assert.Equal(notebook.transform.position, Host.Get<Vector3>(baldi, "targetPosition"));
        // The pad stays open for about 1.2 seconds to show the failure. The notebook is destroyed
        // some time later, 2.7 seconds after the answer in total.
        Assert.True(NotebookMinigame.inMinigame);
        Engine.Run(1.2f);
        Assert.False(NotebookMinigame.inMinigame);
        Engine.Run(1.5f);
        Assert.True(notebook == null);
    }

    [Fact]
    public void ExitKeyWalkingAwayDeathAndKillCloseThePadEarlyAndProgressIsKept()
    {
        NotebookPickup notebook = Host.Notebook(out BaldiEnemyAI baldi);
        PlayerControllerB player = Host.Player();
        void Open(int question)
        {
            Host.OpenPad();
            Assert.True(NotebookMinigame.inMinigame);
            Assert.StartsWith($"Solve Math Q{question}", Host.Text(Host.Pad, "text_question"));
        }
        // Question 1 is answered before the exit key is pressed, so every later reopen must start
        // at question 2.
        Open(1);
        Host.Type(Host.Answer(notebook, 0));
        Host.Key("enter");
        Host.Key("q");
        Assert.False(NotebookMinigame.inMinigame);

        // A pad that is fading out does not close the one opened next, away from its notebook.
        baldi.SpawnNotebookRpc();
        // The second notebook is placed beside the player's new position, so its pad opens while
        // the first pad may still be fading out.
        Object.FindObjectsOfType<NotebookPickup>().Single(n => n != notebook).transform.position = new Vector3(0, 0.5f, 11.5f);
        player.transform.position = new Vector3(0, 0, 10);
        Engine.Step(0.02f);
        Host.OpenPad();
        Engine.Step(0.02f);
        Assert.True(NotebookMinigame.inMinigame);
        Host.Key("q");
        // The player is put back at the first notebook, and Engine.Run lets the closing pad finish
        // before the next open.
        player.transform.position = Vector3.zero;
        Engine.Run(1.5f);

        Open(2);
        // Stepping 2.5 units away from the notebook closes the pad on the next frame.
        player.transform.position = new Vector3(0, 0, -2.5f);
        Engine.Step(0.02f);
        Assert.False(NotebookMinigame.inMinigame);
        player.transform.position = Vector3.zero;
        Engine.Run(1.5f);

        Open(2);
        // The flag is on for only one frame, which is enough to close the pad. It is cleared right
        // away so that later opens work.
        BaldiEnemyAI.inKillAnimClient = true;
        Engine.Step(0.02f);
        BaldiEnemyAI.inKillAnimClient = false;
        Assert.False(NotebookMinigame.inMinigame);
        Engine.Run(1.5f);

        Open(2);
        player.isPlayerDead = true;
        Engine.Step(0.02f);
        Assert.False(NotebookMinigame.inMinigame);
        // After a close caused by death, the notebook goes back to Idle rather than staying
        // claimed.
        Assert.Equal(NotebookPickup.State.Idle, notebook.currentState);
    }

    [Fact]
    public void CursorFollowsLookAndAClickPressesTheButtonUnderIt()
    {
        NotebookPickup notebook = Host.Notebook(out _);
        // Fixed questions (7 + 5 on all three) make the answer 12, which the clicks below enter.
        notebook.SetQuestionsClientRpc(Enumerable.Repeat(new NotebookPickup.QuestionObject(7, 5, NotebookPickup.Operators.Addition), 3).ToArray());
        IngamePlayerSettings.Instance.settings.lookSensitivity = 5;
        // The settings are raised so that the cursor moves 0.3 units per unit of look input; the
        // finally block restores yctpSensitivity to 1.
        PluginConfig.yctpSensitivity.Value = 3;
        try
        {
            PlayerControllerB player = Host.Player();
            NotebookMinigame pad = Host.OpenPad();
            InputAction look = player.playerActions.Movement.Look;
            Transform cursor = Host.Get<GameObject>(pad, "cursor").transform;
            void Click(string button, Vector2 at)
            {
                // The look input is the distance to the target divided by 0.3, so a single frame
                // moves the cursor exactly onto the target.
                look.Feed((at - (Vector2)cursor.localPosition) * (1 / 0.3f));
                Engine.Step(0.02f);
                // The look input is cleared after one frame so the cursor does not keep drifting
                // while the click is checked.
                look.Reset();
                Assert.True(Vector3.Distance(at, cursor.localPosition) < 0.01f);
                Mouse.current.leftButton.Press();
                Engine.Step(0.02f);
                BPButton pressed = pad.transform.Find(button).GetComponent<BPButton>();
                // While the mouse button is held, the button under the cursor shows its held
                // sprite, and it goes back to its default sprite on release.
                Assert.Same(pressed.heldSprite, pressed.GetComponent<Image>().sprite);
                Mouse.current.leftButton.Release();
                Engine.Step(0.02f);
                Assert.Same(pressed.defaultSprite, pressed.GetComponent<Image>().sprite);
            }
            Click("Button 1", new Vector2(-150, 100));
            Click("Button 2", new Vector2(-40, 110));
            Assert.Equal("12", Host.Text(pad, "text_answer"));
            Click("Button EnterAnswer", new Vector2(50, -200));
            Assert.StartsWith("Solve Math Q2", Host.Text(pad, "text_question"));
            // Look input goes to the pad cursor, so the player's rotation is never changed.
            Assert.Equal(Quaternion.identity, player.transform.rotation);

            // A very large look input only pushes the cursor to the pad's limit, (400, -300).
            look.Feed(new Vector2(10000, -10000));
            Engine.Step(0.02f);
            look.Reset();
            Assert.Equal(new Vector3(400, -300, 0), cursor.localPosition);
        }
        finally { PluginConfig.yctpSensitivity.Value = 1; }
    }

    [Fact]
    public void CreditPopupSitsBesideTheQuickMenuAndCountsUpTheBonusesFromTheTerminal()
    {
        Host.AngryRound();
        Transform hud = HUDManager.Instance.HUDContainer.transform.parent;
        // The popup is placed in the HUD's parent between HUDContainer and QuickMenu, in that
        // order.
        Assert.Equal(new[] { "HUDContainer", "CompanyCreditsPopup(Clone)", "QuickMenu" }, Enumerable.Range(0, hud.childCount).Select(i => hud.GetChild(i).name));
        CreditCounter popup = CreditCounter.Instance;
        Assert.Same(hud.GetChild(1).gameObject, popup.gameObject);
        Animator animator = Host.Get<Animator>(popup, "animator");
        string Total() => Host.Get<TMPro.TextMeshProUGUI>(popup, "text_total").text;

        // Two bonuses one frame apart are summed into one display: the total starts at the
        // terminal's 60, the extra shows "+35", and it counts up to 95.
        popup.PlayCreditsAnim(25);
        Engine.Step(0.02f);
        popup.PlayCreditsAnim(10);
        Assert.True(animator.GetBool("PanelActive"));
        Assert.Equal("60", Total());
        Assert.Equal("+35", Host.Get<TMPro.TextMeshProUGUI>(popup, "text_additional").text);
        Engine.Run(0.6f);
        int counted = int.Parse(Total());
        // Partway through, the total lies strictly between the start and the end, so it rises step
        // by step instead of jumping.
        Assert.InRange(counted, 61, 94);
        Engine.Run(0.4f);
        Assert.Equal("95", Total());
        // The collect sound plays once when the count finishes. The panel stays up a little longer
        // and hides about half a second later.
        Assert.Same(Host.Get<AudioClip>(popup, "aud_collectCredits"), popup.GetComponent<AudioSource>().oneShots.Single().clip);
        Assert.True(animator.GetBool("PanelActive"));
        Engine.Run(0.5f);
        Assert.False(animator.GetBool("PanelActive"));

        // A bonus that comes while the last one is still counted up adds to what is left of it.
        popup.PlayCreditsAnim(100);
        Engine.Run(0.6f);
        popup.PlayCreditsAnim(10);
        Engine.Run(1.5f);
        // The expected 170 is the terminal's 60 plus 100 plus 10.
        Assert.Equal("170", Total());
    }

    [Fact]
    public void PraiseStopsBaldiForItsLengthAndARepeatRestartsTheWait()
    {
        BaldiEnemyAI baldi = Host.AngryRound();
        baldi.PlayPraise();
        Vector3 at = baldi.transform.position;
        Assert.Contains(baldi.audSrc_voice.clip, baldi.aud_praise);
        Assert.True(baldi.creatureAnimator.GetBool("Happy"));
        // The second praise comes one second before the first would end, so Baldi waits a full
        // praiseLength measured from the repeat.
        Engine.Run(baldi.praiseLength - 1);
        baldi.PlayPraise();
        Engine.Run(baldi.praiseLength - 0.1f);
        Assert.Equal(State.Praising, Host.State(baldi));
        // Baldi does not move at all while he is praising.
        Assert.Equal(at, baldi.transform.position);
        Engine.Run(0.2f);
        // When the praise ends he goes back to the state stored in praiseExitState and stops being
        // happy.
        Assert.Equal(Host.Get<State>(baldi, "praiseExitState"), Host.State(baldi));
        Assert.False(baldi.creatureAnimator.GetBool("Happy"));
        Assert.True(baldi.IsAngry);
    }

    [Fact]
    public void ExitHintShowsTheBoundKeyWhichClosesThePad()
    {
        Host.Notebook(out _);
        // The hint text shows the key currently bound to the exit action.
        Assert.Equal("Exit [Q]", Host.Text(Host.OpenPad(), "text_exitControls"));
        Host.Key("q");
        Engine.Run(1.5f);

        // After the exit action is rebound to X, Q no longer closes the pad and X does. The
        // finally block clears the override.
        InputUtilsCompat.input_nb_exit.ApplyBindingOverride("<Keyboard>/x");
        try
        {
            Assert.Equal("Exit [X]", Host.Text(Host.OpenPad(), "text_exitControls"));
            Host.Key("q");
            Assert.True(NotebookMinigame.inMinigame);
            Host.Key("x");
            Assert.False(NotebookMinigame.inMinigame);
        }
        finally { InputUtilsCompat.input_nb_exit.ApplyBindingOverride(null); }
    }
}
