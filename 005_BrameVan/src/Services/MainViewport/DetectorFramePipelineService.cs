/*
 * Copies each captured detector frame into its own buffer and builds a frozen preview. It then
 * hands the frame to the main viewport and to a bounded acquisition queue. Every Nth frame also
 * goes into a bounded processing queue, and a semaphore wakes a background loop that raises
 * ProcessFrameDequeued for each queued frame. Both queues drop their oldest frames when over
 * capacity, with counts kept through Interlocked. Dispose stops accepting frames, cancels the loop
 * and waits briefly for it.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using BrameVan.Hardware.Detector.Abstractions;
using BrameVan.Hardware.Detector.Abstractions.Events;

namespace BrameVan.Services.MainViewport;

public sealed class DetectorFramePipelineService : IDetectorFramePipelineService, IDisposable
{
    private readonly ConcurrentQueue<DetectorFrame> _acquireQueue = new();
    private readonly ConcurrentQueue<DetectorFrame> _processQueue = new();
    private readonly SemaphoreSlim _processSignal = new(0);
    private readonly IMainViewportService _mainViewportService;
    private readonly ILoggerService _logger;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Task _processConsumerTask;
    private int _acquireQueueCount;
    private int _processQueueCount;
    private long _receivedFrameCount;
    private bool _disposed;

    /// <summary>
    /// Reads the three sizes from app settings, falling back to 16, 8 and 1 when a key is missing
    /// or not an integer.
    /// </summary>
    public DetectorFramePipelineService(
        IEventAggregator eventAggregator,
        IMainViewportService mainViewportService,
        ILoggerService logger)
        : this(
            eventAggregator,
            mainViewportService,
            logger,
            ReadInt("DetectorPipeline:AcquireQueueCapacity", defaultValue: 16, minValue: 1),
            ReadInt("DetectorPipeline:ProcessQueueCapacity", defaultValue: 8, minValue: 1),
            ReadInt("DetectorPipeline:ProcessEveryNFrames", defaultValue: 1, minValue: 1))
    {
    }

    /// <summary>
    /// Clamps every size to at least 1 again, so directly passed values of zero or less become 1.
    /// </summary>
    internal DetectorFramePipelineService(
        IEventAggregator eventAggregator,
        IMainViewportService mainViewportService,
        ILoggerService logger,
        int acquireQueueCapacity,
        int processQueueCapacity,
        int processEveryNFrames)
    {
        ArgumentNullException.ThrowIfNull(eventAggregator);

        _mainViewportService = mainViewportService ?? throw new ArgumentNullException(nameof(mainViewportService));
        // A null logger yields a null module logger, so both cases throw on the next line.
        var moduleLogger = logger?.ForModule<DetectorFramePipelineService>();
        _logger = moduleLogger ?? throw new ArgumentNullException(nameof(logger));

        AcquireQueueCapacity = Math.Max(1, acquireQueueCapacity);
        ProcessQueueCapacity = Math.Max(1, processQueueCapacity);
        ProcessEveryNFrames = Math.Max(1, processEveryNFrames);

        // The handler runs on a background thread, not the UI thread, so frames arrive
        // concurrently with the consumer loop.
        eventAggregator.GetEvent<ImageCapturedEvent>().Subscribe(OnImageCaptured, ThreadOption.BackgroundThread);
        _processConsumerTask = Task.Run(ProcessLoopAsync);
    }

    /// <summary>
    /// Counts are written with Interlocked from other threads, hence the volatile reads.
    /// </summary>
    public int AcquireQueueCount => Volatile.Read(ref _acquireQueueCount);

    public int ProcessQueueCount => Volatile.Read(ref _processQueueCount);

    public int AcquireQueueCapacity { get; }

    public int ProcessQueueCapacity { get; }

    public int ProcessEveryNFrames { get; }

    public event EventHandler<DetectorFrame>? ProcessFrameDequeued;

    private void OnImageCaptured(ImageCapturedEventArgs args)
    {
        // Frames with no pixel data or a zero dimension are dropped silently.
        if (_disposed || args?.ImageData == null || args.Width == 0 || args.Height == 0)
        {
            return;
        }

        try
        {
            // 复制成专用缓冲区，避免 native 探测器复用原始内存时污染采集或处理帧。
            var imageData = new ushort[args.ImageData.Length];
            Array.Copy(args.ImageData, imageData, imageData.Length);

            var previewImage = ImageConverter.ConvertGray16ToBitmapSource(imageData, (int)args.Width, (int)args.Height);
            // A frozen BitmapSource can be read from threads other than the one that created it,
            // such as the UI thread.
            previewImage.Freeze();

            var frame = new DetectorFrame(
                args.FrameNumber,
                args.CaptureTime,
                (int)args.Width,
                (int)args.Height,
                imageData,
                previewImage);

            EnqueueBounded(_acquireQueue, frame, AcquireQueueCapacity, ref _acquireQueueCount);
            _mainViewportService.UpdateDetectorFrame(frame);

            var frameNumber = Interlocked.Increment(ref _receivedFrameCount);
            // With N = 3, received counts 1, 4 and 7 give remainders of 0, so the first frame and
            // every third after it are processed.
            if ((frameNumber - 1) % ProcessEveryNFrames == 0)
            {
                EnqueueBounded(_processQueue, frame, ProcessQueueCapacity, ref _processQueueCount);
                // One permit is released per enqueued frame, but the consumer drains everything
                // per wake, so surplus permits only cause empty passes.
                _processSignal.Release();
            }
        }
        catch (Exception ex)
        {
            // A failure loses this frame only and never propagates back to the event publisher.
            _logger.Error(ex, "探测器帧进入主界面流水线失败");
        }
    }

    private async Task ProcessLoopAsync()
    {
        try
        {
            while (!_shutdown.IsCancellationRequested)
            {
                // Cancellation makes WaitAsync throw OperationCanceledException, which the catch
                // below treats as a normal exit.
                await _processSignal.WaitAsync(_shutdown.Token).ConfigureAwait(false);

                while (_processQueue.TryDequeue(out var frame))
                {
                    Interlocked.Decrement(ref _processQueueCount);
                    // Handlers run on the consumer thread; an exception from one leaves the loop
                    // and is logged below.
                    ProcessFrameDequeued?.Invoke(this, frame);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "探测器处理队列后台消费者异常退出");
        }
    }

    private static void EnqueueBounded(
        ConcurrentQueue<DetectorFrame> queue,
        DetectorFrame frame,
        int capacity,
        ref int queueCount)
    {
        queue.Enqueue(frame);
        // Example with capacity 2: the third enqueue raises the count to 3, one oldest frame is
        // removed and the count falls back to 2.
        var count = Interlocked.Increment(ref queueCount);

        // 积压时丢最旧帧，保证 acquisition 永远不会被显示或后处理拖住。
        while (count > capacity && queue.TryDequeue(out _))
        {
            count = Interlocked.Decrement(ref queueCount);
        }
    }

    private static int ReadInt(string key, int defaultValue, int minValue)
    {
        var value = ConfigurationManager.AppSettings[key];
        // Parsed values below minValue are raised, so "0" becomes 1; the default is returned
        // unclamped.
        return int.TryParse(value, out var parsed)
            ? Math.Max(minValue, parsed)
            : defaultValue;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before cancelling so OnImageCaptured stops enqueueing frames during shutdown.
        _disposed = true;
        _shutdown.Cancel();

        try
        {
            // Waits at most two seconds; if the loop has not finished, disposal continues anyway.
            _processConsumerTask.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // 应用退出路径不应被消费线程收尾异常阻塞。
        }

        _processSignal.Dispose();
        _shutdown.Dispose();
    }
}
