/*
 * Plays a one-shot 3D clip at a world position. PlayEchoReverb first tries the game's Sound
 * playback, with its falloff scaled to the requested range. If that fails, it uses a
 * self-destroying AudioSource. It then layers echo and reverb filters, tuned by WilsonPlugin's
 * audio config entries, onto whichever source came back. DefaultRange lazily reads the game's
 * default source distance so that metres can be turned into a falloff multiplier.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace WilsonMod;

/// <summary>
/// Plays a sound through R.E.P.O.'s own <c>Sound</c> playback (falling back to a plain
/// AudioSource), then adds an optional AudioEchoFilter and AudioReverbFilter on top.
/// </summary>
internal static class ModAudio
{
    /// <summary>Cached max distance of the game's default audio source (30 m if unknown),
    /// used to derive FalloffMultiplier for a target range.</summary>
    private static float _defaultRange = -1f;
    private static float DefaultRange()
    {
        // Only a usable distance above 1 m is cached. Until one is found, 30 is returned without
        // caching, so a later call can still pick up the real value once AudioManager exists.
        if (_defaultRange > 0f) return _defaultRange;
        var am = AudioManager.instance;
        var src = am != null && am.AudioDefault != null ? am.AudioDefault.GetComponent<AudioSource>() : null;
        if (src != null && src.maxDistance > 1f) _defaultRange = src.maxDistance;
        return _defaultRange > 0f ? _defaultRange : 30f;
    }

    /// <summary>
    /// Plays a 3D sound at <paramref name="position"/> with its own volume and effective
    /// hearing range (metres), with optional echo and reverb filters.
    /// Returns the AudioSource used (null if the clip is null).
    /// </summary>
    internal static AudioSource PlayEchoReverb(AudioClip clip, Vector3 position, float volume, float range, float pitch = 1f)
    {
        if (clip == null) return null;

        AudioSource source = PlayViaGameSound(clip, position, volume, range, pitch);
        // A null from the game path, whether there is no AudioManager or Play threw, switches to
        // the plain AudioSource.
        if (source == null) source = Fallback(clip, position, volume, range, pitch);
        if (source != null)
        {
            try
            {
                source.reverbZoneMix = Mathf.Clamp(WilsonPlugin.ReverbMix.Value, 0f, 1.1f);
                source.spatialBlend = 1f; // explicitly 3D

                // A wet mix at or below 0.01 adds no echo. An echo filter already on the source
                // object is reused and retuned rather than duplicated.
                if (WilsonPlugin.EchoWetMix.Value > 0.01f)
                {
                    var echo = source.gameObject.GetComponent<AudioEchoFilter>() ?? source.gameObject.AddComponent<AudioEchoFilter>();
                    // Delay, decay and wet mix are clamped to 10..5000 ms, 0.05..0.9 and 0..1
                    // whatever the config holds; the dry signal stays at full level.
                    echo.delay = Mathf.Clamp(WilsonPlugin.EchoDelayMs.Value, 10f, 5000f);
                    echo.decayRatio = Mathf.Clamp(WilsonPlugin.EchoDecay.Value, 0.05f, 0.9f);
                    echo.dryMix = 1f;
                    echo.wetMix = Mathf.Clamp01(WilsonPlugin.EchoWetMix.Value);
                }

                if (WilsonPlugin.ExtraReverbFilter.Value)
                {
                    var reverb = source.gameObject.GetComponent<AudioReverbFilter>() ?? source.gameObject.AddComponent<AudioReverbFilter>();
                    reverb.reverbPreset = AudioReverbPreset.Hallway;
                    reverb.decayTime = 2.4f;
                    reverb.reverbLevel = 450f;
                    reverb.dryLevel = 0f;
                }
            }
            catch (Exception e)
            {
                // Filter failures are only logged, so the sound keeps playing and the source is
                // still returned.
                WilsonPlugin.Log.LogWarning($"[ModAudio] Could not attach echo/reverb filters: {e.Message}");
            }
        }

        return source;
    }

    private static AudioSource PlayViaGameSound(AudioClip clip, Vector3 position, float volume, float range, float pitch)
    {
        var am = AudioManager.instance;
        if (am == null) return null;

        try
        {
            // Random volume and pitch are zeroed so every play sounds the same. FalloffMultiplier
            // is the range divided by the default distance, floored at 0.1: a 65 m range with a 30
            // m default gives about 2.17.
            var sound = new Sound
            {
                Sounds = new AudioClip[] { clip },
                Type = AudioManager.AudioType.Sounds,
                Volume = volume,
                VolumeRandom = 0f,
                Pitch = pitch,
                PitchRandom = 0f,

                // Fully 3D, no Doppler, with the configured reverb send.
                SpatialBlend = 1f,
                Doppler = 0f,
                ReverbMix = Mathf.Clamp(WilsonPlugin.ReverbMix.Value, 0f, 1.1f),

                // Stretch the distance falloff to the target range.
                FalloffMultiplier = Mathf.Max(0.1f, range / DefaultRange()),

                OffscreenVolume = 1f,
                OffscreenFalloff = 1f,
                LowPassIgnoreColliders = new List<Collider>(),
            };

            return sound.Play(position, 1f, 1f, 1f, 1f);
        }
        catch (Exception e)
        {
            // Any exception from building or playing the Sound returns null, so the caller falls
            // back to a plain AudioSource.
            WilsonPlugin.Log.LogWarning($"[ModAudio] Sound.Play failed, using fallback: {e.Message}");
            return null;
        }
    }

    private static AudioSource Fallback(AudioClip clip, Vector3 position, float volume, float range, float pitch)
    {
        var go = new GameObject("WilsonSound_" + clip.name);
        go.transform.position = position;
        AudioSource src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.volume = volume;
        src.pitch = pitch;
        src.spatialBlend = 1f;
        src.dopplerLevel = 0f;
        src.reverbZoneMix = Mathf.Clamp(WilsonPlugin.ReverbMix.Value, 0f, 1.1f);
        src.rolloffMode = AudioRolloffMode.Logarithmic;
        // minDistance is 8% of the range but at least 1.5 m: 65 m gives 5.2 m, and 10 m gives 1.5
        // m.
        src.minDistance = Mathf.Max(1.5f, range * 0.08f);
        src.maxDistance = range;
        var am = AudioManager.instance;
        if (am != null)
        {
            var defSrc = am.AudioDefault != null ? am.AudioDefault.GetComponent<AudioSource>() : null;
            // Output goes through the default source's mixer group when it has one, otherwise the
            // game's sound master group. Without an AudioManager, no group is set.
            src.outputAudioMixerGroup = defSrc != null && defSrc.outputAudioMixerGroup != null ? defSrc.outputAudioMixerGroup : am.SoundMasterGroup;
        }
        src.Play();
        // Lifetime is the clip length at the given pitch plus 1.5 s: a 3 s clip at pitch 0.5 lives
        // 7.5 s. The 0.1 floor keeps a zero or negative pitch from breaking the division.
        UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 1.5f);
        return src;
    }
}
