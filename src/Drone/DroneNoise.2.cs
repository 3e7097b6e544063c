/*
 * Maps each drone event to an emitter range, loudness and notice id, and passes them to
 * RoundManager.PlayAudibleNoise. ForCue turns an audio cue into an event. Play looks up the
 * event's values, skips events whose range is zero, and holds IsPlaying true for the length of the
 * game call. Any exception is logged with the drone's id and is not passed on.
 */
using System;
using UnityEngine;

namespace LCDrone.Drone
{
    // The noises the drone makes for the game's own audible-noise system, so the
    // monsters hear it by the vanilla rules.
    internal static class DroneNoise
    {
        /// <summary>
        /// The notice id sent with every event except DoorOpened.
        /// </summary>
        internal const int DroneNoiseId = 386713;

        // The door gets a notice id of its own, apart from the drone's.
        internal const int DoorNoiseId = 400;

        /// <summary>
        /// Values start at 1, so default(Event), which is 0, is not a member. It falls to Get's
        /// catch-all arm, gets range 0, and Play sends no noise for it.
        /// </summary>
        internal enum Event : byte
        {
            Hover = 1,
            DoorOpened,
            Entrance,
            CargoGrab,
            Hit,
            Destroyed,
            Bleep,
        }

        // Range, loudness and notice id of each event.
        private static (float emitterRange, float loudness, int noiseId) Get(Event noise) => noise switch
        {
            Event.Hover          => (8f,  HoverLoudness, DroneNoiseId),
            Event.DoorOpened     => (12f, 0.5f, DoorNoiseId),
            Event.Entrance       => (15f, 0.5f, DroneNoiseId),
            Event.CargoGrab      => (5f,  0.3f, DroneNoiseId),
            Event.Hit            => (12f, HitLoudness, DroneNoiseId),
            Event.Destroyed      => (18f, DestroyedLoudness, DroneNoiseId),
            Event.Bleep          => (10f, 0.3f, DroneNoiseId),
            _                    => (0f,   0f, DroneNoiseId),
        };

        internal const float HoverInterval = 2.0f;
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

        /// <summary>
        /// True only while PlayAudibleNoise runs inside Play, so code reached from that call can
        /// detect the drone's own noise.
        /// </summary>
        internal static bool IsPlaying { get; private set; }

        // The noise that goes with an audio cue.
        internal static Event ForCue(DroneAudio.Cue cue) => cue switch
        {
            DroneAudio.Cue.Damage => Event.Hit,
            DroneAudio.Cue.Destroyed => Event.Destroyed,
            _ => Event.Bleep,
        };

        // Plays the event's noise at `position` for whatever listens to it.
        internal static void Play(Event noise, Vector3 position, bool insideClosedShip, int droneId)
        {
            try
            {
                RoundManager round = RoundManager.Instance;
                // With no RoundManager the call returns without logging.
                if (round == null) return;

                var (emitterRange, loudness, noiseId) = Get(noise);
                // Only the catch-all arm yields a range of 0, so an unknown event makes no sound.
                if (emitterRange <= 0f) return;

                IsPlaying = true;
                // The finally resets IsPlaying even when the game call throws; the outer catch
                // then logs the error.
                try
                {
                    round.PlayAudibleNoise(position, emitterRange, loudness, 0, insideClosedShip, noiseId);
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
    }
}
