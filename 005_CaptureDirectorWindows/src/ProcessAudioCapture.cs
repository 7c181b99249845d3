/*
 * Records one process's audio to a WAV file through Windows process loopback capture. StartAsync
 * checks the platform and the target process, then runs Capture on a worker task. It waits until
 * Activate has produced an audio client, the stream is initialized and started, and a placeholder
 * WAV header is on disk. Capture then polls for packets every 5 ms until the stop token is
 * cancelled, appending each one and updating the counters that Status reports. On exit it rewrites
 * the header with the real data size; errors on the worker are kept in Failure, which StopAsync
 * turns into an IOException.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CaptureDirector.Core;

namespace CaptureDirector.Windows;

/// <summary>
/// Captures WASAPI loopback packets scoped to the requested process and writes
/// them as 48 kHz stereo signed 16-bit PCM.
/// </summary>
public sealed partial class ProcessAudioCapture : IAudioSource, IAsyncDisposable
{
    /// <summary>
    /// Cancelled by StopAsync, or by StartAsync when startup fails; the capture loop checks it
    /// between polls.
    /// </summary>
    private CancellationTokenSource? _stop;
    /// <summary>
    /// Set once per instance and never cleared, so a second StartAsync throws even after a failed
    /// start or a stop.
    /// </summary>
    private Task? _capture;

    public bool IsAvailable => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348, 0) &&
        Environment.Is64BitProcess;
    public string? UnavailableReason => IsAvailable
        ? null : "Process audio capture requires 64-bit Windows build 20348 or newer.";
    /// <summary>
    /// Counts frames written to the data chunk; one frame is 4 bytes (two 16-bit channels), so
    /// 48000 frames make one second.
    /// </summary>
    public long SampleFrames { get; private set; }
    /// <summary>
    /// Counts packets flagged with bit 0x1 after data has already been written; the flag on the
    /// very first packet is ignored.
    /// </summary>
    public int Discontinuities { get; private set; }
    /// <summary>
    /// Taken from the first accepted packet's QPC position, which WASAPI reports in 100 ns units,
    /// divided by 10,000,000 to give seconds.
    /// </summary>
    public double? FirstPacketSeconds { get; private set; }
    public string? Failure { get; private set; }

    public AudioCaptureStatus Status => new(
        SampleFrames, FirstPacketSeconds, Discontinuities, Failure);

    public async Task StartAsync(int processId, string wavePath, CancellationToken cancellationToken)
    {
        if (!IsAvailable) throw new PlatformNotSupportedException(UnavailableReason);
        if (_capture is not null) throw new InvalidOperationException("Audio capture already started.");
        if (processId <= 0) throw new ArgumentOutOfRangeException(nameof(processId));
        // GetProcessById throws if no process has this id, so a bad id fails here before any
        // capture work starts.
        using var target = System.Diagnostics.Process.GetProcessById(processId);
        if (target.HasExited) throw new InvalidOperationException("The game process is not running.");
        _stop = new CancellationTokenSource();
        // Completed by Capture once the stream has started, or faulted if setup throws;
        // RunContinuationsAsynchronously keeps this awaiter's continuation off the capture thread.
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _capture = Task.Run(() => Capture(processId, wavePath, ready, _stop.Token));
        // On timeout or caller cancellation the worker is told to stop, but the exception still
        // reaches the caller.
        try { await ready.Task.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken); }
        catch { _stop.Cancel(); throw; }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _stop?.Cancel();
        // The loop notices cancellation within about 5 ms plus the current drain, then finalizes
        // the header before this wait ends.
        if (_capture is not null) await _capture.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken);
        // Capture catches its own errors, so a failure during recording reaches the caller only
        // through this check.
        if (Failure is not null) throw new IOException(Failure);
    }

    private void Capture(int processId, string path, TaskCompletionSource ready,
        CancellationToken token)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        IAudioClient? client = null;
        IAudioCaptureClient? capture = null;
        try
        {
            client = Activate(processId, token);
            // 48000 samples per second × 2 channels × 2 bytes gives 192000 bytes per second and a
            // 4-byte block; ExtraSize stays 0. WriteHeader writes the same values.
            var format = new WaveFormat
            {
                Tag = 1, Channels = 2, SampleRate = 48000,
                BytesPerSecond = 192000,
                BlockAlign = 4, BitsPerSample = 16
            };
            const uint flags = 0x80000000 | 0x00020000; // loopback + auto convert
            // Shared mode (0) with a buffer duration of 10,000,000 hundred-nanosecond units, one
            // second; the auto-convert flag lets the engine resample into the fixed format above.
            Marshal.ThrowExceptionForHR(client.Initialize(0, flags, 10_000_000, 0, ref format, nint.Zero));
            var guid = typeof(IAudioCaptureClient).GUID;
            Marshal.ThrowExceptionForHR(client.GetService(ref guid, out var serviceObject)); capture = (IAudioCaptureClient)serviceObject!;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // CreateNew makes an existing file an error, which ends up in Failure rather than
            // overwriting a recording.
            using var file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
            using var writer = new BinaryWriter(file, System.Text.Encoding.ASCII, true);
            // Reserves the 44-byte header with zero sizes; the finally block below seeks back and
            // fills in the real sizes.
            WriteHeader(writer, 0);
            Marshal.ThrowExceptionForHR(client.Start());
            // Signalled only after Start succeeds, so StartAsync returns only once packets are
            // flowing into an open file.
            ready.TrySetResult();
            try
            {
                while (!token.IsCancellationRequested)
                {
                    Marshal.ThrowExceptionForHR(capture.GetNextPacketSize(out var frames));
                    // Drains every queued packet before sleeping again; GetNextPacketSize returns
                    // 0 once the queue is empty.
                    while (frames > 0)
                    {
                        Marshal.ThrowExceptionForHR(capture.GetBuffer(
                            out var data, out var count, out var status,
                            out _, out var qpc));
                        try
                        {
                            const uint timestampError = 0x00000004;
                            // A packet with bit 0x4 set stops the whole capture, because its
                            // timestamp cannot be trusted.
                            if ((status & timestampError) != 0)
                                throw new IOException(
                                    "Audio timestamp is invalid; synchronization cannot be verified.");
                            FirstPacketSeconds ??= qpc / 10_000_000.0;
                            if ((status & 0x1) != 0 && SampleFrames > 0) Discontinuities++;
                            // count is in frames; times 4 bytes per frame, checked so an oversized
                            // packet throws instead of wrapping.
                            int bytes = checked((int)count * 4);
                            var buffer = new byte[bytes];
                            // When bit 0x2 is set the copy is skipped, so the packet is still
                            // written at full length, as zeros.
                            if ((status & 0x2) == 0) Marshal.Copy(data, buffer, 0, bytes);
                            // Checked before writing, so a packet that would pass the limit is
                            // rejected whole and the file keeps only earlier frames.
                            if (SampleFrames + count > 1_073_741_759L)
                                throw new IOException("Audio WAV exceeds its bounded RIFF size.");
                            writer.Write(buffer);
                            SampleFrames += count;
                        }
                        finally
                        {
                            // Each GetBuffer is paired with ReleaseBuffer even when the packet is
                            // rejected, so the engine gets its buffer back.
                            Marshal.ThrowExceptionForHR(capture.ReleaseBuffer(count));
                        }
                        Marshal.ThrowExceptionForHR(capture.GetNextPacketSize(out frames));
                    }
                    // Sleeps up to 5 ms but wakes at once when the token is cancelled.
                    token.WaitHandle.WaitOne(5);
                }
            }
            finally
            {
                client.Stop();
                // Runs on normal stop and on error alike, so a partial recording still gets a
                // header that matches its data. Example: 48000 frames give a data size of 192000
                // and a RIFF size of 192036.
                file.Position = 0;
                WriteHeader(writer, checked((uint)SampleFrames * 4U));
                writer.Flush();
                file.Flush(true);
            }
        }
        catch (Exception ex)
        {
            // Only the message is kept; if the ready task was already completed, TrySetException
            // does nothing and StopAsync reports the error instead.
            Failure = ex.Message;
            ready.TrySetException(ex);
        }
        finally
        {
            // The capture service is released before the client it came from.
            if (capture is not null) Marshal.ReleaseComObject(capture);
            if (client is not null) Marshal.ReleaseComObject(client);
        }
    }

    private static IAudioClient Activate(int processId, CancellationToken token)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // 12 bytes hold the activation parameters: the activation type, the process id and the
        // loopback mode, 4 bytes each.
        nint parameters = Marshal.AllocCoTaskMem(12);
        nint structure = Marshal.AllocCoTaskMem(24);
        try
        {
            Marshal.WriteInt32(parameters, 0, 1); // process loopback
            Marshal.WriteInt32(parameters, 4, processId);
            Marshal.WriteInt32(parameters, 8, 0); // include target process tree
            // Builds a 24-byte PROPVARIANT of type VT_BLOB by hand: blob size at offset 8, data
            // pointer at offset 16. These offsets hold for 64-bit processes, the only kind
            // IsAvailable accepts.
            for (int i = 0; i < 24; i++) Marshal.WriteByte(structure, i, 0);
            Marshal.WriteInt16(structure, 0, 65); // VT_BLOB
            Marshal.WriteInt32(structure, 8, 12);
            Marshal.WriteIntPtr(structure, 16, parameters);
            var handler = new ActivationHandler();
            var iid = typeof(IAudioClient).GUID;
            Marshal.ThrowExceptionForHR(ActivateAudioInterfaceAsync(
                "VAD\\Process_Loopback", ref iid, structure, handler,
                out var operation));
            // Blocks the worker thread for up to 8 seconds until the completion handler runs;
            // KeepAlive keeps the handler reachable until the wait is over.
            try { return handler.Result.Task.WaitAsync(TimeSpan.FromSeconds(8), token).GetAwaiter().GetResult(); }
            finally { GC.KeepAlive(handler); Marshal.ReleaseComObject(operation); }
        }
        finally
        {
            Marshal.FreeCoTaskMem(structure);
            Marshal.FreeCoTaskMem(parameters);
        }
    }

    [DllImport("Mmdevapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int ActivateAudioInterfaceAsync(
        string deviceInterfacePath, ref Guid riid, nint activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    /// <summary>
    /// Called back by the audio stack when activation finishes; IAgileObject marks it as callable
    /// from any thread.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    private sealed class ActivationHandler :
        IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public TaskCompletionSource<IAudioClient> Result { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Moves the activation outcome into Result and always returns 0, so errors reach Activate
        /// through the task rather than as a return value.
        /// </summary>
        public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation)
        {
            try
            {
                Marshal.ThrowExceptionForHR(
                    operation.GetActivateResult(out int status, out var unknown));
                Marshal.ThrowExceptionForHR(status);
                Result.TrySetResult((IAudioClient)unknown);
            }
            catch (Exception ex) { Result.TrySetException(ex); }
            return 0;
        }
    }

    /// <summary>
    /// Writes the 44-byte canonical PCM header; the RIFF size is the data size plus the 36 header
    /// bytes that follow the RIFF size field.
    /// </summary>
    private static void WriteHeader(BinaryWriter writer, uint bytes)
    {
        writer.Write("RIFF"u8); writer.Write(bytes + 36); writer.Write("WAVEfmt "u8);
        writer.Write(16U); writer.Write((ushort)1); writer.Write((ushort)2);
        writer.Write(48000U);
        writer.Write(192000U);
        writer.Write((ushort)4);
        writer.Write((ushort)16); writer.Write("data"u8);
        writer.Write(bytes);
    }

    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"),
      InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IActivateAudioInterfaceAsyncOperation
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, which is why callers wrap these
        /// calls in ThrowExceptionForHR.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetActivateResult(
            out int result, [MarshalAs(UnmanagedType.IUnknown)] out object activated);
    }

    [ComVisible(true), Guid("41D949AB-9862-444A-80F6-C261334DA5EB"),
      InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IActivateAudioInterfaceCompletionHandler
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation);
    }

    [ComImport, Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317"),
      InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioCaptureClient
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetBuffer(out nint data, out uint frames, out uint flags,
            out ulong devicePosition, out ulong qpcPosition);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int ReleaseBuffer(uint frames);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetNextPacketSize(out uint frames);
    }

    /// <summary>
    /// Methods must stay in vtable order, so members that are never called are declared to keep the
    /// later slots at the right positions.
    /// </summary>
    [ComImport, Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2"),
      InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioClient
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Initialize(int shareMode, uint flags, long bufferDuration, long periodicity,
            ref WaveFormat format, nint sessionGuid);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetBufferSize(out uint frames);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetStreamLatency(out long latency);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetCurrentPadding(out uint frames);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int IsFormatSupported(int shareMode, ref WaveFormat format, out nint closest);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetMixFormat(out nint format);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
        [MethodImpl(MethodImplOptions.PreserveSig)] int Start();
        [MethodImpl(MethodImplOptions.PreserveSig)] int Stop();
        [MethodImpl(MethodImplOptions.PreserveSig)] int Reset();
        [MethodImpl(MethodImplOptions.PreserveSig)] int SetEventHandle(nint handle);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetService(ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }

    /// <summary>
    /// Pack = 2 gives the packed 18-byte layout that WAVEFORMATEX uses.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormat
    {
        public ushort Tag, Channels;
        public uint SampleRate, BytesPerSecond;
        public ushort BlockAlign, BitsPerSample, ExtraSize;
    }

    /// <summary>
    /// Throws the stored failure like StopAsync does, but disposes the token source either way.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { await StopAsync(CancellationToken.None); }
        finally { _stop?.Dispose(); }
    }
}
