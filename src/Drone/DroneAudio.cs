/*
 * Plays drone sounds on two kinds of output: 3D sources on a child object of the drone, and one
 * shared "radio" source. The radio is flat 2D with distortion and a band-pass, and sits on the
 * terminal screen's audio anchor. Play sends a cue to the radio when an anchor exists and the cue
 * has a terminal clip, and otherwise to the world source; repair cues only use the world source.
 * Missing hit and repair clips are borrowed from loaded game assets. The radio is static and
 * shared by all instances, rebuilt when the anchor changes, and torn down only by CloseTerminal.
 */
using LCDrone.TerminalScreen;
using System;
using UnityEngine;

namespace LCDrone.Drone
{
    internal sealed class DroneAudio : IDisposable
    {
        internal enum Cue : byte { Confirm, Cancel, Error, Damage, Destroyed, RepairHealth, RepairCharge }

        private readonly GameObject worldObject;
        private readonly AudioSource worldSource;
        private readonly AudioSource hoverSource;
        private readonly AudioClip confirmClip;
        private readonly AudioClip cancelClip;
        private readonly AudioClip errorClip;
        private readonly AudioClip healthLossClip;
        private readonly AudioClip destroyedClip;
        private readonly AudioClip hitClip;
        private readonly AudioClip repairHealthClip;
        private readonly AudioClip repairChargeClip;
        /// <summary>
        /// Static, so every drone shares one radio. This records the anchor the radio was built on.
        /// </summary>
        private static Transform anchorForSource;
        private static AudioSource terminalSource;

        internal DroneAudio(Transform drone, AudioClip confirm, AudioClip cancel, AudioClip error,
            AudioClip healthLoss, AudioClip destroyed, AudioClip hover, AudioClip hit)
        {
            confirmClip = confirm;
            cancelClip = cancel;
            errorClip = error;
            healthLossClip = healthLoss;
            destroyedClip = destroyed;
            hitClip = hit != null ? hit : FindVanillaMetalHitClip();
            (repairHealthClip, repairChargeClip) = FindVanillaRepairClips();
            worldObject = new GameObject("LCDrone Audio");
            worldObject.transform.SetParent(drone, false);
            worldSource = worldObject.AddComponent<AudioSource>();
            // ConfigureBleepRolloff must run after ConfigureWorldSource, since it replaces the
            // Linear mode with the custom curve.
            ConfigureWorldSource(worldSource, 15f, 1f);
            ConfigureBleepRolloff(worldSource);
            hoverSource = worldObject.AddComponent<AudioSource>();
            // The hover loop keeps the linear falloff and is audible only within 5 units.
            ConfigureWorldSource(hoverSource, 5f, 1f);
            hoverSource.clip = hover;
            hoverSource.loop = true;
            hoverSource.volume = 0.2f;
        }

        /// <summary>
        /// Stops when offline or when there is no clip. Play is called only if the loop isn't
        /// already running, so repeated calls don't restart it.
        /// </summary>
        internal void SetHover(bool online)
        {
            if (hoverSource == null) return;
            if (!online || hoverSource.clip == null)
            {
                if (hoverSource.isPlaying) hoverSource.Stop();
                return;
            }

            if (!hoverSource.isPlaying) hoverSource.Play();
        }

        /// <summary>
        /// Confirm with an anchor present plays only on the radio. Without an anchor it falls back
        /// to the world source, and only if playWorld is set. Damage also always plays the hit clip
        /// in the world, whatever playWorld is.
        /// </summary>
        internal void Play(Cue cue, bool playWorld = true)
        {
            AudioClip clip;
            AudioClip terminalClip = null;
            switch (cue)
            {
                case Cue.Confirm: clip = terminalClip = confirmClip; break;
                case Cue.Cancel: clip = terminalClip = cancelClip; break;
                case Cue.Error: clip = terminalClip = errorClip; break;
                case Cue.Damage: clip = terminalClip = healthLossClip; break;
                case Cue.Destroyed: SetHover(false); clip = terminalClip = destroyedClip; break;
                case Cue.RepairHealth: clip = repairHealthClip; break;
                case Cue.RepairCharge: clip = repairChargeClip; break;
                default: return;
            }

            // The radio is only looked up (and possibly built) for cues that have a terminal clip,
            // so repair cues never create it.
            AudioSource terminal = terminalClip != null ? GetTerminalSource() : null;
            if (playWorld && worldSource != null && clip != null && terminal == null) worldSource.PlayOneShot(clip);
            if (cue == Cue.Damage && worldSource != null && hitClip != null) worldSource.PlayOneShot(hitClip);
            if (terminal != null) terminal.PlayOneShot(terminalClip);
        }

        /// <summary>
        /// Departure plays the body beam-up on the drone. Arrival plays on the teleporter's own
        /// source. Nothing plays if there is no regular, non-inverse teleporter.
        /// </summary>
        internal void PlayTeleport(bool arrived)
        {
            ShipTeleporter teleporter = FindShipTeleporter();
            if (teleporter == null) return;
            if (!arrived)
            {
                if (worldSource != null && teleporter.beamUpPlayerBodySFX != null)
                    worldSource.PlayOneShot(teleporter.beamUpPlayerBodySFX);
            }
            else if (teleporter.shipTeleporterAudio != null && teleporter.teleporterBeamUpSFX != null)
                teleporter.shipTeleporterAudio.PlayOneShot(teleporter.teleporterBeamUpSFX);
        }

        private static ShipTeleporter FindShipTeleporter()
        {
            foreach (ShipTeleporter teleporter in UnityEngine.Object.FindObjectsOfType<ShipTeleporter>())
                if (teleporter != null && !teleporter.isInverseTeleporter) return teleporter;
            return null;
        }

        /// <summary>
        /// Radio only, with no world fallback. Does nothing when no anchor exists.
        /// </summary>
        internal void PlayTerminalError()
        {
            if (errorClip != null) GetTerminalSource()?.PlayOneShot(errorClip);
        }

        /// <summary>
        /// Removes only this drone's objects; the shared radio stays until CloseTerminal.
        /// </summary>
        public void Dispose()
        {
            SetHover(false);
            if (worldSource != null) worldSource.Stop();
            if (worldObject != null) UnityEngine.Object.Destroy(worldObject);
        }

        /// <summary>
        /// The fields are cleared even when no radio exists, so the next GetTerminalSource builds a
        /// fresh one.
        /// </summary>
        internal static void CloseTerminal()
        {
            if (terminalSource != null)
            {
                terminalSource.Stop();
                UnityEngine.Object.Destroy(terminalSource.gameObject);
            }
            terminalSource = null;
            anchorForSource = null;
        }

        // One radio, rebuilt on whichever anchor the screen currently reports.
        private static AudioSource GetTerminalSource()
        {
            Transform anchor = DroneScreen.AudioAnchor;
            if (anchor == null) return null;
            // The radio is reused while the anchor is unchanged. A new anchor destroys the old
            // radio and builds another.
            if (terminalSource != null && anchorForSource == anchor) return terminalSource;

            CloseTerminal();
            GameObject radio = new GameObject("LCDrone Terminal Radio");
            radio.transform.SetParent(anchor, false);
            AudioSource source = radio.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // 2D, so the volume doesn't depend on distance from the anchor. The 400 Hz high-pass
            // and 1100 Hz low-pass leave a narrow band.
            source.spatialBlend = 0f;
            source.volume = 0.8f;
            AudioDistortionFilter distortion = radio.AddComponent<AudioDistortionFilter>();
            distortion.distortionLevel = 0.45f;
            AudioHighPassFilter highPass = radio.AddComponent<AudioHighPassFilter>();
            highPass.cutoffFrequency = 400f;
            AudioLowPassFilter lowPass = radio.AddComponent<AudioLowPassFilter>();
            lowPass.cutoffFrequency = 1100f;
            anchorForSource = anchor;
            terminalSource = source;
            return source;
        }

        private static void ConfigureWorldSource(AudioSource source, float maxDistance, float minDistance)
        {
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = minDistance;
            source.maxDistance = maxDistance;
            source.dopplerLevel = 0f;
        }

        private static void ConfigureBleepRolloff(AudioSource source)
        {
            // Flat to a third of the range, then a steep drop to inaudible.
            source.rolloffMode = AudioRolloffMode.Custom;
            // Keys are fractions of maxDistance. With the 15-unit world source: full volume to 5
            // units, 0.45 at 7.5, 0.1 at 11.25, silent at 15.
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.33333334f, 1f),
                new Keyframe(0.5f, 0.45f), new Keyframe(0.75f, 0.1f), new Keyframe(1f, 0f)));
        }

        /// <summary>
        /// Takes the first vehicle with either clip and returns both, so one of them may still be
        /// null.
        /// </summary>
        private static (AudioClip, AudioClip) FindVanillaRepairClips()
        {
            GameObject[] vehicles = StartOfRound.Instance != null ? StartOfRound.Instance.VehiclesList : null;
            if (vehicles == null) return (null, null);
            foreach (GameObject value in vehicles)
            {
                VehicleController vehicle = value != null ? value.GetComponent<VehicleController>() : null;
                if (vehicle != null && (vehicle.pourOil != null || vehicle.pourTurbo != null))
                    return (vehicle.pourOil, vehicle.pourTurbo);
            }

            return (null, null);
        }

        private static AudioClip FindVanillaMetalHitClip()
        {
            // FindObjectsOfTypeAll also finds loaded assets that aren't in the scene. The enemy
            // name must match exactly.
            EnemyType[] enemies = Resources.FindObjectsOfTypeAll<EnemyType>();
            foreach (EnemyType value in enemies)
                if (value != null && value.enemyName == "Spring" && value.hitBodySFX != null)
                    return value.hitBodySFX;
            return null;
        }
    }
}
