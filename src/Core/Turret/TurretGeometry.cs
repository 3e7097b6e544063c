/*
 * Decides whether a shot segment hits a player by measuring the shortest distance between the shot
 * and a vertical body segment, so the player is treated as a capsule.
 */
using System.Numerics;

namespace LCDrone.Core.Turret;

public static class TurretGeometry
{
    public const float PlayerHitRadius = 0.45f;
    public const float PlayerBodyBottom = 0.2f;
    public const float PlayerBodyTop = 1.7f;

    private const float Epsilon = 1e-06f;

    /// <summary>
    /// Closest distance between segments p0–p1 and q0–q1, with s and t the clamped positions along
    /// each; squared lengths at or below Epsilon make a segment count as a point.
    /// </summary>
    public static float SegmentDistance(Vector3 p0, Vector3 p1, Vector3 q0, Vector3 q1)
    {
        Vector3 dirP = p1 - p0;
        Vector3 dirQ = q1 - q0;
        Vector3 offset = p0 - q0;
        float lengthSqP = Vector3.Dot(dirP, dirP);
        float lengthSqQ = Vector3.Dot(dirQ, dirQ);
        float projQ = Vector3.Dot(dirQ, offset);

        if (lengthSqP <= Epsilon && lengthSqQ <= Epsilon)
            return Vector3.Distance(p0, q0);

        float s;
        float t;
        if (lengthSqP <= Epsilon)
        {
            s = 0f;
            t = Clamp01(projQ / lengthSqQ);
        }
        else
        {
            float projP = Vector3.Dot(dirP, offset);
            if (lengthSqQ <= Epsilon)
            {
                t = 0f;
                s = Clamp01(-projP / lengthSqP);
            }
            else
            {
                float cross = Vector3.Dot(dirP, dirQ);
                float denominator = lengthSqP * lengthSqQ - cross * cross;
                // Near-parallel segments give a denominator near zero, so s starts at 0 and t
                // follows from it; a t outside 0 to 1 is clamped and s recomputed against that
                // endpoint.
                s = denominator > Epsilon ? Clamp01((cross * projQ - projP * lengthSqQ) / denominator) : 0f;
                t = (cross * s + projQ) / lengthSqQ;
                if (t < 0f)
                {
                    t = 0f;
                    s = Clamp01(-projP / lengthSqP);
                }
                else if (t > 1f)
                {
                    t = 1f;
                    s = Clamp01((cross - projP) / lengthSqP);
                }
            }
        }
        return Vector3.Distance(p0 + dirP * s, q0 + dirQ * t);
    }

    public static bool HitsPlayer(Vector3 origin, Vector3 end, Vector3 feet)
    {
        Vector3 bottom = feet + new Vector3(0f, PlayerBodyBottom, 0f);
        Vector3 top = feet + new Vector3(0f, PlayerBodyTop, 0f);
        // The body runs from 0.2 to 1.7 m above the feet with radius 0.45 m; for example, a level
        // shot 1 m up passing 0.4 m from the feet's vertical line is a hit.
        return SegmentDistance(origin, end, bottom, top) <= PlayerHitRadius;
    }

    private static float Clamp01(float value)
    {
        if (value < 0f)
            return 0f;
        if (value > 1f)
            return 1f;
        return value;
    }
}
