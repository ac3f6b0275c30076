/*
 * Runs a networked notebook that a player opens to answer three generated arithmetic questions.
 * When it ends, it changes the parent Baldi's anger and the group credits. In Start the owner
 * picks a cover material and the questions and sends them to all clients, while the server
 * broadcasts the config values. A client's OpenNotebook asks the server to claim the notebook and
 * spawns the local minigame UI. The server keeps currentState, activeClientID and
 * completedQuestions and mirrors them to clients by RPC; three accepted answers or one failure
 * lead to CompleteNotebook, which unregisters from Baldi and destroys the object after a delay.
 */
using BaldiPlus.UI;
using GameNetcodeStuff;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using static BaldiPlus.BaldiPlus;

namespace BaldiPlus
{
    public partial class NotebookPickup: NetworkBehaviour
    {
        /// <summary>
        /// Start picks a random index into this list, so it must hold at least one material; the
        /// chosen entry goes into material slot 1 of meshRenderer.
        /// </summary>
        [SerializeField]
        private List<Material> coverMats = new List<Material>();
        
        [SerializeField]
        private InteractTrigger interact;
        [SerializeField]
        private SkinnedMeshRenderer meshRenderer;
        
        /// <summary>
        /// Idle until a client claims the notebook, Opened while that client answers, and Completed
        /// once finished; each server RPC acts only in its matching state.
        /// </summary>
        public enum State
        {
            Idle,
            Opened,
            Completed
        }

        public enum Operators
        {
            Addition,
            Subtraction,
            Multiplication
        }
        
        /// <summary>
        /// Two operands and an operator; INetworkSerializable lets a whole array of these travel in
        /// SetQuestionsClientRpc.
        /// </summary>
        public struct QuestionObject: INetworkSerializable
        {
            public int num1;
            public int num2;
            public Operators equationOperator;

            public QuestionObject(int num1, int num2, Operators equationOperator)
            {
                this.num1 = num1;
                this.num2 = num2;
                this.equationOperator = equationOperator;
            }

            public string SerializeQuestion()
            {
            	// Joins the values with no separator, so operands 3 and 7 with Subtraction (value
            	// 1) give "371".
            	return $"{num1}{num2}{(int)equationOperator}";
            }

            public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
            {
            	serializer.SerializeValue(ref num1);
            	serializer.SerializeValue(ref num2);
            	serializer.SerializeValue(ref equationOperator);
            }

            public override string ToString()
            {
            	// Any operator other than Addition is printed as "-".
            	string op = equationOperator == Operators.Addition ? "+" : "-";
            	return $"{num1} {op} {num2}";
            }
        }

        /// <summary>
        /// Always three entries: the owner fills them, and clients replace the whole array when
        /// SetQuestionsClientRpc arrives.
        /// </summary>
        public QuestionObject[] questions = new QuestionObject[3];
        
        private void SetQuestions()
        {
        	// Random.Range with ints excludes its upper bound, so each operand is 0 to 9 and the
        	// operator index is 0 or 1, which gives Addition or Subtraction.
        	for (int i = 0; i < 3; i++)
        	{
        		int num1 = Random.Range(0, 10);
        		int num2 = Random.Range(0, 10);
        		Operators @operator = (Operators)Random.Range(0, 2);
        		QuestionObject q = new QuestionObject(num1, num2, @operator);
        		questions[i] = q;
        	}
        	
        	// Sent once, after all three slots are filled.
        	SetQuestionsClientRpc(questions);
        }

        public Animator animator;
        public BaldiEnemyAI parentBaldi;

        public State currentState = State.Idle;
        public int completedQuestions = 0;

        /// <summary>
        /// Set only on the client that spawned the minigame UI, and only there is
        /// completedQuestions forwarded to minigameRef.
        /// </summary>
        public bool inMinigame = false;

        public float angerDecrease = 0.6f;

        /// <summary>
        /// Server-side record of the client that claimed the notebook; close and answer RPCs that
        /// carry any other ID are ignored.
        /// </summary>
        private ulong activeClientID;
        private PlayerControllerB activePlayer;
        private NotebookMinigame minigameRef;


        [SerializeField]
        private GameObject minigamePrefab;

        [SerializeField]
        private AudioSource audioSource;
        [SerializeField]
        private AudioClip aud_correct;
        [SerializeField]
        private AudioClip aud_incorrect;
        [SerializeField]
        private AudioClip aud_open;
        [SerializeField]
        private AudioClip aud_collect;
        [SerializeField]
        private AudioClip aud_wow;

        /// <summary>
        /// These defaults hold until ApplyConfigSettingsRpc overwrites them. The bonus is
        /// subtracted from Baldi's anger on success and the penalty is added on failure.
        /// </summary>
        private float completeNotebookBonus = 1f;
        private float failNotebookPenalty = 1.2f;

        [HideInInspector]
        public bool restoreStamina = true;
        [HideInInspector]
        public bool disableStaminaRegen = true;
        [HideInInspector]
        public int bonusCredits = 25;
        private Terminal terminal;

        private void Start()
        {
            if (IsOwner)
            {
                // Found only on the owner, which is also the only place CompleteNotebook gets past
                // its IsOwner check and uses terminal.
                terminal = FindObjectOfType<Terminal>();
                int matI = Random.Range(0, coverMats.Count);
                SetCoverMatClientRpc(matI);
                
                SetQuestions();
            }
            // The server reads the plugin config and pushes it so every peer, the host included,
            // uses the same values.
            if (IsServer)
            {
                ApplyConfigSettingsRpc(BaldiPlus.PluginConfig.completedNotebookBonus.Value,
                                        BaldiPlus.PluginConfig.failedNotebookPenalty.Value,
                                        BaldiPlus.PluginConfig.restoreStaminaNotebook.Value,
                                        BaldiPlus.PluginConfig.disableRegenNotebook.Value,
                                        BaldiPlus.PluginConfig.notebookCreditBonus.Value);
            }
        }
        
        [Rpc(SendTo.Everyone)]
        void ApplyConfigSettingsRpc(float completeBonus, float failPenalty, bool stamina, bool regen, int credits)
        {
            completeNotebookBonus = completeBonus;
            failNotebookPenalty = failPenalty;
            restoreStamina = stamina;
            disableStaminaRegen = regen;
            bonusCredits = credits;
        }

        [Rpc(SendTo.Everyone)]
        void ShowBonusCreditsRpc()
        {
        	UI.CreditCounter.Instance.PlayCreditsAnim(bonusCredits);
        }

        /// <summary>
        /// Any client may request a sound; the server relays the index to all clients.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void PlayAudioServerRpc(int clipIndex)
        {
            PlayAudioClientRpc(clipIndex);
        }

        [ClientRpc]
        public void PlayAudioClientRpc(int clipIndex)
        {
            AudioClip chosenClip;
            // Index 0 is correct, 1 incorrect, 2 open, and 3 collect plus a quiet wow one-shot;
            // any other index falls back to the correct sound.
            switch (clipIndex)
            {
                case 0:
                    chosenClip = aud_correct;
                    break;
                case 1:
                    chosenClip = aud_incorrect;
                    break;
                case 2:
                    chosenClip = aud_open;
                    break;
                case 3:
                    chosenClip = aud_collect;
                    audioSource.PlayOneShot(aud_wow, 0.15f);
                    break;
                default:
                    chosenClip = aud_correct;
                    break;
            }
            // Stopping first makes the new clip cut off the previous one.
            if (audioSource.isPlaying)
            {
                audioSource.Stop();
            }
            audioSource.clip = chosenClip;
            audioSource.Play();
        }
        
        [ClientRpc]
        public void SetCoverMatClientRpc(int matIndex)
        {
        	Material[] mats = meshRenderer.materials;
        	// Renderer.materials returns a copy, so the edited array must be assigned back for
        	// slot 1 to change.
        	mats[1] = coverMats[matIndex];
        	meshRenderer.materials = mats;
        }
        
        [ClientRpc]
        public void SetQuestionsClientRpc(QuestionObject[] newQuestions)
        {
        	questions = newQuestions;

            Logger.LogDebug("Recieved QuestionObjects for notebook:");
        	foreach (var q in newQuestions)
            {
                Logger.LogDebug("    " + q.ToString());
            }
        }

        [Rpc(SendTo.Everyone)]
        void UpdateStateRpc(State newState)
        {
            currentState = newState;
        }

        [ServerRpc(RequireOwnership = false)]
        public void NotebookOpenedServerRpc(ulong clientID)
        {
        	// Only the first claim succeeds; later open requests while Opened or Completed are
        	// dropped, and activeClientID keeps the first claimant.
        	if (currentState != State.Idle) return;
        	activeClientID = clientID;
        	PlayAudioClientRpc(2);
        	UpdateStateRpc(State.Opened);
        }
        
        public void NotebookOpenedClient()
        {
            if (!IsClient) return;
            
            inMinigame = true;
            GameObject go = Instantiate(minigamePrefab, HUDManager.Instance.HUDContainer.transform.parent);
            // Taking QuickMenu's current sibling index pushes QuickMenu one step later, so it
            // draws above the minigame.
            go.transform.SetSiblingIndex(HUDManager.Instance.HUDContainer.transform.parent.Find("QuickMenu").GetSiblingIndex());
	        minigameRef = go.GetComponent<NotebookMinigame>();
            minigameRef.notebook = this;
        }
        
        [ClientRpc]
        public void UpdateCompletedQuestionsClientRpc(int newVal)
        {
        	completedQuestions = newVal;
        	if (inMinigame)
        	{
        		minigameRef.completedQuestions = newVal;
        	}
        }

        public void OpenNotebook(PlayerControllerB player)
        {
            // Uses this client's mirrored state; the server repeats the same check before
            // accepting the claim.
            if (currentState != State.Idle) return;
            NotebookOpenedServerRpc(player.actualClientId);
            NotebookOpenedClient();
        }
        
        [ServerRpc(RequireOwnership = false)]
        public void CloseNotebookEarlyServerRpc(ulong clientID)
        {
            if (currentState != State.Opened) return;
        	// Only the client that opened the notebook can close it.
        	if (clientID != activeClientID) 
        	{
        		return;
        	}
        	// Back to Idle, so the notebook can be opened again.
        	UpdateStateRpc(State.Idle);
        }
        
        [ServerRpc(RequireOwnership = false)]
        public void CompleteQuestionServerRpc(ulong clientID)
        {
        	if (currentState != State.Opened)
        	{
        		return;
        	}
        	 
        	if (clientID != activeClientID) 
        	{
        		return;
        	}
        	
        	// Each accepted answer bumps the count and mirrors it; when the count goes from 2 to
        	// 3, the notebook finishes as a success.
        	completedQuestions++;
        	UpdateCompletedQuestionsClientRpc(completedQuestions);
        	if (completedQuestions >= 3) // finish notebook
        	{
                CompleteNotebook(true);
        	 }
        }
        void CompleteNotebook(bool correct)
        {
        	// Does nothing unless this instance is the owner.
        	if (!IsOwner) return;
        	
        	UpdateStateRpc(State.Completed);

        	if (correct)
        	{
                PlayAudioClientRpc(3);
                parentBaldi.PlayPraise();
                // The bonus is negated, so with the default of 1 anger drops by 1.
                parentBaldi.ModifyAnger(-completeNotebookBonus);
                // The credit award and its popup are skipped when bonusCredits is zero or
                // negative.
                if (bonusCredits > 0)
                {
                    ShowBonusCreditsRpc();
                    Logger.LogDebug($"Added {bonusCredits} credits from notebook");
                	terminal.groupCredits += bonusCredits;
                    // Credits are changed locally, then pushed to clients together with the
                    // current dropship item count.
                    terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
                }
        	}
            else
            {
                parentBaldi.ModifyAnger(failNotebookPenalty);
                // A failed notebook also makes a BadMath noise at its position.
                BaldiHearing.ActivateNoise(transform.position, BaldiHearing.NoiseType.BadMath);
            }

            // Unregisters from Baldi right away, while the object itself lingers until
            // DelayedDeletion finishes.
            parentBaldi.RemoveNotebook(this);
            StartCoroutine(DelayedDeletion());
        }

        [ServerRpc(RequireOwnership = false)]
        public void FailNotebookServerRpc()
        {
            // A failure also counts as one answered question before the notebook ends, so clients
            // see the count move.
            if (currentState != State.Opened) return;
            
            completedQuestions++;
            UpdateCompletedQuestionsClientRpc(completedQuestions);
            CompleteNotebook(false);
        }

        IEnumerator DelayedDeletion()
        {
            // Destruction waits 2.5 seconds after the state and audio RPCs have been sent.
            yield return new WaitForSeconds(2.5f);
            Destroy(gameObject);
        }
    }
}
