// Stand-in for the host game's own classes (its Assembly-CSharp): the round, players, enemies, HUD,
// terminal and items, with the small real behaviour that the plug-in calls or patches, and
// RoundSetup, the one call that builds a round's scene for a host. Methods that the plug-in patches
// are not inlined, so that a patch shows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dawn;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Video;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public enum CauseOfDeath { Unknown, Bludgeoning }

public class PlayerActions
{
    public class MovementActions { public InputAction Look { get; } = new InputAction("Look"); }
    public MovementActions Movement { get; } = new MovementActions();
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId;
        public bool isPlayerDead, isSprinting, isHoldingInteract, isJumping, isCrouching, performingEmote, activatingItem, IsInspectingItem;
        public int itemInteractionsLeft, itemInteractionsRight;
        public float sprintMeter = 1, sprintTime = 10, movementSpeed = 4.5f, grabDistance = 3;
        public CharacterController thisController;
        public Camera gameplayCamera;
        public Transform thisPlayerBody, playerEye;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public GrabbableObject currentlyHeldObjectServer;
        public PlayerActions playerActions = new PlayerActions();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (!IsOwner || isPlayerDead) return;
            Vector2 move = InputSystem.actions.FindAction("Move").ReadValue<Vector2>();
            thisController.velocity = (thisPlayerBody.forward * move.y + thisPlayerBody.right * move.x) * movementSpeed;
            transform.position += thisController.velocity * Time.deltaTime;
            PlayerLookInput();
        }

        /// <summary>Stamina drains while sprinting and comes back otherwise, over sprintTime.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate() => sprintMeter = Mathf.Clamp01(sprintMeter + (isSprinting ? -1 : 1) * Time.deltaTime / sprintTime);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerLookInput() => thisPlayerBody.rotation *= Quaternion.Euler(0, playerActions.Movement.Look.ReadValue<Vector2>().x * 0.1f, 0);

        /// <summary>Interacts with the trigger within reach that the camera faces.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interact_performed(InputAction.CallbackContext context)
        {
            Vector3 eye = gameplayCamera.transform.position, facing = gameplayCamera.transform.forward;
            facing.y = 0;
            InteractTrigger trigger = Object.FindObjectsOfType<InteractTrigger>().FirstOrDefault(t =>
            {
                Vector3 way = t.transform.position - eye;
                way.y = 0;
                return way.magnitude <= grabDistance && Vector3.Angle(facing, way) < 45;
            });
            if (trigger != null) trigger.Interact(thisPlayerBody);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ItemSecondaryUse_performed(InputAction.CallbackContext context) => itemInteractionsLeft++;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ItemTertiaryUse_performed(InputAction.CallbackContext context) => itemInteractionsRight++;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateItem_performed(InputAction.CallbackContext context) => activatingItem = true;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateItem_canceled(InputAction.CallbackContext context) => activatingItem = false;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InspectItem_performed(InputAction.CallbackContext context) => IsInspectingItem = !IsInspectingItem;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump_performed(InputAction.CallbackContext context) => isJumping = true;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Crouch_performed(InputAction.CallbackContext context) => isCrouching = !isCrouching;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PerformEmote(InputAction.CallbackContext context, int emoteID) => performingEmote = true;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClickHoldInteraction() => isHoldingInteract = true;
        public void StopHoldInteractionOnTrigger() => isHoldingInteract = false;

        /// <summary>Drops the held item at the player's feet.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Discard_performed(InputAction.CallbackContext context)
        {
            if (currentlyHeldObjectServer == null) return;
            currentlyHeldObjectServer.transform.position = transform.position;
            currentlyHeldObjectServer.PlayDropSFX();
            currentlyHeldObjectServer = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AllowPlayerDeath() => StartOfRound.Instance.allowLocalPlayerDeath;

        /// <summary>
        /// Only the dead flag changes here: the body, its velocity, the cause of death, the
        /// animation and the dropped items, which the game handles, are ignored.
        /// </summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default, bool setOverrideDropItems = false)
        {
            if (isPlayerDead || !AllowPlayerDeath()) return;
            isPlayerDead = true;
        }

        /// <summary>Whether the position lies within the camera's view cone and range.</summary>
        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45, int range = 60, float proximityAwareness = -1) =>
            EnemyAI.InSight(gameplayCamera.transform, pos, width, range, proximityAwareness);
    }
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
}

/// <summary>
/// An enemy's AI: the owner thinks every AIIntervalTime; a player within touching distance
/// collides with it; sight is a cone from the eye with no walls.
/// </summary>
public class EnemyAI : NetworkBehaviour
{
    public const float touchDistance = 1;
    public EnemyType enemyType;
    public UnityEngine.AI.NavMeshAgent agent;
    public Animator creatureAnimator;
    public Transform eye;
    public PlayerControllerB targetPlayer;
    public bool isOutside;
    public float AIIntervalTime = 0.2f, pathDistance;
    public Vector3 destination, serverPosition;
    private float nextAIInterval;

    public virtual void Start() => serverPosition = transform.position;

    public virtual void Update()
    {
        if (IsOwner && (nextAIInterval -= Time.deltaTime) <= 0)
        {
            nextAIInterval += AIIntervalTime;
            DoAIInterval();
        }
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            Vector3 apart = player.transform.position - transform.position;
            apart.y = 0;
            if (!player.isPlayerDead && apart.magnitude < touchDistance) OnCollideWithPlayer(player.thisController);
        }
    }

    public virtual void DoAIInterval() => agent.SetDestination(destination);
    public virtual void OnCollideWithPlayer(Collider other) { }

    /// <summary>
    /// checkForPath is ignored and the call always returns true here; in the game a requested path
    /// check can fail and return false.
    /// </summary>
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        destination = position;
        return true;
    }

    /// <summary>With no walls every point is reachable, straight across.</summary>
    public bool GetPathDistance(Vector3 targetPos, Vector3 sourcePos)
    {
        pathDistance = Vector3.Distance(targetPos, sourcePos);
        return true;
    }

    internal static bool InSight(Transform from, Vector3 position, float width, float range, float proximity)
    {
        float distance = Vector3.Distance(from.position, position);
        return distance <= range && (Vector3.Angle(from.forward, position - from.position) <= width / 2 || distance < proximity);
    }

    public PlayerControllerB[] GetAllPlayersInLineOfSight(float width = 45, int range = 60, Transform eyeObject = null, float proximityCheck = -1)
    {
        Transform from = eyeObject == null ? eye : eyeObject;
        PlayerControllerB[] seen = StartOfRound.Instance.allPlayerScripts
            .Where(p => PlayerIsTargetable(p) && InSight(from, p.gameplayCamera.transform.position, width, range, proximityCheck)).ToArray();
        return seen.Length == 0 ? null : seen;
    }

    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45, int range = 60, float proximityAwareness = -1, Transform overrideEye = null) =>
        InSight(overrideEye == null ? eye : overrideEye, objectPosition, width, range, proximityAwareness);

    /// <summary>
    /// bufferDistance is ignored here, so the nearest player in sight always wins; in the game it
    /// keeps the current target unless another player is closer by that margin.
    /// </summary>
    public PlayerControllerB CheckLineOfSightForClosestPlayer(float width = 45, int range = 60, int proximityAwareness = -1, float bufferDistance = 0) =>
        GetAllPlayersInLineOfSight(width, range, eye, proximityAwareness)?.OrderBy(p => Vector3.Distance(eye.position, p.transform.position)).First();

    public PlayerControllerB GetClosestPlayer() => StartOfRound.Instance.allPlayerScripts.Where(PlayerIsTargetable)
        .OrderBy(p => Vector3.Distance(transform.position, p.transform.position)).FirstOrDefault();

    /// <summary>
    /// Only null and death are checked here; the game also checks, among other things, whether the
    /// player is controlled and on the same side of the facility, inside or outside, as the enemy.
    /// </summary>
    public bool PlayerIsTargetable(PlayerControllerB player) => player != null && !player.isPlayerDead;

    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other)
    {
        var player = other.GetComponent<PlayerControllerB>();
        return PlayerIsTargetable(player) ? player : null;
    }

    /// <summary>
    /// Ownership moves at once as a plain call, with no request sent to the server.
    /// </summary>
    public void ChangeEnemyOwnerServerRpc(ulong clientId) => NetworkObject.ChangeOwnership(clientId);
    public void UpdateEnemyPositionRpc(Vector3 newPos) => serverPosition = newPos;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public bool allowLocalPlayerDeath = true;
    public Camera activeCamera;
    public DissonanceComms voiceChatModule = new DissonanceComms();
    public float averageVoiceAmplitude = 0.01f, voiceChatNoiseCooldown;

    private void Awake() => Instance = this;
    private void Update() => DetectVoiceChatAmplitude();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DetectVoiceChatAmplitude()
    {
        if (voiceChatNoiseCooldown > 0) voiceChatNoiseCooldown -= Time.deltaTime;
    }

    public void SwitchCamera(Camera newCamera) => activeCamera = newCamera;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public GameObject mapPropsContainer;
    public GameObject[] insideAINodes, outsideAIDryNodes;

    private void Awake() => Instance = this;

    /// <summary>
    /// Spawns an inside enemy of the DawnLib registry, picked by the weights (0 never spawns), at
    /// the position.
    /// </summary>
    public EnemyAI SpawnInsideEnemy(Vector3 position)
    {
        DawnEnemyInfo[] choices = DawnLib.Enemies.Where(e => e.InsideWeight > 0).ToArray();
        int roll = Random.Range(0, choices.Sum(e => e.InsideWeight.Value));
        DawnEnemyInfo chosen = choices.FirstOrDefault(e => (roll -= e.InsideWeight.Value) < 0);
        if (chosen == null) return null;
        GameObject enemy = Object.Instantiate(chosen.EnemyType.enemyPrefab);
        enemy.transform.position = position;
        enemy.GetComponent<NetworkObject>().Spawn(true);
        var ai = enemy.GetComponent<EnemyAI>();
        ai.enemyType = chosen.EnemyType;
        return ai;
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public GameObject HUDContainer;
    public Terminal terminalScript;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => terminalScript = Object.FindObjectOfType<Terminal>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPlayerScan() => !GameNetworkManager.Instance.localPlayerController.isPlayerDead;

    /// <summary>
    /// The message is only logged to the Unity console and playerId is ignored here; the game sends
    /// it to the chat of every client.
    /// </summary>
    public void AddTextToChatOnServer(string chatMessage, int playerId = -1) => Debug.Log($"[Chat] {chatMessage}");
}

public class Terminal : NetworkBehaviour
{
    public int groupCredits, numberOfItemsInDropship;

    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public VideoClip displayVideo;
    public bool loadImageSlowly;
    public AudioClip playClip;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    private void Awake() => Instance = this;
}

public class IngamePlayerSettings : MonoBehaviour
{
    [Serializable] public class Settings { public int lookSensitivity = 10; }
    public static IngamePlayerSettings Instance { get; private set; }
    public Settings settings = new Settings();
    private void Awake() => Instance = this;
}

public class DoorLock : NetworkBehaviour
{
    public bool isDoorOpened;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenOrCloseDoor(PlayerControllerB playerWhoTriggered) => isDoorOpened = !isDoorOpened;
}

public class Item : ScriptableObject { public AudioClip dropSFX; }

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayDropSFX()
    {
        if (itemProperties.dropSFX != null) GetComponent<AudioSource>().PlayOneShot(itemProperties.dropSFX);
    }
}

public class NoisemakerProp : GrabbableObject
{
    public AudioClip[] noiseSFX;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemActivate(bool used, bool buttonDown = true) => GetComponent<AudioSource>().PlayOneShot(noiseSFX[Random.Range(0, noiseSFX.Length)]);
}

[Serializable] public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractTrigger : MonoBehaviour
{
    public InteractEvent onInteract = new InteractEvent();
    public void Interact(Transform playerTransform) => onInteract.Invoke(playerTransform.GetComponent<PlayerControllerB>());
}

/// <summary>
/// The host's one call that builds a round's scene: the players (player 0 is this client's), the
/// network manager, the round with its inside and outside nodes and props container, the HUD
/// canvas with HUDContainer and QuickMenu, the terminal and the player settings.
/// </summary>
public static class RoundSetup
{
    public static StartOfRound Create(int players = 1, int groupCredits = 60)
    {
        Engine.Reset();
        new GameObject("EventSystem").AddComponent<EventSystem>();
        new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
        var network = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.allPlayerScripts = new PlayerControllerB[players];
        for (int i = 0; i < players; i++)
        {
            var body = new GameObject("Player " + i);
            body.transform.position = new Vector3(i * 4, 0, 0);
            body.AddComponent<NetworkObject>().ChangeOwnership((ulong)i);
            var player = body.AddComponent<PlayerControllerB>();
            player.actualClientId = (ulong)i;
            player.thisController = body.AddComponent<CharacterController>();
            player.thisPlayerBody = body.transform;
            GameObject head = Child(body, "Camera", typeof(Transform));
            head.transform.localPosition = new Vector3(0, 1.7f, 0);
            player.gameplayCamera = head.AddComponent<Camera>();
            player.playerEye = head.transform;
            player.thisPlayerModelArms = head.AddComponent<SkinnedMeshRenderer>();
            round.allPlayerScripts[i] = player;
            round.ClientPlayerList[(ulong)i] = i;
        }
        network.localPlayerController = round.allPlayerScripts[0];
        round.activeCamera = network.localPlayerController.gameplayCamera;

        var map = new GameObject("RoundManager").AddComponent<RoundManager>();
        map.mapPropsContainer = new GameObject("Props");
        map.insideAINodes = Enumerable.Range(0, 8).Select(i => Node("AINode", 30, i * 45)).ToArray();
        map.outsideAIDryNodes = Enumerable.Range(0, 4).Select(i => Node("OutsideAINode", 60, i * 90)).ToArray();

        new GameObject("Terminal").AddComponent<Terminal>().groupCredits = groupCredits;
        var canvas = new GameObject("Canvas", true, typeof(RectTransform));
        var hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        hud.HUDContainer = Child(canvas, "HUDContainer", typeof(RectTransform));
        Child(canvas, "QuickMenu", typeof(RectTransform));
        return round;
    }

    private static GameObject Child(GameObject parent, string name, Type transformType)
    {
        var child = new GameObject(name, true, transformType);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static GameObject Node(string name, float radius, float angle)
    {
        var node = new GameObject(name);
        node.transform.position = Quaternion.Euler(0, angle, 0) * new Vector3(0, 0, radius);
        return node;
    }
}
