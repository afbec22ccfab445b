/*
 * Plays a clip at a point or attached to a transform, and returns the AudioSource that plays it.
 * It first builds a Sound for the game's AudioManager and scales its falloff so the requested
 * range maps onto the game's default range. If no AudioManager exists, Sound.Play returns null, or
 * it throws, the same clip goes to a plain 3D AudioSource on a new GameObject that destroys itself
 * once the clip has ended. Stop ends either kind by destroying the source's GameObject.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CowMod;

/// <summary>
/// Positional sounds for mod-spawned objects. Prefers the game's own 3D sound pipeline
/// (AudioManager's Sound.Play) so sounds get the game's distance attenuation. Falls back to a
/// plain 3D AudioSource if the game's pipeline isn't available or fails.
/// </summary>
internal static class ModAudio
{
    /// <summary>
    /// Cached default hearing range; -1 means not yet found. Only a positive value is stored, so a
    /// lookup made before AudioManager is ready is retried on the next call.
    /// </summary>
    private static float _defaultRange = -1f;

    /// <summary>
    /// Reads maxDistance from the AudioSource on the game's default audio prefab. It returns 30
    /// without caching when there is no manager, no prefab, or a range of 1 m or less.
    /// </summary>
    private static float DefaultRange()
    {
        if (_defaultRange > 0f) return _defaultRange;
        AudioManager am = AudioManager.instance;
        AudioSource prefab = am != null && am.AudioDefault != null ? am.AudioDefault.GetComponent<AudioSource>() : null;
        if (prefab != null && prefab.maxDistance > 1f) _defaultRange = prefab.maxDistance;
        return _defaultRange > 0f ? _defaultRange : 30f;
    }

    /// <summary>
    /// Returns null for a null clip. When follow is given, its current position replaces the
    /// position argument.
    /// </summary>
    internal static AudioSource Play(AudioClip clip, Transform follow, Vector3 position,
        float volume, float range, float pitch = 1f)
    {
        if (clip == null) return null;
        if (follow != null) position = follow.position;

        AudioManager am = AudioManager.instance;
        if (am != null)
        {
            try
            {
                // FalloffMultiplier is the requested range over the default range, so 40 against a
                // default of 30 gives about 1.33; the 0.05 floor stops a tiny range from shrinking
                // it toward zero.
                Sound s = new Sound
                {
                    Sounds = new[] { clip },
                    Type = AudioManager.AudioType.Default,
                    Volume = volume,
                    VolumeRandom = 0f,
                    Pitch = pitch,
                    PitchRandom = 0f,
                    SpatialBlend = 1f,
                    Doppler = 0f,
                    ReverbMix = 1f,
                    FalloffMultiplier = Mathf.Max(0.05f, range / DefaultRange()),
                    OffscreenVolume = 1f,
                    OffscreenFalloff = 1f,
                    LowPassIgnoreColliders = new List<Collider>()
                };
                // A null result from the game's call drops through to the fallback, just as an
                // exception does.
                AudioSource src = follow != null ? s.Play(follow, 1f, 1f, 1f, 1f) : s.Play(position, 1f, 1f, 1f, 1f);
                if (src != null) return src;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[ModAudio] game Sound.Play failed, using fallback: " + e.Message);
            }
        }
        return Fallback(clip, follow, position, volume, range, pitch);
    }

    /// <summary>A 3D AudioSource (logarithmic falloff with a small minimum distance, reverb mix,
    /// routed to the game's default sound mixer group) on a short-lived GameObject.</summary>
    private static AudioSource Fallback(AudioClip clip, Transform follow, Vector3 position,
        float volume, float range, float pitch)
    {
        GameObject go = new GameObject("ModSound_" + clip.name);
        go.transform.position = position;
        if (follow != null) go.transform.SetParent(follow, true);
        AudioSource s = go.AddComponent<AudioSource>();
        s.clip = clip;
        s.volume = volume;
        s.pitch = pitch;
        s.spatialBlend = 1f;
        s.dopplerLevel = 0f;
        s.reverbZoneMix = 1f;
        s.rolloffMode = AudioRolloffMode.Logarithmic;
        // The minimum distance is 8% of the range but never under 1 m, so a range of 40 gives 3.2
        // m and a range of 5 gives 1 m.
        s.minDistance = Mathf.Max(1f, range * 0.08f);
        s.maxDistance = range;

        AudioManager am = AudioManager.instance;
        if (am != null)
        {
            AudioSource prefab = am.AudioDefault != null ? am.AudioDefault.GetComponent<AudioSource>() : null;
            // The prefab's mixer group is used when it has one, otherwise the master sound group;
            // with no AudioManager the source keeps Unity's default output.
            s.outputAudioMixerGroup = prefab != null && prefab.outputAudioMixerGroup != null
                ? prefab.outputAudioMixerGroup : am.SoundMasterGroup;
        }

        s.Play();
        // The lifetime is the clip length over the pitch plus half a second, so a 2 s clip at
        // pitch 0.5 lives 4.5 s; pitches under 0.1 count as 0.1.
        Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.5f);
        return s;
    }

    /// <summary>
    /// Destroys the whole GameObject carrying the source, not just the component, so it should only
    /// get sources returned by Play.
    /// </summary>
    internal static void Stop(AudioSource source)
    {
        if (source == null) return;
        source.Stop();
        Object.Destroy(source.gameObject);
    }
}
