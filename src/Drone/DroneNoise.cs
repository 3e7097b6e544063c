/*
 * Turns drone events into game noises by calling RoundManager.PlayAudibleNoise with a range,
 * loudness and noise id chosen per event. ForCue maps audio cues onto events, and Get supplies
 * each event's values. Play raises IsPlaying for exactly the duration of the call, so code reached
 * from inside PlayAudibleNoise can tell that the noise is the drone's. Failures are logged, not
 * thrown.
 */
using System;
using LCDrone.Core.Modules;
using UnityEngine;

namespace LCDrone.Drone;

/// <summary>The drone's sound as something that can alert without being recognised as a drone.</summary>
internal static class DroneNoise
{
    internal const int DroneNoiseId = 386713;

    internal const int DoorNoiseId = 400;

    internal const float HoverInterval = 2f;
    internal const float HitCooldown = 0.5f;

    private const float HoverRange = 8f;
    private const float HoverLoudness = 0.25f;
    private const float DoorRange = 12f;
    private const float DoorLoudness = 0.5f;
    private const float EntranceRange = 15f;
    private const float EntranceLoudness = 0.5f;
    private const float CargoGrabRange = 5f;
    private const float CargoGrabLoudness = 0.3f;
    private const float HitRange = 12f;
    private const float HitLoudness = 0.6f;
    private const float DestroyedRange = 18f;
    private const float DestroyedLoudness = 0.8f;
    private const float BleepRange = 10f;
    private const float BleepLoudness = 0.3f;

    /// <summary>True while the drone's own noise is being played.</summary>
    internal static bool IsPlaying { get; private set; }

    /// <summary>
    /// Damage and Destroyed cues have their own events. Every other cue plays as a bleep.
    /// </summary>
    internal static Event ForCue(DroneAudio.Cue cue) => cue switch
    {
        DroneAudio.Cue.Damage => Event.Hit,
        DroneAudio.Cue.Destroyed => Event.Destroyed,
        _ => Event.Bleep,
    };

    internal static void Play(Event noise, Vector3 position, bool insideClosedShip, int droneId)
    {
        try
        {
            var roundManager = RoundManager.Instance;
            if (roundManager == null) return;

            var (range, loudness, noiseId) = Get(noise);
            // Only Get's fallback arm yields range 0. For example, default(Event) has value 0,
            // which isn't a member, so nothing is played.
            if (range <= 0) return;

            IsPlaying = true;
            // The inner finally resets IsPlaying even if PlayAudibleNoise throws. The outer catch
            // then logs the exception.
            try
            {
                roundManager.PlayAudibleNoise(position, range, loudness, 0, insideClosedShip, noiseId);
            }
            finally
            {
                IsPlaying = false;
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"[Drone {droneId}] Couldn't play the {noise} noise: {e}");
        }
    }

    /// <summary>
    /// Door openings use DoorNoiseId, and every other event uses DroneNoiseId. A hit, for instance,
    /// plays with range 12 and loudness 0.6.
    /// </summary>
    private static (float Range, float Loudness, int Id) Get(Event noise) => noise switch
    {
        Event.Hover => (HoverRange, HoverLoudness, DroneNoiseId),
        Event.DoorOpened => (DoorRange, DoorLoudness, DoorNoiseId),
        Event.Entrance => (EntranceRange, EntranceLoudness, DroneNoiseId),
        Event.CargoGrab => (CargoGrabRange, CargoGrabLoudness, DroneNoiseId),
        Event.Hit => (HitRange, HitLoudness, DroneNoiseId),
        Event.Destroyed => (DestroyedRange, DestroyedLoudness, DroneNoiseId),
        Event.Bleep => (BleepRange, BleepLoudness, DroneNoiseId),
        _ => (0, 0, DroneNoiseId),
    };

    internal enum Event : byte
    {
        /// <summary>
        /// Starting at 1 means an unset value of 0 falls to Get's silent fallback.
        /// </summary>
        Hover = 1,
        DoorOpened,
        Entrance,
        CargoGrab,
        Hit,
        Destroyed,
        Bleep,
    }
}
