/*
 * Drives a networked enemy as a state machine. It creeps toward the nearest player while inviting
 * and stops while any player sees it. A touch starts a countdown, after which it roams, chases and
 * attacks in slap-timed bursts whose spacing comes from a curve of rising anger. The owner chooses
 * states and targets in DoAIInterval, sends the destination, anger and slap cooldown to the other
 * peers, and hands ownership to the target's client. Update runs on every peer: it steers toward
 * targetPosition, moves the mouth from voice amplitude and aims the head and eyes, and on the
 * owner it grows anger, fires slaps and spawns notebooks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace BaldiPlus
{
    public partial class BaldiEnemyAI : EnemyAI
    {
        /// <summary>
        /// Roaming, Chasing and Attacking make up IsAngry. Inviting, Counting and Praising are the
        /// calm states, where no slap, anger growth, notebook spawn or contact kill happens.
        /// </summary>
        public enum State : int
        {
            Inviting = 0x00,
            Counting = 0x01,
            Roaming = 0x02,
            Chasing = 0x03,
            Attacking = 0x04,
            Praising = 0x05
        }

        /// <summary>
        /// Gates anger growth, slapping, notebook spawning, contact kills, the path reachability
        /// check and look targeting.
        /// </summary>
        public bool IsAngry
        {
            get
            {
                return ((
                    currentState == State.Roaming
                    || currentState == State.Chasing)
                    || currentState == State.Attacking);
            }
        }

        ///////////////////////////////////////////////

        [Header("Audio")]
        public AudioSource audSrc_sfx;
        /// <summary>
        /// Speech played here is sampled in Update to move the mouth. mouthSensitivity maps the
        /// peak absolute sample of each frame to a weight that is multiplied by 100 for blend shape
        /// 0.
        /// </summary>
        public AudioSource audSrc_voice;
        public AnimationCurve mouthSensitivity;

        public AudioClip[] aud_praise = new AudioClip[6];
        /// <summary>
        /// CountingWaitStuff plays indices 9 down to 0, so all ten entries are used.
        /// </summary>
        public AudioClip[] aud_count = new AudioClip[10];
        public AudioClip[] aud_hear = new AudioClip[2];
        public AudioClip[] aud_stalk = new AudioClip[5];
        public AudioClip aud_slap;
        public AudioClip[] aud_buzz = new AudioClip[0];
        public AudioClip aud_finishCounting;
        public AudioClip aud_startCounting;
        /// <summary>
        /// StartTalking replaces this with the interleaved sample data of the current clip, and
        /// Update scans it to find the loudness for the mouth.
        /// </summary>
        private float[] voiceSamples = new float[256000];
        /// <summary>
        /// Seconds of already-played samples that are scanned again each frame, so the mouth peak
        /// lingers. For example, 0.1 s at 44100 Hz stereo is 8820 samples.
        /// </summary>
        public float sampleHangTime = 0.1f;
        /// <summary>
        /// Interleaved sample index where the previous frame's scan stopped; reset to 0 whenever a
        /// new clip starts.
        /// </summary>
        private int lastSample = 0;

        /// <summary>
        /// Maps anger to the seconds between slaps. It is evaluated after each slap, so the gap
        /// reflects the anger at that moment.
        /// </summary>
        public AnimationCurve speedCurve;
        public AnimationCurve noisePriorityFalloff;

        [Header("Mechanics")]
        private float anger = 1f;
        /// <summary>
        /// Last interval read from speedCurve. PlayPraise also resets slapCooldown to this value.
        /// </summary>
        private float slapInterval = 1f;
        /// <summary>
        /// Counts down on the owner. When it reaches zero a slap fires and the new interval is
        /// added rather than assigned, so any overshoot carries over: -0.02 plus an interval of 1.5
        /// gives 1.48.
        /// </summary>
        private float slapCooldown = 2f;
        /// <summary>
        /// After each slap the agent moves at moveSpeed for this many seconds and is then stopped,
        /// so pursuit happens in short bursts.
        /// </summary>
        private float totalMoveTime = 0.1F;
        private float currentMoveTime = 0f;

        private float notebookTimer = 0f;
        /// <summary>
        /// Starts at the static invitingSpeed and grows by inviteSpeedPerSecond while inviting
        /// before anyone is tagged: 2.6 + 0.015 × 60 = 3.5 after one minute.
        /// </summary>
        private float currentInvitingSpeed;

        public float moveSpeed = 100f;
        public float angerPerSecond = 0.02f;
        public float praiseLength = 5f;
        public float viewAngle = 135f;
        public int viewRange = 200;
        public float notebookSpawnInterval = 30f;
        /// <summary>
        /// The notebook timer runs at this factor raised to the number of active notebooks. With
        /// 0.75 and two notebooks it runs at 0.5625 speed, so a 30 s interval takes about 53.3 s.
        /// </summary>
        public float intervalSlowdownFactor = 0.75F;

        public float inviteSpeedPerSecond = 0.015f;

        
        [Header("Misc")]
        public Transform bone_head;
        public Transform bone_leftEye;
        public Transform bone_rightEye;
        public SkinnedMeshRenderer meshObject;
        public GameObject notebookPrefab;
        [SerializeField] private Animator killCamAnimator;
        [SerializeField] private UnityEngine.Camera killCam;
        [SerializeField] private UnityEngine.Light killCamLight;
        [SerializeField] private Vector3 notebookSpawnOffset = new Vector3(0, 0.5f, 0);
        private bool debug_frozen = false;

        /// <summary>
        /// Filled where SpawnNotebookRpc runs and emptied through RemoveNotebook. Its count slows
        /// the notebook timer.
        /// </summary>
        private List<NotebookPickup> activeNotebooks = new List<NotebookPickup>();

        private State currentState = State.Inviting;
        /// <summary>
        /// Rewritten on every AI interval during praise. PraiseWait switches to it when praise
        /// ends.
        /// </summary>
        private State praiseExitState = State.Attacking;
        /// <summary>
        /// Static, so every instance starts inviting at the same shared speed.
        /// </summary>
        public static float invitingSpeed = 2.6f;

        private float attackStateBuffer = 0.1f;
        private float currentAttackStateBuffer = 0f;

        private IEnumerator activePraiseRoutine;
        private Vector3 targetPosition = Vector3.zero;

        private float currentNoisePriority = 0f;
        /// <summary>
        /// Static flag that is true on the local client while its kill camera sequence plays. It
        /// makes the head turn quickly toward the kill camera.
        /// </summary>
        public static bool inKillAnimClient = false;

        // -- FUNNY -- //
        private bool taggedPlayer = false;
        /// <summary>
        /// Edge flag: it is set on the first frame the enemy is seen and cleared when it is not, so
        /// the stalk quote is rolled once per sighting.
        /// </summary>
        private bool seenStalking = false;
        private float currentStalkingQuoteCooldown = 0f;
        /// <summary>
        /// Minimum seconds between stalk quotes. With the 0.25 chance, a quote plays on about one
        /// sighting in four, and never more than once per 20 s.
        /// </summary>
        public static float stalkingQuoteCooldown = 20f;
        public static float stalkingQuoteChance = 0.25f;

        /// <summary>
        /// Set to 0.5 on every peer by UpdateVoiceHearCooldownRpc, then counted down by Update.
        /// </summary>
        [HideInInspector] public float speakHearDebounce = 0f;
        /// <summary>
        /// Set on every peer by SetIsKillingRpc and cleared in Update when currentKillCooldown runs
        /// out. While set, it blocks new contact kills, the owner's AI interval, anger growth and
        /// slaps.
        /// </summary>
        [HideInInspector] public bool isKilling = false;
        public float killCooldown = 1.5f;
        private float currentKillCooldown = 0f;
        /// <summary>
        /// Limits UpdateEnemyPositionRpc during a slap burst to one call every 0.05 s on the owner.
        /// </summary>
        private float slapReplicateDebounce = 0f;

        // -- Clock Shit -- //
        private float angerReductionOnKill = 1.5f;
        /// <summary>
        /// Seconds between count clips. This value and angerReductionOnKill are only defaults;
        /// ApplyConfigSettingsRpc overwrites both.
        /// </summary>
        private float countdownInterval = 2f;

        private bool debug_mode = false;
        /// <summary>
        /// Debug data is logged every 30 frames in Update, whether or not debug_mode is set.
        /// </summary>
        private static int debugOutputFrameInterval = 30;
        private int debugOutputCounter = 0;

        /// <summary>
        /// Restarts the voice source with a new clip and copies the clip's samples so Update can
        /// read loudness. The buffer size is length × frequency × channels, rounded up: a 2 s mono
        /// clip at 44100 Hz needs 88200 floats.
        /// </summary>
        public void StartTalking(AudioClip voiceClip)
        {
            if (audSrc_voice.isPlaying) { audSrc_voice.Stop(); }
            lastSample = 0;

            int totalSamples = Mathf.CeilToInt(voiceClip.length * voiceClip.frequency * voiceClip.channels);
            voiceSamples = new float[totalSamples];
            voiceClip.GetData(voiceSamples, 0);

            audSrc_voice.clip = voiceClip;
            audSrc_voice.Play();
        }

        /// <summary>
        /// The notebook timer starts at a full interval. The owner announces the starting Inviting
        /// state, and the server pushes the config values to every peer.
        /// </summary>
        public override void Start()
        {
            base.Start();
            if (debug_mode)
            {
                HUDManager.Instance.AddTextToChatOnServer("Baldi Debug mode is enabled. Remember to disable for release!");
            }
            
            notebookTimer = notebookSpawnInterval;
            currentInvitingSpeed = invitingSpeed;

            if (IsOwner)
            {
                SetStateRpc(State.Inviting);
            }

            if (IsServer)
            {
                // The config gives anger per minute, and this divides it by 60 to get per second:
                // 1.2 per minute becomes 0.02 per second.
                ApplyConfigSettingsRpc(
                    BaldiPlus.PluginConfig.startingAnger.Value,
                    BaldiPlus.PluginConfig.angerPerMinute.Value / 60f,
                    BaldiPlus.PluginConfig.angerReductionOnKill.Value,
                    BaldiPlus.PluginConfig.countingInterval.Value);
            }
        }

        /// <summary>
        /// Runs on every peer, server included, so all copies hold the same anger, growth, kill
        /// reduction and count interval.
        /// </summary>
        [Rpc(SendTo.Everyone)]
        private void ApplyConfigSettingsRpc(float startingAnger, float angerPerSecond, float angerLossOnKill, float countInterval)
        {
            this.angerPerSecond = angerPerSecond;
            this.anger = startingAnger;
            this.angerReductionOnKill = angerLossOnKill;
            this.countdownInterval = countInterval;
        }

        /// <summary>
        /// Ends any slap burst by zeroing move time and speed, and resets the slap cooldown to the
        /// last interval. One random clip index is chosen here and sent, so every client plays the
        /// same praise line.
        /// </summary>
        public void PlayPraise()
        {
            currentMoveTime = 0;
            slapCooldown = slapInterval;
            agent.speed = 0;

            int clipToPlay = UnityEngine.Random.Range(0, aud_praise.Length);
            PlayPraiseSequenceClientRpc(clipToPlay);

            // Stopping the running PraiseWait first keeps it from ending the new praise early, so
            // repeated praise extends the pause.
            if (currentState == State.Praising) { StopCoroutine(activePraiseRoutine); }
            activePraiseRoutine = PraiseWait();
            StartCoroutine(activePraiseRoutine);
            SetStateRpc(State.Praising);
        }

        /// <summary>
        /// Has an effect only on the owner, and is ignored while counting, so the target stays
        /// fixed for the whole countdown.
        /// </summary>
        private void SetTarget(PlayerControllerB newTargetPlayer)
        {
            if (!IsOwner) { return; }
            if (currentState == State.Counting) { return; }

            targetPlayer = newTargetPlayer;
        }

        /// <summary>
        /// After praiseLength seconds, applies the exit state that DoAIInterval last chose and
        /// clears the Happy animation on clients.
        /// </summary>
        private IEnumerator PraiseWait()
        {
            yield return new WaitForSeconds(praiseLength);
            SetStateRpc(praiseExitState);
            ExitPraiseClientRpc();
        }

        public void RemoveNotebook(NotebookPickup notebook)
        {
            if (activeNotebooks.Contains(notebook))
            {
                activeNotebooks.Remove(notebook);
            }
        }

        /// <summary>
        /// Anger never drops below 0.75: 1.2 minus 1.5 gives 0.75, not -0.3.
        /// </summary>
        public void ModifyAnger(float change) { anger = System.Math.Max(anger + change, 0.75f); }

        /// <summary>
        /// Runs on the server. It records the notebook, links it back to this enemy and
        /// network-spawns it at the enemy's position plus notebookSpawnOffset, with the enemy's
        /// rotation.
        /// </summary>
        [Rpc(SendTo.Server)]
        public void SpawnNotebookRpc()
        {
            GameObject notebook = Instantiate(notebookPrefab, RoundManager.Instance.mapPropsContainer.transform);
            NotebookPickup notebookScript = notebook.GetComponent<NotebookPickup>();
            activeNotebooks.Add(notebookScript);
            notebookScript.parentBaldi = this;

            notebook.transform.rotation = this.transform.rotation;
            notebook.transform.position = this.transform.position + notebookSpawnOffset;
            notebook.GetComponent<NetworkObject>().Spawn();
        }

        private Vector3 GetClosestPointOnNavMesh(Vector3 pos)
        {
            NavMeshHit closestHit;
            NavMesh.SamplePosition(pos, out closestHit, 1.5f, NavMesh.AllAreas);
            return closestHit.position;
        }

        /// <summary>
        /// Leads the target by a quarter unit in the direction of its current velocity. A player
        /// running east becomes a destination 0.25 east of where they stand.
        /// </summary>
        private void AttackToChasing()
        {
            Vector3 moveDir = targetPlayer.thisController.velocity.normalized * 0.25f;
            Vector3 travelPos = targetPlayer.transform.position + moveDir;
            targetPosition = travelPos;
            SetStateRpc(State.Chasing);
        }

        [Rpc(SendTo.Everyone)]
        private void StartCountingRpc()
        {
            // Touches that arrive from several clients at once start one count.
            if (taggedPlayer) { return; }
            taggedPlayer = true;
            // Every peer stops the agent and plays the start-of-count line. Only the server runs
            // the countdown timeline.
            agent.speed = 0f;
            StartTalking(aud_startCounting);
            if (IsServer)
            {
                StartCoroutine(CountingWaitStuff());
            }
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void CountAnimSyncThingyRpc(int mode)
        {
            switch (mode)
            {
                case 0:
                    creatureAnimator.SetBool("Counting", true);
                    break;
                case 1:
                    creatureAnimator.SetBool("Happy", false);
                    creatureAnimator.SetBool("Counting", false);
                    break;
            }
        }

        /// <summary>
        /// Waits for the start line plus 0.6 s, enters Counting, plays count clips 9 down to 0 with
        /// countdownInterval after each, plays the finish line plus 1 s, then switches to Roaming.
        /// At a 2 s interval the count alone takes 20 s.
        /// </summary>
        private IEnumerator CountingWaitStuff()
        {
            yield return new WaitForSeconds(aud_startCounting.length + 0.6f);
            CountAnimSyncThingyRpc(0);
            SetStateRpc(State.Counting);
            for (int i = 9; i > -1; i--)
            {
                StartTalkingRpc(1, i);
                yield return new WaitForSeconds(countdownInterval);
            }
            
            StartTalkingRpc(2, 0);
            yield return new WaitForSeconds(aud_finishCounting.length + 1f);
            CountAnimSyncThingyRpc(1);
            SetStateRpc(State.Roaming);
        }

        /// <summary>
        /// No contact effect while counting or praising.
        /// </summary>
        public override void OnCollideWithPlayer(Collider other)
        {
            if (
                currentState == State.Counting
                || currentState == State.Praising
            ) { return; }

            // Returns the touching player, or null when the collision does not qualify.
            PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other, false, false);
            // The first touch while inviting starts the countdown; taggedPlayer stays true
            // afterwards, so inviting never restarts it. Only the touched player's own client
            // sends it.
            if (currentState == State.Inviting && !taggedPlayer && player != null && player.IsOwner)
            {
                StartCountingRpc();
            }
            else if (IsAngry && !isKilling)
            {
                // Kills happen only when the round allows local death. Only the touched player's
                // own client starts the kill, so each death sequence runs on the victim's machine.
                if (!StartOfRound.Instance.allowLocalPlayerDeath) { return; }
                if (player.IsOwner)
                {
                    // The buzz index is chosen once and sent, so every peer plays the same sound.
                    SetIsKillingRpc(UnityEngine.Random.Range(0, aud_buzz.Length));
                    inKillAnimClient = true;
                    StartCoroutine(PlayerKillSequence());
                }
            }
        }

        /// <summary>
        /// Runs only on the victim's client. It switches to the kill camera and sets the animator
        /// speed to 999 so the animation runs through almost at once. It turns the player's body to
        /// face away from the enemy and hides the arms. After 1 s it restores everything and kills
        /// the player with a horizontal velocity of -50 along the enemy-to-player direction,
        /// throwing the body back toward the enemy.
        /// </summary>
        private IEnumerator PlayerKillSequence()
        {
            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            player.StopHoldInteractionOnTrigger();
            killCamAnimator.SetTrigger("KillCam");
            StartOfRound.Instance.SwitchCamera(killCam);

            killCam.enabled = true;
            killCamLight.enabled = true;
            creatureAnimator.speed = 999f;
            Vector3 dir = player.thisPlayerBody.position - this.transform.position;
            dir.y = 0;
            player.thisPlayerBody.rotation = Quaternion.LookRotation(dir);
            player.thisPlayerModelArms.enabled = false;

            yield return new WaitForSeconds(1f);
            creatureAnimator.speed = 1;
            killCam.enabled = false;
            killCamLight.enabled = false;
            inKillAnimClient = false;
            Vector3 launchDir = Vector3.Normalize(player.thisPlayerBody.position - this.transform.position);
            launchDir.y = 0;
            player.KillPlayer(launchDir * -50, true);
        }

        /// <summary>
        /// Counts the enemy as seen when any targetable player has line of sight to the low body
        /// point or the left point, and that player's camera is more than 0.3 units from the eye
        /// (0.09 is 0.3 squared).
        /// </summary>
        private bool VisibleByAnyPlayer()
        {
            bool result = false;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (!PlayerIsTargetable(player)) { continue; }

                bool mainLoS = player.HasLineOfSightToPosition(transform.position + Vector3.up * 0.6f, 68, 60);
                bool left = player.HasLineOfSightToPosition(transform.position + Vector3.up * 1.3f + transform.right * -0.7f, 68, 60);
                bool right = player.HasLineOfSightToPosition(transform.position + Vector3.up * 1.3f + transform.right * 0.7f, 68, 60);
                bool high = player.HasLineOfSightToPosition(transform.position + Vector3.up * 2, 68, 60);
                bool notnearme = (player.gameplayCamera.transform.position - this.eye.position).sqrMagnitude > 0.09f;

                if (((mainLoS || left) && notnearme))
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// NotOwner keeps the owner from overwriting its own authoritative values.
        /// </summary>
        [Rpc(SendTo.NotOwner)]
        public void SyncTargetDataRpc(Vector3 dest, float anger, float slapCooldown, ulong clientID = 999)
        {
            // 99 is the value FinaliseTargetChange sends to clear the target; 999 is the default
            // that leaves the target untouched and only updates the destination. Anger and the
            // slap cooldown go along, so a client that becomes the owner goes on from them.
            if (clientID == 99)
            {
                targetPlayer = null;
            }
            else if (clientID != 999)
            {
                targetPlayer = BaldiPlus.GetPlayerByClientID(clientID);
            }
            targetPosition = dest;
            this.anger = anger;
            this.slapCooldown = slapCooldown;
        }

        /// <summary>
        /// Only the owner decides, and it pauses while a kill is in progress. The old target and
        /// position are saved so that only real changes are sent at the end.
        /// </summary>
        public override void DoAIInterval()
        {
            if (IsOwner && !isKilling)
            {
                PlayerControllerB oldTargetPlayer = targetPlayer;
                Vector3 oldTargetPosition = targetPosition;

                // An attack with no target falls back to roaming.
                if (currentState == State.Attacking && targetPlayer == null) SetStateRpc(State.Roaming);
                // While praising, picks where to go next. A target still visible in a full circle
                // resumes the attack. A known but unseen target is chased at its current position.
                // No target means roaming.
                if (currentState == State.Praising)
                {
                    PlayerControllerB[] playersInSight = GetAllPlayersInLineOfSight(360, viewRange, eye);
                    bool invalidTarget = playersInSight == null || !playersInSight.Contains(targetPlayer) || !PlayerIsTargetable(targetPlayer);
                    if (invalidTarget)
                    {
                        if (targetPlayer == null) // no target
                        {
                            praiseExitState = State.Roaming;
                        }
                        else
                        {
                            targetPosition = targetPlayer.transform.position;
                            praiseExitState = State.Chasing;
                        }
                    }
                    else
                    {
                        praiseExitState = State.Attacking;
                    }
                }

                if (IsAngry)
                {
                    float localViewAngle = viewAngle;
                    // Roaming narrows the view cone: 135 / 1.3 is about 103.8 degrees.
                    if (currentState == State.Roaming) { localViewAngle /= 1.3f; };

                    PlayerControllerB[] playersInLoS = GetAllPlayersInLineOfSight(localViewAngle, viewRange, eye);
                    PlayerControllerB seenPlayerCache = null;

                    bool visibleAttackCandidate = false;
                    // If nobody is in sight, it chases the led position. If the target is lost but
                    // others are visible, the nearest other player is chosen; seenPlayerCache
                    // excludes the old target. Otherwise it chases.
                    if (currentState == State.Attacking)
                    {
                        if (playersInLoS == null)
                        {
                            AttackToChasing();
                        }
                        else if (!playersInLoS.Contains(targetPlayer) || !PlayerIsTargetable(targetPlayer))
                        {
                            if (playersInLoS.Any(player => player != targetPlayer))
                            {
                                visibleAttackCandidate = true;
                                seenPlayerCache = targetPlayer;
                            }
                            else
                            {
                                AttackToChasing();
                            }
                        }
                    }
                    else if (playersInLoS != null)
                    {
                        // Any player seen in Roaming or Chasing starts an attack.
                        visibleAttackCandidate = true;
                        SetStateRpc(State.Attacking);
                    }

                    if (visibleAttackCandidate && playersInLoS != null)
                    {
                        // Keeps the player nearest to the eye by squared distance. Because the
                        // test is strict, a player farther than about 316.2 units (the square root
                        // of 99999) is never chosen.
                        float playerSqrDistance = 99999;
                        foreach (PlayerControllerB player in playersInLoS)
                        {
                            if (seenPlayerCache != null) { if (player == seenPlayerCache) { continue; } }
                            float currentPlayerSqrDistance = (player.gameplayCamera.transform.position - eye.position).sqrMagnitude;
                            if (currentPlayerSqrDistance < playerSqrDistance)
                            {
                                playerSqrDistance = currentPlayerSqrDistance;
                                SetTarget(player);
                            }
                        }
                    }
                }
                else if (currentState == State.Inviting)
                {
                    // While inviting, always picks the closest player, who may be null.
                    SetTarget(GetClosestPlayer());
                }

                // When the path check fails or pathDistance is under 0.05 (already arrived), it
                // roams to a random AI node from the outdoor or indoor set.
                if (IsAngry && currentState != State.Attacking)
                {
                    // check if the position is reachable. if not; roam ;3
                    if (!GetPathDistance(this.targetPosition, this.transform.position) || pathDistance < 0.05f)
                    {
                        if (currentState != State.Roaming) // prevent rpc spam
                        {
                            SetStateRpc(State.Roaming);
                        }
                        SetTarget(null);
                        GameObject[] nodes;
                        if (this.isOutside)
                            nodes = RoundManager.Instance.outsideAIDryNodes;
                        else
                            nodes = RoundManager.Instance.insideAINodes;

                        targetPosition = nodes[UnityEngine.Random.Range(0, nodes.Length)].transform.position;
                    }
                }

                // A new target triggers the ownership handoff. Otherwise only a moved destination
                // is sent.
                if (targetPlayer != oldTargetPlayer)
                {
                    FinaliseTargetChange();
                }
                else if (targetPosition != oldTargetPosition)
                {
                    SyncTargetDataRpc(targetPosition, anger, slapCooldown);
                }
            }

            base.DoAIInterval();
        }

        [Rpc(SendTo.Everyone)]
        public void UpdateVoiceHearCooldownRpc()
        {
            speakHearDebounce = 0.5f;
        }

        /// <summary>
        /// Sends the new target's client ID, or 99 for no target, along with anger and slap
        /// cooldown. It then gives ownership to the target's client, or to the client in the first
        /// player slot when there is no target. The handoff is skipped when that client is the
        /// local one.
        /// </summary>
        private void FinaliseTargetChange()
        {
            if (!IsOwner)
            {
                return;
            }
            ulong changeOwnerTo = 99;
            if (targetPlayer != null) changeOwnerTo = targetPlayer.actualClientId;
            SyncTargetDataRpc(targetPosition, anger, slapCooldown, changeOwnerTo);
            if (changeOwnerTo == 99)
            {
                changeOwnerTo = StartOfRound.Instance.allPlayerScripts[0].actualClientId;
            }
            if (changeOwnerTo != StartOfRound.Instance.localPlayerController.actualClientId)
            {
                ChangeOwnershipOfEnemy(changeOwnerTo);
            }
        }

        /// <summary>
        /// Runs on every peer. It ticks timers, sets the destination from the synced
        /// targetPosition, animates the mouth and gaze, and on the owner handles anger, slaps and
        /// notebooks.
        /// </summary>
        public override void Update()
        {
            base.Update();

            if (IsOwner && debug_mode)
            {
                if (Keyboard.current.pKey.wasPressedThisFrame)
                {
                    debug_frozen = !debug_frozen;
                    BaldiPlus.Logger.LogInfo($"DEBUG - Set Baldi's frozen state to {debug_frozen}.");
                }
            }

            debugOutputCounter++;
            if (debugOutputCounter >= debugOutputFrameInterval)
            {
                debugOutputCounter -= debugOutputFrameInterval;
                string playerUsername = targetPlayer == null ? "None" : targetPlayer.playerUsername;
                string posString = $"{targetPosition.x},{targetPosition.y},{targetPosition.z}";
                string isOwner = IsOwner ? "True" : "False";
                BaldiPlus.Logger.LogDebug($"Baldi Data - Target Player: {playerUsername}   Target Pos: {posString}   Is Owner: {isOwner}");
            }

            if (speakHearDebounce > 0f) speakHearDebounce -= Time.deltaTime;
            if (currentStalkingQuoteCooldown > 0f) currentStalkingQuoteCooldown -= Time.deltaTime;
            // The kill lock ends once killCooldown seconds have passed since SetIsKillingRpc.
            if (currentKillCooldown > 0f)
            {
                currentKillCooldown -= Time.deltaTime;
                if (currentKillCooldown <= 0f) isKilling = false;
            }

            if (IsOwner && slapReplicateDebounce > 0f)
            {
                slapReplicateDebounce -= Time.deltaTime;
            }

            // During an attack the destination follows the target every frame, not only once per
            // AI interval.
            if (currentState == State.Attacking && targetPlayer != null)
            {
                targetPosition = targetPlayer.transform.position;
            }
            else if (currentState == State.Inviting)
            {
                // Only the owner creeps, and only before anyone is tagged. Speed grows steadily
                // but is applied only while unseen; any sighting freezes the agent.
                if (!taggedPlayer && IsOwner)
                {
                    currentInvitingSpeed += inviteSpeedPerSecond * Time.deltaTime;
                    if (VisibleByAnyPlayer())
                    {
                        if (!seenStalking)
                        {
                            seenStalking = true;
                            if (UnityEngine.Random.Range(0f, 1f) <= stalkingQuoteChance)
                            {
                                if (currentStalkingQuoteCooldown <= 0)
                                {
                                    currentStalkingQuoteCooldown = stalkingQuoteCooldown;
                                    StartTalkingRpc(5, UnityEngine.Random.Range(0, aud_stalk.Length));
                                }
                            }
                        }
                        agent.speed = 0f;
                    }
                    else
                    {
                        seenStalking = false;
                        agent.speed = currentInvitingSpeed;
                    }
                }
                // With nobody to invite, it holds its current position.
                if (targetPlayer == null)
                {
                    targetPosition = this.transform.position;
                }
                else
                {
                    targetPosition = targetPlayer.transform.position;
                }
            }

            SetDestinationToPosition(targetPosition, false);

            // The playback position in interleaved samples is timeSamples × channels. The scan
            // runs from lastSample minus the hang window up to that position, and the peak
            // absolute value sets the mouth. At 22050 Hz mono a 0.1 s hang spans 2205 samples.
            if (audSrc_voice.isPlaying)
            {
                AudioClip voiceClip = audSrc_voice.clip;
                int currentSample = Mathf.CeilToInt(audSrc_voice.timeSamples * voiceClip.channels);
                int sampleHang = Mathf.CeilToInt(sampleHangTime * voiceClip.frequency * voiceClip.channels);
                
                float max = 0f;
                for (int i = lastSample - sampleHang; i < currentSample; i++)
                {
                    // Skips indices before the start of the clip during the first frames.
                    if (i < 0) { continue; }

                    float current = Mathf.Abs(voiceSamples[i]);
                    if (current > max)  
                    { 
                        max = current;
                    }
                }

                lastSample = currentSample;
                meshObject.SetBlendShapeWeight(0, mouthSensitivity.Evaluate(max) * 100f);
            }
            else
            {
                meshObject.SetBlendShapeWeight(0, 0f);
            }

            // The kill camera wins with fast turning. In an attack the enemy looks at the target's
            // eye. Other angry states look at the destination only if it is in sight. Inviting
            // looks at the target, and praising looks at the nearest seen player.
            Vector3 lookPos = Vector3.zero;
            bool validLookTarget = true;
            float turnSpeed = 4f;
            if (inKillAnimClient)
            {
                turnSpeed = 100f;
                lookPos = killCam.transform.position;
            }
            else if (IsAngry)
            {
                if (currentState == State.Attacking && targetPlayer != null)
                {
                    lookPos = targetPlayer.playerEye.position;
                }
                else
                {
                    lookPos = targetPosition + Vector3.up * 1.2f;
                    validLookTarget = CheckLineOfSightForPosition(lookPos, viewAngle, viewRange, 0.5f, eye);
                }
            }
            else if (currentState == State.Inviting || currentState == State.Praising)
            {
                PlayerControllerB seenPlayer;
                if (currentState == State.Inviting && targetPlayer != null)
                {
                    seenPlayer = targetPlayer;
                }
                else
                {
                    seenPlayer = CheckLineOfSightForClosestPlayer(viewAngle, viewRange, 1, 0);
                }
                if (seenPlayer != null)
                {
                    lookPos = seenPlayer.playerEye.position;
                }
                else validLookTarget = false;
            }
            else
            {
                validLookTarget = false;
            }

            Quaternion rotationLookHead;
            Quaternion rotationLookEyes;
            if (validLookTarget)
            {
                // The head only turns around the vertical axis because y is zeroed. The eyes aim
                // fully at the point from their midpoint, and the same fixed Euler offset is
                // applied in both branches.
                Vector3 direction = lookPos - bone_head.position;
                direction.y = 0f;
                rotationLookHead = Quaternion.LookRotation(direction);

                Vector3 centrePoint = (bone_leftEye.position + bone_rightEye.position) / 2;
                rotationLookEyes = Quaternion.LookRotation(lookPos - centrePoint); ;
                rotationLookEyes *= Quaternion.Euler(0f, -90f, -90f);
            }
            else
            {
                rotationLookHead = transform.rotation;
                rotationLookEyes = transform.rotation * Quaternion.Euler(0f, -90f, -90f);
            }

            // The turn rate adds agent speed, so the head snaps around during a slap burst (speed
            // 100). At rest it eases at 4 × deltaTime, about 0.067 per frame at 60 fps.
            bone_head.rotation = Quaternion.Slerp(bone_head.rotation, rotationLookHead, (turnSpeed + agent.speed) * Time.deltaTime);
            bone_leftEye.rotation = rotationLookEyes;
            bone_rightEye.rotation = rotationLookEyes;

            if (IsAngry)
            {
                // The slap burst ticks down on every peer. The owner also sends its position every
                // 0.05 s while the burst lasts.
                if (currentMoveTime > 0)
                {
                    if (IsOwner && slapReplicateDebounce <= 0)
                    {
                        slapReplicateDebounce += 0.05f;
                        UpdateEnemyPositionRpc(this.transform.position);
                    }
                    currentMoveTime -= Time.deltaTime;
                    if (currentMoveTime <= 0f)
                    {
                        agent.speed = 0f;
                    }
                }
                if (IsOwner && !isKilling)
                {
                    // Anger grows only on the owner, and SyncTargetDataRpc carries it to the
                    // others. debug_frozen pauses the slap countdown.
                    anger += angerPerSecond * Time.deltaTime;
                    if (!debug_frozen) slapCooldown -= Time.deltaTime;
                    if (slapCooldown <= 0f)
                    {
                        BroadcastSlapRpc();
                        slapInterval = speedCurve.Evaluate(anger);
                        slapCooldown += slapInterval;
                    }

                    // The timer keeps any overshoot when it refills, and the owner asks the server
                    // to spawn the notebook.
                    notebookTimer -= Time.deltaTime * (float)System.Math.Pow(intervalSlowdownFactor, activeNotebooks.Count);
                    if (notebookTimer <= 0f)
                    {
                        notebookTimer += notebookSpawnInterval;
                        SpawnNotebookRpc();
                    }
                }
            }
        }

        /// <summary>
        /// Every peer locks kills for killCooldown seconds and plays the chosen buzz at 75% of the
        /// configured jumpscare volume. Only the owner lowers anger, and later syncs carry the new
        /// value.
        /// </summary>
        [Rpc(SendTo.Everyone)]
        public void SetIsKillingRpc(int buzzAudIndex)
        {
            isKilling = true;
            currentKillCooldown = killCooldown;
            audSrc_sfx.PlayOneShot(aud_buzz[buzzAudIndex], BaldiPlus.PluginConfig.jumpscareVolume.Value * 0.75f);
            if (IsOwner)
            {
                ModifyAnger(-angerReductionOnKill);
            }
        }

        [ClientRpc]
        public void PlayPraiseSequenceClientRpc(int clipIndex)
        {
            creatureAnimator.SetBool("Happy", true);
            StartTalking(aud_praise[clipIndex]);
        }

        /// <summary>
        /// Clip type codes: 0 praise, 1 count, 2 finish count, 3 start count, 4 hear, 5 stalk. An
        /// unknown type plays nothing.
        /// </summary>
        [Rpc(SendTo.Everyone)]
        public void StartTalkingRpc(int clipType, int clipIndex = 0)
        {
            AudioClip clipToPlay = null;
            switch (clipType)
            {
                case 0: // Praise
                    clipToPlay = aud_praise[clipIndex];
                    break;
                case 1: // Count
                    clipToPlay = aud_count[clipIndex];
                    break;
                case 2: // End Count
                    clipToPlay = aud_finishCounting;
                    break;
                case 3: // Start Count
                    clipToPlay = aud_startCounting;
                    break;
                case 4: // Hear
                    clipToPlay = aud_hear[clipIndex];
                    break;
                case 5: // Stalk
                    clipToPlay = aud_stalk[clipIndex];
                    break;
            }
            if (clipToPlay != null) StartTalking(clipToPlay);
        }

        [ClientRpc]
        public void ExitPraiseClientRpc()
        {
            creatureAnimator.SetBool("Happy", false);
        }

        /// <summary>
        /// Every peer plays the slap and starts a burst at moveSpeed for totalMoveTime. Update ends
        /// the burst by setting speed back to 0.
        /// </summary>
        [Rpc(SendTo.Everyone)]
        public void BroadcastSlapRpc()
        {
            audSrc_sfx.PlayOneShot(aud_slap);

            creatureAnimator.SetTrigger("Slap");
            currentMoveTime = totalMoveTime;
            agent.speed = moveSpeed;
        }
    }
}
