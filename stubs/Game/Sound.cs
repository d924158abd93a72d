// Stand-in for the game's Sound: Play starts a one-shot AudioSource at a position, PlayLoop fades a
// looping source in and out. What played is recorded by AudioSource.Played; nothing is heard.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Play applies only clip, pitch, volume, spatial blend and Doppler; its falloff and offscreen
/// multipliers and the reverb, falloff, offscreen and low-pass fields go unused, and PlayLoop
/// always loops Sounds[0].
/// </summary>
public class Sound
{
    public AudioClip[] Sounds;
    public AudioManager.AudioType Type;
    public float Volume = 0.5f, VolumeRandom, Pitch = 1f, PitchRandom, SpatialBlend = 1f, Doppler = 1f, ReverbMix = 1f,
        FalloffMultiplier = 1f, OffscreenVolume = 1f, OffscreenFalloff = 1f;
    public List<Collider> LowPassIgnoreColliders = new List<Collider>();
    public AudioSource Source;

    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f,
        float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        if (Sounds == null || Sounds.Length == 0) return null;
        var go = new GameObject("Sound");
        go.transform.position = position;
        var src = go.AddComponent<AudioSource>();
        src.clip = Sounds[Random.Range(0, Sounds.Length)];
        src.pitch = Pitch + Random.Range(-PitchRandom, PitchRandom);
        src.volume = (Volume + Random.Range(-VolumeRandom, VolumeRandom)) * volumeMultiplier;
        src.spatialBlend = SpatialBlend;
        src.dopplerLevel = Doppler;
        src.Play();
        Object.Destroy(go);
        return src;
    }

    public void PlayLoop(bool playing, float fadeInSpeed, float fadeOutSpeed, float pitchMultiplier, float volumeMultiplier = 1f)
    {
        if (!Source || Sounds == null || Sounds.Length == 0) return;
        Source.volume = Mathf.MoveTowards(Source.volume, playing ? Volume * volumeMultiplier : 0f,
            (playing ? fadeInSpeed : fadeOutSpeed) * Time.deltaTime);
        Source.pitch = Pitch * pitchMultiplier;
        if (playing && !Source.isPlaying)
        {
            Source.clip = Sounds[0];
            Source.loop = true;
            Source.Play();
        }
        else if (!playing && Source.isPlaying && Source.volume <= 0f)
            Source.Stop();
    }
}
