/*
 * Drives the detector module through its service, its factory, the Varex detector resolved as
 * IAreaDetector, and the settings view model. It checks the status moves between Ready, Acquiring,
 * Correcting and Error, and the events published on Prism's aggregator. Initialized registers
 * DetectorModule, initialises the service from the shipped settings and bundles the service,
 * container and aggregator into a Rig. Frames and correction results arrive as events, so the
 * tests collect them in concurrent queues and poll with TestSupport.WaitUntil. Exposure is set
 * before each acquisition, and a stop returns the status to Ready unless a correction is running.
 */
using System.Collections.Concurrent;
using BrameVan.Hardware.Detector.Abstractions;
using BrameVan.Hardware.Detector.Abstractions.Enums;
using BrameVan.Hardware.Detector.Abstractions.Events;
using BrameVan.Hardware.Detector.Config;
using BrameVan.Hardware.Detector.Factories;
using BrameVan.Hardware.Detector.Module;
using BrameVan.Hardware.Detector.Services;
using BrameVan.Hardware.Detector.ViewModels;
using Prism.Events;
using Prism.Ioc;
using Xunit;

namespace BrameVan.Tests.Detector
{
    public class DetectorTests
    {
        private sealed record Rig(IDetectorService Service, IContainerProvider Container, IEventAggregator Events)
        {
            /// <summary>
            /// The explicit cast throws unless the registered area detector implements
            /// IVarexDetector, so the shipped settings must configure a Varex panel.
            /// </summary>
            public IVarexDetector Varex => (IVarexDetector)Container.Resolve<IAreaDetector>();
        }

        /// <summary>DetectorModule's registrations, initialised from the settings the program ships.</summary>
        private static async Task<Rig> Initialized()
        {
            var container = TestSupport.CommonContainer(out _);
            new DetectorModule().RegisterTypes(container);
            var service = container.Resolve<IDetectorService>();
            var result = await service.InitializeAsync();
            Assert.True(result.IsSuccess, result.ErrorMessage);
            return new Rig(service, container, container.Resolve<IEventAggregator>());
        }

        [Fact]
        public async Task Initialize_ReachesReady_WithThePanelSizeInInfo()
        {
            var rig = await Initialized();
            Assert.Equal(DetectorStatus.Ready, rig.Service.Status);
            var info = rig.Service.GetInfo();
            // The shipped panel is 64 by 48. A second InitializeAsync on a service that is already
            // initialised must fail.
            Assert.Equal((64u, 48u), (info.MaxWidth, info.MaxHeight));
            Assert.False((await rig.Service.InitializeAsync()).IsSuccess);
        }

        [Fact]
        public async Task Factory_CreatesEachSupportedType_AndADetectorLeftInErrorInitializesAgain()
        {
            var container = TestSupport.CommonContainer(out _);
            new DetectorModule().RegisterTypes(container);
            var factory = container.Resolve<IDetectorFactory>();
            // Each supported type gets a matching config: an IRay config for IRay and a Varex
            // config for every other type. The created detector must report the same type back.
            Assert.All(factory.GetSupportedTypes(), type => Assert.Equal(type, factory.CreateDetector(
                type == DetectorType.IRay ? new IRayDetectorConfig { Type = type } : new VarexDetectorConfig { Type = type }).Data.Type));

            var detector = factory.CreateDetector(ConfigLoader.LoadConfiguration().Data).Data;
            // A token that is already cancelled makes initialisation fail and leaves the detector
            // in Error. A fresh call from Error must still reach Ready.
            Assert.False((await detector.InitializeAsync(new CancellationToken(canceled: true))).IsSuccess);
            Assert.Equal(DetectorStatus.Error, detector.Status);
            Assert.True((await detector.InitializeAsync()).IsSuccess);
            Assert.Equal(DetectorStatus.Ready, detector.Status);
        }

        [Fact]
        public async Task ContinuousAcquisition_PublishesChangingFramesOfTheFrameSize_UntilStopped()
        {
            var rig = await Initialized();
            await rig.Varex.SetExposureTimeAsync(20);
            var frames = new ConcurrentQueue<ImageCapturedEventArgs>();
            // Prism calls a BackgroundThread handler on a pool thread, so the collecting queue
            // must be thread-safe.
            rig.Events.GetEvent<ImageCapturedEvent>().Subscribe(frames.Enqueue, ThreadOption.BackgroundThread);

            Assert.True((await rig.Service.StartAcquisitionAsync()).IsSuccess);
            Assert.Equal(DetectorStatus.Acquiring, rig.Service.Status);
            Assert.True(TestSupport.WaitUntil(() => frames.Count >= 3));
            Assert.True((await rig.Service.StopAcquisitionAsync()).IsSuccess);
            Assert.Equal(DetectorStatus.Ready, rig.Service.Status);

            var list = frames.ToArray();
            // Every frame has the full 64 * 48 pixels, because no binning or ROI is set here.
            Assert.All(list, f => Assert.Equal(64 * 48, f.ImageData.Length));
            // Two consecutive frames must differ, so each publish carries newly generated pixel
            // data.
            Assert.NotEqual(list[0].ImageData, list[1].ImageData);
            // The count must not change across two 100 ms windows after the stop, which shows no
            // frame is published once StopAcquisitionAsync has returned.
            Thread.Sleep(100);
            var count = frames.Count;
            Thread.Sleep(100);
            Assert.Equal(count, frames.Count);
        }

        [Fact]
        public async Task SingleFrame_IsPublishedOnce_AlsoAfterAContinuousRun_AndLeavesThePanelFreeForTheNextCall()
        {
            var rig = await Initialized();
            await rig.Varex.SetExposureTimeAsync(20);
            await rig.Service.StartAcquisitionAsync();
            Thread.Sleep(100);
            await rig.Service.StopAcquisitionAsync();

            // Subscribing after the continuous run counts only the single frame. The default
            // publisher-thread option puts that frame in the queue before the await returns.
            var frames = new ConcurrentQueue<ImageCapturedEventArgs>();
            rig.Events.GetEvent<ImageCapturedEvent>().Subscribe(frames.Enqueue);
            var result = await rig.Service.AcquireSingleFrameAsync();

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Single(frames);
            Assert.Equal(DetectorStatus.Ready, rig.Service.Status);

            // Single frames and start/stop pairs alternate ten times. Each call must find the
            // panel free after the one before it.
            for (int round = 0; round < 10; round++)
            {
                Assert.True((await rig.Service.AcquireSingleFrameAsync()).IsSuccess);
                Assert.True((await rig.Service.AcquireSingleFrameAsync()).IsSuccess);
                Assert.True((await rig.Service.StartAcquisitionAsync()).IsSuccess);
                Assert.True((await rig.Service.StopAcquisitionAsync()).IsSuccess);
            }
        }

        [Fact]
        public async Task CorrectionsFromTheSettingsWindow_DuringTheLiveView_ReachTheFrames_AndTheLiveViewResumes()
        {
            var rig = await Initialized();
            await rig.Varex.SetExposureTimeAsync(10);
            var frames = new ConcurrentQueue<ImageCapturedEventArgs>();
            var corrections = new ConcurrentQueue<CorrectionCompletedEventArgs>();
            rig.Events.GetEvent<ImageCapturedEvent>().Subscribe(frames.Enqueue, ThreadOption.BackgroundThread);
            rig.Events.GetEvent<CorrectionCompletedEvent>().Subscribe(corrections.Enqueue);
            await rig.Service.StartAcquisitionAsync();
            Assert.True(TestSupport.WaitUntil(() => frames.Count > 0));
            // The last live frame before any correction is kept as raw unsigned 16-bit values for
            // comparison.
            var raw = frames.Last().ImageData.Select(v => (ushort)v).ToArray();
            // Three correction frames keep each correction short while the live view keeps
            // running.
            var window = new DetectorConfigViewModel(rig.Service, rig.Container) { CorrectionFrames = 3 };

            window.DarkCorrectionCommand.Execute();
            // Both conditions are needed: the completion message, and acquisition running again
            // afterwards.
            Assert.True(TestSupport.WaitUntil(() => window.Message.Contains("Dark correction completed") && rig.Service.Status == DetectorStatus.Acquiring), window.Message);
            // Clearing the queue makes the next frame one captured after the correction.
            frames.Clear();
            Assert.True(TestSupport.WaitUntil(() => frames.Count > 0));
            var dark = frames.Last().ImageData.Select(v => (ushort)v).ToArray();

            window.AutoCorrectionCommand.Execute();
            Assert.True(TestSupport.WaitUntil(() => window.Message.Contains("Auto correction completed") && rig.Service.Status == DetectorStatus.Acquiring), window.Message);
            frames.Clear();
            Assert.True(TestSupport.WaitUntil(() => frames.Count > 0));
            var corrected = frames.Last().ImageData.Select(v => (ushort)v).ToArray();
            await rig.Service.StopAcquisitionAsync();

            // Uncorrected: a visible part of the 16-bit range over the dark level, hot pixels above it.
            Assert.InRange(raw.Min(), 5000, 20000);
            // Exactly 9 pixels are hot, at 60000 or above.
            Assert.Equal(9, raw.Count(v => v >= 60000));
            // Leaving out the hot pixels, the dark-corrected minimum sits 900 to 1100 counts below
            // the raw minimum. Dark correction therefore removes about 1000 counts.
            Assert.InRange(dark.Where((_, i) => raw[i] < 60000).Min(), raw.Min() - 1100, raw.Min() - 900);
            // After auto correction no pixel is above 45000, so the 9 hot pixels no longer stand
            // out.
            Assert.Equal(0, corrected.Count(v => v > 45000));
            // The bad-pixel result message must report the same count of 9 that was found in the
            // raw frame.
            Assert.Contains("检测到 9 个坏像素", corrections.Single(c => c.Type == CorrectionType.BadPixel).Result.Message);
        }

        [Fact]
        public async Task AutoCorrection_PublishesEachCorrectionOnce_FindsBadPixels_AndEndsReady()
        {
            var rig = await Initialized();
            await rig.Varex.SetExposureTimeAsync(10);
            var corrections = new ConcurrentQueue<CorrectionCompletedEventArgs>();
            var errors = new ConcurrentQueue<DetectorResult>();
            rig.Events.GetEvent<CorrectionCompletedEvent>().Subscribe(corrections.Enqueue);
            rig.Events.GetEvent<ErrorOccurredEvent>().Subscribe(errors.Enqueue);

            var result = await rig.Service.AutoCorrectionAsync(3);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            // Each correction is published exactly once, in the order dark, gain, bad pixel, then
            // the closing Auto event.
            Assert.Equal(new[] { CorrectionType.Dark, CorrectionType.Gain, CorrectionType.BadPixel, CorrectionType.Auto },
                corrections.Select(c => c.Type));
            // The bad-pixel step must not report zero, so it finds at least one bad pixel.
            Assert.DoesNotContain("检测到 0 个", corrections.Single(c => c.Type == CorrectionType.BadPixel).Result.Message);
            Assert.Empty(errors);
            Assert.Equal(DetectorStatus.Ready, rig.Service.Status);
        }

        [Fact]
        public async Task SettingsWindow_AppliesExposureGainBinningAndRoi_AndRefusesABadSetting()
        {
            var rig = await Initialized();
            var window = new DetectorConfigViewModel(rig.Service, rig.Container);
            // The view model starts from the shipped exposure of 100.
            Assert.Equal(100u, window.ExposureTime);

            window.ExposureTime = 50;
            await window.ApplyExposureAsync();
            window.GainMode = GainMode.High;
            // RunAsync hands the detector to the lambda and writes any failure into Message, as
            // checked further down.
            await window.RunAsync(d => d.SetGainModeAsync(window.GainMode));
            window.BinningMode = BinningMode.Bin2x2;
            await window.RunAsync(d => d.SetBinningModeAsync(window.BinningMode));
            await window.RunAsync(d => d.SetROIAsync(1, 2, 30, 20));
            var frames = new ConcurrentQueue<ImageCapturedEventArgs>();
            rig.Events.GetEvent<ImageCapturedEvent>().Subscribe(frames.Enqueue);
            await rig.Service.AcquireSingleFrameAsync();
            // The frame size follows binning: 64 / 2 by 48 / 2 = 32 by 24. The ROI set above is
            // stored, as checked below, but does not shrink this frame.
            Assert.Equal((32u, 24u, 32 * 24), (frames.Single().Width, frames.Single().Height, frames.Single().ImageData.Length));
            Assert.Equal((50u, GainMode.High, BinningMode.Bin2x2), (rig.Varex.GetExposureTime(), rig.Varex.GetGainMode(), rig.Varex.GetBinningMode()));
            Assert.Equal((1u, 2u, 30u, 20u), rig.Varex.GetROI());

            // Binning value 99 is not a defined mode, so it must be refused and the earlier Bin2x2
            // setting kept.
            await window.RunAsync(d => d.SetBinningModeAsync((BinningMode)99));
            Assert.Contains("Failed to set binning mode", window.Message);
            Assert.Equal(BinningMode.Bin2x2, rig.Varex.GetBinningMode());
        }

        [Fact]
        public async Task CancelledCall_FailsWithoutLeavingError_AndStopDuringACorrectionKeepsCorrecting()
        {
            var rig = await Initialized();
            // A start with a cancelled token fails but leaves the status at Ready, unlike the
            // cancelled initialise above, which left Error.
            var result = await rig.Service.StartAcquisitionAsync(new CancellationToken(canceled: true));
            Assert.False(result.IsSuccess);
            Assert.Equal(DetectorStatus.Ready, rig.Service.Status);

            // The correction is deliberately not awaited, so the stop and start calls below run
            // while it is in progress.
            var dark = rig.Varex.DarkCorrectionAsync(5);
            Assert.True(TestSupport.WaitUntil(() => rig.Service.Status == DetectorStatus.Correcting));
            // A stop during a correction does not interrupt it. The status stays Correcting, and a
            // new start is refused until the correction finishes.
            await rig.Service.StopAcquisitionAsync();
            Assert.Equal(DetectorStatus.Correcting, rig.Service.Status);
            Assert.False((await rig.Service.StartAcquisitionAsync()).IsSuccess);
            Assert.True((await dark).IsSuccess);
            // Once the correction has finished, acquisition can start again.
            Assert.True((await rig.Service.StartAcquisitionAsync()).IsSuccess);
            await rig.Service.StopAcquisitionAsync();
        }
    }
}
