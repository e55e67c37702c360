/*
 * Runs the ENTERTAINMENT bar for a player who is alive and holds the brokenshoes_viewers perk.
 * Each unpaused frame, Update estimates velocity from position changes and sums per-second drains
 * and gains from movement, the mass, grabs and nearby teeth or barnacles. It then adds the one-off
 * amounts that OnPlayerDamaged, OnRoachesAdded and OnKill queued since the last frame. While the
 * bar is empty, a severity value ramps up and drives a speed and jump debuff, and health damage
 * comes on its own timer.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace ObbeVio
{
    // Small reflection helper: read a non-public field by name, walking up the type hierarchy.
    internal static class Priv
    {
        /// <summary>
        /// The key is the type's full name plus the field name. A lookup that found nothing is
        /// stored as null, so a missing field is searched once per type and not every frame.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> Cache = new Dictionary<string, FieldInfo>();

        internal static T Get<T>(object obj, string name, T fallback)
        {
            if (obj == null) return fallback;
            try
            {
                System.Type t = obj.GetType();
                string key = t.FullName + "." + name;
                FieldInfo f;
                if (!Cache.TryGetValue(key, out f))
                {
                    // DeclaredOnly is used with a walk up BaseType, because GetField on a derived
                    // type does not return private fields declared on its bases.
                    for (System.Type tt = t; tt != null && f == null; tt = tt.BaseType)
                        f = tt.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public
                                              | BindingFlags.DeclaredOnly);
                    Cache[key] = f;
                }
                if (f == null) return fallback;
                object v = f.GetValue(obj);
                // A value of another type returns the fallback, so a boxed int read as float is
                // not converted.
                return (v is T) ? (T)v : fallback;
            }
            catch
            {
                return fallback;
            }
        }
    }

    // Backs the "Claws for Attention" binding. While you have the perk, an ENTERTAINMENT bar constantly drains.
    // You can top it back up by moving fast, jump boosting, climbing up, being near the mass, getting grabbed,
    // staying close to teeth and barnacles, banking roaches and getting kills. Empty the bar and you take health
    // damage on a timer of its own, plus a growing movement and jump debuff.
    // Lose the binding and the bar goes away. Pause freezes the whole thing.
    internal sealed class ViewersController : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this, and OnDestroy clears it only if it still points here, so an older
        /// instance cannot clear a newer one.
        /// </summary>
        internal static ViewersController Instance;

        internal const string PerkId = "brokenshoes_viewers";
        private const float Max = 100f;

        private bool _active;
        private ENT_Player _player;
        private float _bar = Max;
        private float _severity;
        private float _drainTimer;
        private float _stillTime;
        private float _threatTimer;
        private float _nearestThreat = 999f;
        private float _buffCheckTimer;
        private float _pendingGain;
        private float _pendingLoss;

        private bool _hasLastPos;
        private Vector3 _lastPos;
        private Vector3 _vel;

        private BuffContainer _debuff;
        private ViewersHud _hud;
        private bool _hudFailed;
        private bool _hurtErrorLogged;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (_hud != null) _hud.Destroy();
            if (Instance == this) Instance = null;
        }

        internal void OnPlayerDamaged(float amount)
        {
            if (!_active || amount <= 0f) return;
            // Losses and gains are only queued here, then applied once by the next unpaused
            // Update. Calls made while the bar is inactive are dropped.
            _pendingLoss += Mathf.Max(ViewersConfig.DamageDrainMin.Value,
                amount * ViewersConfig.DamageDrainPerHp.Value);
        }

        internal void OnRoachesAdded(int count)
        {
            if (!_active || count <= 0) return;
            // The cap applies per call, so two calls of 5 roaches each give 25 + 25 with the
            // defaults.
            _pendingGain += Mathf.Min(ViewersConfig.RoachGainMax.Value, count * ViewersConfig.RoachGain.Value);
        }

        internal void OnKill()
        {
            if (!_active) return;
            _pendingGain += ViewersConfig.KillGain.Value;
        }

        private void Update()
        {
            ENT_Player p = null;
            try { p = ENT_Player.GetPlayer(); } catch { }
            bool owns = p != null && !p.dead && HasViewers(p);

            if (!owns)
            {
                if (_active) Deactivate();
                return;
            }

            // A different player object restarts the bar at full, as if the perk had just been
            // gained.
            if (!_active || p != _player) Activate(p);

            CL_GameManager gm = CL_GameManager.gMan;
            float dt = Time.deltaTime;
            // While paused, or when no game time passes, nothing accrues and the HUD is only
            // redrawn. Queued amounts wait for the next unpaused frame.
            if (dt <= 0f || (gm != null && gm.isPaused))
            {
                RefreshHud();
                return;
            }
            // Long frames are capped at 0.1 s, so a single hitch cannot move the bar far.
            dt = Mathf.Min(dt, 0.1f);

            // Movement state
            Vector3 pos = p.transform.position;
            if (_hasLastPos)
            {
                Vector3 raw = pos - _lastPos;
                // Ignore big jumps (teleports/respawn) so they don't read as speed.
                _vel = raw.magnitude < 5f ? Vector3.Lerp(_vel, raw / dt, 1f - Mathf.Exp(-10f * dt)) : Vector3.zero;
            }
            _lastPos = pos;
            _hasLastPos = true;
            float speed = _vel.magnitude;

            bool hanging = p.IsHanging();
            bool grounded = p.IsGrounded(false);
            // The player counts as falling if the private falling flag is set, or if they are
            // neither grounded nor hanging and dropping faster than 7 m/s.
            bool falling = Priv.Get<bool>(p, "falling", false) || (!grounded && !hanging && _vel.y < -7f);

            // ---- Bar math (per second) ----
            float rate = -ViewersConfig.PassiveDrain.Value;

            // Below 0.35 m/s counts as standing still, and falling resets the still timer.
            if (speed < 0.35f && !falling) _stillTime += dt; else _stillTime = 0f;
            if (_stillTime > ViewersConfig.StillGrace.Value)
                rate -= ViewersConfig.StillDrain.Value;

            if (falling)
            {
                rate -= ViewersConfig.FallDrain.Value;
            }
            else
            {
                float fastThreshold = FastThreshold(p);
                // Gain scales with speed divided by the threshold, clamped to 1–2. With a
                // threshold of 8.4, moving at 12.6 m/s gives 7 × 1.5 = 10.5 a second.
                if (speed > fastThreshold)
                    rate += ViewersConfig.FastGain.Value * Mathf.Clamp(speed / fastThreshold, 1f, 2f);

                float climbThreshold = Mathf.Max(0.1f, ViewersConfig.ClimbSpeed.Value);
                if (hanging && _vel.y > climbThreshold)
                    rate += ViewersConfig.ClimbGain.Value * Mathf.Clamp(_vel.y / climbThreshold, 1f, 2f);
            }

            // The fallback of 99 means a missing field never counts as a recent boost.
            if (Priv.Get<float>(p, "timeSinceJumpBoost", 99f) < 0.75f)
                rate += ViewersConfig.BoostGain.Value;

            rate += ViewersConfig.MassGain.Value * MassCloseness();

            if (Priv.Get<bool>(p, "grappled", false))
                rate += ViewersConfig.GrabGain.Value;

            _threatTimer -= dt;
            if (_threatTimer <= 0f)
            {
                // The entity scan runs every 0.3 s, and the last nearest distance is reused
                // between scans.
                _threatTimer = 0.3f;
                _nearestThreat = ScanThreats(p, pos);
            }
            float range = Mathf.Max(1f, ViewersConfig.ThreatRange.Value);
            // Closeness is linear: with a range of 15, a threat at 6 m adds 5 × (1 − 0.4) = 3 a
            // second.
            if (_nearestThreat < range)
                rate += ViewersConfig.ThreatGain.Value * (1f - _nearestThreat / range);

            // Queued event amounts are added whole, not scaled by dt, and then cleared so each
            // counts once.
            _bar = Mathf.Clamp(_bar + rate * dt + _pendingGain - _pendingLoss, 0f, Max);
            _pendingGain = 0f;
            _pendingLoss = 0f;

            // ---- Empty bar: the growing debuff and the health damage ----
            if (_bar <= 0.001f)
            {
                _severity = Mathf.Min(1f, _severity + dt / Mathf.Max(1f, ViewersConfig.DebuffRampSeconds.Value));
                _drainTimer += dt;
                float interval = Mathf.Max(0.1f, ViewersConfig.EmptyDamageInterval.Value);
                if (_drainTimer >= interval)
                {
                    // The timer is reset, not reduced by the interval, so there is at most one
                    // damage tick per frame.
                    _drainTimer = 0f;
                    HurtPlayer(p);
                }
            }
            else
            {
                _drainTimer = 0f;
                // Any refill starts recovery. The damage timer starts from zero on the next empty
                // spell.
                _severity = Mathf.Max(0f, _severity - dt / 4f);
            }

            // This runs on every active frame, even at zero severity, so the buff stays attached
            // with a multiplier of zero.
            ApplyDebuff(p, dt);
            RefreshHud();
        }

        private static bool HasViewers(ENT_Player p)
        {
            System.Collections.IEnumerable perks = p.perks;
            if (perks == null) return false;
            foreach (object o in perks)
            {
                Perk perk = o as Perk;
                if (perk != null && perk.id == PerkId) return true;
            }
            return false;
        }

        private void Activate(ENT_Player player)
        {
            _player = player;
            _active = true;
            _bar = Max;
            _severity = 0f;
            _drainTimer = 0f;
            _stillTime = 0f;
            _threatTimer = 0f;
            _nearestThreat = 999f;
            _buffCheckTimer = 0f;
            _pendingGain = 0f;
            _pendingLoss = 0f;
            _hasLastPos = false;
            _vel = Vector3.zero;
            _debuff = null;

            // The HUD is built once and reused across activations, and a failed build is not
            // retried.
            if (_hud == null && !_hudFailed)
            {
                try
                {
                    _hud = new ViewersHud();
                    _hud.Build();
                }
                catch (System.Exception e)
                {
                    _hudFailed = true;
                    _hud = null;
                    AwfulBindingsPlugin.Log.LogError("Could not build the ENTERTAINMENT bar: " + e);
                }
            }
            if (_hud != null) _hud.SetVisible(true);
            AwfulBindingsPlugin.Log.LogInfo("Viewers active");
        }

        private void Deactivate()
        {
            _active = false;
            // The buff is removed from the old player by id before the player reference is
            // cleared.
            if (_debuff != null) _player.curBuffs.RemoveBuffContainer(_debuff.id);
            _player = null;
            _debuff = null;
            if (_hud != null) _hud.SetVisible(false);
        }

        private void RefreshHud()
        {
            if (_hud != null) _hud.Set(_bar / Max, _severity);
        }

        private static float FastThreshold(ENT_Player player)
        {
            float over = ViewersConfig.FastSpeedOverride.Value;
            if (over > 0f) return over;
            return Mathf.Max(6f, player.sprintSpeed * 1.05f);
        }

        private static float MassCloseness()
        {
            // Returns the larger of the mass screen effect, clamped to 0–1, and closeness to the
            // death floor. At 10 m with a range of 40, 1 − 10/40 = 0.75, which is worth 9 a second
            // at the default MassGain. A missing distance field reads as 9999 and gives 0.
            float mass = 0f;
            try { mass = Mathf.Clamp01(CL_MassManager.screenEffectAmount); } catch { }
            DEN_DeathFloor floor = DEN_DeathFloor.instance;
            if (floor != null && Priv.Get<bool>(floor, "active", true))
            {
                float dist = Priv.Get<float>(floor, "playerDistance", 9999f);
                float range = floor.closeShakeDistance > 0f ? floor.closeShakeDistance : 40f;
                mass = Mathf.Max(mass, Mathf.Clamp01(1f - dist / range));
            }
            return mass;
        }

        private static float ScanThreats(ENT_Player player, Vector3 pos)
        {
            float best = 999f;
            try
            {
                System.Collections.IEnumerable all = GameEntity.entities;
                if (all == null) return best;
                foreach (object o in all)
                {
                    GameEntity g = o as GameEntity;
                    if (g == null || g.dead) continue;
                    if (!(g is DEN_Teeth) && !(g is DEN_Barnacle)) continue;
                    float d = Vector3.Distance(g.transform.position, pos);
                    if (d < best) best = d;
                }
            }
            catch (System.InvalidOperationException)
            {
                // The entity list changed while being scanned; just try again next time.
            }
            // If the scan is cut short, it returns the nearest distance found before the
            // interruption, or 999 when nothing was found.
            return best;
        }

        private void HurtPlayer(ENT_Player player)
        {
            try
            {
                // A failure here is logged only once per component.
                player.Damage(Damageable.DamageInfo.CreateDamageInfo(ViewersConfig.EmptyDamage.Value, "hunger"));
            }
            catch (System.Exception e)
            {
                if (!_hurtErrorLogged)
                {
                    _hurtErrorLogged = true;
                    AwfulBindingsPlugin.Log.LogWarning("Could not damage player for empty bar: " + e.Message);
                }
            }
        }

        private void ApplyDebuff(ENT_Player player, float dt)
        {
            try
            {
                if (_debuff == null) _debuff = BuildDebuff();

                _buffCheckTimer -= dt;
                if (_buffCheckTimer <= 0f)
                {
                    _buffCheckTimer = 1f;
                    // The check runs once a second, so a buff removed by something else is
                    // re-added within a second.
                    if (!player.curBuffs.HasBuffContainer(_debuff.id))
                        player.curBuffs.AddBuff(_debuff);
                }

                _debuff.SetMultiplier(_severity);
            }
            catch (System.Exception e)
            {
                AwfulBindingsPlugin.Log.LogWarning("Viewers debuff failed: " + e.Message);
                _debuff = null;
                // After a failure, the container is rebuilt on the next frame, while the presence
                // check waits 5 s.
                _buffCheckTimer = 5f;
            }
        }

        private static BuffContainer BuildDebuff()
        {
            // Taking the negative of the absolute values makes both buffs reductions, whatever
            // sign the config holds.
            float speed = -Mathf.Abs(ViewersConfig.DebuffMoveSpeed.Value);
            float jump = -Mathf.Abs(ViewersConfig.DebuffJump.Value);

            BuffContainer buff = new BuffContainer { id = "viewers_debuff", desc = "Nobody is watching" };
            buff.buffs = new List<BuffContainer.Buff>
            {
                new BuffContainer.Buff { id = "addSpeed", amount = speed, maxAmount = speed },
                new BuffContainer.Buff { id = "addJump", amount = jump, maxAmount = jump }
            };
            buff.loseOverTime = false;
            buff.unscaledTime = false;
            buff.loseRate = 0f;
            buff.loseRateEffectedByPerks = false;
            buff.Initialize();
            return buff;
        }
    }
}
