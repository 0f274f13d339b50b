/*
 * Builds the game's Sound objects from embedded WAV clips and plays them. One-shots can take a
 * temporary pitch change, and loop Sounds share another Sound's clips and are bound to a silent
 * looping AudioSource. Exceptions from the game's sound calls are caught: one-shot failures are
 * logged and loop failures are dropped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mannequin
{
    static class Snd
    {
        /// <summary>one-shot clip at a world position</summary>
        public static void Play(Sound s, Vector3 pos, float volume = 1f, float pitch = 1f)
        {
            if (s == null || s.Sounds == null || s.Sounds.Length == 0) return;
            // The pitch is scaled only for this one play and is restored in finally, even if Play
            // throws. For example, a base pitch of 0.9 with pitch 1.2 plays at 1.08 and then goes
            // back to 0.9.
            float oldPitch = s.Pitch;
            try
            {
                s.Pitch = oldPitch * pitch;
                s.Play(pos, volume);
            }
            catch (Exception e) { Plugin.Log.LogDebug($"Sound play failed: {e.Message}"); }
            finally { s.Pitch = oldPitch; }
        }

        public static Sound Make(string name, float volume, float spatial, float pitchRandom, params string[] wavs)
        {
            var clips = new List<AudioClip>();
            foreach (var w in wavs)
            {
                // Resource names follow the pattern Mannequin.<name>.wav. A clip that fails to
                // load is logged and skipped, so Sounds may end up empty, and Play then does
                // nothing.
                try { clips.Add(Wav.Load("Mannequin." + w + ".wav", name + " " + w)); }
                catch (Exception e) { Plugin.Log.LogWarning($"Sound {w}: {e.Message}"); }
            }
            return new Sound
            {
                Sounds = clips.ToArray(),
                Type = AudioManager.AudioType.InGameSound,
                Volume = volume, VolumeRandom = 0.05f,
                Pitch = 1f, PitchRandom = pitchRandom,
                SpatialBlend = spatial, Doppler = 0f, ReverbMix = 1f,
                FalloffMultiplier = 1f, OffscreenVolume = 1f, OffscreenFalloff = 1f,
                LowPassIgnoreColliders = new List<Collider>()
            };
        }

        /// <summary>looping-capable copy of a Sound wrapping an existing AudioSource</summary>
        public static Sound Loop(Sound from, AudioSource src, float volume)
        {
            if (from == null || src == null) return null;
            // Reuses the source Sound's clip array and plays through the given AudioSource, with
            // no random volume or pitch.
            return new Sound
            {
                Sounds = from.Sounds, Type = AudioManager.AudioType.InGameSound,
                Volume = volume, VolumeRandom = 0f, Pitch = 1f, PitchRandom = 0f,
                SpatialBlend = 1f, Doppler = 0f, ReverbMix = 1f,
                FalloffMultiplier = 1f, OffscreenVolume = 1f, OffscreenFalloff = 1f,
                LowPassIgnoreColliders = new List<Collider>(), Source = src
            };
        }

        /// <summary>silent looping 3D source parented to a part</summary>
        public static AudioSource Source(Transform parent, string name, float minD, float maxD)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var src = go.AddComponent<AudioSource>();
            // The source starts at volume 0 and does not play by itself, so it stays silent until
            // something plays and raises it.
            src.playOnAwake = false;
            src.loop = true;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = minD;
            src.maxDistance = maxD;
            src.dopplerLevel = 0f;
            src.volume = 0f;
            return src;
        }

        public static void Route(AudioSource src)
        {
            // Does nothing when there is no AudioManager, so the source keeps its default output.
            if (src && AudioManager.instance) src.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        }

        public static void PlayLoop(Sound s, bool on, float fadeIn, float fadeOut, float pitch = 1f, float vol = 1f)
        {
            if (s == null || s.Source == null) return;
            try { s.PlayLoop(on, fadeIn, fadeOut, pitch, vol); }
            catch (Exception) { }
        }
    }
}
