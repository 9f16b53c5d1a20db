using UnityEngine;

namespace SlingMod;

// Where the player's body is, worked out from the head: the origin at the head and
// two level axes. The body does not turn with every glance; it turns after the head
// only once the head is more than the body turn zone away, and then catches up.
internal static class BodyFrame
{
    public static bool Valid { get; private set; }
    public static Vector3 Origin { get; private set; }
    public static Vector3 Forward { get; private set; } = Vector3.forward;
    public static Vector3 Right { get; private set; } = Vector3.right;

    private static bool turning;

    public static void Refresh(float dt)
    {
        Transform? head = BoneLib.Player.Head;
        if (head == null)
        {
            Valid = false;
            return;
        }

        // The way the face points, laid level. Looking straight up or down, the top
        // of the head shows the way instead.
        Vector3 look = head.forward;
        Vector3 flat = new Vector3(look.x, 0f, look.z);
        if (flat.sqrMagnitude < 0.01f)
        {
            Vector3 top = head.up * (look.y > 0f ? -1f : 1f);
            flat = new Vector3(top.x, 0f, top.z);
        }

        Origin = head.position;
        if (flat.sqrMagnitude > 1e-6f)
        {
            flat.Normalize();
            if (!Valid)
            {
                Forward = flat;   // a fresh start faces the way the head does
            }
            else
            {
                float angle = Vector3.SignedAngle(Forward, flat, Vector3.up);
                float zone = SlingSettings.BodyTurnZone.Value;
                if (Mathf.Abs(angle) > zone)
                {
                    turning = true;
                }
                float turn = 0f;
                if (turning)
                {
                    turn = Mathf.Clamp(angle, -180f * dt, 180f * dt);
                    if (Mathf.Abs(angle) < 2f)
                    {
                        turning = false;
                    }
                }
                // never lag further behind than the zone
                float left = angle - turn;
                if (Mathf.Abs(left) > zone)
                {
                    turn = angle - Mathf.Sign(left) * zone;
                }
                Forward = (Quaternion.AngleAxis(turn, Vector3.up) * Forward).normalized;
            }
            Right = Vector3.Cross(Vector3.up, Forward);
        }
        Valid = true;
    }
}
