/*
 * Backs the detector settings window. It reads the current detector's info and Varex settings into
 * bindable properties. Each apply or correction command sends one detector call through RunAsync,
 * which shows the result and rereads everything. The detector is looked up in the container on
 * every use, so the window shows a message instead of failing when there is no detector or it is
 * not a Varex model. Corrections go through CorrectAsync, which pauses and resumes acquisition via
 * the detector service around the call.
 */
using System;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using BrameVan.Hardware.Detector.Abstractions;
using BrameVan.Hardware.Detector.Abstractions.Enums;
using BrameVan.Hardware.Detector.Services;

namespace BrameVan.Hardware.Detector.ViewModels
{
    /// <summary>
    /// 探测器配置窗口：状态、信息，以及仅在此处提供的 Varex 设置与校正
    /// Detector settings window: status, info, and the Varex settings and corrections no other screen offers
    /// </summary>
    public class DetectorConfigViewModel : BindableBase
    {
        private readonly IDetectorService _detectorService;
        private readonly IContainerProvider _container;
        private string _message = string.Empty;

        public DetectorConfigViewModel(IDetectorService detectorService, IContainerProvider container)
        {
            _detectorService = detectorService;
            _container = container;
            // Each async lambda is handed to DelegateCommand as a plain action, so control returns
            // to the UI at the first await. The lambdas read the bound properties at the moment
            // they run, not when the command was built.
            RefreshCommand = new DelegateCommand(Refresh);
            ApplyExposureCommand = new DelegateCommand(async () => await ApplyExposureAsync());
            ApplyGainCommand = new DelegateCommand(async () => await RunAsync(d => d.SetGainModeAsync(GainMode)));
            ApplyBinningCommand = new DelegateCommand(async () => await RunAsync(d => d.SetBinningModeAsync(BinningMode)));
            ApplyRoiCommand = new DelegateCommand(async () => await RunAsync(d => d.SetROIAsync(RoiX, RoiY, RoiWidth, RoiHeight)));
            DarkCorrectionCommand = new DelegateCommand(async () => await CorrectAsync(d => d.DarkCorrectionAsync(CorrectionFrames)));
            GainCorrectionCommand = new DelegateCommand(async () => await CorrectAsync(d => d.GainCorrectionAsync(CorrectionFrames)));
            BadPixelCorrectionCommand = new DelegateCommand(async () => await CorrectAsync(d => d.BadPixelCorrectionAsync()));
            AutoCorrectionCommand = new DelegateCommand(async () => await CorrectAsync(d => d.AutoCorrectionAsync(CorrectionFrames)));
            // Loads the current values once so the window opens with the detector's settings.
            Refresh();
        }

        public Array BinningModes => Enum.GetValues(typeof(BinningMode));
        public Array GainModes => Enum.GetValues(typeof(GainMode));

        public DetectorStatus Status => _detectorService.Status;
        public DetectorInfo? Info { get; private set; }
        /// <summary>
        /// These settable properties raise no change notice of their own; Refresh announces them
        /// all at once.
        /// </summary>
        public uint ExposureTime { get; set; }
        public GainMode GainMode { get; set; }
        public BinningMode BinningMode { get; set; }
        public uint RoiX { get; set; }
        public uint RoiY { get; set; }
        public uint RoiWidth { get; set; }
        public uint RoiHeight { get; set; }
        public int CorrectionFrames { get; set; } = 10;
        public string Message { get => _message; private set => SetProperty(ref _message, value); }

        public DelegateCommand RefreshCommand { get; }
        public DelegateCommand ApplyExposureCommand { get; }
        public DelegateCommand ApplyGainCommand { get; }
        public DelegateCommand ApplyBinningCommand { get; }
        public DelegateCommand ApplyRoiCommand { get; }
        public DelegateCommand DarkCorrectionCommand { get; }
        public DelegateCommand GainCorrectionCommand { get; }
        public DelegateCommand BadPixelCorrectionCommand { get; }
        public DelegateCommand AutoCorrectionCommand { get; }

        /// <summary>工厂创建后注册到容器的探测器 | The detector the factory registered in the container</summary>
        private IVarexDetector? Detector
        {
            get
            {
                // Any exception from resolving, and a detector that is not an IVarexDetector, both
                // give null. Refresh skips a null detector and RunAsync reports it in Message.
                try { return _container.Resolve<IAreaDetector>() as IVarexDetector; }
                catch (Exception) { return null; }
            }
        }

        /// <summary>读取当前探测器的状态、信息与设置 | Reads the detector's status, info and settings</summary>
        public void Refresh()
        {
            var detector = Detector;
            if (detector != null)
            {
                Info = detector.GetInfo();
                ExposureTime = detector.GetExposureTime();
                GainMode = detector.GetGainMode();
                BinningMode = detector.GetBinningMode();
                (RoiX, RoiY, RoiWidth, RoiHeight) = detector.GetROI();
            }
            // An empty property name tells WPF that every property changed, so all bindings
            // reread, including the plain setters above and Status.
            RaisePropertyChanged(string.Empty);
        }

        public Task ApplyExposureAsync() => RunAsync(d => d.SetExposureTimeAsync(ExposureTime));

        /// <summary>
        /// 校正需要就绪状态：先停止正在进行的采集，校正后再恢复实时图像
        /// Corrections need Ready: a running acquisition is stopped first and started again afterwards
        /// </summary>
        public async Task CorrectAsync(Func<IVarexDetector, Task<DetectorResult>> correction)
        {
            // Status is read before anything stops, so afterwards only an acquisition that was
            // already running is restarted.
            bool wasAcquiring = _detectorService.Status == DetectorStatus.Acquiring;
            if (wasAcquiring) await _detectorService.StopAcquisitionAsync();
            await RunAsync(correction);
            // Message still holds the correction's result, because the stop and start results are
            // not written to it.
            if (wasAcquiring) await _detectorService.StartAcquisitionAsync();
            // Raised again because the restart changes Status after RunAsync's Refresh has already
            // run.
            RaisePropertyChanged(nameof(Status));
        }

        /// <summary>对探测器执行一次调用并显示结果 | Runs one detector call and shows its result</summary>
        public async Task RunAsync(Func<IVarexDetector, Task<DetectorResult>> call)
        {
            var detector = Detector;
            if (detector == null)
            {
                Message = "探测器未初始化 | Detector not initialized";
                return;
            }
            var result = await call(detector);
            // A success with a null message shows OK; a failure shows ErrorMessage.
            Message = result.IsSuccess ? result.Message ?? "OK" : result.ErrorMessage;
            // Rereads the settings so the fields show what the detector now reports, which may
            // differ from what was entered.
            Refresh();
        }
    }
}
