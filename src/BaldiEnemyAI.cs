/*
 * Drives the Baldi enemy through six states: inviting players toward him, counting down after one
 * touches him, then hunting in Roaming, Chasing and Attacking until a player is praised or killed.
 * The owner decides targets, state and destination in DoAIInterval and sends the results to the
 * other clients through the Rpc methods, while Update runs per frame on every client for steering,
 * mouth and head animation, and slap-timed movement. Anger rises over time while angry and sets
 * the slap interval through speedCurve, and each slap gives one short burst of movement. Notebooks
 * spawned on a timer are tracked in activeNotebooks, and each one slows that timer further. A kill
 * is started by the touched player's own client, and a cooldown shared over the network then stops
 * further AI decisions until it ends.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using static BaldiPlus.BaldiPlus;

namespace BaldiPlus;

public partial class BaldiEnemyAI : EnemyAI
{
	/// <summary>
	/// Inviting and Counting come before the hunt. Roaming, Chasing and Attacking make up IsAngry.
	/// Praising is a timed pause, and PraiseWait leaves it for praiseExitState.
	/// </summary>
	public enum State {
		Inviting,
		Counting,
		Roaming,
		Chasing,
		Attacking,
		Praising
	}

	/// <summary>
	/// Counts down in Update and is set to 0.5 seconds on every client by
	/// UpdateVoiceHearCooldownRpc.
	/// </summary>
	[HideInInspector] public float speakHearDebounce = 0f;
	/// <summary>
	/// Set on every client by SetIsKillingRpc and cleared by Update when currentKillCooldown runs
	/// out; while set, the owner makes no AI decisions and anger and slaps stop.
	/// </summary>
	[HideInInspector] public bool isKilling = false;
	/// <summary>
	/// Owner-only timer that limits UpdateEnemyPositionRpc calls to one per 0.05 seconds while he
	/// moves after a slap.
	/// </summary>
	private float slapReplicateDebounce = 0f;

	public bool IsAngry => currentState == State.Roaming || currentState == State.Chasing || currentState == State.Attacking;

	/// <summary>
	/// Keeps a copy of the clip's raw samples in voiceSamples so Update can drive the mouth blend
	/// shape from the loudness near the playhead. For a 2 second clip at 44100 Hz in stereo, that
	/// is 2 * 44100 * 2 = 176400 floats.
	/// </summary>
	public void StartTalking(AudioClip voiceClip)
	{
		if (audSrc_voice.isPlaying) {
			audSrc_voice.Stop();
		}

		// Resets the mouth window so the new clip is not read from the old clip's position.
		lastSample = 0;
		int voiceSampleCount = Mathf.CeilToInt(voiceClip.length * voiceClip.frequency * voiceClip.channels);
		voiceSamples = new float[voiceSampleCount];
		voiceClip.GetData(voiceSamples, 0);

		audSrc_voice.clip = voiceClip;
		audSrc_voice.Play();
	}

	#region Variables
	[Header("Audio")]
	public AudioSource audSrc_sfx;
	public AudioSource audSrc_voice;
	public AnimationCurve mouthSensitivity;
	public AudioClip aud_slap, aud_finishCounting, aud_startCounting;
	/// <summary>
	/// Interleaved samples of the clip now playing; StartTalking replaces this array with one sized
	/// to each new clip.
	/// </summary>
	private float[] voiceSamples = new float[256000];
	/// <summary>
	/// Length in seconds of the window behind the playhead that the mouth reads its peak from, so
	/// the mouth stays open a little after each sound.
	/// </summary>
	public float sampleHangTime = 0.1f;
	private int lastSample = 0;

	public AudioClip[] 
	aud_praise = new AudioClip[6],
	aud_count = new AudioClip[10],
	aud_hear = new AudioClip[2],
	aud_stalk = new AudioClip[5],
	aud_buzz = new AudioClip[0];

	[Header("Mechanics")]
	private float anger = 1f;
	public AnimationCurve speedCurve, noisePriorityFalloff;
	/// <summary>
	/// slapInterval is the time between slaps, read from speedCurve at the current anger.
	/// slapCooldown counts down to the next slap.
	/// </summary>
	private float slapInterval = 1f, slapCooldown = 2f;
	/// <summary>
	/// After each slap the agent moves at moveSpeed for totalMoveTime seconds, and currentMoveTime
	/// counts that burst down.
	/// </summary>
	private float totalMoveTime = .1f;
	private float currentMoveTime = 0f;
	public float moveSpeed = 100f, angerPerSecond = 0.02f, praiseLength = 5f, viewAngle = 135f;
	public int viewRange = 200;
	public float notebookSpawnInterval = 30f, intervalSlowdownFactor = 0.75f;
	private float notebookTimer;

	public float invitingSpeed = 2, inviteSpeedPerSecond = 0.015f;
	private float currentInvitingSpeed;
	[SerializeField] private Vector3 notebookSpawnOffset = new Vector3(0, 0.5f, 0);

	private bool debug_frozen = false;
	// Notebooks
	private List<NotebookPickup> activeNotebooks = new List<NotebookPickup>();
	// Praising
	private State praiseExitState = State.Attacking;
	// Targeting stuffs
	private float attackStateBuffer = 0.1f, currentAttackStateBuffer = 0f;
	private float currentNoisePriority = 0f;
	private bool taggedPlayer = false;
	private bool seenStalking = false;
	private Vector3 targetPosition;

	public float stalkingQuoteCooldown = 10f, stalkingQuoteChance = 0.5f;
	private float currentStalkingQuoteCooldown = 0f;
	// Jumpscare animation-based shit
	public float killCooldown = 1.5f;
	private float currentKillCooldown = 0f;
	[SerializeField] private Animator killCamAnimator;
	[SerializeField] private Camera killCam;
	[SerializeField] private Light killCamLight;
	private float angerReductionOnKill = 1.5f;
	// Counting cooldown
	private float countdownInterval = 2f;
	// Bone shit
	[Header("Misc")]
	public Transform bone_head, bone_leftEye, bone_rightEye;
	public SkinnedMeshRenderer meshObject;
	public GameObject notebookPrefab;
	private State currentState;
	private IEnumerator activePraiseRoutine = null;

	// Config vars
	private bool debug_mode = false;
	#endregion

	public override void Start()
	{
		base.Start();

		if (debug_mode) {
			HUDManager.Instance.AddTextToChatOnServer("Baldi Debug mode is enabled. Remember to disable for release!", 0);
		}

		// The first notebook is due one full interval after spawn.
		notebookTimer = notebookSpawnInterval;
		currentInvitingSpeed = invitingSpeed;
		// Stuff to run on start
		if (IsOwner) {
			// The owner starts the round in Inviting on every client.
			SetStateRpc(State.Inviting);
		}

		if (IsServer) {
			// Only the server reads the config and sends it to every client, so all clients use
			// the same values. The per-minute anger rate is divided by 60 here, for example 1.2
			// per minute becomes 0.02 per second.
			ApplyConfigSettingsRpc(
				PluginConfig.startingAnger.Value,
				PluginConfig.angerPerMinute.Value / 60,
				PluginConfig.angerReductionOnKill.Value,
				PluginConfig.countingInterval.Value
			);
		}
	}

	[Rpc(SendTo.Everyone)]
	private void ApplyConfigSettingsRpc(float startingAnger, float angerPerSecond, float angerLossOnKill, float countInterval)
	{
		this.angerPerSecond = angerPerSecond;
		anger = startingAnger;
		angerReductionOnKill = angerLossOnKill;
		countdownInterval = countInterval;
	}

	#region Praising
	/// <summary>
	/// Stops him, sets the full slap interval before the next slap, and plays a random praise clip.
	/// If he is already praising, the running PraiseWait is stopped and a new one started, so a
	/// second praise restarts the praiseLength timer.
	/// </summary>
	public void PlayPraise()
	{
		currentMoveTime = 0;
		slapCooldown = slapInterval;
		agent.speed = 0;
		int clip = Random.Range(0, aud_praise.Length);
		PlayPraiseSequenceClientRpc(clip);
		if (currentState == State.Praising) {
			StopCoroutine(activePraiseRoutine);
		}
		activePraiseRoutine = PraiseWait();
		StartCoroutine(activePraiseRoutine);
		SetStateRpc(State.Praising);
	}
	#endregion

	#region Targeting
	[Rpc(SendTo.Server)]
	private void GiveOwnershipToServerRpc()
	{
		if (IsOwnedByServer) {
			// Stuff here should run if already owned by the server
		}
	}

	/// <summary>
	/// On the owner, changing the target also asks for ownership: a player target moves ownership
	/// to that player's client.
	/// </summary>
	private void SetTarget(PlayerControllerB newTargetPlayer)
	{
		// Non-owners return here; ReplicateTargetRpc sets their targetPlayer itself.
		if (!IsOwner) return;
		
		targetPlayer = newTargetPlayer;
		// Change ownership if target has been set before
		if (newTargetPlayer != null) {
			ChangeEnemyOwnerServerRpc(newTargetPlayer.actualClientId);
		} else {
			GiveOwnershipToServerRpc();
		}
	}
	#endregion

	#region Coroutines
	/// <summary>
	/// When the praise time ends, the state goes to praiseExitState, which DoAIInterval keeps
	/// updated during the praise.
	/// </summary>
	private IEnumerator PraiseWait()
	{
		yield return new WaitForSeconds(praiseLength);
		SetStateRpc(praiseExitState);
		ExitPraiseClientRpc();
	}
	#endregion

	#region Notebooks
	public void RemoveNotebook(NotebookPickup notebook)
	{
		if (activeNotebooks.Contains(notebook)) {
			activeNotebooks.Remove(notebook);
		}
	}

	/// <summary>
	/// Anger never drops below 0.75. With anger 1.5, a change of -1.5 gives 0, which is raised to
	/// 0.75.
	/// </summary>
	public void ModifyAnger(float change) 
		=> anger = System.Math.Max(anger + change, 0.75f);

	/// <summary>
	/// Runs on the server. The notebook is placed under the map props container at his position
	/// plus notebookSpawnOffset and with his rotation, then network-spawned. Adding it to
	/// activeNotebooks slows the next spawn in Update until RemoveNotebook drops it.
	/// </summary>
	[Rpc(SendTo.Server)]
	public void SpawnNotebookRpc()
	{
		GameObject obj = Instantiate(notebookPrefab, RoundManager.Instance.mapPropsContainer.transform);
		NotebookPickup notebook = obj.GetComponent<NotebookPickup>();
		activeNotebooks.Add(notebook);
		notebook.parentBaldi = this;

		obj.transform.rotation = transform.rotation;
		obj.transform.position = transform.position + notebookSpawnOffset;
		obj.GetComponent<NetworkObject>().Spawn(false);
	}
	#endregion

	private Vector3 GetClosestPointOnNavMesh(Vector3 pos)
	{
		// Searches for a point on the NavMesh within 1.5 units of pos, in any area.
		NavMesh.SamplePosition(pos, out NavMeshHit hit, 1.5f, NavMesh.AllAreas);
		return hit.position;
	}

	/// <summary>
	/// Used when the attack target leaves his sight. He chases the last seen position, moved 0.25
	/// units along the player's direction of motion, instead of staying on the player.
	/// </summary>
	private void AttackToChasing()
	{
		Vector3 dir = targetPlayer.thisController.velocity.normalized * 0.25f;
		Vector3 newPos = targetPlayer.transform.position + dir;
		targetPosition = newPos;
		SetStateRpc(State.Chasing);
	}

	#region Counting
	[Rpc(SendTo.Everyone)]
	private void StartCountingRpc()
	{
		// Touches that arrive from several clients at once start one count.
		if (taggedPlayer) return;
		// Set on every client, so no client starts a second count and Update stops raising the
		// inviting speed.
		taggedPlayer = true;
		agent.speed = 0;
		StartTalking(aud_startCounting);
		// The server runs the count, since only it can send the count lines to every client.
		if (IsServer) {
			StartCoroutine(CountingWaitStuff());
		}
	}

	#region CountAnimSyncThingyRpc() numbers reference
	// 0 is counting animation start
	// 1 is finish and anger start
	#endregion
	[Rpc(SendTo.ClientsAndHost)]
	private void CountAnimSyncThingyRpc(int mode)
	{
		// The mode numbers follow the reference region above; other values do nothing.
		switch (mode) {
			case 0:
				creatureAnimator.SetBool("Counting", true);
				break;
			case 1:
				creatureAnimator.SetBool("Happy", false);
				creatureAnimator.SetBool("Counting", false);
				break;
		}
	}

	private IEnumerator CountingWaitStuff()
	{
		// Waits for the start-counting line plus 0.6 seconds. Then aud_count[9] down to
		// aud_count[0] play one countdownInterval apart (2 seconds gives 20 seconds), followed by
		// the finish line plus 1 second before the hunt begins.
		yield return new WaitForSeconds(aud_startCounting.length + 0.6f);
		CountAnimSyncThingyRpc(0);
		SetStateRpc(State.Counting);
		for (int i = 9; i > -1; i--) {
			StartTalkingClientRpc(1, i);
			yield return new WaitForSeconds(countdownInterval);
		}
		// This call plays the finish counting audio clip
		StartTalkingClientRpc(2);
		yield return new WaitForSeconds(aud_finishCounting.length + 1f);
		CountAnimSyncThingyRpc(1);
		SetStateRpc(State.Roaming);
	}
	#endregion

	public override void OnCollideWithPlayer(Collider other)
	{
		// No catching or tagging while counting or praising.
		if (currentState == State.Counting || currentState == State.Praising) return;
		PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other);

		// taggedPlayer keeps a second touch from restarting the countdown. Only the touched
		// player's own client tags him.
		if (currentState == State.Inviting && !taggedPlayer && player != null && player.IsOwner) {
			StartCountingRpc();
		}

		else if (IsAngry && !isKilling) {
			// Checks the game's flag for whether the local player may die.
			if (!StartOfRound.Instance.allowLocalPlayerDeath) return;

			if (player != null && player.IsOwner) {
				// The buzz clip index is picked here and sent, so every client plays the same
				// clip.
				SetIsKillingRpc(Random.Range(0, aud_buzz.Length));
				inKillAnimClient = true;
				StartCoroutine(PlayerKillSequence());
			}
		}
	}

	/// <summary>
	/// Static, so it is shared by all instances on this client. It is true during the local kill
	/// cam and makes the head turn toward the kill cam quickly in Update.
	/// </summary>
	public static bool inKillAnimClient = false;
	/// <summary>
	/// Runs only on the killed player's client. For one second the view switches to the kill camera
	/// with the animator sped up, and the player's body is turned toward him on the horizontal
	/// plane. Then the player is killed.
	/// </summary>
	private IEnumerator PlayerKillSequence()
	{
		PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
		player.StopHoldInteractionOnTrigger();

		// Activate killcam
		killCamAnimator.SetTrigger("KillCam");
		StartOfRound.Instance.SwitchCamera(killCam);
		killCam.enabled = true;
		killCamLight.enabled = true;
		creatureAnimator.speed = 999;
		Vector3 dir = player.thisPlayerBody.position - transform.position;
		dir.y = 0;
		player.thisPlayerBody.rotation = Quaternion.LookRotation(dir);
		player.thisPlayerModelArms.enabled = false;
		
		yield return new WaitForSeconds(1);
		creatureAnimator.speed = 1;
		killCam.enabled = false;
		killCamLight.enabled = false;
		inKillAnimClient = false;
		
		// Player Damaging
		Vector3 launchDir = Vector3.Normalize(player.thisPlayerBody.position - transform.position);
		launchDir.y = 0;
		// launchDir points from him to the player, so the -50 factor throws the body toward him.
		player.KillPlayer(launchDir * -50, true, default, 0, default, false);
	}

	/// <summary>
	/// Tests two points on his body, one 0.6 units up and one 1.3 units up and 0.7 units to his
	/// left. A player counts if either point is in line of sight and the player's camera is more
	/// than 0.3 units from his eye.
	/// </summary>
	private bool VisibleByAnyPlayer()
	{
		bool seen = false;
		foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
		{
			if (!PlayerIsTargetable(player)) continue;
			bool LOS1 = player.HasLineOfSightToPosition(transform.position + Vector3.up * 0.6f);
			bool LOS2 = player.HasLineOfSightToPosition(transform.position + Vector3.up * 1.3f + transform.right * -0.7f);

			bool playerFarEnough = (player.gameplayCamera.transform.position - eye.position).sqrMagnitude > 0.3f * 0.3f;

			if ((LOS1 || LOS2) && playerFarEnough) {
				seen = true;
			}
		}
		return seen;
	}

	/// <summary>
	/// Only the owner decides, and not during a kill. The steps run in order: praise exit choice,
	/// target choice, then destination. The result then goes to the other clients through
	/// ReplicateTargetRpc.
	/// </summary>
	public override void DoAIInterval()
	{
		if (IsOwner && !isKilling) {
			if (currentState == State.Attacking && targetPlayer == null) SetStateRpc(State.Roaming);

			// While praising, chooses where to go when PraiseWait ends: keep attacking if the
			// target is still visible and targetable, otherwise chase to the target's current
			// position, or roam if there is no target.
			if (currentState == State.Praising) {
				PlayerControllerB[] playersInPraise = GetAllPlayersInLineOfSight(360, viewRange, eye, 0.3f);
				if (playersInPraise == null || !playersInPraise.Contains(targetPlayer) || !PlayerIsTargetable(targetPlayer)) {
					if (targetPlayer == null) {
						praiseExitState = State.Roaming;
					} else {
						targetPosition = targetPlayer.transform.position;
						praiseExitState = State.Chasing;
					}
				}
				else {
					praiseExitState = State.Attacking;
				}
			}

			// Targeting
			if (IsAngry) {
				float sightAngle = viewAngle;
				if (currentState == State.Roaming) {
					// Roaming narrows the view cone, for example 135 / 1.3 is about 103.8 degrees.
					sightAngle /= 1.3f;
				}
				PlayerControllerB[] playersInSight = GetAllPlayersInLineOfSight(sightAngle, viewRange, eye, 0.3f);

				// Picking targets
				PlayerControllerB oldTarget = null;
				bool usePlayerInSight = false;
				// In Attacking, losing sight of every player means a chase to the last position.
				// If only the current target is lost, the nearest other visible player is picked
				// and the old one is skipped.
				if (currentState == State.Attacking) {
					if (playersInSight == null) {
						AttackToChasing();
					}
					// player has gone out of his vision
					else if (!playersInSight.Contains(targetPlayer) || !PlayerIsTargetable(targetPlayer)) {
						// if theres another target
						if (playersInSight.Any(player => player != targetPlayer)) {
							usePlayerInSight = true;
							oldTarget = targetPlayer;
						} else {
							AttackToChasing();
						}
					}
					else {
						// target is in sight, nothing to do
						// We're already targeting.
					}
				}
				else {
					// if we can see a target
					if (playersInSight != null) {
						usePlayerInSight = true;
						SetStateRpc(State.Attacking);
					}
				}
				
				// Actually loop through and pick
				// Only if usePlayerInSight is true btw
				if (usePlayerInSight && playersInSight != null) {
						// Compares squared distances from each player's camera to his eye.
						// SetTarget is called each time a closer player is found, so the last call
						// is for the nearest one.
						float dist = 99999;
						foreach (PlayerControllerB player in playersInSight) {
							if (oldTarget != null) {
								// If the target is the player
								if (player == oldTarget) {
									// continue, we dont wanna retarget the old target
									continue;
								}
							}
							
							float tempDist = (player.gameplayCamera.transform.position - eye.position).sqrMagnitude;
							if (tempDist < dist) {
								dist = tempDist;
								SetTarget(player);
							}
						}
					}
				}
				// If not angry and inviting
				else if (currentState == State.Inviting) {
					SetTarget(GetClosestPlayer());
				}
			

			// Set destination
			if (IsAngry && currentState != State.Attacking) {
				// Starts roaming when there is no path to targetPosition or it is within 0.05
				// units. Any target is dropped, and a random AI node is picked, using the outside
				// dry nodes when outdoors and the inside nodes otherwise.
				if (!GetPathDistance(targetPosition, transform.position) || pathDistance < 0.05f) {
						if (currentState != State.Roaming) {
							SetStateRpc(State.Roaming);
						}
						SetTarget(null);
						GameObject[] nodes;
						if (isOutside) nodes = RoundManager.Instance.outsideAIDryNodes;
						else nodes = RoundManager.Instance.insideAINodes;
						targetPosition = nodes[Random.Range(0, nodes.Length)].transform.position;
				}
			}

			// 99 is the no-target value that ReplicateTargetRpc reads as null.
			ulong clientIDToReplicate = 99;
			if (targetPlayer != null) clientIDToReplicate = targetPlayer.actualClientId;
			ReplicateTargetRpc(targetPosition, clientIDToReplicate, anger, slapCooldown);
		}
		base.DoAIInterval();
	}

	[Rpc(SendTo.Everyone)]
	public void UpdateVoiceHearCooldownRpc()
	{
		speakHearDebounce = 0.5f;
	}

	/// <summary>
	/// Runs on every client. It handles cooldown timers, steering to targetPosition, mouth and head
	/// animation, and, while angry, slap-driven movement. Anger, slap timing and notebook spawning
	/// run only on the owner.
	/// </summary>
	public override void Update()
	{
		base.Update();

		// DEBUGGING
		if (IsOwner && debug_mode) {
			if (Keyboard.current.pKey.wasPressedThisFrame) {
				debug_frozen = !debug_frozen;
				BaldiPlus.Logger.LogInfo($"DEBUG - Set Baldi's frozen state to {debug_frozen}.");
			}
		}

		// Debouncing
		if (speakHearDebounce > 0) speakHearDebounce -= Time.deltaTime;
		if (currentStalkingQuoteCooldown > 0) currentStalkingQuoteCooldown -= Time.deltaTime;
		if (currentKillCooldown > 0) {
			currentKillCooldown -= Time.deltaTime;
			// The kill lock ends when the cooldown set by SetIsKillingRpc runs out.
			if (currentKillCooldown <= 0) isKilling = false;
		}

		if (IsOwner) {
			if (slapReplicateDebounce > 0) {
				slapReplicateDebounce -= Time.deltaTime;
			}
		}

		// Update target position if player is there
		if (currentState == State.Attacking && targetPlayer != null) {
			targetPosition = targetPlayer.transform.position;
		}
		// Inviting
		else if (currentState == State.Inviting) {
			if (!taggedPlayer) {
				// Inviting speed grows while no one is tagged, for example 2 + 0.015 * 60 = 2.9
				// after one minute.
				currentInvitingSpeed += inviteSpeedPerSecond * Time.deltaTime;
				// Stop in their tracks
				if (VisibleByAnyPlayer()) {
					if (!seenStalking) {
						seenStalking = true;
						if (Random.Range(0f, 1f) <= stalkingQuoteChance && currentStalkingQuoteCooldown <= 0) {
							currentStalkingQuoteCooldown = stalkingQuoteCooldown;
							StartTalkingClientRpc(5, Random.Range(0, aud_stalk.Length));
						}
					}
					agent.speed = 0;
				}
				else {
					seenStalking = false;
					agent.speed = currentInvitingSpeed;
				}
			}
			if (targetPlayer == null) {
				targetPosition = transform.position;
			}
			else {
				targetPosition = targetPlayer.transform.position;
			}
		}

		base.SetDestinationToPosition(targetPosition);

		#region Look rotation and speaking mouth sync
		if (audSrc_voice.isPlaying) {
			AudioClip voiceClip = audSrc_voice.clip;

			// timeSamples counts frames of one channel, so it is multiplied by the channel count
			// to index the interleaved array.
			int sample = Mathf.CeilToInt(audSrc_voice.timeSamples * voiceClip.channels);
			// For 44100 Hz stereo and 0.1 seconds the window is 8820 floats. The loop starts that
			// far behind the previous frame's position and takes the peak absolute sample up to
			// the current one.
			int checkSize = Mathf.CeilToInt(sampleHangTime * voiceClip.frequency * voiceClip.channels);
			float frameMax = 0f;
			for (int i = lastSample - checkSize; i < sample; i++) {
				if (i < 0) continue;
				float value = Mathf.Abs(voiceSamples[i]);
				if (value > frameMax) {
					frameMax = value;
				}
			}
			lastSample = sample;
			// The curve turns the peak into a 0 to 1 opening, scaled to the blend shape's 0 to 100
			// weight.
			meshObject.SetBlendShapeWeight(0, mouthSensitivity.Evaluate(frameMax) * 100);
		} else {
			meshObject.SetBlendShapeWeight(0, 0);
		}
		//Look rotation handling
		Vector3 lookPos = Vector3.zero;
		bool lookAtSomething = true;
		float turnSpeed = 4;

		if (inKillAnimClient) {
			turnSpeed = 100;
			lookPos = killCam.transform.position;
		} else if (IsAngry) {
			if (currentState == State.Attacking && targetPlayer != null) {
				lookPos = targetPlayer.playerEye.position;
			}
			else {
				lookPos = targetPosition + Vector3.up * 1.2f;
				lookAtSomething = CheckLineOfSightForPosition(lookPos, viewAngle, viewRange, 0.5f, eye);
			}
		} else if (currentState == State.Inviting || currentState == State.Praising) {
			PlayerControllerB closestPlayer;
			if (currentState == State.Inviting && targetPlayer != null) {
				closestPlayer = targetPlayer;
			}
			else {
				closestPlayer = CheckLineOfSightForClosestPlayer(viewAngle, viewRange, 1, 0f);
			}

			if (closestPlayer != null) {
				lookPos = closestPlayer.playerEye.position;
			}
			else lookAtSomething = false;
		} else {
			lookAtSomething = false;
		}

		if (lookAtSomething) {
			// The head only turns around the vertical axis, because its pitch is zeroed. The eyes
			// aim straight at lookPos from the point midway between them.
			Vector3 headTargetEuler = Quaternion.LookRotation(lookPos - bone_head.position, Vector3.up).eulerAngles;
			headTargetEuler.x = 0;
			Quaternion headTargetRot = Quaternion.Euler(headTargetEuler);
			Vector3 focus = (bone_leftEye.position + bone_rightEye.position) / 2;
			Quaternion eyeTargetRot = Quaternion.LookRotation(lookPos - focus, Vector3.up);
			// A fixed offset is applied to the eye rotation before it is set on the eye bones. The
			// idle branch below applies the same offset to the body rotation.
			eyeTargetRot *= Quaternion.Euler(0, -90, -90);

			// Actual looking
			bone_head.rotation = Quaternion.Slerp(bone_head.rotation, headTargetRot, (turnSpeed + agent.speed) * Time.deltaTime);
			bone_leftEye.rotation = eyeTargetRot;
			bone_rightEye.rotation = eyeTargetRot;
		}
		else {
			bone_head.rotation = Quaternion.Slerp(bone_head.rotation, transform.rotation, (turnSpeed + agent.speed) * Time.deltaTime);
			Quaternion normalRot = transform.rotation * Quaternion.Euler(0, -90, -90);
			bone_leftEye.rotation = normalRot;
			bone_rightEye.rotation = normalRot;
		}
		#endregion

		// DOING ANGRY STUFF
		if (IsAngry) {
			if (currentMoveTime > 0) {
				if (IsOwner && slapReplicateDebounce <= 0) {
					// Stop both client and server from updating more often since it messes with it
					slapReplicateDebounce += 0.05f;
					UpdateEnemyPositionRpc(transform.position);
				}
				currentMoveTime -= Time.deltaTime;
				if (currentMoveTime <= 0) {
					// Stop him from moving in case something (like the jumpscare) occurs after the slap
					agent.speed = 0;
				}
			}

			if (IsOwner && !isKilling) {
				anger += angerPerSecond * Time.deltaTime;
				if (!debug_frozen) slapCooldown -= Time.deltaTime;
				// Slap stuff
				if (slapCooldown <= 0) {
					BroadcastSlapRpc();
					slapInterval = speedCurve.Evaluate(anger);
					slapCooldown += slapInterval;
				}

				// Notebooks
				notebookTimer -= Time.deltaTime * (float)System.Math.Pow(intervalSlowdownFactor, activeNotebooks.Count);
				if (notebookTimer <= 0) {
					notebookTimer += notebookSpawnInterval;
					SpawnNotebookRpc();
				}
			}
		}
	}

	#region RPCs
	[Rpc(SendTo.Everyone)]
	private void SetStateRpc(State newState)
	{
		currentState = newState;
		// Only a chase keeps the priority of the noise it follows.
		if (newState != State.Chasing) currentNoisePriority = 0f;
	}

	/// <summary>
	/// Only Roaming and Chasing listen; Attacking already has a player in sight. The noise's
	/// priority falls off with its distance over its range, and a chase is only turned toward a
	/// noise of at least the priority it follows.
	/// </summary>
	[Rpc(SendTo.Owner)]
	public void HearNoiseRpc(Vector3 origin, BaldiHearing.NoiseType noise, PlayerControllerB player)
	{
		if (currentState != State.Roaming && currentState != State.Chasing) return;
		NoiseData nData = BaldiHearing.noiseData[noise];
		// The falloff curve is read at distance over range. At 5 units from a noise with range 20
		// it is read at 0.25.
		float priority = nData.priority * noisePriorityFalloff.Evaluate(Vector3.Distance(transform.position, origin) / nData.range);
		if (currentState == State.Chasing && priority < currentNoisePriority) return;

		currentNoisePriority = priority;
		if (player != null) SetTarget(player);
		// The chase goes to the NavMesh point nearest the noise rather than to the noise itself.
		targetPosition = GetClosestPointOnNavMesh(origin);
		SetStateRpc(State.Chasing);
		if (Random.Range(0f, 1f) < nData.quoteChance) {
			StartTalkingClientRpc(4, Random.Range(0, aud_hear.Length));
		}
	}

	[Rpc(SendTo.Everyone)]
	public void SetIsKillingRpc(int buzzAudIndex)
	{
		// isKilling and its cooldown are set on every client. Only the owner lowers anger, and
		// ReplicateTargetRpc then carries the new anger to the others.
		isKilling = true;
		currentKillCooldown = killCooldown;
		audSrc_sfx.PlayOneShot(aud_buzz[buzzAudIndex], PluginConfig.jumpscareVolume.Value * 0.75f);
		if (IsOwner) {
			ModifyAnger(-angerReductionOnKill);
		}
	}

	[ClientRpc]
	public void PlayPraiseSequenceClientRpc(int clipIndex)
	{
		creatureAnimator.SetBool("Happy", true);
		StartTalking(aud_praise[clipIndex]);
	}

	// type: 0 - Praise
	//				 1 - Count
	// 			 2 - Finish Count Sound
	//			 3 - Start Count
	//			 4 - Hear
	//			 5 - Stalk
	[ClientRpc] 
	public void StartTalkingClientRpc(int clipType, int clipIndex = 0)
	{
		AudioClip clipToPlay = null;

		switch (clipType) {
			case 0:
				clipToPlay = aud_praise[clipIndex];
				break;
			case 1:
				clipToPlay = aud_count[clipIndex];
				break;
			case 2:
				clipToPlay = aud_finishCounting;
				break;
			case 3:
				clipToPlay = aud_startCounting;
				break;
			case 4:
				clipToPlay = aud_hear[clipIndex];
				break;
			case 5:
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
	#endregion

	#region ClientSideFixes

	#region ReplicateTargetRpc() ClientID reference
	// This method is a mess for dealing with "targetPlayer is Null" errors. Here's what all the IDs do:
	// 99 = null, anything else = PlayerControllerB.actualClientId
	#endregion

	// Anger and the slap cooldown go along, so a client that becomes the owner goes on from them.
	[Rpc(SendTo.NotOwner)]
	public void ReplicateTargetRpc(Vector3 dest, ulong clientID, float anger, float slapCooldown)
	{
		if (clientID == 99) {
			targetPlayer = null;
		} else {
			targetPlayer = GetPlayerByClientID(clientID);
		}

		targetPosition = dest;
		this.anger = anger;
		this.slapCooldown = slapCooldown;
	}
	#endregion

	/// <summary>
	/// Each slap plays on every client and starts a burst of moveSpeed for totalMoveTime. Update
	/// then counts down currentMoveTime and sets the speed back to zero.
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
