using System.Runtime.InteropServices;

namespace Wheel.UI;

// One mechanical click per wheel slice, synthesized in memory as a 16-bit mono WAV and
// played through winmm. Any playback failure is swallowed: a muted spin is still a spin.
public static class Sounds
{
    private const int Rate = 44100;
    private static double _volume = 0.9;
    public static double Volume
    {
        get => _volume;
        set
        {
            double next = Math.Clamp(value, 0, 1);
            // Changes smaller than a thousandth are ignored so that small slider movements do not
            // empty the cache.
            if (Math.Abs(next - _volume) < 1e-3) return;
            _volume = next;
            Cache.Clear(); // banked clinks encode the old level
        }
    }

    public static void Clink(int slice)
    {
        if (_volume <= 0) return;
        try
        {
            // Wraps any slice index, including negative ones, into 0..7; for example, slice -1
            // maps to 7 and slice 9 maps to 1.
            int s = ((slice % Steps.Length) + Steps.Length) % Steps.Length;
            if (!Cache.TryGetValue(s, out byte[]? clip))
            {
                var made = MakeClink(1320 * Steps[s], 0.5, volume: _volume);
                // SND_ASYNC reads the clip after PlaySound returns, so it lives on the pinned heap,
                // where the collector never moves it.
                Cache[s] = clip = GC.AllocateUninitializedArray<byte>(made.Length, pinned: true);
                made.CopyTo(clip, 0);
            }
            // SND_MEMORY makes the byte array the WAV itself, and SND_NODEFAULT prevents the
            // system default sound from playing if the clip fails.
            PlaySound(clip, IntPtr.Zero, SND_ASYNC | SND_NODEFAULT | SND_MEMORY);
            // A new sound stops the one before it; the one playing is held even once a volume
            // change has emptied the cache.
            _playing = clip;
        }
        catch (Exception) { } // the spin itself matters; the sound is garnish
    }

    // Four inharmonic partials, each with its own decay, a soft attack and a short burst of
    // noise for the strike; normalized to the peak and scaled by the (curved) volume.
    public static byte[] MakeClink(double baseFrequency, double seconds = 0.5, double volume = 0.9)
    {
        (double Ratio, double Amp, double Decay)[] partials =
        [
            (1, 1, 0.18), (2.32, 0.55, 0.09), (4.25, 0.3, 0.05), (6.63, 0.14, 0.028),
        ];
        int count = (int)(Rate * seconds);
        var samples = new double[count];
        // The fixed seed makes every clip carry the same strike noise, so clips rebuilt after a
        // volume change sound identical.
        var noise = new Random(7);
        double peak = 0;
        for (int i = 0; i < count; i++)
        {
            double t = i / (double)Rate;
            double v = 0;
            foreach (var (ratio, amp, decay) in partials)
                v += amp * Math.Sin(2 * Math.PI * baseFrequency * ratio * t) * Math.Exp(-t / decay);
            // A 0.6 ms attack ramp keeps the first samples from clicking against silence.
            v *= 1 - Math.Exp(-t / 0.0006);
            v += (noise.NextDouble() * 2 - 1) * 0.25 * Math.Exp(-t / 0.0012);
            samples[i] = v;
            peak = Math.Max(peak, Math.Abs(v));
        }

        volume = Math.Clamp(volume, 0, 1);
        // Below 0.9 the level follows a square curve; 0.45 becomes 0.225. At 0.9 and above it is
        // linear, so both pieces meet at 0.9.
        if (volume < 0.9) volume = volume * volume / 0.9;

        int dataBytes = count * 2;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8);
        w.Write(36 + dataBytes);
        w.Write("WAVE"u8);
        w.Write("fmt "u8);
        w.Write(16);
        w.Write((short)1); // PCM
        w.Write((short)1); // mono
        w.Write(Rate);
        // Byte rate is Rate times 2 bytes per mono 16-bit sample; block align is 2.
        w.Write(Rate * 2);
        w.Write((short)2);
        w.Write((short)16);
        w.Write("data"u8);
        w.Write(dataBytes);
        foreach (double s in samples)
            w.Write((short)Math.Round(s / peak * volume * 32767));
        w.Flush();
        return ms.ToArray();
    }

    [DllImport("winmm.dll", SetLastError = true)]
    private static extern bool PlaySound(byte[] sound, IntPtr module, uint flags);
    private const uint SND_ASYNC = 0x0001, SND_NODEFAULT = 0x0002, SND_MEMORY = 0x0004;

    private static readonly double[] Steps = [1, 9 / 8.0, 5 / 4.0, 3 / 2.0, 5 / 3.0, 2, 9 / 4.0, 5 / 2.0];
    private static readonly Dictionary<int, byte[]> Cache = [];
    private static byte[]? _playing;
}
