/*
 * Helpers for audio and cleanup. Sounds.Make builds game Sound objects from embedded WAV files
 * that Wav.Load decodes into AudioClips, and Sounds.Play plays one with a pitch factor that lasts
 * only for that call. Util.DestroyLater uses the plugin's component to run a coroutine that
 * destroys an object after a delay, through Photon in multiplayer.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Pince;

internal static class Sounds
{
    public static Sound Music, Beep, Drop, Lift, Grab, Miss, Win, PowerDown, PowerUp, Zap, Death, DeathSpark, Stun, StunOutro;

    /// <summary>Plays a sound at a position with a temporary pitch factor, restoring the base pitch afterwards</summary>
    public static void Play(Sound s, Vector3 pos, float volume = 1f, float pitch = 1f)
    {
        // A Sound with no clips is skipped silently. This happens when every WAV failed to load in
        // Make.
        if (s == null || s.Sounds == null || s.Sounds.Length == 0)
        {
            return;
        }
        // The base pitch is restored in finally, so a throwing Play call does not leave the scaled
        // pitch behind. Example: base 1.0 with factor 1.2 plays at 1.2 and then goes back to 1.0.
        float basePitch = s.Pitch;
        try
        {
            s.Pitch = basePitch * pitch;
            s.Play(pos, volume, 1f, 1f, 1f);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogDebug("Sound play failed: " + e.Message);
        }
        finally
        {
            s.Pitch = basePitch;
        }
    }
    /// <summary>
    /// Each WAV that fails to load is logged and left out, so the Sound can end up with fewer
    /// clips, or none.
    /// </summary>
    internal static Sound Make(string name, AudioManager.AudioType type, float volume, float spatial, float pitchRandom,
        params string[] wavs)
    {
        var clips = new List<AudioClip>();
        foreach (var w in wavs)
        {
            try
            {
                // Manifest resource names are built by putting "Pince." in front of the file name.
                // The clip name joins the sound name and the file name.
                clips.Add(Wav.Load("Pince." + w, name + " " + w));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Sound {w}: {e.Message}");
            }
        }
        return new Sound
        {
            Sounds = clips.ToArray(),
            Type = type,
            Volume = volume,
            VolumeRandom = 0.05f,
            Pitch = 1f,
            PitchRandom = pitchRandom,
            SpatialBlend = spatial,
            Doppler = 0f,
            ReverbMix = 1f,
            FalloffMultiplier = 1f,
            OffscreenVolume = 1f,
            OffscreenFalloff = 1f,
            LowPassIgnoreColliders = new List<Collider>(),
        };
    }
}

internal static class Wav
{
    public static AudioClip Load(string resource, string clipName)
    {
        var data = Resource.Embedded(resource);
        // Reads the channel count, sample rate and bits per sample from the fixed offsets of the
        // standard RIFF/WAVE fmt header.
        int channels = System.BitConverter.ToInt16(data, 22);
        int sampleRate = System.BitConverter.ToInt32(data, 24);
        if (System.BitConverter.ToInt16(data, 34) != 16)
        {
            throw new System.Exception("only 16-bit PCM");
        }

        // Find the data chunk
        var pos = 12;
        var dataStart = -1;
        var dataLen = 0;
        while (pos + 8 <= data.Length)
        {
            var id = System.Text.Encoding.ASCII.GetString(data, pos, 4);
            int len = System.BitConverter.ToInt32(data, pos + 4);
            if (id == "data")
            {
                dataStart = pos + 8;
                dataLen = len;
                break;
            }
            // Each chunk is skipped as 8 header bytes plus its length, plus one pad byte when the
            // length is odd, because RIFF chunks are aligned to even offsets.
            pos += 8 + len + (len & 1);
        }
        if (dataStart < 0)
        {
            throw new System.Exception("no data chunk");
        }

        // Each sample is two bytes, and channels are interleaved.
        int samples = dataLen / 2;
        var floats = new float[samples];
        for (var i = 0; i < samples; i++)
        {
            // Dividing by 32768 maps the signed 16-bit range to -1 up to just below 1. For
            // example, -32768 becomes -1 and 16384 becomes 0.5.
            floats[i] = System.BitConverter.ToInt16(data, dataStart + i * 2) / 32768f;
        }

        // The length is given in frames per channel, so 88200 interleaved stereo values make a
        // 44100-frame clip.
        var clip = AudioClip.Create(clipName, samples / channels, channels, sampleRate, false);
        clip.SetData(floats, 0);
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return clip;
    }
}

internal static class Util
{
    /// <summary>Destroy an object after a delay, over the network in multiplayer</summary>
    public static void DestroyLater(GameObject go, float delay)
    {
        // Does nothing when there is no plugin component to run the coroutine, or when the object
        // is already destroyed.
        if (Plugin.Instance && go)
        {
            Plugin.Instance.StartCoroutine(Run(go, delay));
        }
    }

    private static IEnumerator Run(GameObject go, float delay)
    {
        yield return new WaitForSeconds(delay);
        // The object may have been destroyed during the wait, in which case there is nothing left
        // to do.
        if (!go)
        {
            yield break;
        }

        // In multiplayer the destroy goes through PhotonNetwork so it applies over the network;
        // otherwise a local Object.Destroy is used.
        if (SemiFunc.IsMultiplayer())
        {
            PhotonNetwork.Destroy(go);
        }
        else
        {
            Object.Destroy(go);
        }
    }
}
