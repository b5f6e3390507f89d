// Stand-in for the Varex XISL SDK wrapper (XISLApi), which no registry here serves. It simulates
// one flat panel per sensor handle: a small frame (64 × 48 pixels, 16 bit, smaller by the binning
// mode) that is generated into the destination buffer on the frame period set by
// Acquisition_SetTimerSync (ms), with the end-of-frame callback after each frame and the
// end-of-acquisition callback when a finite acquisition ends or a continuous one is aborted.
// Offset and gain acquisitions average dark and flat fields into their buffers, the gain map is
// mean / pixel, and the pixel map lists the pixels of an image that lie far from its median.
// Acquired frames get each buffer applied that one of these has filled for their size. Events
// behave like Win32 events (auto or manual reset): WaitForSingleObject returns 0 when signalled
// and 258 on timeout.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

public static class XISLApi
{
    public enum HIS_RETURN
    {
        HIS_ALL_OK = 0,
        HIS_ERROR_INVALID_HANDLE = 1,
        HIS_ERROR_INVALID_PARAMETER = 2,
        HIS_ERROR_BUSY = 3,
        HIS_ERROR_NO_BUFFER = 4
    }

    public delegate void EndFrameCallback(IntPtr hAcqDesc);
    public delegate void EndAcqCallback(IntPtr hAcqDesc);

    private const uint Rows = 48, Columns = 64;
    private const uint WaitTimeout = 258;
    private const int DarkLevel = 1000, FlatLevel = 31000, HotLevel = 60000;
    private static readonly ConcurrentDictionary<IntPtr, Panel> Panels = new();
    private static readonly ConcurrentDictionary<IntPtr, EventWaitHandle> Events = new();
    /// <summary>Buffers a correction has filled: the frame size they belong to and their entries (pixels or list items).</summary>
    private static readonly ConcurrentDictionary<IntPtr, (int Pixels, int Entries)> Filled = new();
    private static long _nextHandle;

    private sealed class Panel
    {
        public IntPtr Handle;
        public IntPtr Destination;
        public EndFrameCallback? EndFrame;
        public EndAcqCallback? EndAcq;
        public uint FramePeriodMs = 100;
        public uint FramesAcquired;
        public uint Binning = 1;
        public uint RowCount => Rows / Binning;
        public uint ColumnCount => Columns / Binning;
        public CancellationTokenSource? Running;
        public readonly Random Noise = new(1);
    }

    private static IntPtr NewHandle() => new(Interlocked.Increment(ref _nextHandle));

    private static HIS_RETURN With(IntPtr hAcqDesc, Func<Panel, HIS_RETURN> action)
        => Panels.TryGetValue(hAcqDesc, out var panel) ? action(panel) : HIS_RETURN.HIS_ERROR_INVALID_HANDLE;

    public static HIS_RETURN Acquisition_GetNextSensor(ref IntPtr hAcqDesc, ref IntPtr hPosition)
    {
        var panel = new Panel { Handle = NewHandle() };
        Panels[panel.Handle] = panel;
        hAcqDesc = panel.Handle;
        hPosition = IntPtr.Zero;
        return HIS_RETURN.HIS_ALL_OK;
    }

    public static HIS_RETURN Acquisition_GetConfiguration(IntPtr hAcqDesc, out uint frames, out uint rows, out uint columns,
        out uint dataType, out uint sortFlags, out int irqEnabled, out uint acqType, out uint systemId, out uint syncMode, out uint hwAccess)
    {
        var found = Panels.TryGetValue(hAcqDesc, out var panel);
        frames = 1; rows = found ? panel!.RowCount : Rows; columns = found ? panel!.ColumnCount : Columns;
        dataType = 2; sortFlags = 0; irqEnabled = 1; acqType = 0; systemId = 0; syncMode = 0; hwAccess = 0;
        return found ? HIS_RETURN.HIS_ALL_OK : HIS_RETURN.HIS_ERROR_INVALID_HANDLE;
    }

    public static HIS_RETURN Acquisition_DefineDestBuffers(IntPtr hAcqDesc, IntPtr pBuffer, int frames, uint rows, uint columns)
        => With(hAcqDesc, p =>
        {
            if (pBuffer == IntPtr.Zero || rows != p.RowCount || columns != p.ColumnCount) return HIS_RETURN.HIS_ERROR_INVALID_PARAMETER;
            p.Destination = pBuffer;
            return HIS_RETURN.HIS_ALL_OK;
        });

    public static HIS_RETURN Acquisition_SetCallbacksAndMessages(IntPtr hAcqDesc, IntPtr hWnd, uint errorMsg, uint loosingFramesMsg,
        EndFrameCallback endFrame, EndAcqCallback endAcq)
        => With(hAcqDesc, p => { p.EndFrame = endFrame; p.EndAcq = endAcq; return HIS_RETURN.HIS_ALL_OK; });

    /// <summary>Mode 1, 2 or 3 bins 1×1, 2×2 or 4×4 pixels into one.</summary>
    public static HIS_RETURN Acquisition_SetCameraBinningMode(IntPtr hAcqDesc, uint mode)
        => With(hAcqDesc, p =>
        {
            if (mode is < 1 or > 3) return HIS_RETURN.HIS_ERROR_INVALID_PARAMETER;
            p.Binning = mode == 3 ? 4u : mode;
            return HIS_RETURN.HIS_ALL_OK;
        });

    public static HIS_RETURN Acquisition_SetCameraGain(IntPtr hAcqDesc, uint mode)
        => With(hAcqDesc, _ => mode <= 2 ? HIS_RETURN.HIS_ALL_OK : HIS_RETURN.HIS_ERROR_INVALID_PARAMETER);

    public static HIS_RETURN Acquisition_SetTimerSync(IntPtr hAcqDesc, ref uint cycleTime)
    {
        var period = cycleTime;
        return With(hAcqDesc, p =>
        {
            if (period == 0) return HIS_RETURN.HIS_ERROR_INVALID_PARAMETER;
            p.FramePeriodMs = period;
            return HIS_RETURN.HIS_ALL_OK;
        });
    }

    public static HIS_RETURN Acquisition_GetActFrame(IntPtr hAcqDesc, out uint actAcqFrame, out uint actSecFrame)
    {
        actAcqFrame = actSecFrame = Panels.TryGetValue(hAcqDesc, out var panel) ? panel.FramesAcquired : 0;
        return panel != null ? HIS_RETURN.HIS_ALL_OK : HIS_RETURN.HIS_ERROR_INVALID_HANDLE;
    }

    /// <summary>Acquires frames into the destination buffer: continuously while frames is 0 or opt has 0x100, else that many.</summary>
    public static HIS_RETURN Acquisition_Acquire_Image(IntPtr hAcqDesc, int frames, int skipFrames, int opt,
        IntPtr pOffsetData, IntPtr pGainData, IntPtr pPixelCorrList)
        => Run(hAcqDesc, continuous: frames == 0 || (opt & 0x100) != 0, frames, (p, _) =>
        {
            if (p.Destination == IntPtr.Zero) return;
            var frame = Frame(p);
            Correct(frame, (int)p.ColumnCount, pOffsetData, pGainData, pPixelCorrList);
            Marshal.Copy(frame, 0, p.Destination, frame.Length);
            p.FramesAcquired++;
            p.EndFrame?.Invoke(p.Handle);
        });

    public static HIS_RETURN Acquisition_Acquire_OffsetImage(IntPtr hAcqDesc, IntPtr pOffsetData, uint rows, uint columns, uint frames)
        => pOffsetData == IntPtr.Zero ? HIS_RETURN.HIS_ERROR_NO_BUFFER
         : Average(hAcqDesc, pOffsetData, frames, DarkLevel);

    public static HIS_RETURN Acquisition_Acquire_GainImage(IntPtr hAcqDesc, IntPtr pOffsetData, IntPtr pGainData, uint rows, uint columns, uint frames)
        => pGainData == IntPtr.Zero ? HIS_RETURN.HIS_ERROR_NO_BUFFER
         : Average(hAcqDesc, pGainData, frames, FlatLevel);

    /// <summary>Turns count 16-bit bright pixels into count float gain factors (mean / pixel), in place if both pointers match.</summary>
    public static HIS_RETURN Acquisition_CreateGainMap(IntPtr pGainData, IntPtr pGainAvg, int count, int frames)
    {
        if (pGainData == IntPtr.Zero || pGainAvg == IntPtr.Zero || count <= 0) return HIS_RETURN.HIS_ERROR_INVALID_PARAMETER;
        var bright = new short[count];
        Marshal.Copy(pGainData, bright, 0, count);
        double mean = bright.Average(v => (ushort)v);
        var gain = bright.Select(v => (float)(mean / Math.Max((ushort)v, (ushort)1))).ToArray();
        Marshal.Copy(gain, 0, pGainAvg, count);
        Filled[pGainAvg] = (count, count);
        return HIS_RETURN.HIS_ALL_OK;
    }

    /// <summary>
    /// Lists the pixels of a rows × columns 16-bit image that lie more than half the median away
    /// from it, 4 bytes each (x, y). With no list it only reports the size in bytes.
    /// </summary>
    public static HIS_RETURN Acquisition_CreatePixelMap(IntPtr pData, int rows, int columns, IntPtr pCorrList, ref int listSize)
    {
        if (pData == IntPtr.Zero || rows <= 0 || columns <= 0) return HIS_RETURN.HIS_ERROR_INVALID_PARAMETER;
        var image = new short[rows * columns];
        Marshal.Copy(pData, image, 0, image.Length);
        var sorted = image.Select(v => (int)(ushort)v).OrderBy(v => v).ToArray();
        int median = sorted[sorted.Length / 2];
        var bad = Enumerable.Range(0, image.Length).Where(i => Math.Abs((ushort)image[i] - median) > median / 2 + 1).ToArray();
        if (pCorrList == IntPtr.Zero)
        {
            listSize = bad.Length * 4;
            return HIS_RETURN.HIS_ALL_OK;
        }
        if (listSize < bad.Length * 4) return HIS_RETURN.HIS_ERROR_INVALID_PARAMETER;
        var list = bad.SelectMany(i => new[] { (short)(i % columns), (short)(i / columns) }).ToArray();
        Marshal.Copy(list, 0, pCorrList, list.Length);
        Filled[pCorrList] = (image.Length, bad.Length);
        listSize = bad.Length * 4;
        return HIS_RETURN.HIS_ALL_OK;
    }

    public static HIS_RETURN Acquisition_Abort(IntPtr hAcqDesc)
        => With(hAcqDesc, p => { p.Running?.Cancel(); return HIS_RETURN.HIS_ALL_OK; });

    public static HIS_RETURN Acquisition_Reset_OnboardOptions(IntPtr hAcqDesc)
        => With(hAcqDesc, _ => HIS_RETURN.HIS_ALL_OK);

    public static HIS_RETURN Acquisition_CloseAll()
    {
        foreach (var panel in Panels.Values) panel.Running?.Cancel();
        Panels.Clear();
        Filled.Clear();
        return HIS_RETURN.HIS_ALL_OK;
    }

    public static IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string? lpName)
    {
        var handle = NewHandle();
        Events[handle] = new EventWaitHandle(bInitialState, bManualReset ? EventResetMode.ManualReset : EventResetMode.AutoReset);
        return handle;
    }

    public static bool SetEvent(IntPtr hEvent) => Events.TryGetValue(hEvent, out var e) && e.Set();

    public static uint WaitForSingleObject(IntPtr hHandle, int dwMilliseconds)
        => Events.TryGetValue(hHandle, out var e) && e.WaitOne(dwMilliseconds) ? 0 : WaitTimeout;

    public static bool CloseHandle(IntPtr hObject)
    {
        if (!Events.TryRemove(hObject, out var e)) return false;
        e.Dispose();
        return true;
    }

    /// <summary>
    /// A generated frame: over the dark level a gradient that moves with each frame (or one level
    /// for a dark or flat field), a little noise, and a few hot pixels above everything else.
    /// </summary>
    private static short[] Frame(Panel p, int? field = null)
    {
        int rows = (int)p.RowCount, columns = (int)p.ColumnCount;
        var pixels = new short[rows * columns];
        for (int y = 0; y < rows; y++)
            for (int x = 0; x < columns; x++)
            {
                int level = field ?? DarkLevel + 8000 + 500 * ((x + y + (int)p.FramesAcquired) % 64);
                if ((x * 31 + y * 17) % 499 == 0) level = HotLevel;
                pixels[y * columns + x] = unchecked((short)(level + p.Noise.Next(8)));
            }
        return pixels;
    }

    /// <summary>
    /// Applies the buffers a correction has filled for this frame size: the offset is subtracted,
    /// the gain map multiplied, and each listed pixel replaced by its left (or right) neighbour.
    /// </summary>
    private static void Correct(short[] frame, int columns, IntPtr pOffsetData, IntPtr pGainData, IntPtr pPixelCorrList)
    {
        var values = frame.Select(v => (double)(ushort)v).ToArray();
        if (Filled.TryGetValue(pOffsetData, out var offset) && offset.Pixels == frame.Length)
        {
            var dark = new short[frame.Length];
            Marshal.Copy(pOffsetData, dark, 0, dark.Length);
            for (int i = 0; i < values.Length; i++) values[i] -= (ushort)dark[i];
        }
        if (Filled.TryGetValue(pGainData, out var gain) && gain.Pixels == frame.Length)
        {
            var map = new float[frame.Length];
            Marshal.Copy(pGainData, map, 0, map.Length);
            for (int i = 0; i < values.Length; i++) values[i] *= map[i];
        }
        for (int i = 0; i < frame.Length; i++) frame[i] = unchecked((short)(ushort)Math.Clamp(Math.Round(values[i]), 0, ushort.MaxValue));
        if (Filled.TryGetValue(pPixelCorrList, out var pixels) && pixels.Pixels == frame.Length)
        {
            var list = new short[pixels.Entries * 2];
            Marshal.Copy(pPixelCorrList, list, 0, list.Length);
            for (int k = 0; k < list.Length; k += 2)
            {
                int i = list[k + 1] * columns + list[k];
                frame[i] = frame[list[k] > 0 ? i - 1 : i + 1];
            }
        }
    }

    /// <summary>Averages frames of a dark or flat field into a 16-bit buffer, then signals the end of acquisition.</summary>
    private static HIS_RETURN Average(IntPtr hAcqDesc, IntPtr target, uint frames, int field)
    {
        long[]? sum = null;
        return Run(hAcqDesc, continuous: false, (int)Math.Max(frames, 1), (p, index) =>
        {
            var frame = Frame(p, field);
            sum ??= new long[frame.Length];
            for (int i = 0; i < sum.Length; i++) sum[i] += (ushort)frame[i];
            if (index < Math.Max(frames, 1) - 1) return;
            Marshal.Copy(sum.Select(s => unchecked((short)(s / (index + 1)))).ToArray(), 0, target, sum.Length);
            if (field == DarkLevel) Filled[target] = (sum.Length, sum.Length);
            else Filled.TryRemove(target, out _);
        });
    }

    /// <summary>Runs an acquisition in the background, one step per frame period, then calls EndAcq.</summary>
    private static HIS_RETURN Run(IntPtr hAcqDesc, bool continuous, int frames, Action<Panel, int> step)
        => With(hAcqDesc, p =>
        {
            if (p.Running is { IsCancellationRequested: false }) return HIS_RETURN.HIS_ERROR_BUSY;
            var running = p.Running = new CancellationTokenSource();
            Task.Run(async () =>
            {
                try
                {
                    for (int i = 0; continuous || i < frames; i++)
                    {
                        await Task.Delay((int)p.FramePeriodMs, running.Token);
                        step(p, i);
                    }
                }
                catch (OperationCanceledException) { }
                running.Cancel();
                p.EndAcq?.Invoke(p.Handle);
            });
            return HIS_RETURN.HIS_ALL_OK;
        });
}
