/*
 * A Harmony prefix on Resource.Embedded serves WAV bytes from the files dictionary, and Wav builds
 * a minimal RIFF file. The tests check that Sounds.Make decodes 16-bit PCM by reading the header
 * and skipping padded chunks. They also check that a file with another bit depth is skipped with a
 * warning while the other files are still loaded.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Pince;
using Xunit;

public class WavTests
{
    /// <summary>
    /// Keys are full resource names, which are "Pince." followed by the file name passed to
    /// Sounds.Make.
    /// </summary>
    static readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

    static WavTests()
    {
        // Serves test files as if they were embedded in the mod.
        new Harmony("tests.wav").Patch(AccessTools.Method(typeof(Resource), "Embedded"),
            prefix: new HarmonyMethod(typeof(WavTests), nameof(Serve)));
    }

    /// <summary>
    /// Returning false skips the original method and keeps the served bytes; names not in the
    /// dictionary fall through to the original.
    /// </summary>
    static bool Serve(string name, ref byte[] __result) => !files.TryGetValue(name, out __result);

    /// <summary>
    /// The RIFF size is written as 0, and the data always holds 16-bit samples whatever bits says.
    /// For 16-bit stereo at 11025 Hz, the byte rate is 11025 × 2 × 16 / 8 = 44100 and the block
    /// align is 4.
    /// </summary>
    static byte[] Wav(short bits, short channels, int rate, byte[] extraChunk, short[] samples)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(0); w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16);
        w.Write((short)1); w.Write(channels); w.Write(rate); w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
        if (extraChunk != null)
        {
            w.Write(Encoding.ASCII.GetBytes("LIST")); w.Write(extraChunk.Length); w.Write(extraChunk);
            // RIFF chunks are padded to an even length, so the 5-byte chunk is followed by a zero
            // byte that the reader has to skip.
            if ((extraChunk.Length & 1) == 1) w.Write((byte)0);
        }
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples.Length * 2);
        foreach (var s in samples) w.Write(s);
        return ms.ToArray();
    }

    [Fact]
    public void ReadsSixteenBitPcmByItsHeaderPastAnOddChunk()
    {
        World.Load();
        // Four shorts in stereo make two frames: 16384 / 32768 = 0.5, −32768 gives −1, and 8192
        // gives 0.25.
        files["Pince.t.wav"] = Wav(16, 2, 11025, new byte[] { 1, 2, 3, 4, 5 }, new short[] { 16384, -32768, 0, 8192 });
        var sound = Sounds.Make("T", AudioManager.AudioType.Gameplay, 1f, 1f, 0f, "t.wav");
        var clip = sound.Sounds.Single();
        Assert.Equal((2, 11025, 2), (clip.channels, clip.frequency, clip.samples));
        var data = new float[4];
        clip.GetData(data, 0);
        Assert.Equal(new[] { 0.5f, -1f, 0f, 0.25f }, data);
    }

    [Fact]
    public void AnotherBitDepthIsRefusedAndThatSoundSkipped()
    {
        World.Load();
        files["Pince.b8.wav"] = Wav(8, 1, 22050, null, new short[] { 1, 2 });
        files["Pince.ok.wav"] = Wav(16, 1, 22050, null, new short[] { 1, 2 });
        var sound = Sounds.Make("Mixed", AudioManager.AudioType.Gameplay, 1f, 1f, 0f, "b8.wav", "ok.wav");
        // The 8-bit file is dropped, and the clip that remains is named from the sound name and
        // the file name.
        Assert.Equal("Mixed ok.wav", sound.Sounds.Single().name);
        Assert.Contains("[Warning: Pince] Sound b8.wav: only 16-bit PCM", World.Log);
    }
}
