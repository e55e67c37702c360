using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace ObbeVio
{
    // The Dozer. Every so often a mouth shows up and the player has to crouch.
    //
    //   Waiting  ...... counting down to the next visit, outside safe levels
    //   Watching ...... closed white teeth, it ticks, you have a second or two
    //   Open ........... the mouth opens; crouch and keep still and it goes
    //                    back to waiting. Stand up or move and it lunges.
    //   Attack ......... it lunges in black jaws and hits you until you die
    //   Death .......... owns your death screen: the jumpscare plays and then
    //                    it's gone.
    //
    // No prefab: two PNGs and three wavs, drawn on a screen-space overlay.
    internal sealed class DozerController : MonoBehaviour
    {
        internal const string PerkId = "brokenshoes_dozer";

        // How long the jaws stay up after the hit before they vanish.
        private const float AfterHit = 0.5f;

        // How long the eaten-his-face screen stays up before he respawns.
        private const float DeathHold = 0.6f;

        // Try the ordinary hit this many times before forcing the death.
        private const int MaxHitTries = 8;

        // Gap between hits.
        private const float HitRetryGap = 0.05f;

        private enum Phase { Waiting, Watching, Open, Attack, Death }
        private Phase _phase = Phase.Waiting;

        private ENT_Player _player;

        // Waiting: seconds until the next one.
        private float _nextIn;

        // Watching: how much of it is left, and how long it was, and where we
        // are in the ticking.
        private float _watchLeft, _watchTotal, _tickAcc;

        // Which way the mouth is currently tilted, for the tick's tremble.
        private bool _tickSide;

        // Opening: how far through the frames.
        private float _openT;

        // Attack: how far through the frames; whether the player's been hit;
        // how many more times we've tried that hit; the gap between the tries.
        private float _attackT;
        private bool _hitDone;
        private int _hitTries;
        private float _hitRetryT;

        // Which step of the open sequence the lunge starts from.
        private int _attackFrom;

        // Death: how far through it we are.
        private float _deathT;

        private bool _hurtErrorLogged;

        // Movement, for "Requires The Player To Stand Still".
        private Vector3 _lastPos;
        private bool _hasLastPos;
        private float _speed;

        // ------------------------------------------------------------------
        // UI

        private GameObject _root;
        private RectTransform _dozerRect;
        private RawImage _dozerImg;
        private GameObject _deathRoot;
        private RawImage _deathImg;
        private bool _uiFailed;
        private Texture2D _animTex;
        private Texture2D _deathTex;
        private AudioClip _tick, _blip, _text;
        private AudioSource _src;

        // ------------------------------------------------------------------
        // Update

        void Update()
        {
            // Death runs ahead of the player lookup and the pause check, so the jumpscare finishes
            // even with no player or a paused game.
            if (_phase == Phase.Death) { TickDeath(); return; }

            ENT_Player player = null;
            // GetPlayer may throw outside a run; that is treated the same as no player.
            try { player = ENT_Player.GetPlayer(); } catch { }
            bool perkOn = player != null && HasPerk(player);

            // Bitten and now dead, or gone along with the run: take over the
            // death screen.
            if (_phase == Phase.Attack && _hitDone
                && (player == null ? _player != null : player.dead))
            { StartDeath(); return; }

            // Back in the menus, or no perk: stand down and wait for a run the
            // player actually has it.
            if (!perkOn || player.dead)
            {
                // This only resets when there is something to undo, so sitting in the menus does
                // not reset every frame.
                if (_player != null || _phase != Phase.Waiting) Reset();
                _player = null;
                return;
            }

            // A fresh player (a new run): wake back up.
            if (player != _player)
            {
                // Reset comes before the new player is stored, and a full interval is drawn, so a
                // new run never starts mid-visit.
                Reset();
                _player = player;
                ScheduleNext();
            }

            CL_GameManager gm = CL_GameManager.gMan;
            bool paused = gm != null && gm.isPaused;
            // A zero or paused frame freezes every timer. It also keeps TrackMotion from dividing
            // by a zero dt.
            if (Time.deltaTime <= 0f || paused) return;

            float dt = Time.deltaTime;
            // Crouch and motion are sampled every frame, even while waiting, so the smoothed speed
            // is warm when the mouth opens.
            bool crouch = IsCrouching(player);
            TrackMotion(player, dt);
            M_Level level = CurrentLevel();
            bool safe = level != null && level.safeArea;

            // A safe level sends it away, unless it has already bitten.
            if (safe && (_phase == Phase.Watching || _phase == Phase.Open
                || (_phase == Phase.Attack && !_hitDone)))
                Vanish();

            // Vanish above has already set Waiting, and on a safe level the countdown below does
            // not run.
            switch (_phase)
            {
                case Phase.Waiting:
                    if (!safe)
                    {
                        // On safe levels the countdown pauses rather than restarting.
                        _nextIn -= dt;
                        if (_nextIn <= 0f) BeginWatch();
                    }
                    break;

                case Phase.Watching: TickWatching(dt); break;
                case Phase.Open: TickOpen(player, dt, crouch); break;
                case Phase.Attack: TickAttack(player, dt); break;
            }
        }

        // The frames the mouth plays in from closed.
        private static readonly int[] OpenSequence = { DozerFrames.OpenA, DozerFrames.OpenB, DozerFrames.StretchA, DozerFrames.StretchB };

        void OnDestroy()
        {
            if (_root != null) Destroy(_root);
        }

        private void ScheduleNext()
        {
            // The interval is at least 1s, and hi is clamped to lo, so Min 0 with Max 0.3 always
            // gives exactly 1s.
            float lo = Mathf.Max(1f, DozerConfig.MinInterval.Value);
            float hi = Mathf.Max(lo, DozerConfig.MaxInterval.Value);
            _nextIn = UnityEngine.Random.Range(lo, hi);
        }

        // ------------------------------------------------------------------
        // Watching

        private void BeginWatch()
        {
            // If the overlay cannot be built, this visit is skipped. _uiFailed stops EnsureUi from
            // trying again.
            if (!EnsureUi()) { ScheduleNext(); return; }

            float lo = Mathf.Max(0.5f, DozerConfig.MinWatchTime.Value);
            float hi = Mathf.Max(lo, DozerConfig.MaxWatchTime.Value);
            _watchTotal = _watchLeft = UnityEngine.Random.Range(lo, hi);
            // MaxValue beats any interval, so the first TickWatching ticks and flips at once.
            _tickAcc = float.MaxValue;          // tick straight away
            _tickSide = false;

            _dozerImg.texture = _animTex;
            _dozerRect.sizeDelta = new Vector2(DozerConfig.Size.Value, DozerConfig.Size.Value);
            _dozerRect.gameObject.SetActive(true);
            _phase = Phase.Watching;
            DrawClosed();
        }

        private void TickWatching(float dt)
        {
            _watchLeft -= dt;

            // A quick tremble every tick interval.
            float iv = Mathf.Max(0.03f, DozerConfig.TickInterval.Value);
            _tickAcc += dt;
            // Resetting to zero drops the overshoot, so ticks land up to a frame late and never
            // bunch up.
            if (_tickAcc >= iv) { _tickAcc = 0f; _tickSide = !_tickSide; Play(_tick, 1.0f); }
            DrawClosed();

            if (_watchLeft <= 0f) BeginOpen();
        }

        // ------------------------------------------------------------------
        // Open

        private void BeginOpen()
        {
            _phase = Phase.Open;
            _openT = 0f;
            _hitDone = false;
            _dozerImg.color = Color.white;
            ApplyTransform(1f, 0f, Vector2.zero);
            SetAnimCell(_dozerImg, OpenSequence[0]);
            Play(_blip, 1.0f);
        }

        private void TickOpen(ENT_Player player, float dt, bool crouch)
        {
            _openT += dt;
            // Example: an OpenFrameTime of 0.1 gives 4 × 0.1 = 0.4s the player must hold the
            // crouch.
            float frameTime = Mathf.Max(0.005f, DozerConfig.OpenFrameTime.Value);
            float seq = OpenSequence.Length * frameTime;
            int step = Mathf.Min(OpenSequence.Length - 1, (int)(_openT / frameTime));

            // Crouch, and keep still if the setting asks for it, until the
            // open has played out and it goes away. Stand up, or move when it
            // has to be still, and it lunges.
            bool still = !DozerConfig.RequireStill.Value || !IsMoving(player);
            // This is checked before the timeout, so standing on the last frame still brings the
            // lunge.
            if (!crouch || !still) { BeginAttack(step); return; }

            if (_openT >= seq) { Vanish(); return; }

            SetAnimCell(_dozerImg, OpenSequence[step]);
        }

        // ------------------------------------------------------------------
        // Attack

        private void BeginAttack(int fromStep)
        {
            _phase = Phase.Attack;
            _attackT = 0f;
            _attackFrom = Mathf.Clamp(fromStep, 0, OpenSequence.Length - 1);
            _hitDone = false;
        }

        private void TickAttack(ENT_Player player, float dt)
        {
            _attackT += dt;

            // No shake, no swoosh, no tremor -- it lands clean.
            float frameTime = Mathf.Max(0.005f, DozerConfig.AttackFrameTime.Value);
            // Example: from step 0 with a frame time of 0.05, there is 0.2s of open frames before
            // the black ones.
            float seq = (OpenSequence.Length - _attackFrom) * frameTime;

            // A run through the rest of the open frames, then the black frames
            // snapping open and shut fast.
            int cell;
            if (_attackT < seq)
                cell = OpenSequence[Mathf.Min(OpenSequence.Length - 1, _attackFrom + (int)(_attackT / frameTime))];
            else
                cell = ((int)((_attackT - seq) / 0.04f) % 2 == 0) ? DozerFrames.BlackA : DozerFrames.BlackB;

            SetAnimCell(_dozerImg, cell);
            ApplyTransform(1f, 0f, Vector2.zero);

            // Once it has hit: keep at it till he's dead, with a little force
            // behind it if the ordinary hit keeps not landing, and go away
            // AfterHit seconds later.
            if (!_hitDone)
            {
                // The hit lands on the first frame the open frames are done, and only once.
                if (_attackT >= seq) Hit(player);
            }
            else
            {
                // If he has died, Update catches it first and starts the death screen. The retries
                // only run until the vanish at seq + AfterHit.
                if (!player.dead) RetryKill(player, dt);
                if (_attackT >= seq + AfterHit) Vanish();
            }
        }

        private void Hit(ENT_Player player)
        {
            // This is set before the damage call, so if the damage throws, the first hit is still
            // not attempted again every frame.
            _hitDone = true;
            _hitTries = 0;
            _hitRetryT = 0f;
            ApplyDamage(player);
        }

        // One ordinary hit through the game's damage.
        private void ApplyDamage(ENT_Player player)
        {
            // This is logged only once per controller, so repeated retries cannot flood the log.
            try { player.Damage(Damageable.DamageInfo.CreateDamageInfo(DozerConfig.Damage.Value, "denizen")); }
            catch (Exception e) { if (!_hurtErrorLogged) { _hurtErrorLogged = true; AwfulBindingsPlugin.Log.LogWarning("Dozer could not damage the player: " + e.Message); } }
        }

        // Keep hitting him, a little apart, until he's dead; once the ordinary
        // hit has tried MaxHitTries times without doing it, call his death
        // routine directly.
        private void RetryKill(ENT_Player player, float dt)
        {
            _hitRetryT += dt;
            if (_hitRetryT < HitRetryGap) return;
            _hitRetryT = 0f;

            if (_hitTries < MaxHitTries)
            {
                if (_hitTries == 0) AwfulBindingsPlugin.Log.LogInfo("Dozer: the first hit didn't kill, hitting again.");
                _hitTries++;
                ApplyDamage(player);
            }
            else if (_hitTries == MaxHitTries)
            {
                // Pushing the count past MaxHitTries stops both branches, so ForceKill runs at
                // most once per lunge. Hit resets the count for the next one.
                _hitTries++; // only once
                ForceKill(player);
            }
        }

        // Call the player's kill/death method directly, whatever it's called or
        // takes, so a hit that doesn't register still ends him.
        private static void ForceKill(ENT_Player player)
        {
            try
            {
                var bf = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                // "Kill" is tried before "Die". The first overload taking nothing or a single
                // string is used, and any others are skipped.
                foreach (string want in new[] { "Kill", "Die" })
                    foreach (MethodInfo m in typeof(ENT_Player).GetMethods(bf))
                    {
                        if (m.Name != want) continue;
                        ParameterInfo[] ps = m.GetParameters();
                        object[] args;
                        if (ps.Length == 0) args = new object[0];
                        else if (ps.Length == 1 && ps[0].ParameterType == typeof(string)) args = new object[] { "denizen" }; // a cause-of-death string
                        else continue;
                        AwfulBindingsPlugin.Log.LogInfo("Dozer: still alive, calling ENT_Player." + m.Name + "()");
                        // An exception inside the called method arrives as a
                        // TargetInvocationException and is logged by the catch below.
                        m.Invoke(player, args);
                        return;
                    }
                AwfulBindingsPlugin.Log.LogWarning("Dozer: still alive after extra hits and no Kill/Die method was found.");
            }
            catch (Exception e) { AwfulBindingsPlugin.Log.LogWarning("Dozer could not force-kill the player: " + e.Message); }
        }

        // Teeth away and back to waiting.
        private void Vanish()
        {
            HideDozer();
            _phase = Phase.Waiting;
            ScheduleNext();
        }

        // ------------------------------------------------------------------
        // Death screen

        private void StartDeath()
        {
            HideDozer();

            // Without its screen, it just clears away. On the next frame the dead player makes
            // Update reset again and clear _player.
            if (!EnsureUi() || _deathRoot == null)
            {
                Reset();                        // no screen, no teeth -- just the vanish
                return;
            }

            _phase = Phase.Death;
            _deathT = 0f;
            _deathRoot.SetActive(true);
            SetCell(_deathImg, 0, DozerFrames.DeathCols, DozerFrames.DeathRows);
            Play(_text, 1.0f);
        }

        private void TickDeath()
        {
            // Unscaled time keeps the jumpscare running even if the game's time scale is zero on
            // death.
            _deathT += Time.unscaledDeltaTime;
            float total = TotalSeconds(DozerFrames.DeathMs);

            // Not looped: once past the last duration, FrameAt keeps returning the last cell for
            // the DeathHold.
            SetCell(_deathImg, FrameAt(DozerFrames.DeathMs, _deathT, false), DozerFrames.DeathCols, DozerFrames.DeathRows);

            if (_deathT >= total + DeathHold)
            {
                if (_deathRoot != null) _deathRoot.SetActive(false);
                _phase = Phase.Waiting;
                // With _player cleared, the next Update treats any living player with the perk as
                // a new run.
                _player = null;                 // fresh run handled by the Update above
            }
        }

        // ------------------------------------------------------------------
        // Resetting

        private void Reset()
        {
            HideDozer();
            if (_deathRoot != null) _deathRoot.SetActive(false);
            _phase = Phase.Waiting;
            _hitDone = false;
            _hasLastPos = false;
            _speed = 0f;
        }

        private void HideDozer()
        {
            if (_dozerImg != null) _dozerImg.color = new Color(1, 1, 1, 0f);
            if (_dozerRect != null)
            {
                // This clears the tick's tilt so the next showing starts upright.
                _dozerRect.localEulerAngles = Vector3.zero;
                _dozerRect.gameObject.SetActive(false);
            }
        }

        private void ApplyTransform(float scale, float rotZ, Vector2 jitter)
        {
            _dozerRect.localScale = Vector3.one * scale;
            _dozerRect.localEulerAngles = new Vector3(0, 0, rotZ);
            _dozerRect.anchoredPosition = new Vector2(jitter.x, DozerConfig.OffsetY.Value + jitter.y);
        }

        // The closed cell, with the bobble for the tick.
        private void DrawClosed()
        {
            _dozerImg.color = Color.white;
            SetAnimCell(_dozerImg, DozerFrames.ClosedA);
            // The sign flips each tick, so the mouth rocks between the two sides.
            float sway = _tickSide ? 1f : -1f;
            ApplyTransform(1f, sway * DozerConfig.TickSway.Value, new Vector2(sway * DozerConfig.TickShift.Value, 0f));
        }

        // ------------------------------------------------------------------
        // UV bookkeeping

        private static void SetAnimCell(RawImage img, int index)
        {
            if (img == null) return;
            int c = index % DozerFrames.AnimCols, r = index / DozerFrames.AnimCols;
            // Each cell is 308px (300 plus 4 each side), and the sheet is 4 by 2 of those.
            float cell = DozerFrames.AnimCell + 2 * DozerFrames.AnimPad, sheetW = DozerFrames.AnimCols * cell, sheetH = DozerFrames.AnimRows * cell;
            float x = c * cell + DozerFrames.AnimPad, y = r * cell + DozerFrames.AnimPad;
            float size = DozerFrames.AnimCell;
            // The V origin is at the bottom but rows count from the top, hence the flip. Example:
            // index 5 gives c=1, r=1, x=y=312 on a 1232x616 sheet, so uvRect is about (0.253,
            // 0.006, 0.244, 0.487).
            img.uvRect = new Rect(x / sheetW, 1f - (y + size) / sheetH, size / sheetW, size / sheetH);
        }

        private static void SetCell(RawImage img, int index, int cols, int rows)
        {
            if (img == null) return;
            int c = index % cols, r = index / cols;
            // There is no padding here. Row 0 is the top row of the sheet, so it maps to the
            // highest V.
            img.uvRect = new Rect((float)c / cols, 1f - (float)(r + 1) / rows, 1f / cols, 1f / rows);
        }

        private static float TotalSeconds(int[] ms)
        {
            int t = 0;
            for (int i = 0; i < ms.Length; i++) t += ms[i];
            return t / 1000f;
        }

        private static int FrameAt(int[] ms, float t, bool loop)
        {
            float total = TotalSeconds(ms);
            if (loop && total > 0f) t %= total;
            float acc = 0f;
            for (int i = 0; i < ms.Length; i++)
            {
                acc += ms[i] / 1000f;
                // Strict <, so a time exactly on a boundary shows the next frame. Past the end,
                // the last index is returned.
                if (t < acc) return i;
            }
            return ms.Length - 1;
        }

        // ------------------------------------------------------------------
        // UI setup

        private bool EnsureUi()
        {
            // Built once and then reused. After one failure, it never retries.
            if (_root != null) return true;
            if (_uiFailed) return false;

            try
            {
                _animTex = LoadTexture("dozer_anim.png", FilterMode.Point);
                _deathTex = LoadTexture("dozer_death.png", FilterMode.Point);
                _tick = LoadWav("dozer_tick.wav", "dozer_tick");
                _blip = LoadWav("dozer_blip.wav", "dozer_blip");
                _text = LoadWav("dozer_text.wav", "dozer_text");

                // Missing sounds are tolerated, since Play skips null clips. Missing images are
                // not.
                if (_animTex == null || _deathTex == null)
                { _uiFailed = true; AwfulBindingsPlugin.Log.LogError("Dozer: could not load its images, so it won't appear."); return false; }

                _root = new GameObject("DozerHud");
                // The overlay survives scene loads. OnDestroy is what removes it.
                DontDestroyOnLoad(_root);
                Canvas canvas = _root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Drawn above overlay canvases with a lower sorting order.
                canvas.sortingOrder = 450;
                CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                // Size and OffsetY are in 1920x1080 reference units, scaled half by width and half
                // by height.
                scaler.matchWidthOrHeight = 0.5f;

                GameObject dObj = new GameObject("Dozer", typeof(RectTransform), typeof(RawImage));
                dObj.transform.SetParent(_root.transform, false);
                _dozerRect = dObj.GetComponent<RectTransform>();
                _dozerRect.anchorMin = _dozerRect.anchorMax = _dozerRect.pivot = new Vector2(0.5f, 0.5f);
                _dozerImg = dObj.GetComponent<RawImage>();
                // It never takes clicks from the UI underneath.
                _dozerImg.raycastTarget = false;
                _dozerImg.color = new Color(1, 1, 1, 0f);
                dObj.SetActive(false);

                _deathRoot = new GameObject("DozerDeath", typeof(RectTransform), typeof(Image));
                _deathRoot.transform.SetParent(_root.transform, false);
                RectTransform dr = _deathRoot.GetComponent<RectTransform>();
                dr.anchorMin = Vector2.zero;
                dr.anchorMax = Vector2.one;
                dr.offsetMin = Vector2.zero;
                dr.offsetMax = Vector2.zero;
                Image backdrop = _deathRoot.GetComponent<Image>();
                backdrop.color = Color.black;
                backdrop.raycastTarget = false;

                GameObject f = new GameObject("Frame", typeof(RectTransform), typeof(RawImage), typeof(AspectRatioFitter));
                f.transform.SetParent(_deathRoot.transform, false);
                RectTransform fr = f.GetComponent<RectTransform>();
                fr.anchorMin = fr.anchorMax = fr.pivot = new Vector2(0.5f, 0.5f);
                _deathImg = f.GetComponent<RawImage>();
                _deathImg.raycastTarget = false;
                _deathImg.texture = _deathTex;
                AspectRatioFitter fit = f.GetComponent<AspectRatioFitter>();
                fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
                // This is the aspect of one cell of the 8x6 sheet: width/8 over height/6.
                fit.aspectRatio = (_deathTex.width / (float)DozerFrames.DeathCols) / (_deathTex.height / (float)DozerFrames.DeathRows);
                _deathRoot.SetActive(false);

                _src = gameObject.AddComponent<AudioSource>();
                _src.playOnAwake = false;
                _src.loop = false;
                _src.spatialBlend = 0f;
                _src.bypassReverbZones = true;
                // 2D sound, with the highest voice priority so it is not culled.
                _src.priority = 0;
                _src.outputAudioMixerGroup = ScreamController.FindSoundGroup();

                AwfulBindingsPlugin.Log.LogInfo("Dozer ready");
                return true;
            }
            catch (Exception e)
            {
                _uiFailed = true;
                if (_root != null) Destroy(_root);
                _root = null;
                AwfulBindingsPlugin.Log.LogError("Dozer could not set up its overlay: " + e);
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Audio / resources

        private void Play(AudioClip clip, float pitch)
        {
            if (clip == null || _src == null) return;
            _src.pitch = pitch;
            // PlayOneShot lets overlapping ticks ring out, but pitch is shared by everything on
            // the source.
            _src.PlayOneShot(clip, Mathf.Clamp01(DozerConfig.Volume.Value));
        }

        private static byte[] ReadResource(string name)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) { AwfulBindingsPlugin.Log.LogWarning("Embedded resource not found: " + name); return null; }
                using (var ms = new System.IO.MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
            }
        }

        private static Texture2D LoadTexture(string resourceName, FilterMode filter)
        {
            byte[] data = ReadResource(resourceName);
            if (data == null) return null;
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!tex.LoadImage(data)) { AwfulBindingsPlugin.Log.LogWarning("Could not decode image: " + resourceName); return null; }
            tex.filterMode = filter;
            tex.wrapMode = TextureWrapMode.Clamp;
            // Keeps Resources.UnloadUnusedAssets from dropping textures only this script
            // references.
            tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return tex;
        }

        // 16-bit PCM wav -> AudioClip, via a proper RIFF walk so LIST/INFO chunks don't break it.
        private static AudioClip LoadWav(string resourceName, string clipName)
        {
            byte[] b = ReadResource(resourceName);
            // 44 bytes is the smallest canonical header, so shorter data cannot hold a fmt and a
            // data chunk.
            if (b == null || b.Length < 44) return null;
            int channels = 2, rate = 44100, bits = 16, dataStart = -1, dataLen = 0;
            // Skips the 12-byte RIFF header ("RIFF", size, "WAVE") and walks chunks from there.
            // LIST and other chunks are stepped over by their size.
            int pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                // The offsets are taken from the chunk start: channels at +10, rate at +12 and
                // bits per sample at +22, following the standard fmt layout.
                if (id == "fmt ") { channels = BitConverter.ToInt16(b, pos + 10); rate = BitConverter.ToInt32(b, pos + 12); bits = BitConverter.ToInt16(b, pos + 22); }
                else if (id == "data") { dataStart = pos + 8; dataLen = Math.Min(size, b.Length - dataStart); break; }
                // RIFF chunks are padded to an even length, so an odd size is followed by one
                // spare byte.
                pos += 8 + size + (size & 1);
            }
            if (dataStart < 0 || bits != 16 || channels < 1) { AwfulBindingsPlugin.Log.LogWarning("Unsupported wav (needs 16-bit PCM): " + resourceName); return null; }
            // Example: 88200 bytes of 16-bit stereo gives 88200 / 4 = 22050 frames, half a second
            // at 44100 Hz. A trailing partial frame is dropped.
            int frames = dataLen / (2 * channels);
            float[] samples = new float[frames * channels];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = BitConverter.ToInt16(b, dataStart + i * 2) / 32768f;
            AudioClip clip = AudioClip.Create(clipName, frames, channels, rate, false);
            clip.SetData(samples, 0);
            clip.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        // ------------------------------------------------------------------
        // Player pokes

        private void TrackMotion(ENT_Player player, float dt)
        {
            Vector3 p = player.transform.position;
            if (_hasLastPos)
            {
                // Only horizontal motion counts, so climbing or falling alone does not read as
                // moving.
                Vector3 d = p - _lastPos; d.y = 0f;
                // A jump of 5 units or more in one frame is taken as a teleport and counts as
                // zero.
                float inst = (d.magnitude < 5f) ? d.magnitude / dt : 0f;
                // Exponential smoothing with a time constant of 0.1s. At 60 fps each frame moves
                // about 15% towards the new speed.
                _speed = Mathf.Lerp(_speed, inst, 1f - Mathf.Exp(-10f * dt));
            }
            _lastPos = p;
            _hasLastPos = true;
        }

        // Is he actually moving, rather than just standing on a smooth floor
        // where physics keeps creeping him along? The input axis first -- it
        // says what the player is pressing, and it settles to nothing the
        // instant he lets go -- then the speed from the position.
        private bool IsMoving(ENT_Player player)
        {
            object axis = Priv.Get<object>(player, "inputAxis", null);
            // The axis is read by name. Anything other than a Vector2 or Vector3 falls through to
            // the speed check.
            if (axis is Vector2 v2 && v2.sqrMagnitude > 0.01f) return true;
            if (axis is Vector3 v3 && v3.sqrMagnitude > 0.01f) return true;
            return _speed > Mathf.Max(HitRetryGap, DozerConfig.StillSpeed.Value);
        }

        // Crouch. Which field/property the crouch flag lives on, and whether
        // ENT_Player inherits it, is found out at runtime -- so search
        // ENT_Player and every base type for a bool named roughly that way. If
        // nothing plausible is found, fall back to the character controller's
        // height, which changes when the character crouches; if even that is
        // missing, report "not crouched".
        private static FieldInfo _crouchField;
        private static PropertyInfo _crouchProp;
        private static bool _crouchLooked;

        private static bool IsCrouching(ENT_Player p)
        {
            if (!_crouchLooked)
            {
                // Set first, so the search runs once per process even when nothing is found. The
                // cache is static and shared.
                _crouchLooked = true;
                // DeclaredOnly combined with walking BaseType means the nearest declaration wins.
                BindingFlags bf = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                Type t = typeof(ENT_Player);
                while (t != null && _crouchField == null && _crouchProp == null)
                {
                    FieldInfo fi = t.GetField("crouching", bf);
                    if (fi != null && fi.FieldType == typeof(bool)) { _crouchField = fi; break; }
                    foreach (string name in new[] { "crouching", "isCrouching", "IsCrouching" })
                    {
                        PropertyInfo pi = t.GetProperty(name, bf);
                        // This break leaves only the foreach; the while condition then ends the
                        // walk.
                        if (pi != null && pi.PropertyType == typeof(bool) && pi.CanRead) { _crouchProp = pi; break; }
                    }
                    t = t.BaseType;
                }
                AwfulBindingsPlugin.Log.LogInfo("Dozer: crouch detection via "
                    + (_crouchField != null ? "field '" + _crouchField.Name + "'" :
                       _crouchProp != null ? "property '" + _crouchProp.Name + "'" :
                       "the controller's height (no crouch flag found)"));
            }

            try
            {
                // A failed read falls through to the height check.
                if (_crouchField != null) return (bool)_crouchField.GetValue(p);
                if (_crouchProp != null) return (bool)_crouchProp.GetValue(p, null);
            }
            catch { }

            CharacterController cc = p.cCon;
            // Crouched below the midpoint: standing 2 and crouch 1 means under 1.5.
            if (cc != null) return cc.height < (p.standingHeight + p.crouchHeight) * 0.5f;

            return false;
        }

        private static M_Level CurrentLevel()
        {
            try
            {
                WorldLoader w = WorldLoader.instance;
                if (w == null) return null;
                WorldLoader.LevelInfo info = w.GetCurrentLevel();
                return info != null ? info.GetLevel() : null;
            }
            catch { return null; }
        }

        private static bool HasPerk(ENT_Player p)
        {
            var perks = p.perks;
            if (perks == null) return false;
            // Non-Perk entries are skipped. One stack is enough.
            foreach (object o in perks)
            {
                Perk pk = o as Perk;
                if (pk != null && pk.id == PerkId) return true;
            }
            return false;
        }
    }
}
