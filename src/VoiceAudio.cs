/*
 * Builds and checks the single WAV layout voice messages use: a 44-byte header followed by 16 kHz,
 * mono, 16-bit PCM. CreateWave writes that header and ValidateWave accepts only that exact header,
 * so a file made here always validates. DownloadAsync checks the address, reads the body under a
 * size cap and then runs ValidateWave before returning the bytes. InputDevices and ResolveDevice
 * map WaveIn input devices to and from their product names.
 */
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Buffers.Binary;
using System.Windows;
using System.Windows.Controls;
using System.Net.Http;

namespace FenvaTra;
public static class VoiceAudio
{
    /// <summary>
    /// MaximumPcmBytes is 16000 × 2 × 60 = 1,920,000 bytes, and the header adds 44 for 1,920,044.
    /// </summary>
    public const int SampleRate = 16000, MaximumSeconds = 60, MaximumPcmBytes = SampleRate * 2 * MaximumSeconds, MaximumFileBytes = 44 + MaximumPcmBytes;
    private static readonly HttpClient Http = new();
    public static double Volume { get; set; }
    public static byte[] CreateWave(byte[] pcm)
    {
        // The minimum of SampleRate bytes is 8000 two-byte samples, which is half a second. An odd
        // length cannot hold whole 16-bit samples.
        if (pcm.Length < SampleRate || pcm.Length > MaximumPcmBytes || pcm.Length % 2 != 0) throw new InvalidDataException("Record between half a second and 60 seconds.");
        var wave = new byte[pcm.Length + 44];
        "RIFF"u8.CopyTo(wave);
        // The RIFF size counts everything after the "RIFF" tag and this size field, hence the
        // minus 8.
        BinaryPrimitives.WriteInt32LittleEndian(wave.AsSpan(4), wave.Length - 8);
        "WAVEfmt "u8.CopyTo(wave.AsSpan(8));
        // The fmt chunk has a length of 16, then PCM format 1, one channel, the sample rate, a
        // byte rate of 32000, a block align of 2 and 16 bits per sample.
        BinaryPrimitives.WriteInt32LittleEndian(wave.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(wave.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(wave.AsSpan(22), 1);
        BinaryPrimitives.WriteInt32LittleEndian(wave.AsSpan(24), SampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(wave.AsSpan(28), SampleRate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(wave.AsSpan(32), 2);
        BinaryPrimitives.WriteInt16LittleEndian(wave.AsSpan(34), 16);
        "data"u8.CopyTo(wave.AsSpan(36));
        // The data chunk length is the raw PCM size, and the PCM bytes start right after it at
        // offset 44.
        BinaryPrimitives.WriteInt32LittleEndian(wave.AsSpan(40), pcm.Length);
        pcm.CopyTo(wave, 44);
        return wave;
    }
    public static double ValidateWave(byte[] wave)
    {
        // Each field must match what CreateWave writes, so any file with extra chunks or other
        // format values is rejected.
        if (wave.Length < 44 + SampleRate || wave.Length > MaximumFileBytes || !wave.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !wave.AsSpan(8, 8).SequenceEqual("WAVEfmt "u8) || !wave.AsSpan(36, 4).SequenceEqual("data"u8) || BinaryPrimitives.ReadInt32LittleEndian(wave.AsSpan(4)) != wave.Length - 8 || BinaryPrimitives.ReadInt32LittleEndian(wave.AsSpan(16)) != 16 || BinaryPrimitives.ReadInt16LittleEndian(wave.AsSpan(20)) != 1 || BinaryPrimitives.ReadInt16LittleEndian(wave.AsSpan(22)) != 1 || BinaryPrimitives.ReadInt32LittleEndian(wave.AsSpan(24)) != SampleRate || BinaryPrimitives.ReadInt32LittleEndian(wave.AsSpan(28)) != SampleRate * 2 || BinaryPrimitives.ReadInt16LittleEndian(wave.AsSpan(32)) != 2 || BinaryPrimitives.ReadInt16LittleEndian(wave.AsSpan(34)) != 16 || BinaryPrimitives.ReadInt32LittleEndian(wave.AsSpan(40)) != wave.Length - 44 || (wave.Length - 44) % 2 != 0) throw new InvalidDataException("Unsupported or damaged voice message.");
        // Returns the duration in seconds, for example 32,000 data bytes / 32,000 bytes per second
        // = 1.0.
        return (wave.Length - 44) / (SampleRate * 2.0);
    }
    public static async Task<byte[]> DownloadAsync(string url, CancellationToken token)
    {
        // Only plain HTTPS on the default port is accepted, with no user info, one of two host
        // names, and a path under /media/ that ends in .wav.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var address) || address.Scheme != "https" || !address.IsDefaultPort || address.UserInfo.Length != 0 || address.IdnHost is not ("media-host.example" or "www.media-host.example") || !address.AbsolutePath.StartsWith("/media/", StringComparison.Ordinal) || !address.AbsolutePath.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid voice-message address.");
        // ResponseHeadersRead lets the length checks run before the whole body is buffered.
        using var response = await Http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // This rejects early when Content-Length is sent. When it is absent, the comparison is
        // false and the loop below enforces the limit.
        if (response.Content.Headers.ContentLength > MaximumFileBytes) throw new InvalidDataException("Voice message is too large.");
        await using var source = await response.Content.ReadAsStreamAsync(token);
        using var destination = new MemoryStream();
        var buffer = new byte[16384];
        int count;
        while ((count = await source.ReadAsync(buffer, token)) > 0)
        {
            // The running total also catches bodies whose declared length was missing or too
            // small.
            if (destination.Length + count > MaximumFileBytes) throw new InvalidDataException("Voice message is too large.");
            destination.Write(buffer, 0, count);
        }
        var wave = destination.ToArray(); ValidateWave(wave); return wave;
    }
    public static IReadOnlyList<string> InputDevices()
    {
        // Entry 0 is the default, so WaveIn device n appears at list index n + 1.
        var names = new List<string> { "Windows default microphone" };
        for (int number = 0; number < WaveInEvent.DeviceCount; number++) names.Add(WaveInEvent.GetCapabilities(number).ProductName);
        return names;
    }
    public static int ResolveDevice(string name)
    {
        for (int number = 0; number < WaveInEvent.DeviceCount; number++) if (WaveInEvent.GetCapabilities(number).ProductName == name) return number;
        // Returns -1 when no device has that name, including the default entry's label.
        return -1;
    }
}
