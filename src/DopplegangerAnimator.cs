using UnityEngine;

namespace ObbeVio
{
    // =====================================================================
    //  The Doppleganger's figure, posed as it moves.
    //
    //  One rig mesh is deformed every frame in its own local space: the
    //  arms are tubes that rotate about the shoulders and stretch toward a
    //  grip, and each leg bends at the hip and the knee.
    //
    //  Arms reach for the grip they have been paired with, up to their
    //  full stretch; with nothing gripped they swing about the shoulder
    //  with what the player is doing. Legs stride on the ground, flail in
    //  the air and climb while hanging.
    // =====================================================================
    internal sealed class DopplegangerAnimator : MonoBehaviour
    {
        // The torso's centre along x.
        private const float TorsoCenterX = 0.005f;

        // Where the arms rest on the torso, either side of its centre.
        private const float ShoulderX = 0.090f;
        /// <summary>
        /// All positions are in the rig mesh's local units.
        /// </summary>
        private const float ShoulderY = 0.575f;
        // The arm's length from the shoulder to the hand at rest.
        private const float HandReach = 0.30f;
        // The part of the arm tube that stretches.
        private const float ShaftStart = 0.055f;
        private const float ShaftEnd = 0.275f;
        /// <summary>
        /// At rest, the thigh runs from HipY down to KneeY.
        /// </summary>
        private const float HipY = 0.35f;
        private const float KneeY = 0.175f;
        /// <summary>
        /// The shortest the shaft can be squeezed, as a fraction of its rest length: ReachFor(0.3)
        /// = 0.146.
        /// </summary>
        private const float MinArmScale = 0.30f;
        private Mesh _mesh;
        private Vector3[] _base;
        private Vector3[] _cur;
        /// <summary>
        /// Per-vertex data shared from DopplegangerModel. These arrays are read and never written.
        /// </summary>
        private sbyte[] _armSide;
        private float[] _armW;
        private sbyte[] _legSide;
        private float[] _kneeW;
        private Vector3 _vel;
        // The running stride's phase.
        private float _phase;
        // The climbing stroke, its own phase.
        private float _climbPhase;
        // Time animated so far, for the sways.
        private float _time;
        private bool _init;
        private readonly Vector3[] _shoulder = new Vector3[2];
        private readonly Vector3[] _hip = new Vector3[2];
        private readonly Vector3[] _kneeRest = new Vector3[2];
        private readonly float[] _thigh = new float[2];
        private readonly float[] _knee = new float[2];
        private readonly float[] _splay = new float[2];
        private readonly Quaternion[] _thighRot = new Quaternion[2];
        private readonly Quaternion[] _shinRot = new Quaternion[2];
        private readonly Vector3[] _kneePos = new Vector3[2];
        private readonly Vector3[] _hand = new Vector3[2];
        private readonly Vector3[] _armDir = new Vector3[2];
        private readonly Quaternion[] _armRot = new Quaternion[2];
        private readonly float[] _armK = new float[2];
        /// <summary>
        /// _armHand[arm] is the hand index and _handArm[hand] is the arm index, with -1 for none.
        /// Each is kept as the inverse of the other.
        /// </summary>
        private readonly int[] _armHand = { -1, -1 };
        private readonly int[] _handArm = { -1, -1 };
        private readonly Vector3[] _gripPos = new Vector3[2];

        /// <summary>
        /// The mesh passed in is owned from here on: OnDestroy destroys it, so it must not be
        /// shared.
        /// </summary>
        internal bool Init(Mesh instanceMesh)
        {
            if (instanceMesh == null || DopplegangerModel.BaseVerts == null)
                return false;

            _mesh = instanceMesh;
            _base = DopplegangerModel.BaseVerts;
            _armSide = DopplegangerModel.ArmSide;
            _armW = DopplegangerModel.ArmW;
            _legSide = DopplegangerModel.LegSide;
            _kneeW = DopplegangerModel.KneeW;
            // A separate output buffer, so the shared base vertices are never changed.
            _cur = new Vector3[_base.Length];

            // Arms rotate about points either side of the torso's centre.
            _shoulder[0] = new Vector3(TorsoCenterX - ShoulderX, ShoulderY, 0f);
            _shoulder[1] = new Vector3(TorsoCenterX + ShoulderX, ShoulderY, 0f);
            // Hips and resting knees at each leg's own x.
            for (int s = 0; s < 2; s++)
            {
                _hip[s] = new Vector3(DopplegangerModel.HipX[s], HipY, 0f);
                _kneeRest[s] = new Vector3(DopplegangerModel.HipX[s], KneeY, 0f);
            }
            ResetPose();
            return true;
        }

        // A discarded pose rests the arms and legs at once, instead of
        // easing from whatever they held before.
        internal void ResetPose()
        {
            // With _init false, the next Animate snaps velocity, legs and hands straight to their
            // targets.
            _init = false;
            _vel = Vector3.zero;
            // No arm is paired with a grip any more.
            _armHand[0] = _armHand[1] = -1;
            _handArm[0] = _handArm[1] = -1;
        }

        private void OnDestroy()
        {
            if (_mesh != null)
                Destroy(_mesh);
        }

        internal void Animate(
            float dt,
            Vector3 worldVel,
            bool grounded,
            bool grip0,
            Vector3 pos0,
            bool grip1,
            Vector3 pos1)
        {
            // A zero or negative dt, as when paused, leaves the pose as it is.
            if (_mesh == null || _base == null || dt <= 0f)
                return;

            // Hitch guard only.
            dt = Mathf.Min(dt, 0.1f);
            _time += dt;

            Transform tr = transform;
            // Velocity is moved into the figure's local space, so z is forward and y is up.
            var local = Quaternion.Inverse(tr.rotation) * worldVel;
            // Exponential smoothing that does not depend on frame rate. At dt = 1/60, each frame
            // moves about 18% of the way.
            _vel = _init
                ? Vector3.Lerp(_vel, local, 1f - Mathf.Exp(-12f * dt))
                : local;
            float hSpeed = new Vector2(_vel.x, _vel.z).magnitude;
            float rise = _vel.y;

            // Each gripping hand keeps the arm it was paired with until it
            // lets go.
            _gripPos[0] = pos0;
            _gripPos[1] = pos1;
            // Pairing must happen before AnimateArms, which reads _armHand this frame.
            UpdateGrip(0, grip0, pos0, tr);
            UpdateGrip(1, grip1, pos1, tr);
            bool hanging = (grip0 || grip1) && !grounded;

            // Full stride at 4.5 units/s. For example, 2.25 gives 0.5.
            float move = Mathf.Clamp01(hSpeed / 4.5f);
            if (grounded)
            {
                // The stride runs backward when moving backward.
                float sign = _vel.z >= -0.3f ? 1f : -1f;
                // 2.6 rad of phase per unit travelled. At 4.5 units/s that is 11.7 rad/s, about
                // 1.9 strides per second.
                _phase += sign * hSpeed * 2.6f * dt;
            }

            // Climbing is full at a rise of 1.8 units/s and only counts while hanging.
            float climb = hanging ? Mathf.Clamp01(rise / 1.8f) : 0f;
            _climbPhase += dt * climb * 9f;

            // Full at 4 units/s up and 8 units/s down, and zero on the ground.
            float rising = !grounded ? Mathf.Clamp01(rise / 4f) : 0f;
            float falling = !grounded ? Mathf.Clamp01(-rise / 8f) : 0f;

            AnimateLegs(dt, grounded, hanging, move, climb, rising, falling);
            AnimateArms(dt, tr, grounded, hanging, move, falling);

            // Set after both limbs are posed, so the first frame after a reset snaps instead of
            // blending.
            _init = true;
            Deform();
        }

        // The farthest the hand reaches from the shoulder at a given
        // stretch of the shaft.
        private static float ReachFor(float scale)
        {
            // Equals HandReach at scale 1 (0.055 + 0.22 + 0.025 = 0.30). At scale 2 it is 0.52.
            return ShaftStart + (ShaftEnd - ShaftStart) * scale
                + (HandReach - ShaftEnd);
        }

        private void UpdateGrip(int hand, bool gripping, Vector3 world, Transform tr)
        {
            if (!gripping)
            {
                // The hand lets go: its arm falls free again.
                int prev = _handArm[hand];
                if (prev >= 0)
                {
                    _armHand[prev] = -1;
                    _handArm[hand] = -1;
                }
                return;
            }

            if (_handArm[hand] >= 0)
                return; // already paired; keep the grip and keep reaching

            // To one side of the torso the grip goes to that side's arm; in
            // the middle the hand's own index picks the arm. A taken arm
            // passes it to the other.
            float x = tr.InverseTransformPoint(world).x - TorsoCenterX;
            const float handWidth = 0.05f;
            // The centre band is ±0.05. Example: x = 0.03 lets the hand index choose, while x =
            // −0.2 takes arm 0.
            int side = Mathf.Abs(x) > handWidth ? (x > 0f ? 1 : 0) : hand;
            // There are only two hands, so if this side is taken the other one is free.
            if (_armHand[side] >= 0) side = 1 - side;
            _armHand[side] = hand;
            _handArm[hand] = side;
        }

        // Each leg is its own limb, half a stride out of phase with the
        // other.
        private void AnimateLegs(
            float dt,
            bool grounded,
            bool hanging,
            float move,
            float climb,
            float rising,
            float falling)
        {
            float gait = DopplegangerConfig.GaitDegrees.Value * move;
            // Angles below are in degrees. Rate 16 settles legs faster than the velocity smoothing
            // does.
            float alpha = _init ? 1f - Mathf.Exp(-16f * dt) : 1f;
            for (int leg = 0; leg < 2; leg++)
            {
                float splay, knee, split;

                if (hanging)
                {
                    // The legs lean against the motion and sway, and step
                    // up in turn while climbing.
                    float w = Mathf.Max(0f, Mathf.Sin(_climbPhase + leg * Mathf.PI));
                    splay = -Mathf.Clamp(_vel.z * 3f, -20f, 20f)
                        + 7f * Mathf.Sin(_time * 1.5f + leg * 1.9f)
                        + climb * 40f * w;
                    knee = 12f
                        + 8f * Mathf.Sin(_time * 1.5f + leg * 1.9f)
                        + climb * 70f * w;
                    split = 5f
                        + 3f * Mathf.Sin(_time * 1.5f + leg * 1.9f);
                }
                else if (!grounded)
                {
                    // In the air the legs blend from their jump pose to the
                    // rising pose, and flail as the fall speeds up.
                    float flail = Mathf.Sin(_time * 11f + leg * Mathf.PI);
                    splay = Mathf.Lerp(leg == 0 ? 22f : -8f, 38f, rising)
                        + falling * 28f * flail;
                    knee = Mathf.Lerp(35f, 65f, rising)
                        + falling * 20f * (0.5f + 0.5f * flail);
                    split = 6f + falling * 18f;
                }
                else
                {
                    float legPhase = _phase + (leg == 0 ? 0f : Mathf.PI);
                    splay = gait * Mathf.Sin(legPhase);
                    knee = 50f * move * Mathf.Max(0f, Mathf.Cos(legPhase));
                    split = 0f;
                }

                _thigh[leg] = _init ? Mathf.Lerp(_thigh[leg], splay, alpha) : splay;
                _knee[leg] = _init ? Mathf.Lerp(_knee[leg], knee, alpha) : knee;
                _splay[leg] = _init ? Mathf.Lerp(_splay[leg], split, alpha) : split;

                float s = leg == 0 ? -1f : 1f;
                float thighRad = _thigh[leg] * Mathf.Deg2Rad;
                // The shin bends only backward from the thigh; a negative knee angle is treated as
                // straight.
                float shinRad = (_thigh[leg] - Mathf.Max(0f, _knee[leg])) * Mathf.Deg2Rad;
                float splayRad = _splay[leg] * Mathf.Deg2Rad;
                // Sideways splay is mirrored per leg by s, and the thigh angle tips the leg
                // forward.
                var thighDir = new Vector3(
                    s * Mathf.Sin(splayRad), -Mathf.Cos(thighRad), Mathf.Sin(thighRad)).normalized;
                var shinDir = new Vector3(
                    s * Mathf.Sin(splayRad), -Mathf.Cos(shinRad), Mathf.Sin(shinRad)).normalized;
                _thighRot[leg] =
                    Quaternion.FromToRotation(Vector3.down, thighDir);
                _shinRot[leg] =
                    Quaternion.FromToRotation(Vector3.down, shinDir);
                _kneePos[leg] = _hip[leg] + thighDir * KneeY;
            }
        }

        // Each arm is its own limb tube, pointed at the grip it has been
        // given. With nothing gripped it swings about the shoulder with
        // what the player is doing.
        private void AnimateArms(
            float dt,
            Transform tr,
            bool grounded,
            bool hanging,
            float move,
            float falling)
        {
            // Floored at 1, so a paired arm can always stretch to at least its rest length.
            float armBoost = Mathf.Max(1f, DopplegangerConfig.MaxArmStretch.Value);
            float speed = Mathf.Max(1f, DopplegangerConfig.ArmReachSpeed.Value);
            for (int a = 0; a < 2; a++)
            {
                float s = a == 0 ? -1f : 1f;
                Vector3 shoulder = _shoulder[a];
                int h = _armHand[a];

                Vector3 target;
                float rate;
                if (h >= 0)
                {
                    // A grip beyond the arm's full stretch stops the hand at
                    // the reach, in whatever direction the grip lies.
                    Vector3 off = tr.InverseTransformPoint(_gripPos[h]);
                    Vector3 span = off - shoulder;
                    float dist = span.magnitude;
                    float reach = ReachFor(armBoost);
                    // Example: with a stretch of 1 the reach is 0.30, so a grip 0.6 away puts the
                    // hand 0.30 along that direction. The distance test avoids dividing by zero.
                    if (dist > reach && dist > 0.0001f)
                        off = shoulder + span * (reach / dist);
                    target = off;
                    rate = speed;
                }
                else
                {
                    // The angle below the shoulder line, and a forward swing.
                    float pose;
                    float forward;
                    if (!grounded && !hanging)
                    {
                        pose = Mathf.Lerp(25f, -10f, falling)
                            + 14f * Mathf.Sin(_time * 9f + a * 1.7f) * (0.4f + falling);
                        forward = 0f;
                    }
                    else if (hanging)
                    {
                        pose = 60f + 8f * Mathf.Sin(_time * 1.7f + a);
                        forward = 0.1f * Mathf.Sin(_time * 1.3f + a * 2f);
                    }
                    else
                    {
                        pose = Mathf.Lerp(72f, 58f, move)
                            + 2f * Mathf.Sin(_time * 1.2f + a);
                        // Arm 0 swings half a stride against leg 0, so each arm moves opposite its
                        // own side's leg.
                        forward = 0.55f * move * Mathf.Sin(_phase + (a == 0 ? Mathf.PI : 0f));
                    }
                    float rad = pose * Mathf.Deg2Rad;
                    // Pose is measured down from the sideways line: 0 is straight out and 90 is
                    // straight down. A negative pose while falling lifts the arm above the
                    // shoulder.
                    Vector3 local = new Vector3(s * Mathf.Cos(rad), -Mathf.Sin(rad), forward);
                    // A free hand sits at rest length, so its shaft scale comes out near 1.
                    target = shoulder + local.normalized * HandReach;
                    rate = 12f;
                }

                _hand[a] = _init
                    ? Vector3.Lerp(_hand[a], target, 1f - Mathf.Exp(-rate * dt))
                    : target;

                Vector3 delta = _hand[a] - shoulder;
                float fullLength = delta.magnitude;
                Vector3 dir = fullLength > 0.0001f
                    ? delta / fullLength : Vector3.down;
                // The shaft stretches so the hand ends where it reaches.
                _armK[a] = Mathf.Clamp(
                    (fullLength - ShaftStart - (HandReach - ShaftEnd)) / (ShaftEnd - ShaftStart),
                    MinArmScale, armBoost);
                _armDir[a] = dir;

                // The tube's fixed local axis, rotated onto the reaching
                // direction.
                _armRot[a] = Quaternion.FromToRotation(new Vector3(s, 0f, 0f), dir);
            }
        }

        private void Deform()
        {
            int n = _base.Length;
            for (int i = 0; i < n; i++)
            {
                Vector3 v = _base[i];

                // Arm weight takes precedence: a vertex with any arm weight is never moved as leg.
                float aw = _armW[i];
                if (aw > 0f)
                {
                    // Only a positive side maps to arm 1. Zero or negative means arm 0.
                    int a = _armSide[i] > 0 ? 1 : 0;
                    float s = a == 0 ? -1f : 1f;
                    Vector3 sh = _shoulder[a];
                    Vector3 off = v - sh;
                    float t = off.x * s; // axial coordinate along the tube

                    float k = _armK[a];
                    float nt;
                    // Three spans: the root stays fixed, the shaft is scaled by k, and the hand is
                    // carried out unscaled.
                    if (t <= ShaftStart)
                        nt = t;
                    else if (t <= ShaftEnd)
                        nt = ShaftStart + (t - ShaftStart) * k;
                    else
                        nt = ShaftStart
                            + (ShaftEnd - ShaftStart) * k
                            + (t - ShaftEnd);

                    // The tube's cross-section (y, z) turns with the arm.
                    Vector3 straight = _armDir[a] * nt
                        + _armRot[a] * new Vector3(0f, off.y, off.z);
                    // Partly weighted vertices blend between rest and posed, which smooths the
                    // shoulder seam.
                    v = sh + Vector3.Lerp(off, straight, aw);
                }
                else if (_legSide[i] != 0)
                {
                    // Negative means leg 0 and positive means leg 1. Zero never reaches here.
                    int l = _legSide[i] >= 0 ? 1 : 0;
                    Vector3 hp = _hip[l];
                    Vector3 thighEnd = hp + _thighRot[l] * (v - hp);
                    // The shin turns about its rest knee and is then carried to the posed knee.
                    // kneeW blends thigh motion into shin motion.
                    Vector3 kneeEnd = _kneePos[l] + _shinRot[l] * (v - _kneeRest[l]);
                    v = Vector3.Lerp(thighEnd, kneeEnd, _kneeW[i]);
                }

                _cur[i] = v;
            }

            // The whole vertex array is assigned to the mesh every frame.
            _mesh.vertices = _cur;
        }
    }
}
