/*
 * Turns one or two WASAPI captures into a single stream of fixed-size 16-bit chunks. Each capture
 * feeds a CaptureSource, whose device callback fills a buffer that is converted to mono float at
 * 16 kHz on read. A background loop started by StartAsync drains both sources every 250 ms, sums
 * them, and raises the level and chunk events. _gate guards the two sources and the published
 * state, and the old sources must be torn down before new ones are built, which StartAsync does
 * itself. Device failures arrive through RecordingStopped and either drop the microphone or end
 * the whole capture.
 */
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Lorrevex.Application.Abstractions;
using Lorrevex.Domain.Models;

namespace Lorrevex.App.Services;

/// <summary>
/// Captures system audio through WASAPI loopback and, when asked, the microphone; mixes both into
/// PCM16 mono 16 kHz chunks of 250 ms and reports the level of each source.
/// </summary>
public sealed class WindowsAudioCaptureService : IAudioCaptureService, IDisposable
{
    /// <summary>
    /// Published in the state when the microphone was requested alongside system audio but no
    /// device was found; StartAsync and OnCaptureStopped both use it.
    /// </summary>
    private const string MicrophoneMissingSystemContinues =
        "No active Windows microphone audio device was found. System audio capture will continue without it.";
    /// <summary>
    /// Thrown from StartAsync when the source is microphone-only, since there would be nothing left
    /// to capture.
    /// </summary>
    private const string MicrophoneMissing =
        "No active Windows microphone audio device was found. Connect or enable an audio device and try again.";
    /// <summary>
    /// At 16 kHz and 250 ms each chunk holds 16 000 × 0.25 = 4 000 samples, or 8 000 bytes of
    /// PCM16.
    /// </summary>
    private const int OutputSampleRate = 16_000;
    private static readonly TimeSpan ChunkDuration = TimeSpan.FromMilliseconds(250);

    private readonly MicrophoneDeviceService _microphoneDevices;
    private readonly ILogger<WindowsAudioCaptureService> _logger;
    /// <summary>
    /// Guards _system, _microphone and _currentState; events are raised after it is released.
    /// </summary>
    private readonly object _gate = new();
    private CaptureSource? _system;
    private CaptureSource? _microphone;
    /// <summary>
    /// Ends the mix loop; a new one is created on each start and cleared by StopAsync.
    /// </summary>
    private CancellationTokenSource? _mixLoopCancellation;
    private AudioCaptureState _currentState = new();

    public WindowsAudioCaptureService(
        MicrophoneDeviceService microphoneDevices,
        ILogger<WindowsAudioCaptureService> logger)
    {
        _microphoneDevices = microphoneDevices;
        _logger = logger;
    }

    public AudioCaptureState CurrentState
    {
        get
        {
            lock (_gate)
            {
                return _currentState;
            }
        }
    }

    public event EventHandler<AudioCaptureState>? StateChanged;
    public event EventHandler<AudioChunk>? AudioChunkCaptured;
    public event EventHandler<AudioLevelState>? AudioLevelChanged;

    public async ValueTask StartAsync(SessionRuntimeConfig runtimeConfig, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(runtimeConfig);
        // Tears down any earlier capture first, so calling StartAsync twice restarts rather than
        // running a second pair of devices and a second mix loop.
        await StopAsync(cancellationToken);

        // A source of "microphone" in any letter case means microphone only, and no loopback
        // capture is built.
        var microphoneOnly = string.Equals(runtimeConfig.Source, "microphone", StringComparison.OrdinalIgnoreCase);
        var errorText = string.Empty;
        MMDevice? microphoneDevice = null;
        if (runtimeConfig.StartWithMicrophone || microphoneOnly)
        {
            // The device is looked up by the configured id; null means no usable capture device
            // was found.
            microphoneDevice = _microphoneDevices.GetCaptureDevice(runtimeConfig.MicrophoneDeviceId);
            if (microphoneDevice is null)
            {
                if (microphoneOnly)
                {
                    throw new InvalidOperationException(MicrophoneMissing);
                }

                // Without a microphone, the mixed-in case keeps going on system audio alone and
                // reports the gap through ErrorText.
                errorText = MicrophoneMissingSystemContinues;
            }
        }

        lock (_gate)
        {
            // WasapiLoopbackCapture with no arguments records what the default output device
            // plays.
            _system = microphoneOnly ? null : new CaptureSource(new WasapiLoopbackCapture(), this, isMicrophone: false);
            // The microphone capture is event-driven with a 50 ms device buffer.
            _microphone = microphoneDevice is null
                ? null
                : new CaptureSource(new WasapiCapture(microphoneDevice, useEventSync: true, audioBufferMillisecondsLength: 50), this, isMicrophone: true);
        }

        // Recording starts only after both sources exist, so their DataAvailable handlers are
        // already wired to the buffers.
        _system?.Capture.StartRecording();
        _microphone?.Capture.StartRecording();

        _mixLoopCancellation = new CancellationTokenSource();
        var token = _mixLoopCancellation.Token;
        // The loop runs detached; it ends when StopAsync or a fatal device failure cancels its
        // token, and its first chunk comes one period after start.
        _ = Task.Run(() => RunMixLoopAsync(token), CancellationToken.None);

        UpdateState(new AudioCaptureState
        {
            IsCapturing = true,
            StartedAtUtc = DateTimeOffset.UtcNow,
            RuntimeConfig = runtimeConfig,
            // Both captures are plain WASAPI streams: nothing asks Windows for its echo cancellation.
            IsEchoCancellationEnabled = false,
            EchoCancellationStatusText = "Эхоподавление Windows выключено.",
            ErrorText = errorText
        });
    }

    public ValueTask StopAsync(CancellationToken cancellationToken = default)
    {
        // The mix loop is cancelled before the sources are disposed.
        _mixLoopCancellation?.Cancel();
        _mixLoopCancellation?.Dispose();
        _mixLoopCancellation = null;

        CaptureSource? system, microphone;
        // The fields are cleared under the lock before disposal, so a RecordingStopped callback
        // raised during Dispose no longer finds either source current.
        lock (_gate)
        {
            (system, microphone) = (_system, _microphone);
            (_system, _microphone) = (null, null);
        }

        system?.Dispose();
        microphone?.Dispose();
        // Only a real transition publishes the empty state; stopping an idle service, as
        // StartAsync does each time, raises no StateChanged.
        if (CurrentState.IsCapturing)
        {
            UpdateState(new AudioCaptureState());
        }

        return ValueTask.CompletedTask;
    }

    public void Dispose()
    {
        // StopAsync completes synchronously, so discarding its ValueTask still finishes the
        // teardown before Dispose returns.
        _ = StopAsync();
    }

    private async Task RunMixLoopAsync(CancellationToken cancellationToken)
    {
        var samplesPerChunk = (int)(OutputSampleRate * ChunkDuration.TotalSeconds);
        // Both sample blocks are reused on every tick; only the byte payload is new per chunk,
        // because subscribers keep it.
        var systemSamples = new float[samplesPerChunk];
        var microphoneSamples = new float[samplesPerChunk];
        using var timer = new PeriodicTimer(ChunkDuration);
        try
        {
            // PeriodicTimer yields at most one tick for any number of missed periods, so a slow
            // tick delays chunks rather than producing a burst.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                CaptureSource? system, microphone;
                // Snapshot the sources so a concurrent stop or failure cannot swap them mid-tick.
                lock (_gate)
                {
                    (system, microphone) = (_system, _microphone);
                }

                // A missing source contributes silence and a level of 0.
                var systemLevel = system?.Read(systemSamples) ?? Clear(systemSamples);
                var microphoneLevel = microphone?.Read(microphoneSamples) ?? Clear(microphoneSamples);
                var payload = new byte[samplesPerChunk * 2];
                for (var index = 0; index < samplesPerChunk; index++)
                {
                    // Sources are summed, not averaged, then clamped so the short cast cannot
                    // overflow: 0.7 + 0.6 = 1.3 becomes 1.0 and is written as 32 767.
                    var mixed = Math.Clamp(systemSamples[index] + microphoneSamples[index], -1f, 1f);
                    // Each sample takes two bytes, in the machine's byte order, at offset index ×
                    // 2.
                    BitConverter.TryWriteBytes(payload.AsSpan(index * 2), (short)(mixed * short.MaxValue));
                }

                // Levels are reported before the chunk of the same tick.
                AudioLevelChanged?.Invoke(this, new AudioLevelState { SystemLevel = systemLevel, MicrophoneLevel = microphoneLevel });
                AudioChunkCaptured?.Invoke(this, new AudioChunk
                {
                    Payload = payload,
                    SampleRateHz = OutputSampleRate,
                    Duration = ChunkDuration,
                    CapturedAtUtc = DateTimeOffset.UtcNow
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Zeroes the block and reports level 0, standing in for Read when a source is absent.
    /// </summary>
    private static double Clear(float[] samples)
    {
        Array.Clear(samples);
        return 0;
    }

    /// <summary>
    /// Runs on the thread that raises RecordingStopped. A null exception is a normal stop, which
    /// StopAsync already handles.
    /// </summary>
    private void OnCaptureStopped(CaptureSource source, Exception? exception)
    {
        if (exception is null)
        {
            return;
        }

        _logger.LogWarning(exception, "Audio capture stopped unexpectedly.");
        bool systemStillCapturing;
        lock (_gate)
        {
            // Only the microphone is dropped here, and only if it is still the current one; a
            // failed system source stays in its field until StopAsync.
            if (source.IsMicrophone && _microphone == source)
            {
                _microphone = null;
                source.Dispose();
            }

            // System capture counts as still running when a system source exists and is not the
            // one that failed.
            systemStillCapturing = _system is not null && _system != source;
        }

        // A microphone failure with system audio still running keeps the loop going; any other
        // failure ends it.
        if (!(source.IsMicrophone && systemStillCapturing))
        {
            _mixLoopCancellation?.Cancel();
        }

        // The state stays capturing only in that same case, with the missing-microphone text;
        // otherwise the device's error message is published.
        UpdateState(CurrentState with
        {
            IsCapturing = source.IsMicrophone && systemStillCapturing,
            ErrorText = source.IsMicrophone && systemStillCapturing ? MicrophoneMissingSystemContinues : exception.Message
        });
    }

    private void UpdateState(AudioCaptureState state)
    {
        // The new state is stored under _gate and announced after the lock is released, so
        // handlers never run while holding it.
        lock (_gate)
        {
            _currentState = state;
        }

        StateChanged?.Invoke(this, state);
    }

    /// <summary>One WASAPI capture, buffered and converted to mono float samples at 16 kHz.</summary>
    private sealed class CaptureSource : IDisposable
    {
        /// <summary>
        /// Holds up to 5 s of audio in the device's own format; once full, newly arriving data is
        /// discarded rather than blocking the capture thread.
        /// </summary>
        private readonly BufferedWaveProvider _buffer;
        private readonly ISampleProvider _output;

        public CaptureSource(WasapiCapture capture, WindowsAudioCaptureService owner, bool isMicrophone)
        {
            Capture = capture;
            IsMicrophone = isMicrophone;
            _buffer = new BufferedWaveProvider(capture.WaveFormat)
            {
                BufferDuration = TimeSpan.FromSeconds(5),
                DiscardOnBufferOverflow = true
            };
            // The chain runs buffer, float samples, mono (only when the device has more than one
            // channel), then the WDL resampler to 16 kHz, and Read pulls through it on the mix
            // loop thread.
            var samples = _buffer.ToSampleProvider();
            var mono = samples.WaveFormat.Channels == 1 ? samples : new DownmixSampleProvider(samples);
            _output = new WdlResamplingSampleProvider(mono, OutputSampleRate);
            // The capture thread only appends raw bytes; all conversion happens when the mix loop
            // reads.
            capture.DataAvailable += (_, args) => _buffer.AddSamples(args.Buffer, 0, args.BytesRecorded);
            // Routing through the owner lets a device failure change the service's state and its
            // mix loop.
            capture.RecordingStopped += (_, args) => owner.OnCaptureStopped(this, args.Exception);
        }

        public WasapiCapture Capture { get; }

        public bool IsMicrophone { get; }

        /// <summary>Fills the block (silence where the device delivered nothing) and returns its RMS level.</summary>
        public double Read(float[] block)
        {
            // Any part of the block the chain did not fill is zeroed, so samples from the previous
            // tick never leak into this one.
            var read = _output.Read(block, 0, block.Length);
            Array.Clear(block, read, block.Length - read);
            double sum = 0;
            foreach (var sample in block)
            {
                sum += sample * sample;
            }

            // Root mean square over the whole block: 4 000 samples all at 0.5 give 0.5, and an
            // all-silent block gives 0.
            return Math.Sqrt(sum / block.Length);
        }

        public void Dispose()
        {
            // Recording is stopped before the device is released.
            Capture.StopRecording();
            Capture.Dispose();
        }
    }

    /// <summary>Averages every channel of a frame into one.</summary>
    private sealed class DownmixSampleProvider(ISampleProvider source) : ISampleProvider
    {
        /// <summary>
        /// Interleaved scratch buffer, grown when a larger read arrives and never shrunk.
        /// </summary>
        private float[] _frameBuffer = [];

        /// <summary>
        /// Reports mono float at the source's sample rate; resampling happens downstream.
        /// </summary>
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);

        public int Read(float[] buffer, int offset, int count)
        {
            var channels = source.WaveFormat.Channels;
            // Asking for count mono samples needs count × channels interleaved values, e.g. 1 000
            // stereo frames need 2 000.
            if (_frameBuffer.Length < count * channels)
            {
                _frameBuffer = new float[count * channels];
            }

            // Integer division drops a trailing partial frame if the source returns one.
            var frames = source.Read(_frameBuffer, 0, count * channels) / channels;
            for (var frame = 0; frame < frames; frame++)
            {
                float sum = 0;
                for (var channel = 0; channel < channels; channel++)
                {
                    sum += _frameBuffer[frame * channels + channel];
                }

                // Each output sample is the channel mean: stereo 0.4 and 0.2 give 0.3.
                buffer[offset + frame] = sum / channels;
            }

            return frames;
        }
    }
}
