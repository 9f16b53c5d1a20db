using UnityEngine;

namespace SlingMod
{
    /// <summary>
    /// Damped pendulum animation for the hanging sling. The pivot's horizontal velocity becomes a
    /// pseudo-force, so the sling trails behind the wearer's motion by inertia.
    ///
    /// The tilt is a damped spring: every swing overshoots and settles. The frame step is capped at
    /// 0.05 s. A gap longer than 0.25 s restarts the spring, so a death or teleport hitch cannot fling
    /// the hem.
    /// </summary>
    internal sealed class Swing
    {
        /// <summary>Spring stiffness applied to the tilt, in rad/s^2 per unit of displacement. This is a
        /// mode frequency of 12.2 rad/s, a 0.51 s swing.</summary>
        const float Stiffness = 150f;
        /// <summary>Damping applied to the tilt velocity. Critical damping is 2 * sqrt(Stiffness) = 24.5,
        /// so 3.2 is a damping ratio of about 0.13.</summary>
        const float Damping = 3.2f;
        /// <summary>Fastest horizontal pivot velocity, in m/s, treated as real motion. Above it the
        /// pivot's motion is ignored for the frame and the swing is stopped.</summary>
        const float JumpSpeed = 6f;

        Vector3 last;
        float lastTime;
        bool hasLast;
        Vector3 tilt, tiltVel;

        /// <summary>Returns the sling state to its hanging default.</summary>
        public void Reset()
        {
            hasLast = false;
            tilt = Vector3.zero;
            tiltVel = Vector3.zero;
        }

        public Vector3 Step(Vector3 pivot, float gain, float limit)
        {
            float now = Time.time;
            // On the first step, or after a gap, the spring restarts from the current pivot with
            // zero tilt.
            if (!hasLast || (now - lastTime) > 0.25f)
            {
                hasLast = true; last = pivot; lastTime = now;
                tilt = Vector3.zero; tiltVel = Vector3.zero;
                return tilt;
            }
            lastTime = now;

            // A capped step keeps the Euler integration stable. At 0.05 s, 12.2 rad/s × 0.05 ≈
            // 0.61.
            float frame = Mathf.Min(0.05f, Time.deltaTime);
            // A zero step would divide by zero below.
            if (frame < 0.0001f) return tilt; // engine paused

            // Pseudo-force is minus the pivot velocity over the frame.
            Vector3 pivotVel = (pivot - last) / frame;
            last = pivot;
            // Only horizontal motion drives the swing.
            pivotVel.y = 0f;
            if (pivotVel.magnitude > JumpSpeed)
            {
                // Too fast to be real motion: hold the hang for this frame.
                pivotVel = Vector3.zero;
                tiltVel = Vector3.zero;
            }

            Vector3 target = -pivotVel * gain;
            if (target.magnitude > limit) target = target.normalized * limit;

            // Velocity is updated first and the new velocity then moves the tilt. This order is
            // semi-implicit Euler.
            Vector3 acc = (target - tilt) * Stiffness - tiltVel * Damping;
            tiltVel += acc * frame;
            tilt += tiltVel * frame;

            // The tilt stays horizontal, so Lean always gets a valid axis.
            tilt.y = 0f; tiltVel.y = 0f;
            if (float.IsNaN(tilt.x) || float.IsNaN(tilt.z)
                || float.IsNaN(tiltVel.x) || float.IsNaN(tiltVel.z))
            {
                Reset();
                return Vector3.zero;
            }
            // Halving the velocity at the stop bleeds energy off instead of letting the tilt press
            // on the limit.
            if (tilt.magnitude > limit)
            {
                tilt = tilt.normalized * limit;
                tiltVel *= 0.5f;
            }
            return tilt;
        }

        public void Kick(Vector3 direction, float strength)
        {
            direction.y = 0f;
            // A vertical or zero direction gives no kick.
            if (direction.sqrMagnitude < 1e-6f) return;
            tiltVel += direction.normalized * strength;
        }

        // Leans baseRotation about the movement axis in world frame.
        public static Quaternion Lean(Quaternion baseRotation, Vector3 tilt)
        {
            float mag = tilt.magnitude;
            // Very small tilts would normalise a near-zero vector.
            if (mag < 1e-4f) return baseRotation;
            Vector3 axis = Vector3.Cross(Vector3.down, tilt / mag);
            // The tilt magnitude is the lean angle in radians.
            return Quaternion.AngleAxis(mag * Mathf.Rad2Deg, axis) * baseRotation;
        }
    }
}
