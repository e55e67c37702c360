using System.Collections.Generic;
using UnityEngine;

namespace ObbeVio
{
    // <summary>
    // Replays, on a per-frame buffer, where the player was N seconds ago, and puts a 1:1 copy there.
    // While the player touches that copy, the player takes damage.
    // </summary>
    internal sealed class DopplegangerController : MonoBehaviour
    {
        internal const string PerkId = "brokenshoes_doppleganger";

        // Set in Awake, cleared in OnDestroy; used by DopplegangerOffsetPatch.
        internal static DopplegangerController Instance;

        private bool _active;
        private ENT_Player _player;

        private bool _waitingForInput;
        private bool _started;
        private float _t0;
        private bool _inSafe;
        private Vector3 _startPos;
        private float _refHeight; // tallest body height yet seen, used as the copy's width

        // fallback standing height, used when no collider could be found on the player
        private float _standingHeight = 1.8f;

        // proportions are logged once per activation, never per frame
        private bool _loggedProportions;

        private readonly List<Sample> _samples = new List<Sample>();

        private GameObject _doppel;
        private DopplegangerAnimator _anim;
        private Vector3 _prevFeet;
        private bool _hasPrevFeet;
        private bool _doppelFailed; // building it once, and if it didn't work, don't try again every frame

        private float _touchTimer;
        private bool _hurtErrorLogged;

        private bool _massSlowed;
        private string _lastLevelKey;

        private struct Sample
        {
            public float T;
            public Vector3 Feet;
            public float Yaw;
            public float Height, Width;
            public bool Grounded;
            public bool Grip0, Grip1;
            public Vector3 GripPos0, GripPos1;
        }

        private void Awake()
        {
            // The latest instance wins, and OnDestroy clears it only if it still points here.
            Instance = this;
        }

        private void OnDestroy()
        {
            DestroyDoppel();
            if (Instance == this) Instance = null;
        }

        // Called by DopplegangerOffsetPatch, right when the game moves the world: it takes the cached past
        // positions into the new frame, as if it had been there all along, so their spot in the 'now' view
        // moves correctly -- instead of being orphaned in the old frame and tearing a hole in the copy.
        internal void OnWorldOffset(float amount)
        {
            if (!_active) return;
            for (int i = 0; i < _samples.Count; i++)
            {
                // Sample is a struct and the list indexer returns a copy, so the shifted copy must
                // be written back below or the change is lost.
                Sample s = _samples[i];
                s.Feet.y += amount;
                s.GripPos0.y += amount;
                s.GripPos1.y += amount;
                _samples[i] = s;
            }
            _startPos.y += amount;   // so "you're still standing on the spot" doesn't read as movement on the first frame
            // Shifting this keeps the replayed velocity continuous across the offset.
            _prevFeet.y += amount;
        }

        private void Update()
        {
            ENT_Player player = null;
            try { player = ENT_Player.GetPlayer(); } catch { }
            // Dying or losing the perk also restores the Mass speed, through Deactivate.
            if (player == null || player.dead || !HasPerk(player))
            {
                if (_active) Deactivate();
                return;
            }
            // A different player object restarts everything, and the copy again waits for input.
            if (!_active || player != _player) Activate(player);

            CL_GameManager gm = CL_GameManager.gMan;
            if (Time.deltaTime <= 0f || (gm != null && gm.isPaused)) return; // nothing happens while paused

            M_Level level = CurrentLevel();
            LogLevel(level);
            // This runs before the safe-area check, so the Mass speed follows the level even in
            // safe areas.
            UpdateMassSlow(level);

            if (level != null && level.safeArea)
            {
                // No Doppleganger in safe areas: kept quietly out of the way.
                if (!_inSafe)
                {
                    _inSafe = true;
                    _samples.Clear();
                    _started = false;
                    _waitingForInput = false;
                    HideDoppel();
                }
                return;
            }
            // The copy reappears only after a full delay in the new level.
            if (_inSafe)
            {
                // Back out of the safe level: treat it as a fresh run in this new level (no input gate to wait on),
                // with a clean buffer.
                _inSafe = false;
                _samples.Clear();
                _started = true;
                _t0 = Time.time;
            }

            if (_waitingForInput)
            {
                if (!PlayerMoved(player)) return;
                _waitingForInput = false;
                _started = true;
                _t0 = Time.time;
            }
            if (!_started)
            {
                return;
            }

            float now = Time.time;
            Record(player, now);
            float delay = Mathf.Max(0.5f, DopplegangerConfig.DelaySeconds.Value);
            if (now - _t0 < delay)
            {
                HideDoppel();
                return; // nothing to replay before there's enough history
            }
            Sample past = SampleAt(now - delay);
            PlaceDoppel(past);
            TouchCheck(player, past);
        }

		// Appends the player's current pose to the buffer.
		private void Record(ENT_Player player, float now)
		{
			// Time.time does not advance within a frame, so a second call in the same frame adds
			// nothing and T stays strictly increasing.
			if (_samples.Count > 0 && now <= _samples[_samples.Count - 1].T + 0.0005f) return; // at most one per frame
			if (player.standingHeight > 0.3f) _standingHeight = player.standingHeight;
			// Feet = bottom of the player's collider; without a collider, the transform minus half the standing height.
			Vector3 feet;
			float height;
			Collider col = player.cCon != null ? player.cCon : player.capsuleCollider;
			if (col != null)
			{
				Bounds b = col.bounds;
				feet = new Vector3(b.center.x, b.min.y, b.center.z);
				height = b.size.y;
			}
			else
			{
				feet = player.transform.position - Vector3.up * (_standingHeight * 0.5f);
				height = _standingHeight;
			}
			if (height > _refHeight) _refHeight = height; // tallest height yet seen; the copy's width never shrinks below that

			if (!_loggedProportions)
			{
				_loggedProportions = true;
				AwfulBindingsPlugin.Log.LogInfo("Doppleganger proportions: player.standingHeight = " 
					+ _standingHeight.ToString("F3") + ", collider height = " + height.ToString("F3")
					+ " (the copy is scaled by the collider height)");
			}

			Vector3 grip0 = Vector3.zero, grip1 = Vector3.zero;
			bool g0 = false, g1 = false;
			ENT_Player.Hand[] hands = player.hands;
			if (hands != null)
			{
				if (hands.Length > 0) g0 = ReadGrip(hands[0], player, out grip0);
				if (hands.Length > 1) g1 = ReadGrip(hands[1], player, out grip1);
			}
			bool grounded = Priv.Get<bool>(player, "isGrounded", false);

			_samples.Add(new Sample()
			{
				T = now,
				Feet = feet,
				Yaw = player.GetCurrentPlayerRotation().y,
				Height = height,
				Width = _refHeight,
				Grounded = grounded,
				Grip0 = g0, Grip1 = g1,
				GripPos0 = grip0, GripPos1 = grip1,
			});
		}

		// The world position of the hold a hand is hanging on; false if it isn't hanging, the position is unset,
		// or the hold is more than 7 m away from the player.
		private static bool ReadGrip(ENT_Player.Hand hand, ENT_Player player, out Vector3 pos)
		{
			pos = Vector3.zero;
			if (hand == null) return false;
			try
			{
				if (!hand.IsHanging()) return false;
				Vector3 p = hand.GetHoldWorldPosition();
				// A zero position is treated as an unset hold.
				if (p.sqrMagnitude < 0.0001f) return false;
				// A hand hanging on something far away is a hold it has already let go of (IsHanging() goes stale).
				if ((p - player.transform.position).sqrMagnitude > 49f) return false; // 7 m
				pos = p;
				return true;
			}
			catch { return false; }
		}

		/// <summary>
		/// Call this at most once per frame, with a time that never decreases. It drops every
		/// sample older than the one just before t and keeps that one so the next call can still
		/// interpolate. The buffer then spans about the delay, roughly 300 samples for 5 s at 60
		/// fps, so the linear scan stays short.
		/// </summary>
		private Sample SampleAt(float t)
		{
			int n = _samples.Count;
			if (n == 0) return new Sample();
			if (t <= _samples[0].T) return _samples[0]; // before the oldest sample: hold it
			int i = 0;
			while (i + 1 < n && _samples[i + 1].T < t) i++;
			Sample s;
			if (i + 1 >= n) s = _samples[n - 1];
			else
			{
				Sample a = _samples[i], b = _samples[i + 1];
				float span = b.T - a.T;
				// This is the fraction of the way from a to b. With a at 1.00 s, b at 1.02 s and t
				// at 1.005 s, k is 0.25. Two samples with the same time snap to b.
				float k = span > 0.0001f ? Mathf.Clamp01((t - a.T) / span) : 1f;
				s = new Sample()
				{
					T = t,
					Feet = Vector3.Lerp(a.Feet, b.Feet, k),
					Yaw = Mathf.LerpAngle(a.Yaw, b.Yaw, k),
					Height = Mathf.Lerp(a.Height, b.Height, k),
					Width = Mathf.Lerp(a.Width, b.Width, k),
					Grounded = a.Grounded,
					Grip0 = a.Grip0, Grip1 = a.Grip1,
					GripPos0 = a.Grip0 && b.Grip0 ? Vector3.Lerp(a.GripPos0, b.GripPos0, k) : a.GripPos0,
					GripPos1 = a.Grip1 && b.Grip1 ? Vector3.Lerp(a.GripPos1, b.GripPos1, k) : a.GripPos1,
				};
			}
			if (i > 0) _samples.RemoveRange(0, i);
			return s;
		}

		private void PlaceDoppel(Sample s)
		{
			if (_doppel == null && !_doppelFailed)
			{
				_doppel = DopplegangerModel.Create();
				// This flag is never cleared, so a failed build is not retried for the life of
				// this component.
				if (_doppel == null) _doppelFailed = true;
				else _anim = _doppel.GetComponent<DopplegangerAnimator>();
				// A new model has no previous position, so its first velocity is not taken against
				// stale feet.
				_hasPrevFeet = false;
			}
			if (_doppel == null) return;
			if (!_doppel.activeSelf) _doppel.SetActive(true);

			float scale = Mathf.Max(0.1f, DopplegangerConfig.ModelScale.Value);
			// width comes from the tallest height seen, height from the sample
			float width = (s.Width > 0.3f ? s.Width : _standingHeight) * scale;
			float height = Mathf.Max(0.3f, s.Height) * scale;
			Transform t = _doppel.transform;
			t.position = s.Feet; // the model's origin is at its feet -- no child offset needed
			t.rotation = Quaternion.Euler(0f, s.Yaw, 0f);
			t.localScale = new Vector3(width, height, width);
			
			if (_anim != null && DopplegangerConfig.Animate.Value)
			{
				float dt = Time.deltaTime;
				Vector3 r = Vector3.zero;
				if (_hasPrevFeet && dt > 0f) r = (s.Feet - _prevFeet) / dt; // velocity of the replayed feet
				if (r.sqrMagnitude > 60f * 60f) r = Vector3.zero; // a stitched-back discontinuity, not a speed
				_prevFeet = s.Feet;
				_hasPrevFeet = true;
				_anim.Animate(dt, r, s.Grounded,
					s.Grip0, s.GripPos0, s.Grip1, s.GripPos1);
			}
		}

		private void HideDoppel()
		{
			if (_doppel != null && _doppel.activeSelf) _doppel.SetActive(false);
			_hasPrevFeet = false;
			if (_anim != null) _anim.ResetPose();
		}

		private void DestroyDoppel()
		{
			if (_doppel != null) Destroy(_doppel);
			_doppel = null;
			_anim = null;
			_hasPrevFeet = false;
		}

		// The player touches the Doppleganger when they are within TouchRadius horizontally and the two bodies
		// overlap vertically (with 10% slack).
		private void TouchCheck(ENT_Player player, Sample s)
		{
			float dt = Time.deltaTime;
			// The timer keeps running while not touching, so the first contact after a gap hurts
			// at once.
			_touchTimer += dt;

			Vector3 pos;
			float halfH;
			Collider col = player.cCon != null ? player.cCon : player.capsuleCollider;
			if (col != null)
			{
				pos = col.bounds.center;
				halfH = col.bounds.extents.y;
			}
			else
			{
				pos = player.transform.position;
				halfH = _standingHeight * 0.5f;
			}
			// The copy's centre comes from the recorded height, without ModelScale.
			Vector3 doppel = s.Feet + Vector3.up * (s.Height * 0.5f);
			Vector3 d = pos - doppel;
			bool touching = new Vector2(d.x, d.z).magnitude < DopplegangerConfig.TouchRadius.Value
				&& Mathf.Abs(d.y) < (s.Height * 0.5f + halfH) * 0.9f;

			float tick = Mathf.Max(0.05f, DopplegangerConfig.TickSeconds.Value);
			if (touching && _touchTimer >= tick)
			{
				// Resetting to zero drops any excess time, so at most one tick lands per frame.
				_touchTimer = 0f;
				try { player.Damage(Damageable.DamageInfo.CreateDamageInfo(DopplegangerConfig.DrainPerSecond.Value * tick, "denizen")); }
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

		private void Activate(ENT_Player player)
		{
			_player = player;
			_active = true;
			_samples.Clear();
			_started = false;
			_inSafe = false;
			_waitingForInput = true; // the copy forms only once you've moved, so its history never contains the pre-play phase
			_touchTimer = 0f;
			_startPos = player.transform.position;
			// This needs more than 0.5 m, while Record accepts any height over 0.3 m.
			_standingHeight = player.standingHeight > 0.5f ? player.standingHeight : 1.8f;
			_refHeight = 0f;
			_loggedProportions = false;
			_lastLevelKey = null;
			// The old model is dropped so the new player gets a fresh one.
			DestroyDoppel();
			AwfulBindingsPlugin.Log.LogInfo("Doppleganger active (waiting for your first move)");
		}

		private void Deactivate()
		{
			_active = false;
			_player = null;
			_samples.Clear();
			DestroyDoppel();
			ResetMass();
		}

		// Moved: a non-zero input axis, or, if the axis can't be read, more than 0.5 m from the start.
		private bool PlayerMoved(ENT_Player player)
		{
			object v = Priv.Get<object>(player, "inputAxis", null);
			// A squared magnitude of 0.01 is an axis length of 0.1.
			if (v is Vector2 a) { if (a.sqrMagnitude > 0.01f) return true; }
			else if (v is Vector3 b) { if (b.sqrMagnitude > 0.01f) return true; }
			else if (v == null)
			{
				if (Vector3.Distance(player.transform.position, _startPos) > 0.5f) return true;
			}
			return false;
		}

		private static M_Level CurrentLevel()
		{
			try
			{
				WorldLoader wl = WorldLoader.instance;
				if (wl == null) return null;
				WorldLoader.LevelInfo li = wl.GetCurrentLevel();
				return li != null ? li.GetLevel() : null;
			}
			catch { return null; }
		}

		// Logs the level, region and subregion names whenever they change.
		private void LogLevel(M_Level level)
		{
			if (!DopplegangerConfig.LogLevels.Value || level == null) return;
			string region = level.region != null ? level.region.regionName : "?";
			string subregion = level.subRegion != null ? level.subRegion.subregionName : "?";
			string key = level.levelName + "|" + region + "|" + subregion + "|" + level.safeArea;
			if (key == _lastLevelKey) return;
			_lastLevelKey = key;
			AwfulBindingsPlugin.Log.LogInfo("Doppleganger: level '" + level.levelName + "' region '" + region
				+ "' subregion '" + subregion + "' safeArea=" + level.safeArea);
		}

		// A substring test against the configured names, over the level, region and subregion name.
		private static bool IsSubstructure(M_Level level)
		{
			// The names are re-read on every call, so edits apply without a restart.
			string[] wanted = DopplegangerConfig.SubstructureNames.Value.ToLowerInvariant().Split(',');
			string found = (level.levelName + "|"
				+ (level.region != null ? level.region.regionName : "") + "|"
				+ (level.subRegion != null ? level.subRegion.subregionName : "")).ToLowerInvariant();
			foreach (string w in wanted)
			{
				string t = w.Trim();
				if (t.Length > 0 && found.Contains(t)) return true;
			}
			return false;
		}

		// Slows the Mass (the death floor) while in Substructure and restores it on leaving.
		private void UpdateMassSlow(M_Level level)
		{
			bool want = level != null && IsSubstructure(level);
			DEN_DeathFloor floor = null;
			try { floor = DEN_DeathFloor.instance; } catch { }
			if (want)
			{
				if (floor != null)
				{
					// This is set every frame while in Substructure, so a changed MassSlow applies
					// at once. The value is absolute, not compounded.
					floor.SetUpdateSpeedMultiplier(1f - Mathf.Clamp(DopplegangerConfig.MassSlow.Value, 0f, 0.95f));
					_massSlowed = true;
				}
				return;
			}
			if (_massSlowed) ResetMass();
		}

		private void ResetMass()
		{
			// Does nothing unless this component set the multiplier.
			if (!_massSlowed) return;
			_massSlowed = false;
			// idempotent: value-set to 1, not relative to the old one
			try { DEN_DeathFloor f = DEN_DeathFloor.instance; if (f != null) f.SetUpdateSpeedMultiplier(1f); } catch { }
		}

		private static bool HasPerk(ENT_Player p)
		{
			System.Collections.IEnumerable perks = p.perks;
			if (perks == null) return false;
			foreach (object o in perks)
			{
				Perk pk = o as Perk;
				if (pk != null && pk.id == PerkId) return true;
			}
			return false;
		}
	}

    // Shifts the recorded past whenever the game offsets the player with the world.
    [HarmonyLib.HarmonyPatch(typeof(ENT_Player), "OffsetEntity")]
    internal static class DopplegangerOffsetPatch
    {
        /// <summary>
        /// Harmony binds the parameter by name, so it must stay "amount" to receive the argument.
        /// The postfix runs after the game has moved the entity.
        /// </summary>
        private static void Postfix(float amount)
        {
            if (DopplegangerController.Instance != null) DopplegangerController.Instance.OnWorldOffset(amount);
        }
    }
}
