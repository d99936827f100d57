/*
 * Simulates a thrown kind 0 or 1 item as a sphere. Launch places it just ahead of the eye, short
 * of any wall, with an upward-tilted velocity. Each Advance moves it by sphere casts under gravity
 * 19, bouncing or sliding for up to three contacts per step until it rests on a near-flat floor.
 * Rotation spins in flight and rolls with ground speed; for kind 1 it settles flat after the first
 * contact.
 */
using UnityEngine;

namespace VolatileScrap;

internal struct Flight {
    internal const float Step = 1f / 60f;
    internal Vector3 Point, Velocity;
    internal Quaternion Rotation;
    internal byte Contacts;
    internal bool Stopped;
    internal double Clock;

    internal static float Radius(int k) => k == 0 ? .116f : .135f;
    private static int Mask => StartOfRound.Instance.collidersAndRoomMaskAndDefault;
    internal static Flight Launch(int k, Vector3 eye, Vector3 look, double time) {
        // A vertical look gives a zero cross product, so side falls back to world right.
        Vector3 side = Vector3.Cross(Vector3.up, look).normalized; if (side.sqrMagnitude < .01f) side = Vector3.right;
        Vector3 offset = look * .43f + side * .16f - Vector3.up * .18f;
        float radius = Radius(k);
        // Pulls the spawn point back to just short of any surface between the eye and the hand
        // position.
        if (Physics.SphereCast(eye, radius, offset.normalized, out var hit, offset.magnitude, Mask, QueryTriggerInteraction.Ignore))
            offset = offset.normalized * Mathf.Max(0f, hit.distance - .01f);
        return new Flight {
            Point = eye + offset, Velocity = (look + Vector3.up * .38f).normalized * (k == 0 ? 12.4f : 9.45f), Clock = time,
            Rotation=Quaternion.LookRotation(Vector3.Cross(side,Vector3.up),Vector3.up)
        };
    }
    internal void Advance(int k, float dt) {
        Clock += dt;
        if (Stopped) return;
        float radius = Radius(k), left=dt;
        for (int pass=0;pass<3&&left>1e-5f;pass++) {
            // Uses the average velocity over the interval, v minus half of g times the interval
            // (9.5 = 19/2), so the move matches constant-gravity motion.
            var delta=(Velocity - Vector3.up * (9.5f * left))*left; if (delta.magnitude<1e-6f) {
                Velocity.y-=19f*left;break;
            }
            Vector3 route=delta/delta.magnitude;
            if(!Physics.SphereCast(Point,radius,route,out var probe,delta.magnitude,Mask,QueryTriggerInteraction.Ignore)) {
                Point+=delta; Velocity.y-=19f*left;break;
            }
            // Time used is the travelled fraction of the path. The point is nudged .001 off the
            // surface so the next cast does not start inside it.
            float used=left*Mathf.Clamp01(probe.distance/delta.magnitude); Point+=route*probe.distance+probe.normal*.001f; Velocity.y-=19f*used;left-=used;
            // A velocity moving away from or along the surface ends the step.
            var normal=probe.normal; float incoming=-Vector3.Dot(Velocity, normal); if (incoming<=0) break;
            if(Contacts<255)Contacts++;
            Vector3 reflected = Velocity + normal * incoming;
            bool floor = normal.y > .56f;
            // A slow floor hit slides: the normal component is dropped and speed drains. It stops
            // once speed is under about .134 on a surface with normal.y over .91.
            if (floor && incoming < 1.85f) {
                Velocity = Vector3.MoveTowards(reflected, Vector3.zero, (k == 0 ? 4.1f : 11.5f) * dt);
                if (Velocity.sqrMagnitude < .018f && normal.y > .91f) { Velocity=Vector3.zero; Stopped=true; break; }
                continue;
            }
            // reflected holds only the tangential part. For example, kind 1 hitting a wall at 3
            // into it rebounds at .45 and keeps 47% of its sideways speed.
            float keepHorizontal = k == 0 ? floor ? .61f : .75f : floor ? .32f : .47f;
            float bounce = k == 0 ? .34f : .15f;
            Velocity = reflected * keepHorizontal + normal * (incoming * bounce);
        }
        var flat=Vector3.ProjectOnPlane(Velocity,Vector3.up);
        if(k==1&&Contacts>0){
            var up=Vector3.ProjectOnPlane(Rotation*Vector3.up,Vector3.up);
            if(up.sqrMagnitude<.001f)up=Vector3.right;
            var landed=Quaternion.LookRotation(Vector3.Cross(up,Vector3.up),up);
            Rotation=Stopped?landed:Quaternion.RotateTowards(Rotation,landed,dt*460);
        } else if (!Stopped) {
            Vector3 axis = flat.sqrMagnitude>.001f ? Vector3.Cross(Vector3.up, flat).normalized : Vector3.right;
            // The rolling rate is speed over radius, turned into degrees; kind 0 at 1.16 turns
            // about 573 degrees per second.
            float degrees = Contacts == 0 ? (k == 0 ? 520 : 335) : flat.magnitude / radius * Mathf.Rad2Deg;
            Rotation = Quaternion.AngleAxis(degrees * dt, axis) * Rotation;
        }
    }
}
