/*
 * Checks that ProcessAudioCapture, on a platform without process loopback capture, reports itself
 * unavailable and refuses to start with a PlatformNotSupportedException that carries its
 * UnavailableReason. It must also write no file, keep an empty status and still stop and dispose
 * without error. On Windows build 20348 or later in a 64-bit process the test returns at once.
 */
using CaptureDirector.Core;
using CaptureDirector.Windows;

namespace CaptureDirector.Windows.Tests;

public class ProcessAudioCaptureTests
{
    [Fact]
    public async Task WithoutWindowsProcessLoopbackCaptureRefusesAndShutsDownClean()
    {
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348) && Environment.Is64BitProcess) return;
        await using IAsyncDisposable owner = new ProcessAudioCapture();
        IAudioSource capture = (IAudioSource)owner;
        Assert.False(capture.IsAvailable);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
        var refused = await Assert.ThrowsAsync<PlatformNotSupportedException>(() => capture.StartAsync(Environment.ProcessId, path, CancellationToken.None));
        Assert.Equal(capture.UnavailableReason, refused.Message);
        Assert.False(File.Exists(path));
        Assert.Equal(new AudioCaptureStatus(0, null, 0, null), capture.Status);
        await capture.StopAsync(CancellationToken.None);
    }
}
