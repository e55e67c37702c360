/*
 * Hazard copies of the player replay the player's recorded path on a delay. Each unpaused frame,
 * Update checks for the perk, records the player's feet, height, yaw, grounded state and hand
 * grips into a time-ordered sample list, then interpolates that history back by each copy's delay
 * to place the copy's model and test it for contact damage. Run state restarts on activation and
 * on leaving a safe area, and samples older than the furthest-back copy needs are pruned. A
 * Harmony postfix on the player's OffsetEntity shifts the stored heights so the replay stays
 * aligned, and substructure levels register a slow factor with MassSpeed.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ObbeVio
{
    // DelaySeconds and TouchRadius are read live. MassSlowInSubstructure is the fraction the
    // mass is slowed by while the player is in a substructure level, capped at 0.95. ModelScale
    // scales the copy smaller or larger than the player without changing anything else.
    internal static class DopplegangerConfig
    {
        internal static ConfigEntry<float> DelaySeconds;
        internal static ConfigEntry<float> TouchRadius;
        /// <summary>
        /// Damage per hit is DrainPerSecond times the tick length, so 6 with a 0.25 s tick gives
        /// 1.5 per hit and 6 per second of steady contact.
        /// </summary>
        internal static ConfigEntry<float> DrainPerSecond;
        /// <summary>
        /// Clamped to at least 0.05 s where it is read.
        /// </summary>
        internal static ConfigEntry<float> TickSeconds;
        internal static ConfigEntry<float> MassSlow;
        /// <summary>
        /// Comma-separated, lowercased and matched as substrings of the level, region and subregion
        /// names.
        /// </summary>
        internal static ConfigEntry<string> SubstructureNames;
        internal static ConfigEntry<float> ModelScale;
        internal static ConfigEntry<bool> LogLevels;
        internal static ConfigEntry<bool> Animate;
        internal static ConfigEntry<float> MaxArmStretch;
        internal static ConfigEntry<float> ArmReachSpeed;
        internal static ConfigEntry<float> GaitDegrees;
        internal static ConfigEntry<float> TextureScale;
        internal static ConfigEntry<bool> SmoothTexture;
        internal static ConfigEntry<bool> Dither;
        internal static ConfigEntry<int> DitherPixelSize;
        internal static ConfigEntry<int> DitherLevels;
        internal static ConfigEntry<float> DitherIntensity;

        /// <summary>
        /// Every field stays null until this runs, so it must be called before the controller's
        /// first Update reads any .Value.
        /// </summary>
        internal static void Init(ConfigFile c)
        {
            DelaySeconds = c.Bind("Doppleganger", "DelaySeconds", 5f, "how delayed the doppleganger is");
            TouchRadius = c.Bind("Doppleganger", "TouchRadius", 0.9f, "horizontal distance from you that counts as contact");
            DrainPerSecond = c.Bind("Doppleganger", "DrainPerSecond", 6f, "damage per second");
            TickSeconds = c.Bind("Doppleganger", "TickSeconds", 0.25f, "seconds between dmg");
            MassSlow = c.Bind("Doppleganger", "MassSlowInSubstructure", 0.15f, "DO NOT CHANGE!");
            SubstructureNames = c.Bind("Doppleganger", "SubstructureNames", "substructure", "DO NOT CHANGE");
            ModelScale = c.Bind("Doppleganger", "ModelScale", 1f, "doppleganger model size to player");
            LogLevels = c.Bind("Doppleganger", "LogLevels", true, "debug logging option. Not Important.");
            Animate = c.Bind("Doppleganger", "Animate", true, "turns on or off dopplegangers animations, use for low end computers.");
            MaxArmStretch = c.Bind("Doppleganger", "MaxArmStretch", 4f, "how much the dopplegangers arms stretch to reach a hold.");
            ArmReachSpeed = c.Bind("Doppleganger", "ArmReachSpeed", 20f, "How fast the doppleganger reachs for a hold.");
            GaitDegrees = c.Bind("Doppleganger", "GaitDegrees", 38f, "how far the legs go back. Animation related.");
            TextureScale = c.Bind("Doppleganger", "TextureScale", 1f, "DO NOT CHANGE! TEXTURE HAS BEEN UPDATED TO A PNG INSTEAD OF BAKED! THIS SETTING WILL JUST SCALE THE TEXTURE AND MAKE IT LOOK BAD");
            SmoothTexture = c.Bind("Doppleganger", "SmoothTexture", false, "pixel or linear blur shit");
            Dither = c.Bind("Doppleganger", "Dither", true, "dithering on doppleganger.");
            DitherPixelSize = c.Bind("Doppleganger", "DitherPixelSize", 6, "dont edit this.");
            DitherLevels = c.Bind("Doppleganger", "DitherLevels", 21, "dont edit this.");
            DitherIntensity = c.Bind("Doppleganger", "DitherIntensity", 1f, "dont edit tehis");
        }
    }

    // "Doppleganger". A copy of you that starts moving a few seconds after your first move, follows your exact path on a delay, and damages you if it catches you.
    // The mass is slowed while the player is in a substructure level.
    internal sealed class DopplegangerController : MonoBehaviour
    {
        /// <summary>
        /// HasPerk looks for this id among the player's perks, and its presence is the only thing
        /// that turns the hazard on.
        /// </summary>
        internal const string PerkId = "brokenshoes_doppleganger";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points here; the offset patch
        /// reaches the controller through it.
        /// </summary>
        internal static DopplegangerController Instance;

        // One replayed copy of the player's path. DoppleTrain adds more, each further behind on the same path.
        private sealed class Copy
        {
            /// <summary>
            /// Created lazily in PlaceDoppel the first time the copy has to be shown, and reused
            /// after being hidden.
            /// </summary>
            public GameObject Obj;
            public DopplegangerAnimator Anim;
            /// <summary>
            /// Last placed feet position, used to derive a velocity for the animator; HasPrevFeet
            /// is cleared on hide so the first frame back gives zero velocity.
            /// </summary>
            public Vector3 PrevFeet;
            public bool HasPrevFeet;
            /// <summary>
            /// Set once model creation returns null, so that copy is never retried until the copy
            /// list is rebuilt.
            /// </summary>
            public bool Failed;
            /// <summary>
            /// Accumulates frame time, so damage lands once per tick while overlapping.
            /// </summary>
            public float TouchTimer;
        }

        /// <summary>
        /// One recorded frame of player state keyed by Time.time. Width holds the tallest collider
        /// height seen so far, not a measured width.
        /// </summary>
        private struct Sample
        {
            public float T;
            public Vector3 Feet;
            public float Yaw;
            public float Height;
            public float Width;
            public bool Grounded;
            public bool Grip0;
            public bool Grip1;
            public Vector3 GripPos0;
            public Vector3 GripPos1;
        }

        /// <summary>
        /// True between Activate and Deactivate; world offsets are ignored otherwise.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Compared against the current player each frame, and a different instance triggers a
        /// fresh Activate.
        /// </summary>
        private ENT_Player _player;

        // The copy waits for the player's first move instead of starting automatically.
        private bool _waitingForInput;

        /// <summary>
        /// Recording and replay happen only while _started; _t0 is the moment each copy's delay is
        /// measured from.
        /// </summary>
        private bool _started;
        private float _t0;
        /// <summary>
        /// Edge flag, so entering or leaving a safe area clears history once per transition rather
        /// than every frame.
        /// </summary>
        private bool _inSafe;

        /// <summary>
        /// Kept in ascending T order because Record skips non-advancing times; SampleAt and Prune
        /// both scan it from the front and rely on that order.
        /// </summary>
        private readonly List<Sample> _samples = new List<Sample>();
        /// <summary>
        /// Position at activation, used by PlayerMoved when no input axis can be read.
        /// </summary>
        private Vector3 _startPos;
        private float _standingHeight = 1.8f;

        // Tallest the player's collider has been this run. The copy's width uses this, so
        // it does not shrink just because the player crouched.
        private float _refHeight;
        private bool _loggedProportions;

        // DoppleTrain adds copies over time, up to its max. 0 is just the base copy.
        private int _extraCopies;
        /// <summary>
        /// Seconds toward the next joining copy, with the remainder carried over each time one
        /// joins.
        /// </summary>
        private float _trainTime;

        private readonly List<Copy> _copies = new List<Copy>();

        /// <summary>
        /// Makes the damage failure warning appear once per controller instead of every tick.
        /// </summary>
        private bool _hurtErrorLogged;
        /// <summary>
        /// Last logged level key, reset on Activate so the level is logged again.
        /// </summary>
        private string _lastLevelKey;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            // Copies are separate scene objects, so they are destroyed here or they would outlive
            // the controller.
            DestroyAll();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // OffsetEntity shifts the world vertically around the player. Offset every recorded sample and the start point by the same amount so the replay stays lined up.
        internal void OnWorldOffset(float amount)
        {
            if (!_active)
            {
                return;
            }
            // A Sample taken from the list is a struct copy, so each one is changed and written
            // back.
            for (int i = 0; i < _samples.Count; i++)
            {
                Sample s = _samples[i];
                s.Feet.y += amount;
                s.GripPos0.y += amount;
                s.GripPos1.y += amount;
                _samples[i] = s;
            }

            _startPos.y += amount;

            // Keep copies from snapping when the world is offset.
            foreach (Copy e in _copies)
            {
                e.PrevFeet.y += amount;
            }
        }

        private void Update()
        {
            ENT_Player player = null;
            // Any exception from the lookup counts as no player.
            try
            {
                player = ENT_Player.GetPlayer();
            }
            catch
            {
            }

            // A missing, dead or perkless player turns the hazard off, which also removes copies
            // and the mass slow.
            bool has = player != null && !player.dead && HasPerk(player);
            if (!has)
            {
                if (_active)
                {
                    Deactivate();
                }
                return;
            }

            // Runs on the first frame and whenever the player object changes, restarting the whole
            // run.
            if (!_active || player != _player)
            {
                Activate(player);
            }

            CL_GameManager gm = CL_GameManager.gMan;
            // While paused or with no elapsed time nothing is recorded or placed, so copies freeze
            // where they are.
            if (Time.deltaTime <= 0f || (gm != null && gm.isPaused))
            {
                return;
            }

            // Level lookup happens before the safe-area check, so the mass slow is updated even
            // inside safe areas.
            M_Level level = CurrentLevel();
            LogLevel(level);
            UpdateMassSlow(level);

            // The doppleganger does not run in safe areas; its history restarts on leaving one.
            if (level != null && level.safeArea)
            {
                if (!_inSafe)
                {
                    _inSafe = true;
                    _samples.Clear();
                    _started = false;
                    _waitingForInput = false;
                    HideAll();
                }
                return;
            }
            // Leaving a safe area restarts replay immediately instead of waiting for input, and
            // resetting _t0 makes every copy wait its full delay again.
            if (_inSafe)
            {
                _inSafe = false;
                _samples.Clear();
                _started = true;
                _t0 = Time.time;
            }

            if (_waitingForInput)
            {
                if (!PlayerMoved(player))
                {
                    return;
                }
                _waitingForInput = false;
                _started = true;
                _t0 = Time.time;
            }

            if (!_started)
            {
                return;
            }

            float now = Time.time;
            // Recording before sampling means the newest sample is at now, so SampleAt(now -
            // delay) always has data up to the present.
            Record(player, now);

            // Clamped below, so a DelaySeconds of 0.2 still gives 0.5 s.
            float baseDelay = Mathf.Max(0.5f, DopplegangerConfig.DelaySeconds.Value);

            // DoppleTrain adds copies further back on the player's path, up to a cap. Copy i runs copyDelay = baseDelay + i * interval behind, and only shows once the run has lasted that long.
            int haveTrain = HasTrain(player) ? 1 : 0;
            if (haveTrain == 1)
            {
                UpdateTrain(now, baseDelay, Time.deltaTime);
            }

            // Without the perk only the base copy shows; leftover copies are hidden, not destroyed.
            int total = haveTrain == 1 ? 1 + _extraCopies : 1;
            // The list only grows here; copies beyond total are hidden in the loop below.
            while (_copies.Count < total)
            {
                _copies.Add(new Copy());
            }

            // Spacing between copies comes from GapSeconds, while how often they join comes from
            // IntervalSeconds in UpdateTrain. With a 5 s base delay and a 2 s gap, copies run 5, 7
            // and 9 s behind.
            float interval = Mathf.Max(0.25f, DoppleTrainConfig.GapSeconds.Value);
            float oldestDelay = baseDelay;

            for (int i = 0; i < _copies.Count; i++)
            {
                Copy c = _copies[i];

                // Leftover copies from a lost train just get put away.
                if (i >= total)
                {
                    HideCopy(c);
                    continue;
                }

                // Each copy sits interval further back than the last, plus the base delay. So
                // copy 0 is the original doppleganger and the rest follow it back down the
                // player's path. Track the furthest back any copy can reach, so history is
                // never pruned away from under one of them.
                float copyDelay = baseDelay + i * interval;
                if (copyDelay > oldestDelay)
                {
                    oldestDelay = copyDelay;
                }

                // A copy 9 s behind first appears 9 s after _t0, when history reaches back that
                // far.
                if (now - _t0 < copyDelay)
                {
                    HideCopy(c);
                    continue;
                }

                Sample s = SampleAt(now - copyDelay);
                PlaceDoppel(c, s);
                TouchCheck(c, player, s);
            }

            // Prune keeps the sample at or just before this time, so the oldest copy can still
            // interpolate.
            Prune(now - oldestDelay);
        }

        // Counts DoppleTrain up. Another copy joins every IntervalSeconds, until MaxCopies.
        private void UpdateTrain(float now, float baseDelay, float dt)
        {
            // The train clock only runs once the base copy has appeared.
            if (now - _t0 < baseDelay)
            {
                return;
            }
            _trainTime += dt;
            // Clamped to at least 5 s; the while loop lets one long frame add more than one copy.
            float interval = Mathf.Max(5f, DoppleTrainConfig.IntervalSeconds.Value);
            int max = Mathf.Max(0, DoppleTrainConfig.MaxCopies.Value);
            while (_trainTime >= interval)
            {
                _trainTime -= interval;
                // A MaxCopies of 0 or less means no cap. With MaxCopies 3 and a 10 s interval,
                // copies join at 10, 20 and 30 s and then stop, while _trainTime keeps draining.
                if (max <= 0 || _extraCopies < max)
                {
                    _extraCopies++;
                    AwfulBindingsPlugin.Log.LogInfo("DoppleTrain: another Doppleganger joins (" + (1 + _extraCopies) + " now)");
                }
            }
        }

        /// <summary>
        /// Same scan as HasPerk but for the DoppleTrain id; it runs every frame, so losing the perk
        /// takes effect at once.
        /// </summary>
        private bool HasTrain(ENT_Player p)
        {
            System.Collections.IEnumerable perks = p.perks;
            if (perks == null)
            {
                return false;
            }
            foreach (object o in perks)
            {
                Perk pe = o as Perk;
                if (pe != null && pe.id == "brokenshoes_doppletrain")
                {
                    return true;
                }
            }
            return false;
        }

        private void Record(ENT_Player player, float now)
        {
            // Skip when time has not advanced, so no two samples share a timestamp; the interpolation divides by the gap.
            if (_samples.Count > 0 && now <= _samples[_samples.Count - 1].T + 0.0005f)
            {
                return;
            }

            // Capsule bottom as the feet. It matches what the player stands on.
            if (player.standingHeight > 0.3f)
            {
                _standingHeight = player.standingHeight;
            }

            // The character controller is preferred, and the capsule collider is the fallback.
            Collider cap = player.cCon != null ? player.cCon : player.capsuleCollider;
            Vector3 feet;
            float height;

            if (cap != null)
            {
                Bounds b = cap.bounds;
                // Bottom centre of the collider bounds, so the copy's feet match what the player
                // stands on.
                feet = new Vector3(b.center.x, b.min.y, b.center.z);
                height = b.size.y;
            }
            else
            {
                // With no collider the transform is treated as the body's centre and half the
                // standing height is dropped.
                feet = player.transform.position - Vector3.up * (_standingHeight * 0.5f);
                height = _standingHeight;
            }
            // Only grows, and Activate resets it to 0, so it is the tallest height this run.
            if (height > _refHeight)
            {
                _refHeight = height;
            }

            // Logged once per activation.
            if (!_loggedProportions)
            {
                _loggedProportions = true;
                AwfulBindingsPlugin.Log.LogInfo("Doppleganger proportions: player.standingHeight = " + _standingHeight.ToString("F3") + ", collider height = " + height.ToString("F3") + " (the copy is scaled by the collider height)");
            }

            // Both hands, each read on its own.
            Vector3 g0 = Vector3.zero;
            Vector3 g1 = Vector3.zero;
            bool hang0 = false;
            bool hang1 = false;
            ENT_Player.Hand[] hands = player.hands;
            if (hands != null)
            {
                if (hands.Length > 0)
                {
                    hang0 = ReadGrip(hands[0], player, out g0);
                }
                if (hands.Length > 1)
                {
                    hang1 = ReadGrip(hands[1], player, out g1);
                }
            }

            bool grounded = false;
            // The grounded state is read through Priv by field name and feeds the animator's pose
            // choice.
            grounded = Priv.Get<bool>(player, "isGrounded", false);

            _samples.Add(new Sample
            {
                T = now,
                Feet = feet,
                Yaw = player.GetCurrentPlayerRotation().y,
                Height = height,
                Width = _refHeight,
                Grounded = grounded,
                Grip0 = hang0,
                Grip1 = hang1,
                GripPos0 = g0,
                GripPos1 = g1
            });
        }

        // One hand's grip, and whether it actually has one. A zero hold position, or one far
        // from the player, counts as no grip.
        private static bool ReadGrip(ENT_Player.Hand hand, ENT_Player player, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (hand == null)
            {
                return false;
            }
            try
            {
                // Only a hand that is hanging counts.
                if (!hand.IsHanging())
                {
                    return false;
                }
                Vector3 w = hand.GetHoldWorldPosition();
                // A hold position at the origin is rejected.
                if (w.sqrMagnitude < 0.0001f)
                {
                    return false;
                }
                // Holds more than 7 units from the player's transform are rejected.
                if ((w - player.transform.position).sqrMagnitude > 7f * 7f)
                {
                    return false;
                }
                pos = w;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the player's state as it was at time t. Times before the first or after the last
        /// sample are clamped to those samples, and times between them blend the two neighbours.
        /// </summary>
        private Sample SampleAt(float t)
        {
            int n = _samples.Count;
            if (n == 0)
            {
                // With no history this yields zero feet and zero height, which PlaceDoppel raises
                // to its 0.3 minimum.
                return default(Sample);
            }
            if (t <= _samples[0].T)
            {
                return _samples[0];
            }
            int i = 0;
            // Linear scan from the front, which stays short because Prune trims the list every
            // frame.
            while (i + 1 < n && _samples[i + 1].T < t)
            {
                i++;
            }
            if (i + 1 >= n)
            {
                return _samples[n - 1];
            }

            Sample a = _samples[i];
            Sample b = _samples[i + 1];
            float span = b.T - a.T;
            // With a.T = 10, b.T = 10.1 and t = 10.04, k = 0.4; a near-zero span snaps to the
            // later sample.
            float k = span > 0.0001f ? Mathf.Clamp01((t - a.T) / span) : 1f;

            // Flags are taken from the earlier sample without blending, and grip positions are
            // blended only when both samples hold that grip.
            return new Sample
            {
                T = t,
                Feet = Vector3.Lerp(a.Feet, b.Feet, k),
                Yaw = Mathf.LerpAngle(a.Yaw, b.Yaw, k),
                Height = Mathf.Lerp(a.Height, b.Height, k),
                Width = Mathf.Lerp(a.Width, b.Width, k),
                Grounded = a.Grounded,
                Grip0 = a.Grip0,
                Grip1 = a.Grip1,
                GripPos0 = a.Grip0 && b.Grip0 ? Vector3.Lerp(a.GripPos0, b.GripPos0, k) : a.GripPos0,
                GripPos1 = a.Grip1 && b.Grip1 ? Vector3.Lerp(a.GripPos1, b.GripPos1, k) : a.GripPos1
            };
        }

        private void Prune(float oldest)
        {
            int n = _samples.Count;
            int i = 0;
            // Finds the last sample whose successor is still older than the cutoff. With T = 1, 2,
            // 3, 4 and cutoff 2.5, i = 1, so only T = 1 is removed and 2 and 3 still bracket 2.5.
            while (i + 1 < n && _samples[i + 1].T < oldest)
            {
                i++;
            }
            if (i > 0)
            {
                _samples.RemoveRange(0, i);
            }
        }

        private void PlaceDoppel(Copy c, Sample s)
        {
            // The model is created on first need, and a null result marks the copy failed rather
            // than retrying every frame.
            if (c.Obj == null && !c.Failed)
            {
                c.Obj = DopplegangerModel.Create();
                if (c.Obj == null)
                {
                    c.Failed = true;
                }
                else
                {
                    c.Anim = c.Obj.GetComponent<DopplegangerAnimator>();
                }
                c.HasPrevFeet = false;
            }
            if (c.Obj == null)
            {
                return;
            }

            // Reactivates copies that HideCopy put away.
            if (!c.Obj.activeSelf)
            {
                c.Obj.SetActive(true);
            }

            // ModelScale shrinks or grows the model for how the player sees it, independent of the player's size.
            float baseScale = Mathf.Max(0.1f, DopplegangerConfig.ModelScale.Value);
            // The horizontal scale uses the tallest recorded height, with standing height as the
            // fallback. With a 1.8 reference, a crouch height of 1.0 and ModelScale 1, the copy is
            // scaled 1.8 wide and 1.0 tall.
            float halfW = (s.Width > 0.3f ? s.Width : _standingHeight) * baseScale;
            float height = Mathf.Max(0.3f, s.Height) * baseScale;

            Transform t = c.Obj.transform;
            t.position = s.Feet;
            t.rotation = Quaternion.Euler(0f, s.Yaw, 0f);

            t.localScale = new Vector3(halfW, height, halfW);

            // Walking pose and hand reaching.
            if (c.Anim != null && DopplegangerConfig.Animate.Value)
            {
                float dt = Time.deltaTime;
                Vector3 vel = Vector3.zero;
                if (c.HasPrevFeet && dt > 0f)
                {
                    // Velocity is derived from how far the replayed feet moved since last frame.
                    vel = (s.Feet - c.PrevFeet) / dt;
                }
                // Velocities above 60 units per second are zeroed, so a sudden position jump gives
                // no stride.
                if (vel.sqrMagnitude > 60f * 60f)
                {
                    vel = Vector3.zero;
                }
                c.PrevFeet = s.Feet;
                c.HasPrevFeet = true;

                c.Anim.Animate(dt, vel, s.Grounded, s.Grip0, s.GripPos0, s.Grip1, s.GripPos1);
            }
        }

        /// <summary>
        /// The object is kept for reuse and its pose reset, and clearing HasPrevFeet stops the next
        /// show from producing a velocity spike.
        /// </summary>
        private void HideCopy(Copy c)
        {
            if (c.Obj != null && c.Obj.activeSelf)
            {
                c.Obj.SetActive(false);
            }
            c.HasPrevFeet = false;
            if (c.Anim != null)
            {
                c.Anim.ResetPose();
            }
        }

        private void HideAll()
        {
            foreach (Copy c in _copies)
            {
                HideCopy(c);
            }
        }

        /// <summary>
        /// Clearing the list makes Update rebuild copies lazily, which also resets each copy's
        /// Failed flag and timer.
        /// </summary>
        private void DestroyAll()
        {
            foreach (Copy c in _copies)
            {
                if (c.Obj != null)
                {
                    Object.Destroy(c.Obj);
                }
            }
            _copies.Clear();
        }

        // Each copy keeps its own tick timer and damages the player while it overlaps them.
        private void TouchCheck(Copy c, ENT_Player player, Sample s)
        {
            float dt = Time.deltaTime;
            c.TouchTimer += dt;

            // The player's centre and half height come from the same collider choice as Record.
            Collider pc = player.cCon != null ? player.cCon : player.capsuleCollider;
            Vector3 pCenter;
            float pHalfH;
            if (pc != null)
            {
                pCenter = pc.bounds.center;
                pHalfH = pc.bounds.extents.y;
            }
            else
            {
                pCenter = player.transform.position;
                pHalfH = _standingHeight * 0.5f;
            }

            // The copy's centre uses the unscaled sample height, so ModelScale changes how it
            // looks but not where it hits.
            Vector3 dCenter = s.Feet + Vector3.up * (s.Height * 0.5f);
            Vector3 d = pCenter - dCenter;
            // Contact needs horizontal distance under TouchRadius and vertical gap under 90% of
            // the two half heights combined. For two 1.8-tall bodies the vertical limit is (0.9 +
            // 0.9) * 0.9 = 1.62.
            bool overlap = new Vector2(d.x, d.z).magnitude < DopplegangerConfig.TouchRadius.Value && Mathf.Abs(d.y) < (s.Height * 0.5f + pHalfH) * 0.9f;

            float tick = Mathf.Max(0.05f, DopplegangerConfig.TickSeconds.Value);
            // The timer keeps running while apart, so the first overlap after a gap hits at once
            // and the timer then resets.
            if (overlap && c.TouchTimer >= tick)
            {
                c.TouchTimer = 0f;
                try
                {
                    // Damage scales with the tick length, so changing TickSeconds changes how
                    // often hits land but not damage per second.
                    player.Damage(Damageable.DamageInfo.CreateDamageInfo(DopplegangerConfig.DrainPerSecond.Value * tick, "denizen"));
                }
                catch (System.Exception e)
                {
                    if (!_hurtErrorLogged)
                    {
                        _hurtErrorLogged = true;
                        AwfulBindingsPlugin.Log.LogWarning("Doppleganger could not damage the player: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Resets every run field, and DestroyAll removes copies left from a previous player so
        /// they are rebuilt for this one.
        /// </summary>
        private void Activate(ENT_Player player)
        {
            _player = player;
            _active = true;
            _samples.Clear();

            _started = false;
            _inSafe = false;
            _waitingForInput = true;
            _extraCopies = 0;
            _trainTime = 0f;

            _startPos = player.transform.position;
            // Falls back to 1.8 when the player reports no usable standing height.
            _standingHeight = player.standingHeight > 0.5f ? player.standingHeight : 1.8f;
            _refHeight = 0f;
            _loggedProportions = false;

            _lastLevelKey = null;

            DestroyAll();

            AwfulBindingsPlugin.Log.LogInfo("Doppleganger active (waiting for your first move)");
        }

        private void Deactivate()
        {
            _active = false;
            _player = null;
            _samples.Clear();
            DestroyAll();
            // Removes this hazard's slow factor, so the mass returns to whatever other MassSpeed
            // entries give.
            ResetMass();
        }

        // Input axis first, world position as fallback when no axis can be read.
        private bool PlayerMoved(ENT_Player player)
        {
            object axis = Priv.Get<object>(player, "inputAxis", null);
            // A squared magnitude above 0.01 means an axis length above 0.1.
            if (axis is Vector2)
            {
                Vector2 v = (Vector2)axis;
                if (v.sqrMagnitude > 0.01f)
                {
                    return true;
                }
            }
            else if (axis is Vector3)
            {
                Vector3 v = (Vector3)axis;
                if (v.sqrMagnitude > 0.01f)
                {
                    return true;
                }
            }
            // Position is used only when no axis was read at all. An axis of another type, or one
            // below the threshold, counts as no move; otherwise moving more than 0.5 units from
            // _startPos counts as a move.
            return axis == null && Vector3.Distance(player.transform.position, _startPos) > 0.5f;
        }

        private static M_Level CurrentLevel()
        {
            // Any exception counts as no level, so there is no safe-area pause and the mass slow
            // is cleared.
            try
            {
                WorldLoader wl = WorldLoader.instance;
                if (wl == null)
                {
                    return null;
                }
                WorldLoader.LevelInfo info = wl.GetCurrentLevel();
                return info != null ? info.GetLevel() : null;
            }
            catch
            {
                return null;
            }
        }

        private void LogLevel(M_Level level)
        {
            if (!DopplegangerConfig.LogLevels.Value || level == null)
            {
                return;
            }
            string region = level.region != null ? level.region.regionName : "?";
            string sub = level.subRegion != null ? level.subRegion.subregionName : "?";
            // safeArea is part of the key, so a change of safe flag on the same level is logged
            // too.
            string key = level.levelName + "|" + region + "|" + sub + "|" + level.safeArea;
            if (key == _lastLevelKey)
            {
                return;
            }
            _lastLevelKey = key;
            AwfulBindingsPlugin.Log.LogInfo("Doppleganger: level '" + level.levelName + "' region '" + region + "' subregion '" + sub + "' safeArea=" + level.safeArea);
        }

        private static bool IsSubstructure(M_Level level)
        {
            // An empty list entry is skipped after trimming. A name such as "substructure" matches
            // any level, region or subregion containing it, case-insensitively.
            string[] names = DopplegangerConfig.SubstructureNames.Value.ToLowerInvariant().Split(',');
            string haystack = (level.levelName + "|" + (level.region != null ? level.region.regionName : "") + "|" + (level.subRegion != null ? level.subRegion.subregionName : "")).ToLowerInvariant();
            foreach (string n in names)
            {
                string t = n.Trim();
                if (t.Length > 0 && haystack.Contains(t))
                {
                    return true;
                }
            }
            return false;
        }

        private void UpdateMassSlow(M_Level level)
        {
            if (level != null && IsSubstructure(level))
            {
                // The multiplier is 1 minus the clamped slow: 0.15 gives 0.85, and anything above
                // 0.95 gives 0.05.
                MassSpeed.Set("doppleganger", 1f - Mathf.Clamp(DopplegangerConfig.MassSlow.Value, 0f, 0.95f));
            }
            else
            {
                MassSpeed.Clear("doppleganger");
            }
        }

        private void ResetMass()
        {
            MassSpeed.Clear("doppleganger");
        }

        private static bool HasPerk(ENT_Player p)
        {
            System.Collections.IEnumerable perks = p.perks;
            if (perks == null)
            {
                return false;
            }
            foreach (object perk in perks)
            {
                Perk pk = perk as Perk;
                if (pk != null && pk.id == PerkId)
                {
                    return true;
                }
            }
            return false;
        }
    }

    // The offset patch only changes anything while the controller is active.
    [HarmonyPatch(typeof(ENT_Player), "OffsetEntity")]
    internal static class DopplegangerOffsetPatch
    {
        /// <summary>
        /// Runs after OffsetEntity with the same amount, so the stored history shifts by exactly
        /// what the world did.
        /// </summary>
        private static void Postfix(float amount)
        {
            if (DopplegangerController.Instance != null)
            {
                DopplegangerController.Instance.OnWorldOffset(amount);
            }
        }
    }
}
