/*
 * Lets one crew member at a time operate a ship-mounted drone command display, with the server
 * deciding who holds it through a replicated client id. A local interaction sends an occupy
 * request. The server checks that the sender is alive, in the ship room, within reach and not
 * operating another station, then writes the sender's id. Every client reacts in OnOccupantChanged
 * by locking the trigger, and the chosen client also opens the view and takes over player input.
 * Leaving closes the local view first and then asks the server to clear the id, and move or store
 * requests are refused while anyone operates it.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Steamworks;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LCDrone.TerminalScreen;

/// <summary>
/// One networked ship control: at most one crew member operates the display at a time,
/// and the station can only be moved or stored while nobody operates it.
/// </summary>
public sealed class CommandStation : NetworkBehaviour
{
	/// <summary>
	/// Marker held by occupant when nobody operates the station.
	/// </summary>
	private const ulong Vacant = ulong.MaxValue;
	/// <summary>
	/// Reach in world units, compared squared in CanOccupy: a player 3 units away gives 9 &lt;= 16
	/// and qualifies, while one 5 units away gives 25 and does not.
	/// </summary>
	private const float UseDistance = 4f;
	private const float KeySoundInterval = 0.07f;

	/// <summary>
	/// Actions switched off while the display is open and restored on close, so keys typed into the
	/// display do not also drive these player actions.
	/// </summary>
	private static readonly string[] TypingConflicts = { "Jump", "Crouch", "Discard", "UseUtilitySlot" };
	/// <summary>
	/// Filled only on the server, because OnNetworkSpawn adds a station only when IsServer, so
	/// HasOperator gives meaningful answers only there.
	/// </summary>
	private static readonly HashSet<CommandStation> serverStations = new();
	/// <summary>
	/// Client id of the current operator, or Vacant. Only the server writes it, and every client
	/// reacts through OnValueChanged.
	/// </summary>
	private readonly NetworkVariable<ulong> occupant = new(Vacant, NetworkVariableReadPermission.Everyone,
		NetworkVariableWritePermission.Server);
	private InteractTrigger trigger;
	private PlaceableShipObject placeable;
	private AutoParentToShip shipParent;
	private CommandStationView view;
	private PlayerControllerB operatorPlayer;
	private Scrollbar previousScrollBar;
	private InputAction openMenu;
	private InputAction interact;
	private bool gamepadKeyboardOpen;
	private AudioSource audioSource;
	private Terminal shipTerminal;
	/// <summary>
	/// Holds only the actions this station disabled, so closing re-enables those and leaves actions
	/// that were already off untouched.
	/// </summary>
	private readonly List<InputAction> suspendedActions = new();
	private float lastKeySound;
	internal bool IsOccupied => occupant.Value != Vacant;

	/// <summary>
	/// Server-side check used by OccupyServerRpc so one client cannot hold two stations at once;
	/// destroyed stations compare equal to null and are skipped.
	/// </summary>
	internal static bool HasOperator(ulong clientId)
	{
		foreach (CommandStation station in serverStations)
		{
			if (station != null && station.occupant.Value == clientId) return true;
		}
		return false;
	}

	/// <summary>
	/// Applies the current occupancy right away, so a client joining while someone operates the
	/// station sees the trigger already locked.
	/// </summary>
	public override void OnNetworkSpawn()
	{
		trigger = GetComponentInChildren<InteractTrigger>();
		placeable = GetComponentInChildren<PlaceableShipObject>();
		shipParent = GetComponent<AutoParentToShip>();
		if (IsServer) serverStations.Add(this);
		CreateAudioSource();
		trigger.onInteract.AddListener(TryUse);
		occupant.OnValueChanged += OnOccupantChanged;
		ApplyOccupancy();
	}

	public override void OnNetworkDespawn()
	{
		serverStations.Remove(this);
		occupant.OnValueChanged -= OnOccupantChanged;
		if (trigger != null) trigger.onInteract.RemoveListener(TryUse);
		CloseLocal();
	}

	/// <summary>
	/// Disabling the station closes any local session and gives up the seat.
	/// </summary>
	private void OnDisable() => Leave();

	private void Update()
	{
		if (!IsSpawned) return;
		// The server re-checks the operator every frame, so walking out of reach, dying or leaving
		// the ship room frees the station for everyone without any client request.
		if (IsServer && occupant.Value != Vacant && !CanOccupy(occupant.Value)) occupant.Value = Vacant;
		if (view == null) return;
		// Ends the local session when the game cleared inTerminalMenu, the player died or entered
		// another menu or animation, the station object was disabled, or the menu, Escape or Tab
		// key was pressed this frame.
		if (operatorPlayer == null || !operatorPlayer.inTerminalMenu || operatorPlayer.isPlayerDead ||
		    operatorPlayer.inSpecialMenu || operatorPlayer.inSpecialInteractAnimation ||
		    operatorPlayer.quickMenuManager?.isMenuOpen == true || shipParent.disableObject ||
		    openMenu?.WasPressedThisFrame() == true || Keyboard.current?.escapeKey.wasPressedThisFrame == true ||
		    Keyboard.current?.tabKey.wasPressedThisFrame == true)
		{
			Leave();
			return;
		}
		if (interact?.WasPressedThisFrame() == true) OpenGamepadKeyboard();
		// Focus is reclaimed and key clicks are played only while the gamepad text overlay is
		// closed.
		if (!gamepadKeyboardOpen)
		{
			view.Focus();
			PlayKeySound();
		}
		view.UpdateMap(Time.deltaTime);
	}

	/// <summary>
	/// Copies mixer, 3D and rolloff settings from the ship terminal's audio onto a source on the
	/// trigger object. Without a terminal it falls back to a fully 3D source with default settings.
	/// </summary>
	private void CreateAudioSource()
	{
		shipTerminal = FindObjectOfType<Terminal>();
		AudioSource template = shipTerminal != null ? shipTerminal.terminalAudio : null;
		audioSource = trigger.gameObject.AddComponent<AudioSource>();
		audioSource.playOnAwake = false;
		if (template != null)
		{
			audioSource.outputAudioMixerGroup = template.outputAudioMixerGroup;
			audioSource.spatialBlend = template.spatialBlend;
			audioSource.rolloffMode = template.rolloffMode;
			audioSource.minDistance = template.minDistance;
			audioSource.maxDistance = template.maxDistance;
			audioSource.volume = template.volume;
			audioSource.dopplerLevel = template.dopplerLevel;
			// Setting rolloffMode to Custom does not carry the curve along, so the curve itself is
			// copied.
			if (template.rolloffMode == AudioRolloffMode.Custom)
			{
				audioSource.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
					template.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
			}
		}
		else
		{
			audioSource.spatialBlend = 1f;
		}
	}

	private void PlayKeySound()
	{
		Keyboard keyboard = Keyboard.current;
		// Plays at most one clip per KeySoundInterval: presses at 0.00 s and 0.05 s give one
		// click, and a further press at 0.08 s gives another.
		if (keyboard == null || !keyboard.anyKey.wasPressedThisFrame || Time.time - lastKeySound < KeySoundInterval)
			return;
		AudioClip[] clips = shipTerminal != null ? shipTerminal.keyboardClips : null;
		if (audioSource == null || clips == null || clips.Length == 0) return;
		lastKeySound = Time.time;
		RoundManager.PlayRandomClip(audioSource, clips, true, 1f);
	}

	private void PlayTerminalSound(AudioClip clip)
	{
		if (audioSource != null && clip != null) audioSource.PlayOneShot(clip);
	}

	private void TryUse(PlayerControllerB player)
	{
		// Only the local player's own interaction passes CanOpenLocally, and the server still
		// repeats its own checks before granting.
		if (!IsSpawned || !CanOpenLocally(player) || shipParent.disableObject) return;
		OccupyServerRpc();
	}

	[ServerRpc(RequireOwnership = false)]
	private void OccupyServerRpc(ServerRpcParams rpc = default)
	{
		ulong sender = rpc.Receive.SenderClientId;
		// The first request the server processes wins; any later one finds the seat taken and is
		// ignored.
		if (occupant.Value == Vacant && !HasOperator(sender) && CanOccupy(sender)) occupant.Value = sender;
	}

	[ServerRpc(RequireOwnership = false)]
	private void LeaveServerRpc(ServerRpcParams rpc = default)
	{
		// Only the current operator can release the seat; requests from anyone else change
		// nothing.
		if (occupant.Value == rpc.Receive.SenderClientId) occupant.Value = Vacant;
	}

	internal void RequestMove(Vector3 position, Vector3 rotation)
	{
		if (IsSpawned) MoveServerRpc(position, rotation);
	}

	internal void RequestStore()
	{
		if (IsSpawned) StoreServerRpc();
	}

	[ServerRpc(RequireOwnership = false)]
	private void MoveServerRpc(Vector3 position, Vector3 rotation, ServerRpcParams rpc = default)
	{
		StartOfRound round = StartOfRound.Instance;
		ShipBuildModeManager builder = ShipBuildModeManager.Instance;
		if (builder == null || !CanReconfigure(round, rpc.Receive.SenderClientId)) return;
		Bounds bounds = round.shipInnerRoomBounds.bounds;
		// Rejects positions outside the ship's inner room bounds and rotations containing NaN or
		// infinity before placing.
		if (!bounds.Contains(position) || !float.IsFinite(rotation.x) || !float.IsFinite(rotation.y) ||
		    !float.IsFinite(rotation.z)) return;
		builder.PlaceShipObjectServerRpc(position, rotation, NetworkObject, -1);
		shipParent.MoveToOffset();
	}

	[ServerRpc(RequireOwnership = false)]
	private void StoreServerRpc(ServerRpcParams rpc = default)
	{
		ulong sender = rpc.Receive.SenderClientId;
		ShipBuildModeManager builder = ShipBuildModeManager.Instance;
		// Storage is credited to the sender's player slot, so the sender must resolve to a living
		// player.
		if (builder != null && CanReconfigure(StartOfRound.Instance, sender) &&
		    Drone.DronePlayers.TryGetLivingPlayer(sender, out PlayerControllerB player))
		    builder.StoreObjectServerRpc(NetworkObject, (int)player.playerClientId);
	}

	/// <summary>
	/// Server rule shared by move and store. When every other check passes but the station is
	/// occupied, only the sender is shown a tip and the request fails.
	/// </summary>
	private bool CanReconfigure(StartOfRound round, ulong sender)
	{
		if (round == null || !isActiveAndEnabled || shipParent.disableObject ||
		    round.firingPlayersCutsceneRunning || (!round.inShipPhase && !round.shipHasLanded) ||
		    round.unlockablesList.unlockables[placeable.unlockableID].inStorage ||
		    !Drone.DronePlayers.TryGetLivingPlayer(sender, out PlayerControllerB player) ||
		    !player.isInHangarShipRoom) return false;
		if (!IsOccupied) return true;
		ReportOccupiedClientRpc(new ClientRpcParams
		{
			Send = new ClientRpcSendParams { TargetClientIds = new[] { sender } }
		});
		return false;
	}

	[ClientRpc]
	private void ReportOccupiedClientRpc(ClientRpcParams clientRpcParams = default)
	{
		ReportOccupied();
	}

	internal static void ReportOccupied() =>
		HUDManager.Instance?.DisplayTip("Command station in use", "Wait for the operator to leave.", true, false, "LC_Tip1");

	/// <summary>
	/// Used by the server both to grant the seat and, each frame in Update, to decide whether the
	/// operator may keep it.
	/// </summary>
	private bool CanOccupy(ulong clientId)
	{
		if (!isActiveAndEnabled || shipParent.disableObject    ||
		    StartOfRound.Instance == null || StartOfRound.Instance.firingPlayersCutsceneRunning ||
		    !Drone.DronePlayers.TryGetLivingPlayer(clientId, out PlayerControllerB player) ||
		    !player.isInHangarShipRoom) return false;
		return (trigger.transform.position - player.transform.position).sqrMagnitude <= UseDistance * UseDistance;
	}

	/// <summary>
	/// Runs on every client. The old local session closes before a new one opens. If opening fails
	/// or throws, Leave frees the seat so the station is not held by a client that has no view.
	/// </summary>
	private void OnOccupantChanged(ulong previous, ulong current)
	{
		ApplyOccupancy();
		if (previous == NetworkManager.LocalClientId) CloseLocal();
		if (current != NetworkManager.LocalClientId) return;
		PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
		try
		{
			if (CanOpenLocally(player)) OpenLocal(player);
			else Leave();
		}
		catch (Exception exception)
		{
			Plugin.Logger.LogError($"Failed to open the Command Station: {exception}");
			Leave();
		}
	}

	/// <summary>
	/// While occupied, the station is marked in use and the trigger stops accepting interactions.
	/// </summary>
	private void ApplyOccupancy()
	{
		bool occupied = IsOccupied;
		placeable.inUse = occupied;
		trigger.interactable = !occupied;
	}

	/// <summary>
	/// Checked before requesting and again when the grant arrives, since the player's state can
	/// change while the request travels.
	/// </summary>
	private static bool CanOpenLocally(PlayerControllerB player) =>
		player != null && player == GameNetworkManager.Instance?.localPlayerController &&
		player.isPlayerControlled && !player.isPlayerDead && player.isInHangarShipRoom &&
		!player.inTerminalMenu && !player.inSpecialMenu && !player.inSpecialInteractAnimation &&
		!player.isTypingChat && !player.disableMoveInput && !player.disableLookInput &&
		player.quickMenuManager?.isMenuOpen != true;

	/// <summary>
	/// If building the view throws, the monitor is disposed and the exception reaches
	/// OnOccupantChanged, which leaves. After that, the scroll bar is swapped and movement and look
	/// input are locked until CloseLocal.
	/// </summary>
	private void OpenLocal(PlayerControllerB player)
	{
		ShipBuildModeManager.Instance?.CancelBuildMode(true);
		// Gamepad text entry is used only with a controller and Steam enabled.
		bool controller = StartOfRound.Instance.localPlayerUsingController && !GameNetworkManager.Instance.disableSteam;
		StationMonitor monitor = StationMonitor.TryCreate();
		try
		{
			view = new CommandStationView(transform, Leave, controller, monitor);
		}
		catch
		{
			monitor?.Dispose();
			throw;
		}
		operatorPlayer = player;
		previousScrollBar = player.terminalScrollVertical;
		player.terminalScrollVertical = view.ScrollBar;
		player.inTerminalMenu = true;
		player.disableMoveInput = true;
		player.disableLookInput = true;
		openMenu = InputSystem.actions?.FindAction("OpenMenu");
		interact = controller ? InputSystem.actions?.FindAction("Interact") : null;
		foreach (string name in TypingConflicts)
		{
			InputAction action = InputSystem.actions?.FindAction(name);
			// Only actions enabled at this moment are recorded and disabled.
			if (action?.enabled != true) continue;
			suspendedActions.Add(action);
			action.Disable();
		}
		DroneScreen.EnterStation(view);
		PlayTerminalSound(shipTerminal != null ? shipTerminal.enterTerminalSFX : null);
		view.Focus();
		if (controller) OpenGamepadKeyboard();
	}

	private void OpenGamepadKeyboard()
	{
		// Keeps gamepadKeyboardOpen and the dismissal subscription paired: both are set only when
		// the overlay actually opened.
		if (interact == null || gamepadKeyboardOpen) return;
		gamepadKeyboardOpen = SteamUtils.ShowGamepadTextInput(GamepadTextInputMode.Normal,
			GamepadTextInputLineMode.SingleLine, "Type a drone command", 64, "");
		if (gamepadKeyboardOpen) SteamUtils.OnGamepadTextInputDismissed += GamepadTextDismissed;
	}

	private void GamepadTextDismissed(bool submitted)
	{
		UnsubscribeGamepadKeyboard();
		// Submits the entered text only when the player confirmed it and the view still exists.
		if (submitted) view?.Submit(SteamUtils.GetEnteredGamepadText());
	}

	private void UnsubscribeGamepadKeyboard()
	{
		if (!gamepadKeyboardOpen) return;
		SteamUtils.OnGamepadTextInputDismissed -= GamepadTextDismissed;
		gamepadKeyboardOpen = false;
	}

	private void Leave()
	{
		CloseLocal();
		// Frees the seat over the network only when this client is the recorded operator and no
		// shutdown is under way.
		if (IsSpawned && NetworkManager != null && !NetworkManager.ShutdownInProgress &&
		    occupant.Value == NetworkManager.LocalClientId) LeaveServerRpc();
	}

	private void CloseLocal()
	{
		// Returning early when no view is open makes repeated calls from Update, OnDisable and
		// despawn harmless.
		if (view == null) return;
		UnsubscribeGamepadKeyboard();
		DroneScreen.LeaveStation(view);
		PlayTerminalSound(shipTerminal != null ? shipTerminal.leaveTerminalSFX : null);
		if (operatorPlayer != null)
		{
			// The saved scroll bar is restored only if the player still points at this view's bar,
			// so a bar set by something else is left in place.
			if (operatorPlayer.terminalScrollVertical == view.ScrollBar)
				operatorPlayer.terminalScrollVertical = previousScrollBar;
			operatorPlayer.inTerminalMenu = false;
			operatorPlayer.disableMoveInput = false;
			operatorPlayer.disableLookInput = false;
		}
		view.Dispose();
		view = null;
		operatorPlayer = null;
		previousScrollBar = null;
		openMenu = null;
		interact = null;
		// Re-enables exactly the actions OpenLocal disabled, then forgets them for the next
		// session.
		foreach (InputAction action in suspendedActions) action.Enable();
		suspendedActions.Clear();
	}
}
