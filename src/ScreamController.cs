/*
 * Plays a looping scream while the player is alive and holds the brokenshoes_shutup perk, and
 * stops it otherwise. Update runs the whole flow each frame. It first starts the LoadClip
 * coroutine, which extracts the embedded mp3 to a cache folder and reads it back through
 * UnityWebRequest. It then creates one AudioSource and keeps its volume and pause state in step
 * with the config and the game's pause flag. The _loading and _failed flags allow at most one load
 * at a time and no retry after a failure.
 */
using System.Collections;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace ObbeVio
{
    // Loops a quiet scream while the "Shh" binding is held. Its own AudioSource is routed to the same
    // sound mixer group the game uses, so any mixer effects defined against that group still apply to it.
    internal sealed class ScreamController : MonoBehaviour
    {
        internal const string PerkId = "brokenshoes_shutup";
        private const string ResourceName = "scream.mp3";

        private AudioSource _src;
        private AudioClip _clip;
        private bool _loading;
        private bool _failed;
        private bool _pausedByUs;

        private void Update()
        {
            ENT_Player p = null;
            try { p = ENT_Player.GetPlayer(); } catch { }
            bool active = p != null && !p.dead && HasPerk(p, PerkId);

            if (!active)
            {
                StopScream();
                return;
            }

            if (_clip == null)
            {
                // While the load runs, Update returns early every frame. After a failure the
                // scream stays silent for the rest of this component's life.
                if (!_loading && !_failed) StartCoroutine(LoadClip());
                return;
            }

            // The source is created only after the clip exists, because EnsureSource assigns the
            // clip only when it creates the source.
            EnsureSource();
            // The volume is read every frame so config edits apply live, and clamping turns 1.5
            // into 1 and -0.2 into 0.
            _src.volume = Mathf.Clamp01(ScreamConfig.Volume.Value);

            CL_GameManager gm = CL_GameManager.gMan;
            bool paused = ScreamConfig.PauseWithGame.Value && gm != null && gm.isPaused;
            if (paused)
            {
                // _pausedByUs marks that this code did the pausing, so when the game unpauses, the
                // scream resumes from the same point instead of restarting.
                if (_src.isPlaying) { _src.Pause(); _pausedByUs = true; }
            }
            else
            {
                // Only a source paused here is unpaused. Any other stopped source starts again
                // from the beginning of the clip.
                if (_pausedByUs) { _src.UnPause(); _pausedByUs = false; }
                else if (!_src.isPlaying) _src.Play();
            }
        }

        private void StopScream()
        {
            // A paused source reports isPlaying as false, so _pausedByUs is checked too. Clearing
            // the flag makes the next activation call Play rather than UnPause.
            if (_src != null && (_src.isPlaying || _pausedByUs)) _src.Stop();
            _pausedByUs = false;
        }

        private void EnsureSource()
        {
            if (_src != null) return;
            _src = gameObject.AddComponent<AudioSource>();
            _src.clip = _clip;
            _src.loop = true;
            _src.playOnAwake = false;
            // Plain 2D sound, not positioned in the world.
            _src.spatialBlend = 0f;
            _src.bypassReverbZones = true;
            _src.priority = 0;
            _src.outputAudioMixerGroup = FindSoundGroup();
        }

        // Find the mixer group the game uses for sound effects so the scream shares the same effects.
        internal static AudioMixerGroup FindSoundGroup()
        {
            try
            {
                AudioSource[] sources = UnityEngine.Object.FindObjectsOfType<AudioSource>();
                AudioMixerGroup fallback = null;
                foreach (AudioSource s in sources)
                {
                    AudioMixerGroup g = s.outputAudioMixerGroup;
                    if (g == null) continue;
                    string name = g.name.ToLowerInvariant();
                    // Music and ambience groups are skipped, and the first group named with sfx,
                    // sound or effect wins. Failing that, the first other group found is used, or
                    // null if there is none, which leaves the source on Unity's default output.
                    if (name.Contains("music") || name.Contains("ambien")) continue;
                    if (name.Contains("sfx") || name.Contains("sound") || name.Contains("effect")) return g;
                    if (fallback == null) fallback = g;
                }
                return fallback;
            }
            catch { return null; }
        }

        private IEnumerator LoadClip()
        {
            _loading = true;
            string path = null;
            try { path = ExtractResource(); }
            catch (System.Exception e)
            {
                AwfulBindingsPlugin.Log.LogError("Could not extract scream audio: " + e.Message);
            }
            // A missing resource or an extraction error ends the coroutine and marks the load as
            // failed, so Update never starts it again.
            if (path == null) { _failed = true; _loading = false; yield break; }

            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(path).AbsoluteUri, AudioType.MPEG))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    AwfulBindingsPlugin.Log.LogError("Could not load scream audio: " + req.error);
                    _failed = true;
                }
                else
                {
                    _clip = DownloadHandlerAudioClip.GetContent(req);
                    _clip.name = "shutup_scream";
                    UnityEngine.Object.DontDestroyOnLoad(_clip);
                    AwfulBindingsPlugin.Log.LogInfo("Scream loaded (" + _clip.length.ToString("0.0") + "s)");
                }
            }
            _loading = false;
        }

        // Pull the embedded mp3 out of the DLL onto disk once (skipped if already there) so Unity can open it.
        private static string ExtractResource()
        {
            string dir = Path.Combine(Application.temporaryCachePath, "ObbeVio");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, ResourceName);

            using (Stream src = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            {
                if (src == null)
                {
                    AwfulBindingsPlugin.Log.LogError("Embedded audio not found: " + ResourceName);
                    return null;
                }
                // The file is rewritten when it is missing or its size differs from the embedded
                // resource. A file of equal size is reused as it is.
                if (!File.Exists(path) || new FileInfo(path).Length != src.Length)
                {
                    using (FileStream dst = File.Create(path)) src.CopyTo(dst);
                }
            }
            return path;
        }

        private static bool HasPerk(ENT_Player p, string id)
        {
            // Perks are walked as a plain IEnumerable and cast with as, so null or non-Perk
            // entries are skipped. The first matching id returns true.
            System.Collections.IEnumerable perks = p.perks;
            if (perks == null) return false;
            foreach (object o in perks)
            {
                Perk perk = o as Perk;
                if (perk != null && perk.id == id) return true;
            }
            return false;
        }
    }
}
