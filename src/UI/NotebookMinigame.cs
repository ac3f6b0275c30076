/*
 * A per-player math quiz opened on a NotebookPickup. Start copies settings from the notebook, sets
 * the static inMinigame flag that the player and HUD patches read, labels the exit key, and shows
 * the first question. Update closes the quiz on the kill animation, the exit key, death, or
 * walking away. Otherwise it collects typed digits and minus signs, backspace, clear and enter.
 * EnterAnswer compares the typed text with correctAnswer: a match calls CompletePress, which moves
 * to the next question or finishes after three, and a mismatch calls FailMinigame. Both paths
 * report to the notebook through server RPCs and end in ExitMinigame, which plays the exit
 * animation and destroys the object.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using LethalCompanyInputUtils.Api;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace BaldiPlus.UI
{
    public class NotebookMinigame : MonoBehaviour
    {
        /// <summary>
        /// Static, so the Harmony patches can read it without a reference. Start sets it to true,
        /// and only ExitMinigame sets it back to false.
        /// </summary>
        public static bool inMinigame = false;
        public NotebookPickup notebook;
        public static bool disableStaminaRegen = true;
        /// <summary>
        /// Both the number of answered questions and the index of the current one. It starts from
        /// the notebook's count, so reopening resumes where the player left off.
        /// </summary>
        public int completedQuestions = 0;

        [SerializeField]
        private Sprite spr_correct;

        [SerializeField]
        private Sprite spr_incorrect;

        /// <summary>
        /// One slot per question, filled in order by UpdateResults.
        /// </summary>
        [SerializeField]
        private Image[] resultImages = new Image[3];

        [SerializeField]
        private TextMeshProUGUI text_question;

        [SerializeField]
        private TextMeshProUGUI text_answer;

        [SerializeField]
        private TextMeshProUGUI text_exitControls;

        [SerializeField]
        private Animator animator;

        [SerializeField]
        private CanvasGroup canvasGroup;

        [SerializeField]
        private GameObject cursor;

        /// <summary>
        /// Overwritten by WriteQuestion, which Start calls before any input is read.
        /// </summary>
        private string correctAnswer = "hey lois";

        private PlayerControllerB player;
        private bool canInteract = true;
        /// <summary>
        /// Once set, the most recently filled result slot shows the incorrect sprite.
        /// </summary>
        public bool failedQuestion = false;

        public string[] completeQuotes = { "WOW! YOU EXIST!", "Keep up the good work or see me after class." };
        public string[] failQuotes = { "I HEAR EVERY DOOR YOU OPEN", "I GET ANGRIER FOR EACH PROBLEM YOU GET WRONG" };

        /// <summary>
        /// Key labels looked up on the current keyboard layout. The minus sign allows negative
        /// answers from subtraction.
        /// </summary>
        private List<string> validChars =
            new List<string>() { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "-" };

        private int bonusCredits =25;

        void Start()
        {
            completedQuestions = notebook.completedQuestions;
            // Captured once at start and used by the walk-away distance check in Update.
            notebookPos = notebook.transform.position;
            player = GameNetworkManager.Instance.localPlayerController;
            inMinigame = true;
            disableStaminaRegen = notebook.disableStaminaRegen;
            bonusCredits = notebook.bonusCredits;

            if (InputUtilsCompat.Enabled)
            {
                var action = InputUtilsCompat.input_nb_exit;
                // Only the first binding of the exit action is shown in the label.
                string path = action.bindings[0].effectivePath;
                string exitKey = InputControlPath.ToHumanReadableString(
                    path,
                    InputControlPath.HumanReadableStringOptions.OmitDevice
                );
                text_exitControls.text = $"Exit [{exitKey}]";
            }
            else
                text_exitControls.text = "Exit [Q]";

            foreach (Image img in resultImages)
            {
                // Clears every slot first, so unanswered questions show no sprite.
                img.sprite = null;
            }
            UpdateResults();
            WriteQuestion();
        }

        private void WriteQuestion()
        {
            // generate answer
            NotebookPickup.QuestionObject newQuestion = notebook.questions[completedQuestions];

            // Question 1 is at index 0, because the index is the number of questions already
            // answered.
            int int1 = newQuestion.num1;

            int int2 = newQuestion.num2;

            string opString = "err";
            switch (newQuestion.equationOperator)
            {
                case NotebookPickup.Operators.Addition:
                    opString = "+";
                    // Stored as a string because it is compared directly with the typed text.
                    // Example: 3 minus 7 gives "-4".
                    correctAnswer = (int1 + int2).ToString();
                    break;
                case NotebookPickup.Operators.Subtraction:
                    opString = "-";
                    correctAnswer = (int1 - int2).ToString();
                    break;
                case NotebookPickup.Operators.Multiplication:
                    correctAnswer = (int1 * int2).ToString();
                    opString = "x";
                    break;
            }

            // ugly but i know
            text_question.text =
                $"Solve Math Q{completedQuestions + 1}\n\n{int1}{opString}{int2}=?";
            text_answer.text = "";
        }

        private void UpdateResults()
        {
            for (int i = 0; i < completedQuestions; i++)
            {
                // Only the last filled slot can be marked incorrect. Example: after failing the
                // second question, completedQuestions is 2, so slot 0 is correct and slot 1 is
                // incorrect.
                if (i == completedQuestions - 1 && failedQuestion)
                {
                    resultImages[i].sprite = spr_incorrect;
                }
                else
                {
                    resultImages[i].sprite = spr_correct;
                }
            }
        }

        void Update()
        {
            // literally quit the minigame because u would need to restart the notebook minigame
            if (BaldiEnemyAI.inKillAnimClient)
            {
                ExitPress();
                return;
            }

            // The exit key is ignored once interaction is off, such as during the fail delay.
            if (WasKeyPressed("exit") && canInteract)
            {
                ExitPress();
                return;
            }

            // destroy minigame if player is dead
            if (player.isPlayerDead)
            {
                ExitPress();
                return;
            }

            // destroy minigame if player walks away

            if ((notebookPos - player.transform.position).magnitude > 3.5f)
            {
                ExitPress();
                return;
            }

            // writing answers
            if (canInteract)
            {
                // Several keys pressed in one frame are appended in list order, not in the order
                // they were pressed.
                foreach (string key in validChars)
                {
                    if (
                        Keyboard.current.FindKeyOnCurrentKeyboardLayout(key)
                            .wasPressedThisFrame
                    )
                    {
                        WriteToAnswer(key);
                    }
                }
                // handle backspace
                if (Keyboard.current.backspaceKey.wasPressedThisFrame && text_answer.text.Length > 0)
                {
                    // Removes the last character, and only when there is something to remove.
                    text_answer.text = text_answer.text.Remove(text_answer.text.Length - 1);
                }

                if (WasKeyPressed("clear"))
                {
                    ClearAnswer();
                }

                if (WasKeyPressed("enter"))
                {
                    EnterAnswer();
                }
            }
        }

        /// <summary>
        /// Maps a control name to its input action from InputUtilsCompat. An unknown name logs a
        /// warning and counts as not pressed.
        /// </summary>
        private bool WasKeyPressed(string control)
        {
            switch (control)
            {
                case "exit":
                    return InputUtilsCompat.input_nb_exit.triggered;
                case "enter":
                    return InputUtilsCompat.input_nb_enter.triggered;
                case "clear":
                    return InputUtilsCompat.input_nb_clear.triggered;
                default:
                    BaldiPlus.Logger.LogWarning("Tried to see if the control " + control + " was pressed, but it doesn't exist!");
                    return false;
            }

        }

        public void ExitPress()
        {
            // Does nothing once interaction is off. A fail or an earlier exit therefore cannot
            // send a second close request.
            if (!canInteract)
                return;

            // The server is told the notebook was closed early before the local UI is torn down.
            notebook.CloseNotebookEarlyServerRpc(player.actualClientId);
            ExitMinigame();
        }

        public void CompletePress()
        {
            // Sound 0 is played for a correct answer and sound 1 for a wrong one.
            notebook.PlayAudioServerRpc(0);
            completedQuestions += 1;
            UpdateResults();

            notebook.CompleteQuestionServerRpc(player.actualClientId);

            // Three questions end the quiz, matching the three result slots.
            if (completedQuestions < 3)
            {
                WriteQuestion();
            }
            else
            {
                // answer 3 questions correctly
                if (notebook.restoreStamina)
                {
                    // Raises the sprint meter to at least 1 and never lowers it. Example: 0.3
                    // becomes 1, and 1 stays 1.
                    player.sprintMeter = Mathf.Max(1, player.sprintMeter);
                    BaldiPlus.Logger.LogDebug("Restored Stamina from notebook");
                }

                // The quote is set before ExitMinigame, so it shows while the exit animation
                // plays.
                text_question.text = completeQuotes[Random.Range(0, completeQuotes.Length)];
                ExitMinigame();
            }
        }

        public void FailMinigame()
        {
            notebook.PlayAudioServerRpc(1);
            completedQuestions += 1;
            failedQuestion = true;
            UpdateResults();

            canvasGroup.interactable = false;
            // Stops all typing during the 1.2 second fail delay.
            canInteract = false;

            text_question.text = failQuotes[Random.Range(0, failQuotes.Length)];
            notebook.FailNotebookServerRpc();
            // FailDelay calls ExitMinigame directly instead of ExitPress, so no early-close RPC
            // follows the fail RPC.
            StartCoroutine(FailDelay());
        }

        public void WriteToAnswer(string newChar){
            if (!canInteract)
                return;
            
            // arbitrary limit due to inability for UI to fit more :P
            if (text_answer.text.Length > 9){
                return;
            }
            text_answer.text += newChar;
        }

        public void ClearAnswer(){
            if (!canInteract)
                return;
            
            text_answer.text = "";
        }

        public void EnterAnswer(){
            if (!canInteract)
                return;
            
            // check answer
            if (text_answer.text == correctAnswer)
            {
                CompletePress();
            }
            else
            {
                FailMinigame();
            }
        }

        private void ExitMinigame()
        {
            cursor.SetActive(false);
            inMinigame = false;
            // The notebook may be null here, so it is checked before its flag is cleared.
            if (notebook != null) notebook.inMinigame = false;
            animator.SetTrigger("Disappear");
            canvasGroup.interactable = false;
            canInteract = false;
            // The object is destroyed 1.5 seconds later, giving the Disappear animation time to
            // play.
            StartCoroutine(DelayedDestroy());
        }

        private IEnumerator DelayedDestroy()
        {
            yield return new WaitForSeconds(1.5f);
            Destroy(gameObject);
        }

        private IEnumerator FailDelay()
        {
            yield return new WaitForSeconds(1.2f);
            ExitMinigame();
        }

        /// <summary>
        /// Notebook position recorded in Start and used by the walk-away distance check.
        /// </summary>
        private Vector3 notebookPos;
    }
}
