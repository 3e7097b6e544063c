using System;
using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;

namespace LCDrone.Drone;

/// <summary>
/// The turret: a gun model on top of the drone, with its shots, laser, flash and sounds copied
/// from the vanilla turret's, so its bursts and its lock look like the vanilla turret's.
///
/// Targets are picked and bursts fired on the server only (ServerUpdate); what every peer sees
/// and suffers from a burst — tracers, flash, sound, the enemy's hit and stray shots at the
/// local player — is played through ShowBurst.
/// </summary>
internal sealed class DroneTurret : IDisposable
{
	internal const string YawPivotName = "YawPivot";
	internal const string GunBodyName = "GunBody";
	internal const string MuzzleName = "Muzzle";
	internal const float ShotInterval = 0.07f;
	private const float LockAngle = 5f;
	private const float LaserDimWidth = 0.008f;
	private const float LaserLockedWidth = 0.02f;
	private const string VanillaLaserName = "Spot Light";
	private const string VanillaFlareName = "FlareLight";
	private const float LaserDimLightDimmer = 0.35f;
	private const float LaserDimVolumetricDimmer = 0.25f;
	private const float LaserLockedLightDimmer = 1f;
	private const float LaserLockedVolumetricDimmer = 0.7f;
	private const float SearchInterval = 0.25f;
	private const float YawSpeedDegrees = 360f;
	private const float SweepDegrees = 60f;
	private const float SweepPeriod = 6f;
	private const float SweepYawSpeedDegrees = 120f;
	private const float TracerSeconds = 0.05f;
	private const float ShotSpreadDegrees = 3.5f;
	private const float NoiseRange = 30f;
	private const float NoiseLoudness = 0.9f;

	private static AudioClip? firingClip;
	private static AudioClip? detectClip;
	private static bool searchedClips;
	private static Light? vanillaLaser;
	private static Light? vanillaFlare;
	private static ParticleSystem? vanillaParticles;
	private static bool warnedNoTracerShader;

	private readonly DroneController drone;
	/// The current target, server side.
	private EnemyAI? target;
	private float searchTimer;
	/// The player the turret fights for, or none.
	private ulong? operatorClientId;
	private Transform? yawPivot;
	private Transform? gunBody;
	private Transform? muzzle;
	private Vector3? gunTip;
	private GameObject? shownLook;
	private LineRenderer? tracer;
	private LineRenderer? laser;
	private bool laserTried;
	private Light? laserLight;
	private HDAdditionalLightData? laserLightData;
	private Light? flareLight;
	private HDAdditionalLightData? flareLightData;
	private bool lightsTried;
	private ParticleSystem? particles;
	private bool particlesTried;
	private bool hadAimedEnemy;
	private AudioSource? audioSource;
	private Coroutine? stream;
	private Vector3? streamAim;
	private float sweepTime;
	private readonly LCDrone.Core.Turret.TurretFireControl fireControl = new LCDrone.Core.Turret.TurretFireControl();

	internal DroneTurret(DroneController drone)
	{
		this.drone = drone;
	}

	internal EnemyAI? Target => target;

	internal void SetOperator(ulong? clientId)
	{
		operatorClientId = clientId;
	}

	/// Called when the turret arms or disarms, on the host as on the clients.
	internal void ResetServer()
	{
		fireControl.Reset();
		target = null;
		searchTimer = 0;
	}

	/// Finds a target and fires at it, on the host only. Returns the enemy it is aiming at.
	internal EnemyAI? ServerUpdate(float deltaTime)
	{
		// Called every frame while the turret may not fire, so the target and the fire control
		// stay cleared.
		if (!MayFire())
		{
			ResetServer();
			return null;
		}
		// While the fire control is firing, the current target is kept.
		if (fireControl.IsFiring && target != null)
		{
			fireControl.Tick(deltaTime, true);
			return target;
		}
		if (target == null || !IsValidTarget(target!, true))
		{
			searchTimer -= deltaTime;
			// An invalid current target triggers a search at once, without waiting out the timer;
			// with no target, searches run every SearchInterval (0.25 s).
			if (searchTimer <= 0 || target != null)
			{
				searchTimer = SearchInterval;
				var previous = target;
				target = FindTarget();
				if (target != previous)
				{
					// A change of target, also to none, restarts the lock-on.
					fireControl.RestartLockOn();
				}
			}
		}
		if (fireControl.Tick(deltaTime, target != null) && target != null)
		{
			FireAt(target!);
		}
		return target;
	}

	/// <summary>
	/// May the turret fire at all: armed with ammo (or firing already), the drone neither
	/// disabled, towed nor on the ship, and the turret module installed.
	/// </summary>
	private bool MayFire()
	{
		// IsFiring lets a burst already under way finish after the last round is spent.
		return drone.TurretArmed && (drone.TurretAmmo > 0 || fireControl.IsFiring)
			&& !drone.IsDisabled && !drone.IsTowed && !drone.OnShip
			&& drone.Core?.Modules.Get("turret") != null;
	}

	/// <summary>
	/// The closest eligible enemy: a living one on the same level as the drone, within the
	/// turret's range of its muzzle and in sight of it.
	/// </summary>
	private EnemyAI? FindTarget()
	{
		var round = RoundManager.Instance;
		if (round == null || round.SpawnedEnemies == null)
		{
			return null;
		}
		var muzzle = MuzzlePosition();
		EnemyAI? best = null;
		var bestDistance = float.MaxValue;
		foreach (var enemy in round.SpawnedEnemies)
		{
			if (!IsValidTarget(enemy, false))
			{
				continue;
			}
			var distance = Vector3.Distance(muzzle, AimPoint(enemy));
			if (distance < bestDistance)
			{
				best = enemy;
				bestDistance = distance;
			}
		}
		return best;
	}

	/// <summary>
	/// Is the enemy shootable from here: alive, able to die, on the drone's level, inside the
	/// turret's range of its muzzle and with a clear line of sight to it.
	/// </summary>
	private bool IsValidTarget(EnemyAI enemy, bool currentTarget)
	{
		if (enemy == null
			|| !enemy.isActiveAndEnabled
			|| enemy.isEnemyDead
			|| enemy.enemyType == null
			|| !enemy.enemyType.canDie
			|| enemy.isOutside == drone.IsInside)
		{
			return false;
		}
		var round = StartOfRound.Instance;
		if (round == null)
		{
			return false;
		}
		var muzzle = MuzzlePosition();
		var aim = AimPoint(enemy);
		if (!LCDrone.Core.Turret.TurretFireControl.InRange(Vector3.Distance(muzzle, aim), currentTarget))
		{
			return false;
		}
		return drone.HasLineOfSight(muzzle, aim, round.collidersAndRoomMaskAndDefault, false);
	}

	/// <summary>
	/// One burst at the enemy: spends a round of ammo, picks the player the hits count for and
	/// sends the burst to every peer.
	/// </summary>
	private void FireAt(EnemyAI enemy)
	{
		var muzzle = MuzzlePosition();
		var aim = AimPoint(enemy);
		var direction = (aim - muzzle).normalized;
		var shooter = ChooseAttacker();
		// Ammo is written before the burst is sent.
		var ammo = drone.TurretAmmo - 1;
		drone.SetTurretAmmoFromServer(ammo);
		if (shooter == null)
		{
			Plugin.Logger.LogWarning($"[Drone {drone.DroneId}] Turret burst hit no enemy: no living player to count as the attacker.");
		}
		// Without a shooter the enemy damage is 0 and the attacker index -1, so every peer still
		// shows the burst but HitEnemy does nothing.
		drone.SendTurretBurst(muzzle, aim, Plugin.BoundConfig.TurretPlayerDamage.Value, enemy.NetworkObjectId, shooter != null ? Plugin.BoundConfig.TurretBurstDamage.Value : 0, shooter != null ? (int)shooter.playerClientId : -1);
		if (ammo <= 0)
		{
			drone.Core?.Report("Turret empty: turret reload on the ship.");
		}
	}

	/// <summary>
	/// Whom the turret's hits count as: the living player closest to the drone on its level,
	/// or, when there is none there, the operator if living, or else the first living player.
	/// </summary>
	private PlayerControllerB? ChooseAttacker()
	{
		var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
		if (players == null)
		{
			return null;
		}
		PlayerControllerB? closest = null;
		var closestDistance = float.MaxValue;
		PlayerControllerB? living = null;
		foreach (var player in players)
		{
			if (!IsLiving(player))
			{
				continue;
			}
			// The first living player on any level is kept as the last fallback.
			living ??= player;
			if (player.isInsideFactory != drone.IsInside)
			{
				continue;
			}
			var distance = Vector3.Distance(player.transform.position, drone.transform.position);
			if (distance < closestDistance)
			{
				closest = player;
				closestDistance = distance;
			}
		}
		if (closest != null)
		{
			return closest;
		}
		var operatorPlayer = operatorClientId.HasValue ? DronePlayers.GetPlayer(operatorClientId.Value) : null;
		// The operator comes before the first living player.
		return IsLiving(operatorPlayer) ? operatorPlayer! : living;
	}

	private static bool IsLiving(PlayerControllerB? player)
	{
		return player != null && player!.isPlayerControlled && !player.isPlayerDead;
	}

	/// <summary>Where the enemy is aimed at: its eyes.</summary>
	internal static Vector3 AimPoint(EnemyAI enemy)
	{
		// Without eyes, half a unit above the enemy's position.
		return enemy.eye != null ? enemy.eye.position : enemy.transform.position + Vector3.up * 0.5f;
	}

	/// <summary>Where the muzzle is: its marker, or the barrel tip, or the gun.</summary>
	internal Vector3 MuzzlePosition()
	{
		FindParts();
		if (muzzle != null)
		{
			return muzzle!.position;
		}
		if (gunTip.HasValue && yawPivot != null)
		{
			return yawPivot!.TransformPoint(gunTip.Value);
		}
		if (gunBody != null)
		{
			return gunBody!.position;
		}
		// Last resort: 0.3 units above the drone.
		return drone.transform.position + Vector3.up * 0.3f;
	}

	/// <summary>
	/// Turns the gun yaw towards what the turret is shooting at, the enemy it has locked onto
	/// or, while idle and armed, a back-and-forth sweep; pitch is left alone.
	/// </summary>
	internal void UpdateAim(EnemyAI? aimedEnemy, float deltaTime)
	{
		FindParts();
		if (yawPivot == null || yawPivot!.parent == null)
		{
			return;
		}
		var desired = Quaternion.identity;
		var speed = YawSpeedDegrees;
		// While a burst plays, its own aim point wins over the aimed enemy, so the gun follows the
		// shots.
		var aim = (stream != null ? streamAim : null) ?? (aimedEnemy != null ? AimPoint(aimedEnemy!) : (Vector3?)null);
		if (aim.HasValue)
		{
			// Turning onto something new restarts the sweep there, rather than turning back
			// towards where the sweep was.
			sweepTime = 0;
			var toTarget = yawPivot!.parent.InverseTransformPoint(aim!.Value);
			// Only yaw turns; the height difference is dropped. Below 0.0001 the direction is too
			// short to look along.
			toTarget.y = 0;
			if (toTarget.sqrMagnitude > 0.0001f)
			{
				desired = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
			}
		}
		else if (drone.TurretArmed && !drone.IsDocked)
		{
			sweepTime += deltaTime;
			// A ±60° sine over 6 s: at sweepTime 1.5 s, sin(π/2) = 1 gives 60°.
			var sweep = SweepDegrees * Mathf.Sin(sweepTime * 2 * Mathf.PI / SweepPeriod);
			desired = Quaternion.Euler(0, sweep, 0);
			speed = SweepYawSpeedDegrees;
		}
		else
		{
			sweepTime = 0;
		}
		// The step is capped at speed × deltaTime: at 360°/s and 0.02 s, 7.2° a frame.
		yawPivot!.localRotation = Quaternion.RotateTowards(yawPivot!.localRotation, desired, speed * deltaTime);
	}

	/// <summary>
	/// Plays a burst on this peer: the enemy's hit, then the stream of shots with their
	/// flashes, tracers, lights and sounds, replacing a burst still playing.
	/// </summary>
	internal void ShowBurst(Vector3 origin, Vector3 end, int playerDamage, ulong enemyId, int enemyDamage, int attackerIndex)
	{
		// The enemy takes the burst's damage once, at its start, on every peer that receives it.
		HitEnemy(enemyId, enemyDamage, attackerIndex);
		if (stream != null)
		{
			// The stopped burst's clean-up never runs; the new burst takes over the same tracer,
			// sound and streamAim.
			drone.StopCoroutine(stream);
		}
		stream = drone.StartCoroutine(StreamBurst(origin, end, playerDamage, enemyId));
	}

	/// <summary>
	/// The burst as this peer sees it: a noise at the start and another halfway, the firing
	/// sound, and for a second and a half (while the turret stays armed) a shot every
	/// interval — a tracer and flash from the muzzle, strayed a little around the enemy's eyes.
	/// Every shot is a chance to hit the local player once.
	/// </summary>
	private IEnumerator StreamBurst(Vector3 origin, Vector3 end, int playerDamage, ulong enemyId)
	{
		var muzzleOffset = origin - drone.transform.position;
		var playerHit = false;
		var halfwayNoise = false;
		var started = Time.time;
		var elapsed = 0f;
		streamAim = end;
		RoundManager.Instance?.PlayAudibleNoise(origin, NoiseRange, NoiseLoudness);
		StartSound();
		var line = Tracer();
		var flash = Particles();
		if (flash != null)
		{
			AimParticles(flash!, drone.TurretLook != null ? MuzzlePosition() : origin, end);
			flash!.Play(true);
		}
		// About 21 shots in 1.5 s at 0.07 s each. A peer stops early when it sees the turret
		// disarmed.
		while (elapsed < 1.5f && drone != null && drone.TurretArmed)
		{
			// The muzzle rides the (possibly moving) drone and the enemy's (possibly moving)
			// eyes, so each round's line starts and ends where the gun and the enemy are now,
			// not where the burst started.
			var from = drone.TurretLook != null ? MuzzlePosition() : drone.transform.position + muzzleOffset;
			var enemy = FindEnemy(enemyId);
			if (enemy != null && !enemy.isEnemyDead)
			{
				end = AimPoint(enemy);
			}
			streamAim = end;
			// The local player can be hit at most once per burst.
			if (!playerHit)
			{
				playerHit = HitLocalPlayer(from, end, playerDamage);
			}
			// 0.75 s is half of the 1.5 s burst.
			if (!halfwayNoise && elapsed >= 0.75f)
			{
				halfwayNoise = true;
				RoundManager.Instance?.PlayAudibleNoise(from, NoiseRange, NoiseLoudness);
			}
			var stray = Stray(from, end);
			if (line != null)
			{
				line!.SetPosition(0, from);
				line.SetPosition(1, stray);
				line.enabled = true;
			}
			if (flash != null)
			{
				AimParticles(flash!, from, stray);
			}
			ShowFlare(from, true);
			// The tracer shows for 0.05 s of each 0.07 s shot and is dark for the remaining 0.02
			// s.
			yield return new WaitForSeconds(TracerSeconds);
			if (line != null)
			{
				line!.enabled = false;
			}
			ShowFlare(from, false);
			yield return new WaitForSeconds(ShotInterval - TracerSeconds);
			// Measured by the clock, not by counting shots, so slow frames end the burst on time
			// with fewer shots.
			elapsed = Time.time - started;
		}
		if (line != null)
		{
			line!.enabled = false;
		}
		// The position is ignored when switching off.
		ShowFlare(Vector3.zero, false);
		streamAim = null;
		if (flash != null)
		{
			// Stop, not Clear: the tail of the flash goes on.
			flash!.Stop(true, ParticleSystemStopBehavior.StopEmitting);
		}
		if (audioSource != null)
		{
			audioSource!.Stop();
		}
		// Only reached when the burst ends by itself.
		stream = null;
	}

	/// <summary>What the attacker's shots put into an enemy on this peer: the enemy's own HitEnemy.</summary>
	private void HitEnemy(ulong enemyId, int damage, int attackerIndex)
	{
		var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
		// The attacker index comes over the network and is checked against the player array before
		// use.
		if (damage <= 0 || players == null || attackerIndex < 0 || attackerIndex >= players.Length)
		{
			return;
		}
		var enemy = FindEnemy(enemyId);
		if (enemy == null)
		{
			return;
		}
		enemy!.HitEnemy(damage, players[attackerIndex], true);
	}

	/// <summary>
	/// One chance for the local player: when the shot's line passes through the player and
	/// the muzzle has a clear line to his chest, he takes the burst's damage as a gunshot.
	/// </summary>
	private bool HitLocalPlayer(Vector3 origin, Vector3 end, int damage)
	{
		// No damage means no local player, which IsLiving turns into no hit.
		var head = damage <= 0 ? null : GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
		var round = StartOfRound.Instance;
		if (!IsLiving(head) || round == null)
		{
			return false;
		}
		// TurretGeometry tests the player's transform position; the sight check goes to a point
		// 1.2 units above it.
		var chest = head!.transform.position;
		if (!LCDrone.Core.Turret.TurretGeometry.HitsPlayer(ToNumerics(origin), ToNumerics(end), ToNumerics(chest)))
		{
			return false;
		}
		var chestAt = chest + Vector3.up * 1.2f;
		if (!drone.HasLineOfSight(origin, chestAt, round.collidersAndRoomMaskAndDefault, false))
		{
			return false;
		}
		var direction = (end - origin).normalized;
		// The force is the shot's direction scaled by 30.
		head.DamagePlayer(damage, true, true, CauseOfDeath.Gunshots, 0, false, direction * NoiseRange);
		return true;
	}

	/// <summary>
	/// The shot's line: the direction to the enemy, knocked off at random by up to a few
	/// degrees and carried a little past it.
	/// </summary>
	private static Vector3 Stray(Vector3 from, Vector3 end)
	{
		var toEnemy = end - from;
		var length = toEnemy.magnitude;
		// Under a centimetre there is no usable direction.
		if (length < 0.01f)
		{
			return end;
		}
		// Up to 3.5° off in total. For example (0.5, −0.2) × 3.5 gives yaw 1.75° and pitch −0.7°.
		var deviation = UnityEngine.Random.insideUnitCircle * ShotSpreadDegrees;
		var around = Quaternion.LookRotation(toEnemy / length, Vector3.up);
		var direction = around * Quaternion.Euler(deviation.y, deviation.x, 0f) * Vector3.forward;
		// Carried 1 to 1.15 times the distance: a 10 m shot ends 10–11.5 m out.
		return from + direction * (length * UnityEngine.Random.Range(1f, 1.15f));
	}

	/// <summary>Points the flash's particles down the shot's line.</summary>
	private static void AimParticles(ParticleSystem system, Vector3 from, Vector3 end)
	{
		var shot = end - from;
		if (shot.sqrMagnitude < 0.0001f)
		{
			return;
		}
		// particlesToBeam keeps the vanilla particles' turn relative to its beam, so they fly down
		// the shot's line.
		system.transform.SetPositionAndRotation(from, Quaternion.LookRotation(shot.normalized, Vector3.up) * particlesToBeam);
	}

	/// <summary>How far the laser would carry before something solid other than the drone stops it.</summary>
	private float LaserReach(Vector3 from, Vector3 direction)
	{
		var round = StartOfRound.Instance;
		if (round == null)
		{
			return 15f;
		}
		// At most 16 hits are kept in the shared buffer, and they come unsorted, so the loop takes
		// the nearest one that isn't part of this drone.
		var hits = Physics.RaycastNonAlloc(from, direction, laserHits, 15f, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
		var reach = 15f;
		for (var index = 0; index < hits; index++)
		{
			var hit = laserHits![index];
			if (hit.collider != null && hit.distance < reach && hit.collider!.GetComponentInParent<DroneController>() != drone)
			{
				reach = hit.distance;
			}
		}
		return reach;
	}

	private AudioSource Audio()
	{
		if (audioSource == null)
		{
			audioSource = drone.gameObject.AddComponent<AudioSource>();
			audioSource!.spatialBlend = 1f;
			audioSource.rolloffMode = AudioRolloffMode.Linear;
			audioSource.minDistance = 2f;
			audioSource.maxDistance = 40f;
			audioSource.playOnAwake = false;
		}
		return audioSource!;
	}

	private void StartSound()
	{
		FindClips();
		if (firingClip == null)
		{
			return;
		}
		var source = Audio();
		source.clip = firingClip;
		// Loops until the burst stops the source.
		source.loop = true;
		source.Play();
	}

	private void PlayDetectSound()
	{
		FindClips();
		if (detectClip != null)
		{
			Audio().PlayOneShot(detectClip);
		}
	}

	/// <summary>
	/// The vanilla turret's shooting sound, its detect sound, its bullet particles, and its
	/// turret rod's two lights, the beam's and the muzzle's; any missing one leaves the drone
	/// turret without that part.
	/// </summary>
	private static void FindClips()
	{
		// The search runs once for all drones; whatever it misses then stays missing.
		if (searchedClips)
		{
			return;
		}
		searchedClips = true;
		// FindObjectsOfTypeAll also returns loaded prefabs that are not in the scene.
		foreach (var vanilla in Resources.FindObjectsOfTypeAll<Turret>())
		{
			if (vanilla == null)
			{
				continue;
			}
			if (firingClip == null && vanilla!.firingSFX != null)
			{
				firingClip = vanilla.firingSFX;
			}
			if (detectClip == null && vanilla!.detectPlayerSFX != null)
			{
				detectClip = vanilla.detectPlayerSFX;
			}
			if (vanillaParticles == null && vanilla!.bulletParticles != null)
			{
				vanillaParticles = vanilla.bulletParticles;
			}
			var rod = vanilla!.turretRod != null ? vanilla.turretRod! : vanilla.transform.parent;
			// Lights are skipped without a rod, or once both have been found.
			if (rod == null || vanillaLaser != null && vanillaFlare != null)
			{
				continue;
			}
			foreach (var light in rod!.GetComponentsInChildren<Light>(true))
			{
				// The laser must be a spot light with that name.
				if (vanillaLaser == null && light!.name == VanillaLaserName && light.type == LightType.Spot)
				{
					vanillaLaser = light;
				}
				else if (vanillaFlare == null && light!.name == VanillaFlareName)
				{
					vanillaFlare = light;
				}
			}
		}
		// The particles' rotation relative to the beam, so the copied particles follow the shot's line.
		if (vanillaParticles != null && vanillaLaser != null)
		{
			// Computed only when both parts exist; otherwise it stays identity.
			particlesToBeam = Quaternion.Inverse(vanillaLaser!.transform.rotation) * vanillaParticles!.transform.rotation;
		}
		if (vanillaParticles == null)
		{
			Plugin.Logger.LogWarning("The vanilla turret's bullet particles weren't found; drone turret bursts show no muzzle flash.");
		}
		if (firingClip == null)
		{
			Plugin.Logger.LogWarning("The vanilla turret's firing sound wasn't found; drone turret bursts are silent.");
		}
		if (detectClip == null)
		{
			Plugin.Logger.LogWarning("The vanilla turret's detect sound wasn't found; the drone turret locks on silently.");
		}
		if (vanillaLaser == null)
		{
			Plugin.Logger.LogWarning("The vanilla turret's laser light wasn't found; the drone turret draws its laser as a line.");
		}
		if (vanillaFlare == null)
		{
			Plugin.Logger.LogWarning("The vanilla turret's muzzle light wasn't found; drone turret bursts show no light.");
		}
	}

	/// <summary>
	/// The laser: plays the detect sound when an enemy is newly aimed at, and shows the beam
	/// along the gun's facing — brighter and at the enemy once the gun points at it. The beam
	/// is the copied vanilla laser light, or a drawn line when there is none.
	/// </summary>
	internal void UpdateLaser(EnemyAI? aimedEnemy)
	{
		var locked = aimedEnemy != null;
		// The detect sound plays only when an aimed enemy first appears, and only while armed.
		if (locked && !hadAimedEnemy && drone.TurretArmed)
		{
			PlayDetectSound();
		}
		hadAimedEnemy = locked;
		FindParts();
		if (!drone.TurretArmed || drone.IsDocked || drone.TurretLook == null || yawPivot == null)
		{
			HideLaser();
			return;
		}
		var muzzle = MuzzlePosition();
		var direction = yawPivot!.forward;
		var locking = false;
		if (aimedEnemy != null)
		{
			var towardsEnemy = AimPoint(aimedEnemy!) - muzzle;
			var horizontal = new Vector3(towardsEnemy.x, 0f, towardsEnemy.z);
			var laserHorizontal = new Vector3(direction.x, 0f, direction.z);
			// Both directions need a horizontal part for the angle between them to mean anything.
			locking = horizontal.sqrMagnitude > 0.0001f && laserHorizontal.sqrMagnitude > 0.0001f
				&& Vector3.Angle(horizontal, laserHorizontal) <= LockAngle;
		}
		CreateLights();
		// The copied light hangs on the drone and shines along the turret's facing, or at the
		// enemy when locked on.
		if (laserLight != null)
		{
			var beam = locking ? AimPoint(aimedEnemy!) - muzzle : direction;
			if (beam.sqrMagnitude < 0.0001f)
			{
				beam = direction;
			}
			var aim = beam.normalized;
			// Placed 5 cm out from the muzzle along the beam.
			laserLight!.transform.SetPositionAndRotation(muzzle + aim * 0.05f, Quaternion.LookRotation(aim, Vector3.up));
			if (laserLightData != null)
			{
				laserLightData!.lightDimmer = locking ? LaserLockedLightDimmer : LaserDimLightDimmer;
				laserLightData.volumetricDimmer = locking ? LaserLockedVolumetricDimmer : LaserDimVolumetricDimmer;
			}
			if (!laserLight!.enabled)
			{
				laserLight.enabled = true;
			}
			// With a copied light the drawn line is never made.
			return;
		}
		var beamRenderer = Laser();
		if (beamRenderer == null)
		{
			return;
		}
		// Locked, the line ends at the enemy's eyes; otherwise it runs up to 15 units to the first
		// obstacle.
		var reach = locking ? Vector3.Distance(muzzle, AimPoint(aimedEnemy!)) : LaserReach(muzzle, direction);
		var end = locking ? AimPoint(aimedEnemy!) : muzzle + direction * reach;
		var tint = locking ? LaserLockedColor : LaserDimColor;
		var width = locking ? LaserLockedWidth : LaserDimWidth;
		beamRenderer!.startColor = tint;
		beamRenderer.endColor = tint;
		beamRenderer.startWidth = width;
		beamRenderer.endWidth = width;
		beamRenderer.SetPosition(0, muzzle);
		beamRenderer.SetPosition(1, end);
		beamRenderer.enabled = true;
	}

	private void HideLaser()
	{
		if (laser != null)
		{
			laser!.enabled = false;
		}
		if (laserLight != null)
		{
			laserLight!.enabled = false;
		}
	}

	/// <summary>
	/// The copied vanilla lights, made once: the laser light in the laser's colour and the
	/// muzzle's flare light for the bursts. A missing vanilla light leaves the drone turret
	/// without that copy.
	/// </summary>
	private void CreateLights()
	{
		if (lightsTried)
		{
			return;
		}
		// Set before trying, so a failed copy isn't attempted again every frame.
		lightsTried = true;
		FindClips();
		if (vanillaLaser != null)
		{
			laserLight = CopyLight(vanillaLaser!, "TurretLaserLight", out laserLightData);
			if (laserLight != null)
			{
				laserLight!.useColorTemperature = false;
				laserLight.color = LaserLightColor;
				laserLightData?.SetColor(LaserLightColor);
			}
		}
		if (vanillaFlare != null)
		{
			flareLight = CopyLight(vanillaFlare!, "TurretMuzzleLight", out flareLightData);
		}
	}

	/// <summary>
	/// A copy of a vanilla turret light, its children removed, hanging on the drone and
	/// switched off; null when the copy could not be made.
	/// </summary>
	private Light? CopyLight(Light original, string name, out HDAdditionalLightData? data)
	{
		data = null;
		try
		{
			// Parented without keeping world position, so the original's local position and
			// rotation apply under the drone.
			var copy = Object.Instantiate(original.gameObject, drone.transform, false)!;
			copy.name = name;
			copy.SetActive(true);
			foreach (Transform child in copy!.transform)
			{
				Object.Destroy(child!.gameObject);
			}
			var light = copy.GetComponent<Light>()!;
			// Stays off until UpdateLaser or ShowFlare turns it on.
			light.enabled = false;
			data = copy.GetComponent<HDAdditionalLightData>();
			return light;
		}
		catch (Exception error)
		{
			Plugin.Logger.LogWarning("Couldn't copy the vanilla turret's '" + original!.name + "' light: " + error!.Message);
			return null;
		}
	}

	/// <summary>
	/// The flare light at the muzzle during a shot, at a random brightness; it is only used
	/// when there are no copied particles to carry the flash.
	/// </summary>
	private void ShowFlare(Vector3 position, bool on)
	{
		CreateLights();
		// The particles carry the flash when there are any.
		if (flareLight == null || on && Particles() != null)
		{
			return;
		}
		if (on)
		{
			flareLight!.transform.position = position;
			if (flareLightData != null)
			{
				// A new random brightness each shot gives a flicker.
				flareLightData!.lightDimmer = UnityEngine.Random.Range(0.6f, 1.2f);
			}
		}
		flareLight!.enabled = on;
	}

	/// <summary>
	/// The burst's particles: the vanilla turret's bullet particles, copied once onto the
	/// drone, stopped and not playing on awake, with collisions against the drone's own layers
	/// switched off. A missing vanilla leaves the drone turret without particles.
	/// </summary>
	private ParticleSystem? Particles()
	{
		if (particlesTried)
		{
			return particles;
		}
		particlesTried = true;
		FindClips();
		if (vanillaParticles == null)
		{
			return null;
		}
		try
		{
			var copy = Object.Instantiate(vanillaParticles!.gameObject, drone.transform, false)!;
			copy.name = "TurretMuzzleFlash";
			copy.SetActive(true);
			// Every layer used by the drone's colliders is dropped from the particles' collisions,
			// so anything else on those layers is not hit either.
			var objectMask = 0;
			foreach (var objectCollider in drone.GetComponentsInChildren<Collider>(true))
			{
				objectMask |= 1 << objectCollider!.gameObject.layer;
			}
			foreach (var emitter in copy!.GetComponentsInChildren<ParticleSystem>(true))
			{
				// Cleared so the copy starts with no particles left from the original.
				emitter!.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
				var main = emitter.main;
				main.playOnAwake = false;
				// World space: particles already emitted stay where they were fired while the
				// drone moves on.
				main.simulationSpace = ParticleSystemSimulationSpace.World;
				var collision = emitter.collision;
				collision.collidesWith = (int)collision.collidesWith & ~objectMask;
			}
			particles = copy.GetComponent<ParticleSystem>();
		}
		catch (Exception error)
		{
			Plugin.Logger.LogWarning($"Couldn't copy the vanilla turret's bullet particles: {error.Message}");
			particles = null;
		}
		return particles;
	}

	private UnityEngine.LineRenderer? Tracer()
	{
		if (tracer == null)
		{
			tracer = CreateLine("TurretTracer", new Color(1, 0.85f, 0.4f, 1), new Color(1, 0.6f, 0.2f, 0.4f), 0.025f, 0.01f);
		}
		return tracer;
	}

	private UnityEngine.LineRenderer? Laser()
	{
		// Tried once; a missing shader leaves the laser null for good.
		if (laser == null && !laserTried)
		{
			laserTried = true;
			laser = CreateLine("TurretLaser", LaserDimColor, LaserDimColor, LaserDimWidth, LaserDimWidth);
		}
		return laser;
	}

	private LineRenderer? CreateLine(string name, Color start, Color end, float startWidth, float endWidth)
	{
		var shader = Shader.Find("Sprites/Default");
		// True when Sprites/Default was found; that shader takes the line's vertex colours.
		var litPipeline = shader != null;
		if (shader == null)
		{
			shader = Shader.Find("HDRP/Unlit");
		}
		if (shader == null)
		{
			if (!warnedNoTracerShader)
			{
				warnedNoTracerShader = true;
				Plugin.Logger.LogWarning("No shader for the turret tracers was found; bursts show without them, and there is no laser.");
			}
			return null;
		}
		var line = new GameObject(name);
		line.transform.SetParent(drone.transform, false);
		var renderer = line.AddComponent<LineRenderer>();
		// World space, so SetPosition takes world points although the line hangs on the drone.
		renderer.useWorldSpace = true;
		renderer.positionCount = 2;
		renderer.startWidth = startWidth;
		renderer.endWidth = endWidth;
		renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		renderer.receiveShadows = false;
		var material = new Material(shader);
		// The HDRP unlit shader colours by _UnlitColor, not by the vertex colours.
		if (!litPipeline)
		{
			material.SetColor("_UnlitColor", start);
		}
		renderer.material = material;
		renderer.startColor = start;
		renderer.endColor = end;
		renderer.enabled = false;
		return renderer;
	}

	/// <summary>
	/// The gun's named parts — yaw pivot, gun body and muzzle marker — looked up again whenever
	/// the turret model changes, and the barrel tip: the gun body's extent along the yaw
	/// pivot's forward axis, in the pivot's space.
	/// </summary>
	private void FindParts()
	{
		var look = drone.TurretLook;
		// The parts are looked up again only when the turret model object changes, including to or
		// from none.
		if (look == shownLook)
		{
			return;
		}
		shownLook = look;
		yawPivot = null;
		gunBody = null;
		muzzle = null;
		gunTip = null;
		if (look == null)
		{
			return;
		}
		var transforms = look!.GetComponentsInChildren<Transform>(true);
		foreach (var transform in transforms)
		{
			// Should a name appear twice, the last match wins.
			if (transform!.name == YawPivotName)
			{
				yawPivot = transform;
			}
			else if (transform.name == GunBodyName)
			{
				gunBody = transform;
			}
			else if (transform.name == MuzzleName)
			{
				muzzle = transform;
			}
		}
		if (yawPivot != null && gunBody != null)
		{
			var box = gunBody!.GetComponent<Renderer>();
			if (box != null)
			{
				// The tip is measured with the pivot at rest and the rotation put back afterwards,
				// so the gun's current yaw never changes gunTip. Renderer bounds are a world box,
				// and reach is its half-width along forward: with forward (0,0,1) and extents
				// (0.1, 0.1, 0.4), reach is 0.4.
				var localRotation = yawPivot!.localRotation;
				yawPivot.localRotation = Quaternion.identity;
				var bounds = box.bounds;
				var forward = yawPivot.forward;
				var reach = Mathf.Abs(forward.x) * bounds.extents.x
					+ Mathf.Abs(forward.y) * bounds.extents.y
					+ Mathf.Abs(forward.z) * bounds.extents.z;
				// Stored in the pivot's space, so MuzzlePosition's TransformPoint carries the tip
				// round as the pivot turns.
				gunTip = yawPivot.InverseTransformPoint(bounds.center + forward * reach);
				yawPivot.localRotation = localRotation;
			}
		}
	}

	public void Dispose()
	{
		if (tracer != null)
		{
			Object.Destroy(tracer!.gameObject);
			tracer = null;
		}
		if (laser != null)
		{
			Object.Destroy(laser!.gameObject);
			laser = null;
		}
		if (laserLight != null)
		{
			Object.Destroy(laserLight!.gameObject);
			laserLight = null;
		}
		if (flareLight != null)
		{
			Object.Destroy(flareLight!.gameObject);
			flareLight = null;
		}
		if (particles != null)
		{
			Object.Destroy(particles!.gameObject);
			particles = null;
		}
	}

	private static readonly Color LaserDimColor = new(0.2f, 1f, 0.25f, 0.35f);
	private static readonly Color LaserLockedColor = new(0.35f, 1f, 0.35f, 1f);
	private static readonly RaycastHit[] laserHits = new RaycastHit[16];

	/// <summary>
	/// An enemy found by its network object id, for a burst that arrives over the network;
	/// null while no spawned object here has that id.
	/// </summary>
	internal static EnemyAI? FindEnemy(ulong networkObjectId)
	{
		var objects = NetworkManager.Singleton;
		// Id 0 is treated as no enemy.
		if (networkObjectId == 0 || objects == null || objects.SpawnManager == null
			|| !objects.SpawnManager!.SpawnedObjects!.TryGetValue(networkObjectId, out NetworkObject? enemyObject)
			|| enemyObject == null)
		{
			return null;
		}
		// Null when the object with that id has no EnemyAI.
		return enemyObject!.GetComponent<EnemyAI>();
	}

	/// <summary>
	/// TurretGeometry works in System.Numerics vectors.
	/// </summary>
	private static System.Numerics.Vector3 ToNumerics(Vector3 v)
	{
		return new System.Numerics.Vector3(v.x, v.y, v.z);
	}

	/// <summary>The colour of the copied laser light.</summary>
	private static readonly Color LaserLightColor = new(0.1f, 1f, 0.15f, 1f);

	/// <summary>
	/// The vanilla particles' rotation relative to the vanilla laser light, read once from the
	/// loaded assets; identity until then.
	/// </summary>
	private static Quaternion particlesToBeam = Quaternion.identity;

	/// <summary>
	/// The per-module control surface handed to the controller-free turret logic: armed is the
	/// drone's, ammo the drone's, and a change is the drone's server write and its syncs.
	/// </summary>
	internal sealed class Control : LCDrone.Core.Turret.IDroneTurret
	{
		private readonly DroneController drone;

		internal Control(DroneController drone)
		{
			this.drone = drone;
		}

		public bool Armed => drone.TurretArmed;
		public int Ammo => drone.TurretAmmo;
		public void SetArmed(bool armed, ulong? operatorClientId) => drone.SetTurretArmedFromServer(armed, operatorClientId);
		public void SetAmmo(int bursts) => drone.SetTurretAmmoFromServer(bursts);
	}
}
