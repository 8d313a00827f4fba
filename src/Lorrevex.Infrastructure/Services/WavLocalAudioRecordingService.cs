/*
 * Records audio chunks into a PCM WAV file in the recordings directory. StartAsync closes any open
 * recording, creates a new file and writes a 44-byte header with zero data length. WriteAsync
 * appends raw chunk bytes and counts them. StopAsync, or the next StartAsync, seeks back and
 * rewrites the header with the final length and format. All state, including the stream, is
 * guarded by one lock, so appends and the header rewrite do not interleave.
 */
using System.Globalization;
using System.Text;
using Lorrevex.Application.Abstractions;
using Lorrevex.Domain.Models;
using Lorrevex.Infrastructure.Configuration;

namespace Lorrevex.Infrastructure.Services;

internal sealed class WavLocalAudioRecordingService : ILocalAudioRecordingService
{
    private const short PcmAudioFormat = 1;
    private const int HeaderLength = 44;

    private readonly LorrevexEnvironmentOptions _options;
    private readonly object _gate = new();
    private FileStream? _stream;
    private string? _currentFilePath;
    private long _bytesWritten;
    private int _sampleRateHz;
    private short _channelCount;
    private short _bitsPerSample;

    public WavLocalAudioRecordingService(LorrevexEnvironmentOptions options)
    {
        _options = options;
    }

    public string? CurrentFilePath
    {
        get
        {
            lock (_gate)
            {
                return _currentFilePath;
            }
        }
    }

    public long BytesWritten
    {
        get
        {
            lock (_gate)
            {
                return _bytesWritten;
            }
        }
    }

    public ValueTask StartAsync(
        string meetingSessionId,
        string title,
        SessionRuntimeConfig runtimeConfig,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(meetingSessionId);
        ArgumentNullException.ThrowIfNull(runtimeConfig);
        cancellationToken.ThrowIfCancellationRequested();

        lock (_gate)
        {
            CloseCurrentRecording();
            Directory.CreateDirectory(_options.RecordingsDirectoryPath);

            // Defaults for the header written now; the first non-empty chunk replaces them with
            // its own format.
            _sampleRateHz = 16000;
            _channelCount = 1;
            _bitsPerSample = 16;
            _bytesWritten = 0;
            _currentFilePath = Path.Combine(
                _options.RecordingsDirectoryPath,
                BuildFileName(meetingSessionId, title));

            // CreateNew throws if a file with this name exists instead of overwriting it.
            // FileShare.Read lets others read the file while it is being written.
            _stream = new FileStream(
                _currentFilePath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.Read,
                bufferSize: 64 * 1024);

            // The placeholder header reserves the first 44 bytes so audio data follows it; the
            // lengths are filled in on close.
            WriteHeader(
                _stream,
                _sampleRateHz,
                _channelCount,
                _bitsPerSample,
                dataLength: 0);
        }

        return ValueTask.CompletedTask;
    }

    public ValueTask WriteAsync(AudioChunk chunk, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(chunk);
        cancellationToken.ThrowIfCancellationRequested();

        if (chunk.Payload.Length == 0)
        {
            return ValueTask.CompletedTask;
        }

        lock (_gate)
        {
            if (_stream is null)
            {
                return ValueTask.CompletedTask;
            }

            // The format is taken from the first chunk only, and later chunks are appended as raw
            // bytes. The checked casts throw OverflowException for counts above short.MaxValue.
            if (_bytesWritten == 0)
            {
                _sampleRateHz = chunk.SampleRateHz;
                _channelCount = checked((short)chunk.ChannelCount);
                _bitsPerSample = checked((short)chunk.BitsPerSample);
            }

            _stream.Write(chunk.Payload, 0, chunk.Payload.Length);
            _bytesWritten += chunk.Payload.Length;
        }

        return ValueTask.CompletedTask;
    }

    public ValueTask StopAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        lock (_gate)
        {
            CloseCurrentRecording();
        }

        return ValueTask.CompletedTask;
    }

    private void CloseCurrentRecording()
    {
        if (_stream is null)
        {
            return;
        }

        var stream = _stream;
        // Cleared before the rewrite, so if that throws, the stream is still disposed and no later
        // call uses it.
        _stream = null;

        try
        {
            stream.Seek(0, SeekOrigin.Begin);
            // At 16000 Hz mono 16-bit, 10 s is 320000 data bytes, which gives a RIFF size of
            // 320036.
            WriteHeader(stream, _sampleRateHz, _channelCount, _bitsPerSample, _bytesWritten);
            stream.Flush(flushToDisk: true);
        }
        finally
        {
            stream.Dispose();
        }
    }

    private static string BuildFileName(string meetingSessionId, string title)
    {
        var timestamp = DateTimeOffset.UtcNow.ToString(
            "yyyyMMdd-HHmmss",
            CultureInfo.InvariantCulture);
        var safeTitle = SanitizeFileName(title);

        // Long titles are cut to 48 characters, then separators left at the cut are trimmed.
        if (safeTitle.Length > 48)
        {
            safeTitle = safeTitle[..48].TrimEnd('-', '_', ' ');
        }

        // A title of Design/Review gives timestamp-Design-Review-sessionId.wav, with the timestamp
        // in UTC.
        return $"{timestamp}-{safeTitle}-{meetingSessionId}.wav";
    }

    private static string SanitizeFileName(string title)
    {
        var invalidCharacters = Path.GetInvalidFileNameChars();
        var result = new StringBuilder(title.Length);

        // Characters invalid in file names on the current platform become '-'; that set is larger
        // on Windows than on Unix.
        foreach (var character in title.Trim())
        {
            result.Append(
                invalidCharacters.Contains(character)
                    ? '-'
                    : character);
        }

        var cleaned = result.ToString().Trim('-', '_', ' ');

        // A title that is empty or made only of separators and invalid characters falls back to
        // meeting.
        return string.IsNullOrWhiteSpace(cleaned)
            ? "meeting"
            : cleaned;
    }

    private static void WriteHeader(
        Stream stream,
        int sampleRateHz,
        short channelCount,
        short bitsPerSample,
        long dataLength)
    {
        // The RIFF and data size fields are 32-bit unsigned; the checked casts below also throw
        // when 36 + dataLength does not fit.
        if (dataLength > uint.MaxValue)
        {
            throw new InvalidOperationException(
                "WAV recording exceeded the maximum supported file size.");
        }

        // For the defaults: 16000 * 1 * 16 / 8 = 32000 bytes per second, and block align is 1 * 16
        // / 8 = 2 bytes per frame.
        var bytesPerSecond = sampleRateHz * channelCount * bitsPerSample / 8;
        var blockAlign = checked((short)(channelCount * bitsPerSample / 8));

        // BinaryWriter writes little-endian as RIFF requires; leaveOpen keeps the file stream
        // usable after the writer is disposed.
        using var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true);

        // The u8 literals use the span overload, which writes the four raw bytes without the
        // length prefix the string overload would add.
        writer.Write("RIFF"u8);
        writer.Write(checked((uint)(36 + dataLength)));
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        writer.Write(16U);
        writer.Write(PcmAudioFormat);
        writer.Write(channelCount);
        writer.Write(sampleRateHz);
        writer.Write(bytesPerSecond);
        writer.Write(blockAlign);
        writer.Write(bitsPerSample);
        writer.Write("data"u8);
        writer.Write(checked((uint)dataLength));
    }
}
