/*
 * Turns a drone's flags into a light state and that state into a DroneLightLook at a given clock
 * time. Resolve picks the state, and IsAnimated tells the caller whether the look must be
 * recomputed every frame. Look maps state and time to colour and brightness using the preset looks
 * declared at the end.
 */
using System;

namespace LCDrone.Core.StatusLight
{
    /// <summary>
    /// Reads a drone's status and says what its status light should be doing. Pure, so
    /// the rules can be tested without a model on screen; the light material only
    /// carries the answer.
    /// </summary>
    public static class DroneStatusLight
    {
        /// <summary>How long a drone warns after a command it could not do, in seconds.</summary>
        public const float FailedSeconds = 10f;

        /// <summary>Seconds for one breath of the work light.</summary>
        public const float PulsePeriod = 1.6f;

        /// <summary>How dim the work light gets at the low end of a breath.</summary>
        public const float PulseMinimum = 0.25f;

        /// <summary>Seconds between one blink of the failure light and the next.</summary>
        public const float BlinkPeriod = 0.5f;

        /// <summary>
        /// What the light should show. A disabled drone is shown as disabled, whatever
        /// else is going on; a drone working on a command glows; one that just refused
        /// warns; one doing nothing is idle.
        /// </summary>
        public static DroneLightState Resolve(bool disabled, bool running, bool failed)
        {
            if (disabled)
                return DroneLightState.Disabled;
            if (running)
                return DroneLightState.Working;
            return failed ? DroneLightState.Failed : DroneLightState.Idle;
        }

        /// <summary>Whether the light is still changing over time, so the meshes need updating each frame.</summary>
        public static bool IsAnimated(DroneLightState state)
            => state == DroneLightState.Working || state == DroneLightState.Failed;

        /// <summary>The light for a state at a moment in time, in seconds.</summary>
        public static DroneLightLook Look(DroneLightState state, float time)
        {
            switch (state)
            {
                case DroneLightState.Working:
                    // Working breathes on a raised cosine: at the start of each 1.6 s period rise
                    // is 0 and brightness 0.25, at 0.8 s rise is 1 and brightness 1, then it falls
                    // back.
                    float cycle = Fraction(time / PulsePeriod);
                    float rise = 0.5f - 0.5f * (float)System.Math.Cos(cycle * 2.0 * System.Math.PI);
                    return WithBrightness(Cyan, PulseMinimum + (1f - PulseMinimum) * rise);
                case DroneLightState.Failed:
                    // Failed is fully red for the first half of each 0.5 s blink period and fully
                    // off for the second, e.g. red at 0.1 s and off at 0.3 s.
                    return Fraction(time / BlinkPeriod) < 0.5f ? Red : Off;
                case DroneLightState.Disabled:
                    // Disabled and idle are steady looks, which is why IsAnimated leaves them out.
                    return DimRed;
                default:
                    return Green;
            }
        }

        /// <summary>The same colour at a different brightness.</summary>
        private static DroneLightLook WithBrightness(DroneLightLook look, float brightness)
            => new DroneLightLook(look.R, look.G, look.B, brightness);

        /// <summary>The part of a repeating cycle that a clock time falls in, from 0 to 1.</summary>
        private static float Fraction(float value)
        {
            // Floor keeps the fraction in the range 0 to 1 for negative times too, e.g. -0.25
            // gives 0.75.
            float f = value - (float)System.Math.Floor(value);
            return f < 0f ? 0f : f;
        }

        /// <summary>The light on an idle drone.</summary>
        public static readonly DroneLightLook Green = new DroneLightLook(0.20f, 1f, 0.30f, 1f);
        /// <summary>The light on a drone that is working.</summary>
        public static readonly DroneLightLook Cyan = new DroneLightLook(0.10f, 0.85f, 1f, 1f);
        /// <summary>The red light blinking on a drone that just refused a command.</summary>
        public static readonly DroneLightLook Red = new DroneLightLook(1f, 0.12f, 0.08f, 1f);
        /// <summary>A light that is off.</summary>
        public static readonly DroneLightLook Off = new DroneLightLook(0f, 0f, 0f, 0f);
        /// <summary>The dim red of a disabled drone.</summary>
        public static readonly DroneLightLook DimRed = new DroneLightLook(1f, 0.12f, 0.08f, 0.3f);
    }
}
