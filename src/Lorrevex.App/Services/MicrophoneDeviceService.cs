using NAudio.CoreAudioApi;

namespace Lorrevex.App.Services;

/// <summary>Finds the Windows capture device the microphone is recorded from.</summary>
public sealed class MicrophoneDeviceService
{
    /// <summary>The active capture device with the given id, else the default communications microphone; null when none is active.</summary>
    public MMDevice? GetCaptureDevice(string? deviceId)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (!string.IsNullOrWhiteSpace(deviceId))
            {
                var selected = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                    .FirstOrDefault(device => string.Equals(device.ID, deviceId, StringComparison.OrdinalIgnoreCase));
                if (selected is not null)
                {
                    return selected;
                }
            }

            return enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
                : null;
        }
        catch (Exception)
        {
            // Endpoint enumeration fails while devices change; the caller continues without a microphone.
            return null;
        }
    }
}
