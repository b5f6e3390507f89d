/*
 * Serves as the main window's view model, exposing its commands and bound state and routing each
 * command to a service resolved from the Prism container, to a tool window or to the shared CNC
 * editor. The image panel shows either a pipeline editor view or one CNC page view that is created
 * once and reused, and the CNC commands first switch the panel to that view and then forward to
 * the CNC editor view model. Viewport images come from file loading, pipeline previews, cached CNC
 * node results and gray-scale processing. All of them go through
 * IMainViewportService.SetManualImage, while the realtime and source-mode flags are read back from
 * that same service. Tool windows are kept one at a time through nullable window fields that are
 * cleared when the window closes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Diagnostics;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Emgu.CV;
using Emgu.CV.Structure;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using BrameVan.Common.Localization.ViewModels;
using BrameVan.Common.Localization.Views;
using BrameVan.Services;
using BrameVan.Common.GeneralForm.Views;
using BrameVan.Common.PdfViewer.Interfaces;
using XP.ImageProcessing.Core;
using XP.ImageProcessing.Processors;
using XP.Camera.Calibration;
using XP.Camera.Calibration.Controls;
using XP.Camera.Calibration.ViewModels;
using BrameVan.Events;
using BrameVan.Common.Resources;
using BrameVan.Services.MainViewport;
using BrameVan.Services.Storage;
using BrameVan.ViewModels.Cnc;
using BrameVan.Views.Cnc;
using BrameVan.Views;
using BrameVan.Views.ImageProcessing;
using BrameVan.Hardware.Detector.Views;
using XP.Hardware.MotionControl.Abstractions;
using XP.Hardware.MotionControl.Services;
using XP.Hardware.MotionControl.Views;
using BrameVan.Hardware.PLC.Views;
using BrameVan.Hardware.RaySource.Services;
using BrameVan.Hardware.RaySource.Abstractions;
using BrameVan.Hardware.RaySource.Views;
using XP.ReportEngine.ViewModels;
using XP.ReportEngine.Views;

namespace BrameVan.ViewModels
{
    /// <summary>
    /// 主窗口 ViewModel
    /// </summary>
    public class MainViewModel : BindableBase
    {
        /// <summary>
        /// Width in device-independent units given to the image panel while the CNC page view is
        /// shown, against 320 for the pipeline editor.
        /// </summary>
        private const double CncEditorHostWidth = 452;

        /// <summary>
        /// Module-scoped logger built in the constructor from the injected logger service.
        /// </summary>
        private readonly ILoggerService _logger;
        /// <summary>
        /// Used both to resolve services on demand inside command handlers and to build the CNC
        /// editor view model once in the constructor.
        /// </summary>
        private readonly IContainerProvider _containerProvider;
        private readonly IEventAggregator _eventAggregator;
        private readonly IMainViewportService _mainViewportService;
        private readonly IXpDataPathService _xpDataPathService;
        /// <summary>
        /// Single CNC editor view model for the lifetime of this object; every CNC command and the
        /// CNC page view share it, so program state survives switching panels.
        /// </summary>
        private readonly CncEditorViewModel _cncEditorViewModel;
        /// <summary>
        /// Created once with the shared view model as DataContext and put back into
        /// ImagePanelContent each time CNC mode is entered, so the visual tree and its state are
        /// reused rather than rebuilt.
        /// </summary>
        private readonly CncPageView _cncPageView;
        private string _statusMessage = "就绪";
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }
        /// <summary>
        /// Starts empty in the constructor, and nothing else in this class fills it.
        /// </summary>
        public ObservableCollection<object> NavigationTree { get; set; }
        public DelegateCommand NavigateHomeCommand { get; set; }
        public DelegateCommand NavigateInspectCommand { get; set; }
        public DelegateCommand OpenFileCommand { get; set; }
        public DelegateCommand ExportCommand { get; set; }
        public DelegateCommand ClearCommand { get; set; }
        public DelegateCommand EditPropertiesCommand { get; set; }
        public DelegateCommand OpenImageProcessingCommand { get; }
        public DelegateCommand LoadImageCommand { get; }
        public DelegateCommand OpenPipelineEditorCommand { get; }
        public DelegateCommand OpenCncEditorCommand { get; }
        public DelegateCommand OpenMatrixEditorCommand { get; }
        public DelegateCommand OpenToolboxCommand { get; }
        public DelegateCommand OpenLibraryVersionsCommand { get; }
        public DelegateCommand OpenUserManualCommand { get; }
        public DelegateCommand OpenSettingsCommand { get; }
        public DelegateCommand BrowseDataRootPathCommand { get; }
        public DelegateCommand ResetDataRootPathCommand { get; }
        public DelegateCommand SaveDataRootPathCommand { get; }
        public DelegateCommand NewCncProgramCommand { get; }
        public DelegateCommand SaveCncProgramCommand { get; }
        public DelegateCommand LoadCncProgramCommand { get; }
        public DelegateCommand InsertReferencePointCommand { get; }
        public DelegateCommand InsertSavePositionCommand { get; }
        public DelegateCommand InsertCompleteProgramCommand { get; }
        public DelegateCommand InsertInspectionMarkerCommand { get; }
        public DelegateCommand InsertInspectionModuleCommand { get; }
        public DelegateCommand InsertBuiltInInspectionModuleCommand { get; }
        public DelegateCommand InsertSaveNodeCommand { get; }
        public DelegateCommand InsertPauseDialogCommand { get; }
        public DelegateCommand InsertWaitDelayCommand { get; }
        public DelegateCommand RunCncCommand { get; }
        public DelegateCommand StopCncCommand { get; }
        public DelegateCommand OpenCameraSettingsCommand { get; }
        public DelegateCommand OpenCameraChessboardCalibrationCommand { get; }
        public DelegateCommand OpenCameraCalibrationCommand { get; }
        public DelegateCommand AxisResetCommand { get; }
        public DelegateCommand OpenDoorCommand { get; }
        public DelegateCommand CloseDoorCommand { get; }
        public DelegateCommand OpenDetectorConfigCommand { get; }
        public DelegateCommand OpenMotionDebugCommand { get; }
        public DelegateCommand OpenPlcAddrConfigCommand { get; }
        public DelegateCommand OpenRaySourceConfigCommand { get; }
        public DelegateCommand OpenReportConfigCommand { get; }
        public DelegateCommand WarmUpCommand { get; }
        public DelegateCommand PointDistanceMeasureCommand { get; }
        public DelegateCommand PointLineDistanceMeasureCommand { get; }
        public DelegateCommand AngleMeasureCommand { get; }
        public DelegateCommand ThroughHoleFillRateMeasureCommand { get; }
        public DelegateCommand BgaDetectionCommand { get; }
        public DelegateCommand VoidDetectionCommand { get; }
        public DelegateCommand BubbleMeasureCommand { get; }
        /// <summary>
        /// Holds only the bound value; nothing in this class reads it.
        /// </summary>
        private bool _isScaleBarVisible;
        public bool IsScaleBarVisible
        {
            get => _isScaleBarVisible;
            set => SetProperty(ref _isScaleBarVisible, value);
        }
        public DelegateCommand ToggleCrosshairCommand { get; }
        public DelegateCommand WhiteBackgroundDetectionCommand { get; }
        public DelegateCommand BlackBackgroundDetectionCommand { get; }
        public DelegateCommand GrayscaleCommand { get; }
        public DelegateCommand SharpenCommand { get; }
        public DelegateCommand EnhanceCommand { get; }
        public DelegateCommand OpenLanguageSwitcherCommand { get; }
        public DelegateCommand OpenRealTimeLogViewerCommand { get; }
        public DelegateCommand UseLiveDetectorSourceCommand { get; }

        #region Properties

        /// <summary>
        /// Default star width for the viewport column; the constructor and both panel-switching
        /// paths set it back to the same value.
        /// </summary>
        private GridLength _viewportPanelWidth = new(1, GridUnitType.Star);
        private GridLength _imagePanelWidth = new(320);
        /// <summary>
        /// Each nullable window field holds the single live instance of a tool window, or null when
        /// none is open; ShowOrActivate sets it after showing and clears it from the window's
        /// Closed handler.
        /// </summary>
        private Window? _motionDebugWindow;
        private Window? _detectorConfigWindow;
        private Window? _plcAddrConfigWindow;
        private Window? _realTimeLogViewerWindow;
        private Window? _settingsWindow;
        private Window? _toolboxWindow;
        private Window? _imageProcessingWindow;
        private Window? _pipelineEditorWindow;
        private Window? _raySourceConfigWindow;
        private Window? _reportConfigWindow;
        /// <summary>
        /// Status text that the navigation handlers below overwrite with a short label of the
        /// action taken.
        /// </summary>
        private string _licenseInfo = "当前时间";
        private object? _imagePanelContent;
        /// <summary>
        /// Editable copy of the data root path; typing, browsing or resetting changes only this
        /// value, and the service keeps its old root until SaveDataRootPathCommand runs.
        /// </summary>
        private string _dataRootPath = string.Empty;
        /// <summary>
        /// True while the CNC page view occupies the image panel; ExecuteOpenCncEditor reads it to
        /// toggle between the two panel contents.
        /// </summary>
        private bool _isCncEditorMode;
        private BuiltInInspectionModuleItem? _selectedBuiltInInspectionModule;

        /// <summary>
        /// Reads and writes the flag on the viewport service itself, so this property never goes
        /// stale against the service; the setter returns early when the value is unchanged to avoid
        /// a redundant service call and notifications.
        /// </summary>
        public bool IsMainViewportRealtimeEnabled
        {
            get => _mainViewportService.IsRealtimeDisplayEnabled;
            set
            {
                if (_mainViewportService.IsRealtimeDisplayEnabled == value)
                    return;

                _mainViewportService.SetRealtimeDisplayEnabled(value);
                RaisePropertyChanged();
                // IsMeasurementToolsEnabled is computed from this flag and has no setter, so its
                // change notification has to be raised here by hand.
                RaisePropertyChanged(nameof(IsMeasurementToolsEnabled));
            }
        }

        /// <summary>
        /// Measurement tools are enabled exactly when realtime display is off; with realtime on it
        /// is false, and with realtime off it is true.
        /// </summary>
        public bool IsMeasurementToolsEnabled => !IsMainViewportRealtimeEnabled;

        /// <summary>
        /// Computed from the service's current source mode, so it only refreshes in the UI when a
        /// notification is raised for it by name, as the load-image, live-source and viewport state
        /// handlers do.
        /// </summary>
        public bool IsUsingLiveDetectorSource => _mainViewportService.CurrentSourceMode == MainViewportSourceMode.LiveDetector;

        public string LicenseInfo
        {
            get => _licenseInfo;
            set => SetProperty(ref _licenseInfo, value);
        }

        public string DataRootPath
        {
            get => _dataRootPath;
            set => SetProperty(ref _dataRootPath, value);
        }

        /// <summary>
        /// The four path properties read straight from the data path service; after a root path
        /// save they are refreshed by explicit notifications because the service does not notify
        /// this class.
        /// </summary>
        public string PlanRootPath => _xpDataPathService.PlanPath;

        public string ToolsRootPath => _xpDataPathService.ToolsPath;

        public string ResultsRootPath => _xpDataPathService.DataPath;

        public string ReportRootPath => _xpDataPathService.ReportPath;

        /// <summary>
        /// Filled by LoadBuiltInInspectionModules with one entry per .xpm file found under the
        /// tools path.
        /// </summary>
        public ObservableCollection<BuiltInInspectionModuleItem> BuiltInInspectionModules { get; } = [];

        public BuiltInInspectionModuleItem? SelectedBuiltInInspectionModule
        {
            get => _selectedBuiltInInspectionModule;
            set
            {
                // InsertBuiltInInspectionModuleCommand's CanExecute depends on this selection, so
                // a real change re-queries it; the null-conditional covers any set that happens
                // while the command is still unassigned.
                if (SetProperty(ref _selectedBuiltInInspectionModule, value))
                {
                    InsertBuiltInInspectionModuleCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// 图像面板内容（PipelineEditorView 或 CncPageView）
        /// </summary>
        public object? ImagePanelContent
        {
            get => _imagePanelContent;
            set => SetProperty(ref _imagePanelContent, value);
        }

        /// <summary>
        /// 图像区行宽度（CNC 编辑模式下可调）
        /// </summary>
        public GridLength ImagePanelWidth
        {
            get => _imagePanelWidth;
            set => SetProperty(ref _imagePanelWidth, value);
        }

        /// <summary>
        /// 图像视口行宽度
        /// </summary>
        public GridLength ViewportPanelWidth
        {
            get => _viewportPanelWidth;
            set => SetProperty(ref _viewportPanelWidth, value);
        }

        /// <summary>
        /// Read-through properties with no backing field; the PropertyChanged handler added in the
        /// constructor raises their notifications whenever the CNC editor view model reports the
        /// matching property.
        /// </summary>
        public string CncStatusMessage => _cncEditorViewModel.StatusMessage;

        public bool CncHasExecutionError => _cncEditorViewModel.HasExecutionError;

        private string _cursorInfoText = "X: --  Y: --  Gray: --";
        public string CursorInfoText
        {
            get => _cursorInfoText;
            set => SetProperty(ref _cursorInfoText, value);
        }
        #endregion

        /// <summary>
        /// Dependencies are checked for null first and an ArgumentNullException is thrown for any
        /// that is missing; the CNC view model and view are then created before any command,
        /// because the event relays and the CNC commands capture them.
        /// </summary>
        public MainViewModel(
            ILoggerService logger,
            IContainerProvider containerProvider,
            IEventAggregator eventAggregator,
            IMainViewportService mainViewportService,
            IXpDataPathService xpDataPathService)
        {
            // ForModule scopes the log output to this class; a null logger service throws before
            // ForModule is reached, because of the null-conditional followed by the throw
            // expression.
            _logger = logger?.ForModule<MainViewModel>() ?? throw new ArgumentNullException(nameof(logger));
            _containerProvider = containerProvider ?? throw new ArgumentNullException(nameof(containerProvider));
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            _mainViewportService = mainViewportService ?? throw new ArgumentNullException(nameof(mainViewportService));
            _xpDataPathService = xpDataPathService ?? throw new ArgumentNullException(nameof(xpDataPathService));
            _cncEditorViewModel = _containerProvider.Resolve<CncEditorViewModel>();
            _cncPageView = new CncPageView { DataContext = _cncEditorViewModel };
            _mainViewportService.StateChanged += OnMainViewportStateChanged;
            // Relays four CNC editor property changes to the main window: status text and error
            // flag become this class's read-through notifications, running state re-queries the
            // Run/Stop commands, and a node selection swaps the viewport image.
            _cncEditorViewModel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(CncEditorViewModel.StatusMessage))
                    RaisePropertyChanged(nameof(CncStatusMessage));
                else if (e.PropertyName == nameof(CncEditorViewModel.HasExecutionError))
                    RaisePropertyChanged(nameof(CncHasExecutionError));
                else if (e.PropertyName == nameof(CncEditorViewModel.IsRunning))
                {
                    // These lambdas run only when the CNC editor later raises PropertyChanged,
                    // after the constructor has assigned RunCncCommand and StopCncCommand further
                    // down.
                    RunCncCommand.RaiseCanExecuteChanged();
                    StopCncCommand.RaiseCanExecuteChanged();
                }
                else if (e.PropertyName == nameof(CncEditorViewModel.SelectedNode))
                {
                    // 节点切换时更新图像：有缓存则显示缓存，否则保留当前图像
                    var node = _cncEditorViewModel.SelectedNode;
                    if (node?.ResultImage != null)
                    {
                        _logger.Info("[Image] Switched to node [{Name}], showing cached result image.", node.Name);
                        // The source label names the node, so the viewport can tell a cached CNC
                        // result apart from a loaded file; when the node has no cached image the
                        // viewport keeps what it shows.
                        _mainViewportService.SetManualImage(node.ResultImage, $"CNC node: {node.Name}");
                    }
                }
            };
            // Run and Stop take their CanExecute from the inner CNC commands, so each change in
            // the inner command's availability is passed on here to keep the menu buttons in step.
            _cncEditorViewModel.RunCncCommand.CanExecuteChanged += (_, _) => RunCncCommand.RaiseCanExecuteChanged();
            _cncEditorViewModel.StopCncCommand.CanExecuteChanged += (_, _) => StopCncCommand.RaiseCanExecuteChanged();
            // ThreadOption.UIThread makes Prism deliver the preview on the UI thread whatever
            // thread publishes it, so OnPipelinePreviewUpdated can touch the viewport service
            // directly.
            _eventAggregator.GetEvent<PipelinePreviewUpdatedEvent>().Subscribe(OnPipelinePreviewUpdated, ThreadOption.UIThread);

            NavigationTree = [];
            NavigateHomeCommand = new DelegateCommand(OnNavigateHome);
            NavigateInspectCommand = new DelegateCommand(OnNavigateInspect);
            OpenFileCommand = new DelegateCommand(OnOpenFile);
            ExportCommand = new DelegateCommand(OnExport);
            ClearCommand = new DelegateCommand(OnClear);
            EditPropertiesCommand = new DelegateCommand(OnEditProperties);

            LoadImageCommand = new DelegateCommand(ExecuteLoadImage);
            // Image processing and pipeline editor windows use ShowOrActivate, so a second click
            // brings the existing window forward instead of opening another.
            OpenImageProcessingCommand = new DelegateCommand(() => ShowOrActivate(_imageProcessingWindow, w => _imageProcessingWindow = w, () => new ImageProcessingWindow(), "图像处理"));
            OpenPipelineEditorCommand = new DelegateCommand(() => ShowOrActivate(_pipelineEditorWindow, w => _pipelineEditorWindow = w, () => new PipelineEditorWindow(), "流水线编辑器"));
            OpenCncEditorCommand = new DelegateCommand(ExecuteOpenCncEditor);
            // Matrix editor and library versions windows go through ShowWindow, which does not
            // track the instance, so each click opens a new window.
            OpenMatrixEditorCommand = new DelegateCommand(() => ShowWindow(new MatrixEditorWindow(), "矩阵编辑"));
            OpenToolboxCommand = new DelegateCommand(ExecuteOpenToolbox);
            OpenLibraryVersionsCommand = new DelegateCommand(() => ShowWindow(new LibraryVersionsWindow(), "关于"));
            OpenUserManualCommand = new DelegateCommand(ExecuteOpenUserManual);
            OpenCameraSettingsCommand = new DelegateCommand(ExecuteOpenCameraSettings);
            OpenCameraChessboardCalibrationCommand = new DelegateCommand(ExecuteOpenCameraChessboardCalibration);
            OpenCameraCalibrationCommand = new DelegateCommand(ExecuteOpenCameraCalibration);
            OpenSettingsCommand = new DelegateCommand(ExecuteOpenSettings);
            BrowseDataRootPathCommand = new DelegateCommand(ExecuteBrowseDataRootPath);
            ResetDataRootPathCommand = new DelegateCommand(ExecuteResetDataRootPath);
            SaveDataRootPathCommand = new DelegateCommand(ExecuteSaveDataRootPath);
            // Each CNC editing command goes through ExecuteCncEditorAction, which first switches
            // the image panel to the CNC view and then executes the same-named command on the
            // shared CNC editor view model.
            NewCncProgramCommand = new DelegateCommand(() => ExecuteCncEditorAction(vm => vm.NewProgramCommand.Execute()));
            SaveCncProgramCommand = new DelegateCommand(() => ExecuteCncEditorAction(vm => vm.SaveProgramCommand.Execute()));
            LoadCncProgramCommand = new DelegateCommand(() => ExecuteCncEditorAction(vm => vm.LoadProgramCommand.Execute()));
            InsertReferencePointCommand = new DelegateCommand(() => ExecuteCncEditorAction(vm => vm.InsertReferencePointCommand.Execute()));
            InsertSavePositionCommand = new DelegateCommand(() => ExecuteCncEditorAction(vm => vm.InsertSavePositionCommand.Execute()));
            InsertCompleteProgramCommand = new DelegateCommand(() => ExecuteCncEditorAction(vm => vm.InsertCompleteProgramCommand.Execute()));
            InsertInspectionMarkerCommand = new DelegateCommand(() => ExecuteCncEditorAction(vm => vm.InsertInspectionMarkerCommand.Execute()));
            InsertInspectionModuleCommand = new DelegateCommand(() => ExecuteCncEditorAction(vm => vm.InsertInspectionModuleCommand.Execute()));
            // The async lambda makes this an async void handler;
            // ExecuteInsertBuiltInInspectionModuleAsync catches its own exceptions, so failures
            // are reported by a message box rather than escaping to the dispatcher.
            InsertBuiltInInspectionModuleCommand = new DelegateCommand(
                async () => await ExecuteInsertBuiltInInspectionModuleAsync(),
                CanExecuteInsertBuiltInInspectionModule);
            InsertSaveNodeCommand = new DelegateCommand(() => ExecuteCncEditorAction(vm => vm.InsertSaveNodeCommand.Execute()));
            InsertPauseDialogCommand = new DelegateCommand(() => ExecuteCncEditorAction(vm => vm.InsertPauseDialogCommand.Execute()));
            InsertWaitDelayCommand = new DelegateCommand(() => ExecuteCncEditorAction(vm => vm.InsertWaitDelayCommand.Execute()));
            // Can-execute of Run and Stop is taken from the inner CNC commands at query time, so
            // these wrappers are enabled exactly when the inner ones are.
            RunCncCommand = new DelegateCommand(() => ExecuteCncEditorAction(vm => vm.RunCncCommand.Execute()), () => _cncEditorViewModel.RunCncCommand.CanExecute());
            StopCncCommand = new DelegateCommand(() => ExecuteCncEditorAction(vm => vm.StopCncCommand.Execute()), () => _cncEditorViewModel.StopCncCommand.CanExecute());
            AxisResetCommand = new DelegateCommand(ExecuteAxisReset);
            OpenDoorCommand = new DelegateCommand(ExecuteOpenDoor);
            CloseDoorCommand = new DelegateCommand(ExecuteCloseDoor);
            OpenDetectorConfigCommand = new DelegateCommand(ExecuteOpenDetectorConfig);
            OpenMotionDebugCommand = new DelegateCommand(ExecuteOpenMotionDebug);
            OpenPlcAddrConfigCommand = new DelegateCommand(ExecuteOpenPlcAddrConfig);
            OpenRaySourceConfigCommand = new DelegateCommand(ExecuteOpenRaySourceConfig);
            OpenReportConfigCommand = new DelegateCommand(ExecuteOpenReportConfig);
            WarmUpCommand = new DelegateCommand(ExecuteWarmUp);
            PointDistanceMeasureCommand = new DelegateCommand(ExecutePointDistanceMeasure);
            PointLineDistanceMeasureCommand = new DelegateCommand(ExecutePointLineDistanceMeasure);
            AngleMeasureCommand = new DelegateCommand(ExecuteAngleMeasure);
            ThroughHoleFillRateMeasureCommand = new DelegateCommand(ExecuteThroughHoleFillRateMeasure);
            BgaDetectionCommand = new DelegateCommand(ExecuteBgaDetection);
            VoidDetectionCommand = new DelegateCommand(ExecuteVoidDetection);
            BubbleMeasureCommand = new DelegateCommand(ExecuteBubbleMeasure);
            // The crosshair toggle carries no payload and needs no loaded image; subscribers
            // decide what toggling means.
            ToggleCrosshairCommand = new DelegateCommand(() => _eventAggregator.GetEvent<ToggleCrosshairEvent>().Publish());
            WhiteBackgroundDetectionCommand = new DelegateCommand(ExecuteWhiteBackgroundDetection);
            BlackBackgroundDetectionCommand = new DelegateCommand(ExecuteBlackBackgroundDetection);
            GrayscaleCommand = new DelegateCommand(ExecuteGrayscale);
            SharpenCommand = new DelegateCommand(ExecuteSharpen);
            EnhanceCommand = new DelegateCommand(ExecuteEnhance);
            OpenLanguageSwitcherCommand = new DelegateCommand(ExecuteOpenLanguageSwitcher);
            OpenRealTimeLogViewerCommand = new DelegateCommand(ExecuteOpenRealTimeLogViewer);
            UseLiveDetectorSourceCommand = new DelegateCommand(ExecuteUseLiveDetectorSource);

            // Starts in pipeline-editor mode with the same panel widths that ExecuteOpenCncEditor
            // restores when leaving CNC mode.
            ImagePanelContent = new PipelineEditorView();
            ViewportPanelWidth = new GridLength(1, GridUnitType.Star);
            ImagePanelWidth = new GridLength(320);
            // The editable path starts from the root the service currently uses, and the module
            // list is loaded from the tools path under that root.
            DataRootPath = _xpDataPathService.RootPath;
            LoadBuiltInInspectionModules();

            _logger.Info("MainViewModel 已初始化");
        }

        #region Private Methods

        /// <summary>
        /// Sets the main window as owner so the tool window stays above it and closes with it;
        /// nothing keeps a reference, so repeated calls open separate windows.
        /// </summary>
        private void ShowWindow(Window window, string name)
        {
            window.Owner = Application.Current.MainWindow;
            window.Show();
            _logger.Info("{Name} 窗口已打开", name);
        }

        /// <summary>
        /// Keeps at most one live window per caller-owned field: the field is passed by value, so
        /// the setWindow delegate is how the caller's field gets written. A loaded window is only
        /// activated; otherwise a new one is built by the factory.
        /// </summary>
        private void ShowOrActivate(Window? currentWindow, Action<Window?> setWindow, Func<Window> factory, string name)
        {
            if (currentWindow is { IsLoaded: true })
            {
                currentWindow.Activate();
                return;
            }

            var w = factory();
            w.Owner = Application.Current.MainWindow;
            w.ShowInTaskbar = true;
            // Subscribed before Show so that closing the window always clears the caller's field,
            // which lets the next call create a fresh window instead of activating a closed one.
            w.Closed += (_, _) => setWindow(null);
            w.Show();
            // The field is written only after Show returns, so a factory or Show that throws
            // leaves the field as it was.
            setWindow(w);
            _logger.Info("{Name} 窗口已打开", name);
        }

        private void ExecuteOpenToolbox()
        {
            ShowOrActivate(_toolboxWindow, w => _toolboxWindow = w, () => new OperatorToolboxWindow(), "Operator Toolbox");
        }

        /// <summary>
        /// Acts as a toggle: in CNC mode it builds a new PipelineEditorView and restores the 320
        /// width, otherwise it enters CNC mode. The CNC view itself is not rebuilt on either path.
        /// </summary>
        private void ExecuteOpenCncEditor()
        {
            if (_isCncEditorMode)
            {
                // 切换回管线编辑器
                ImagePanelContent = new PipelineEditorView();
                ViewportPanelWidth = new GridLength(1, GridUnitType.Star);
                ImagePanelWidth = new GridLength(320);
                _isCncEditorMode = false;
                _logger.Info("已退出 CNC 编辑模式");
                return;
            }

            ShowCncEditor();
        }

        /// <summary>
        /// Every forwarded CNC command enters CNC mode first, so the editor is visible when the
        /// action changes the program; calling it while already in CNC mode just reassigns the same
        /// view and widths.
        /// </summary>
        private void ExecuteCncEditorAction(Action<CncEditorViewModel> action)
        {
            ArgumentNullException.ThrowIfNull(action);

            ShowCncEditor();
            action(_cncEditorViewModel);
        }

        /// <summary>
        /// Reassigns the shared _cncPageView rather than a new instance, so the CNC editor's state
        /// and any selection are kept across switches.
        /// </summary>
        private void ShowCncEditor()
        {
            ImagePanelContent = _cncPageView;
            ViewportPanelWidth = new GridLength(1, GridUnitType.Star);
            ImagePanelWidth = new GridLength(CncEditorHostWidth);
            _isCncEditorMode = true;
            _logger.Info("CNC 编辑器已切换到主界面图像区域");
        }

        private void ExecuteOpenUserManual()
        {
            try
            {
                // The UserManual app setting can be absolute or relative; a relative value is
                // resolved against the application base directory.
                string? relativePath = ConfigurationManager.AppSettings["UserManual"];
                var manualPath = System.IO.Path.IsPathRooted(relativePath)
                    ? relativePath
                    : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath ?? "");
                // A missing or empty setting is reported as not configured before any file check;
                // the path combined above for that case is never used.
                if (string.IsNullOrEmpty(relativePath))
                {
                    _logger.Warn("User manual path is not configured.");
                    MessageBox.Show("User manual path is not configured. Please check the UserManual setting in App.config.", "Info", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!File.Exists(manualPath))
                {
                    _logger.Warn("User manual file not found: {Path}", manualPath);
                    MessageBox.Show($"User manual file not found:\n{manualPath}", "Info", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var pdfViewer = _containerProvider.Resolve<IPdfViewerService>();
                // The PDF viewer service receives the open stream and the bare file name for
                // display; this method does not close the stream itself.
                var stream = File.OpenRead(manualPath);
                var fileName = System.IO.Path.GetFileName(manualPath);
                pdfViewer.OpenViewer(stream, fileName);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to open user manual.");
                MessageBox.Show($"Failed to open user manual: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExecuteOpenCameraSettings()
        {
            try
            {
                // The camera panel view model is resolved from the container, and the settings
                // window is given that same instance so both see one camera connection state.
                var cameraPanelViewModel = _containerProvider.Resolve<NavigationPropertyPanelViewModel>();

                // Settings open only for a connected camera; otherwise an information box is shown
                // and no window is created.
                if (!cameraPanelViewModel.IsCameraConnected)
                {
                    MessageBox.Show("Please connect the camera first", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var settingsWindow = new CameraSettingsWindow(cameraPanelViewModel)
                {
                    Owner = Application.Current.MainWindow
                };
                settingsWindow.Show();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to open camera settings.");
            }
        }

        private void ExecuteOpenCameraChessboardCalibration()
        {
            // Each call builds a plain host window with a new calibration view model and dialog
            // service, shown modally, so no calibration state carries over between openings.
            var win = new System.Windows.Window
            {
                Title = BrameVan.Common.Resources.Resources.ChessboardToolTitle,
                Width = 1600,
                Height = 900,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Icon = Application.Current.MainWindow?.Icon
            };
            var dialogService = new DefaultCalibrationDialogService();
            var vm = new ChessboardCalibrationViewModel(dialogService);
            var control = new ChessboardCalibrationControl { DataContext = vm };
            win.Content = control;
            win.ShowDialog();
        }

        private void ExecuteOpenCameraCalibration()
        {
            var win = new System.Windows.Window
            {
                Title = BrameVan.Common.Resources.Resources.CalibrationToolTitle,
                Width = 1400,
                Height = 850,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Icon = System.Windows.Application.Current.MainWindow?.Icon
            };
            var dialogService = new DefaultCalibrationDialogService();
            var vm = new CalibrationViewModel(dialogService);
            var control = new CalibrationControl { DataContext = vm };
            win.Content = control;
            win.ShowDialog();
        }

        private void ExecuteOpenSettings()
        {
            try
            {
                // The settings window gets this view model, which is how it binds to DataRootPath
                // and the browse, reset and save path commands.
                ShowOrActivate(_settingsWindow, w => _settingsWindow = w, () => new BrameVan.Views.SettingsWindow(this), "Settings");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to open settings window");
                MessageBox.Show($"Failed to open settings window: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExecuteBrowseDataRootPath()
        {
            try
            {
                // Starts in the edited path when that folder exists, else in the service's current
                // root, so an invalid typed path still opens the dialog somewhere sensible.
                var dialog = new OpenFolderDialog
                {
                    Title = "选择 XP 数据根目录",
                    InitialDirectory = Directory.Exists(DataRootPath)
                        ? DataRootPath
                        : _xpDataPathService.RootPath
                };

                // ShowDialog returns a nullable bool; only an explicit true updates the edited
                // path, and cancelling leaves it unchanged.
                if (dialog.ShowDialog() == true)
                {
                    DataRootPath = dialog.FolderName;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to browse XP data root.");
                MessageBox.Show($"Failed to browse data root: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExecuteResetDataRootPath()
        {
            // Only the edited value changes; the default takes effect after
            // SaveDataRootPathCommand.
            DataRootPath = _xpDataPathService.DefaultRootPath;
        }

        private void ExecuteSaveDataRootPath()
        {
            try
            {
                // Saves the edited value and then reloads it from the service, so the text box
                // shows whatever root the service actually holds after saving.
                _xpDataPathService.SaveRootPath(DataRootPath);
                DataRootPath = _xpDataPathService.RootPath;
                RaisePropertyChanged(nameof(PlanRootPath));
                RaisePropertyChanged(nameof(ToolsRootPath));
                RaisePropertyChanged(nameof(ResultsRootPath));
                RaisePropertyChanged(nameof(ReportRootPath));
                // The tools path depends on the root, so the built-in module list is rebuilt from
                // the new location and its selection moves to the first module found.
                LoadBuiltInInspectionModules();
                MessageBox.Show(
                    "XP data root saved. New save/load dialogs will use the new path immediately.",
                    "Info",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to save XP data root.");
                MessageBox.Show($"Failed to save data root: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private bool CanExecuteInsertBuiltInInspectionModule() => SelectedBuiltInInspectionModule is not null;

        /// <summary>
        /// The selection is copied into a local first, so a selection change during the await
        /// cannot change which file is logged on failure.
        /// </summary>
        private async Task ExecuteInsertBuiltInInspectionModuleAsync()
        {
            var module = SelectedBuiltInInspectionModule;
            if (module is null)
                return;

            try
            {
                ShowCncEditor();
                // The CNC view is shown before awaiting the insert, so the user sees the editor
                // while the pipeline file is read.
                await _cncEditorViewModel.InsertInspectionModuleFromPipelineFileAsync(module.FilePath);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to insert built-in inspection module: {FilePath}", module.FilePath);
                MessageBox.Show($"Failed to insert built-in inspection module: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadBuiltInInspectionModules()
        {
            // Cleared before any checks, so a missing tools folder or an enumeration error leaves
            // an empty list with no selection rather than stale entries from an earlier root.
            BuiltInInspectionModules.Clear();

            try
            {
                var toolsPath = _xpDataPathService.ToolsPath;
                if (!Directory.Exists(toolsPath))
                {
                    SelectedBuiltInInspectionModule = null;
                    return;
                }

                // Searches the tools folder and all subfolders for .xpm files and sorts full paths
                // case-insensitively; ToList finishes the enumeration before the observable
                // collection is touched, so an IO error mid-scan adds nothing.
                var modules = Directory.EnumerateFiles(toolsPath, "*.xpm", SearchOption.AllDirectories)
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .Select(path => new BuiltInInspectionModuleItem(
                        GetBuiltInModuleDisplayName(toolsPath, path),
                        path))
                    .ToList();

                foreach (var module in modules)
                {
                    BuiltInInspectionModules.Add(module);
                }

                // FirstOrDefault gives null for an empty folder, which disables the insert command
                // through the selection setter.
                SelectedBuiltInInspectionModule = BuiltInInspectionModules.FirstOrDefault();
                _logger.Info("Loaded {Count} built-in inspection modules from {ToolsPath}", BuiltInInspectionModules.Count, toolsPath);
            }
            catch (Exception ex)
            {
                SelectedBuiltInInspectionModule = null;
                _logger.Error(ex, "Failed to load built-in inspection modules.");
            }
        }

        /// <summary>
        /// Builds the display name as the path relative to the tools folder, without extension and
        /// with '/' separators; for example &lt;tools&gt;\Solder\bga.xpm becomes "Solder/bga" on
        /// Windows.
        /// </summary>
        private static string GetBuiltInModuleDisplayName(string toolsPath, string filePath)
        {
            var relativePath = Path.GetRelativePath(toolsPath, filePath);
            // ChangeExtension with null removes the extension; the fallback keeps the relative
            // path if it returns null.
            var displayPath = Path.ChangeExtension(relativePath, null) ?? relativePath;
            return displayPath.Replace(Path.DirectorySeparatorChar, '/');
        }

        private void ExecuteAxisReset()
        {
            // Axis reset moves hardware, so it runs only after the user presses OK; Cancel or
            // closing the box returns without resolving the motion system.
            var result = MessageBox.Show("Confirm axis reset?", "Axis Reset", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (result != MessageBoxResult.OK) return;

            try
            {
                var motionSystem = _containerProvider.Resolve<IMotionSystem>();
                var motionResult = motionSystem.AxisReset.Reset();
                // A result reporting failure is shown with a warning icon and is not logged, while
                // a thrown exception is both logged and shown with an error icon.
                if (!motionResult.Success)
                {
                    MessageBox.Show($"Axis reset failed: {motionResult.ErrorMessage}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Axis reset failed.");
                MessageBox.Show($"Axis reset error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExecuteOpenDoor()
        {
            try
            {
                // The motion control service is resolved on each click rather than held in a
                // field, so a resolution failure lands in this handler's catch.
                var svc = _containerProvider.Resolve<IMotionControlService>();
                var result = svc.OpenDoor();
                if (!result.Success)
                {
                    MessageBox.Show($"Open door failed: {result.ErrorMessage}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Open door failed.");
                MessageBox.Show($"Open door error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExecuteCloseDoor()
        {
            try
            {
                var svc = _containerProvider.Resolve<IMotionControlService>();
                var result = svc.CloseDoor();
                if (!result.Success)
                {
                    MessageBox.Show($"Close door failed: {result.ErrorMessage}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Close door failed.");
                MessageBox.Show($"Close door error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExecuteOpenDetectorConfig()
        {
            try
            {
                ShowOrActivate(_detectorConfigWindow, w => _detectorConfigWindow = w, () => new DetectorConfigWindow(), "Detector Config");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to open detector config window.");
                // Shows the inner exception's message when there is one, else the outer message,
                // so a failure wrapped during window construction is reported by its underlying
                // message.
                MessageBox.Show($"Failed to open detector config window:\n{ex.InnerException?.Message ?? ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExecuteOpenMotionDebug()
        {
            ShowOrActivate(_motionDebugWindow, w => _motionDebugWindow = w, () => new MotionDebugWindow(), "运动调试");
        }

        private void ExecuteOpenPlcAddrConfig()
        {
            // Unlike the other tool windows, the PLC address editor is resolved from the container
            // so its own dependencies are injected.
            ShowOrActivate(_plcAddrConfigWindow, w => _plcAddrConfigWindow = w, () => _containerProvider.Resolve<PlcAddrConfigEditorWindow>(), "PLC 地址配置");
        }

        private void ExecuteOpenRaySourceConfig()
        {
            ShowOrActivate(_raySourceConfigWindow, w => _raySourceConfigWindow = w, () => new RaySourceConfigWindow(), "Ray Source Config");
        }

        private void ExecuteOpenReportConfig()
        {
            // The report window's view model comes from the container and is passed to the
            // window's constructor inside the factory, so a new one is resolved only when a new
            // window is created.
            ShowOrActivate(_reportConfigWindow, w => _reportConfigWindow = w, () =>
            {
                var vm = _containerProvider.Resolve<ReportDemoViewModel>();
                return new ReportDemoWindow(vm);
            }, "报告配置");
        }

        private void ExecuteLoadImage()
        {
            var openFileDialog = new OpenFileDialog
            {
                Title = "加载图像",
                Filter = "图像文件|*.bmp;*.png;*.jpg;*.jpeg;*.tif;*.tiff|所有文件|*.*"
            };

            if (openFileDialog.ShowDialog() != true) return;

            try
            {
                // OnLoad reads the whole file during EndInit, so the file is not kept open
                // afterwards; Freeze then makes the bitmap immutable so it can be shared with
                // other threads and subscribers.
                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.UriSource = new Uri(openFileDialog.FileName, UriKind.Absolute);
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze();

                _logger.Info("[Image] ExecuteLoadImage loaded image {Path} and will push it to MainViewportService and ManualImageLoadedEvent.", openFileDialog.FileName);
                // The same frozen bitmap goes to the viewport service and to
                // ManualImageLoadedEvent subscribers, both labelled with the full file path.
                _mainViewportService.SetManualImage(bitmapImage, openFileDialog.FileName);
                _eventAggregator.GetEvent<ManualImageLoadedEvent>().Publish(new ManualImageLoadedPayload(bitmapImage, openFileDialog.FileName));
                _logger.Info("[Image] ManualImageLoadedEvent published.");
                // The source mode is read from the service, so after a manual image is set the
                // bound flag is re-read by name.
                RaisePropertyChanged(nameof(IsUsingLiveDetectorSource));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to load image: {Path}", openFileDialog.FileName);
                MessageBox.Show($"Failed to load image: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExecuteUseLiveDetectorSource()
        {
            // Switches the viewport back to the live detector; the property notification is raised
            // by hand because the flag is computed from the service.
            _mainViewportService.SetSourceMode(MainViewportSourceMode.LiveDetector);
            RaisePropertyChanged(nameof(IsUsingLiveDetectorSource));
        }

        private void ExecuteWarmUp()
        {
            // Warm-up is sent to the ray source only after an OK confirmation; the success path
            // only logs that the command was sent.
            var result = MessageBox.Show("Confirm X-ray source warm-up?", "Warm-up", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (result != MessageBoxResult.OK) return;

            try
            {
                var raySource = _containerProvider.Resolve<IRaySourceService>();
                var xrayResult = raySource.WarmUp();
                if (!xrayResult.Success)
                {
                    MessageBox.Show($"Warm-up failed: {xrayResult.ErrorMessage}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    _logger.Info("Warm-up command sent.");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Warm-up failed.");
                MessageBox.Show($"Warm-up error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 检查图像是否已加载，未加载则弹窗提示，返回 false
        /// </summary>
        private bool CheckImageLoaded()
        {
            try
            {
                // The viewport panel view model is resolved from the container each time, and a
                // non-null ImageSource counts as a loaded image.
                var viewportVm = _containerProvider.Resolve<ViewportPanelViewModel>();
                if (viewportVm?.ImageSource != null)
                    return true;
            }
            catch { /* 解析失败视为未加载 */ }

            HexMessageBox.Show("Please load an image first!", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        /// <summary>
        /// Each measurement command checks for an image and then publishes a MeasurementToolMode;
        /// subscribers switch the viewport's interaction, and this class keeps no measurement
        /// state.
        /// </summary>
        private void ExecutePointDistanceMeasure()
        {
            if (!CheckImageLoaded()) return;
            _logger.Info("Point distance measurement triggered.");
            _eventAggregator.GetEvent<MeasurementToolEvent>().Publish(MeasurementToolMode.PointDistance);
        }

        private void ExecutePointLineDistanceMeasure()
        {
            if (!CheckImageLoaded()) return;
            _logger.Info("Point-line distance measurement triggered.");
            _eventAggregator.GetEvent<MeasurementToolEvent>().Publish(MeasurementToolMode.PointLineDistance);
        }

        private void ExecuteAngleMeasure()
        {
            if (!CheckImageLoaded()) return;
            _logger.Info("Angle measurement triggered.");
            _eventAggregator.GetEvent<MeasurementToolEvent>().Publish(MeasurementToolMode.Angle);
        }

        private void ExecuteThroughHoleFillRateMeasure()
        {
            if (!CheckImageLoaded()) return;
            _logger.Info("Through-hole fill-rate measurement triggered.");
            _eventAggregator.GetEvent<MeasurementToolEvent>().Publish(MeasurementToolMode.ThroughHoleFillRate);
        }

        private void ExecuteBgaDetection()
        {
            if (!CheckImageLoaded()) return;

            _logger.Info("BGA检测功能已触发");

            // Reuse depends on IsVisible rather than a Closed handler, so a closed or hidden panel
            // is replaced by a new one on the next click.
            if (_bgaDetectionPanel != null && _bgaDetectionPanel.IsVisible)
            {
                _bgaDetectionPanel.Activate();
                return;
            }

            _bgaDetectionPanel = new BgaDetectionPanel
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            _bgaDetectionPanel.Show();
        }

        private void ExecuteVoidDetection()
        {
            if (!CheckImageLoaded()) return;

            _logger.Info("空隙检测功能已触发");

            if (_voidDetectionPanel != null && _voidDetectionPanel.IsVisible)
            {
                _voidDetectionPanel.Activate();
                return;
            }

            _voidDetectionPanel = new VoidDetectionPanel
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            _voidDetectionPanel.Show();
        }

        private void ExecuteBubbleMeasure()
        {
            if (!CheckImageLoaded()) return;

            _logger.Info("Bubble measurement triggered.");

            // The bubble tool mode is published before the panel check, so clicking while the
            // panel is open reselects the tool and brings the panel forward.
            _eventAggregator.GetEvent<MeasurementToolEvent>().Publish(MeasurementToolMode.BubbleMeasure);

            if (_bubbleMeasurePanel != null && _bubbleMeasurePanel.IsVisible)
            {
                _bubbleMeasurePanel.Activate();
                return;
            }

            _bubbleMeasurePanel = new BubbleMeasurePanel
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            // Closing the panel publishes MeasurementToolMode.None so the viewport leaves bubble
            // measurement; the handler belongs only to the panel created here.
            _bubbleMeasurePanel.Closed += (_, _) =>
            {
                _eventAggregator.GetEvent<MeasurementToolEvent>().Publish(MeasurementToolMode.None);
            };
            _bubbleMeasurePanel.Show();
        }

        /// <summary>
        /// Panel references checked by IsVisible in the detection and bubble handlers; they are not
        /// cleared on close.
        /// </summary>
        private Window? _bgaDetectionPanel;
        private Window? _voidDetectionPanel;
        private Window? _bubbleMeasurePanel;

        private void ExecuteWhiteBackgroundDetection()
        {
            if (!CheckImageLoaded()) return;
            _logger.Info("White background detection triggered.");
        }

        private void ExecuteBlackBackgroundDetection()
        {
            if (!CheckImageLoaded()) return;
            _logger.Info("Black background detection triggered.");
        }

        /// <summary>
        /// The current viewport image is converted to 8-bit gray and shown as a manual image.
        /// </summary>
        private void ExecuteGrayscale()
        {
            // The gray conversion happens inside BitmapSourceToImage through its Gray8 conversion;
            // converting back gives a frozen Gray8 bitmap labelled "Grayscale".
            if (!CheckImageLoaded()) return;
            _logger.Info("Grayscale conversion triggered.");
            try
            {
                var viewportVm = _containerProvider.Resolve<ViewportPanelViewModel>();
                if (viewportVm?.ImageSource is not BitmapSource src) return;

                // Disposed by the using declaration at the end of the try block, after
                // ImageToBitmapSource has copied its pixels into a new array.
                using var grayImage = BitmapSourceToImage(src);
                _mainViewportService.SetManualImage(ImageToBitmapSource(grayImage), "Grayscale");
                _logger.Info("Grayscale conversion completed.");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Grayscale conversion failed.");
                HexMessageBox.Show($"Grayscale conversion failed: {ex.Message}", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExecuteSharpen()
        {
            if (!CheckImageLoaded()) return;

            _logger.Info("Sharpen triggered.");
            try
            {
                var viewportVm = _containerProvider.Resolve<ViewportPanelViewModel>();
                if (viewportVm?.ImageSource is not BitmapSource src) return;

                var srcImage = BitmapSourceToImage(src);
                if (srcImage == null) return;

                // The parameter names and values are passed to SharpenProcessor unchanged; the
                // processor reads the input and returns a separate result image.
                var processor = new SharpenProcessor();
                processor.SetParameter("Method", "UnsharpMask");
                processor.SetParameter("Strength", 0.2);
                processor.SetParameter("KernelSize", 3);
                var result = processor.Process(srcImage);
                var bmp = ImageToBitmapSource(result);

                _mainViewportService.SetManualImage(bmp, "Sharpen");
                // Both Emgu images can be disposed once the BitmapSource exists, because
                // ImageToBitmapSource copies pixels into its own array.
                srcImage.Dispose();
                result.Dispose();

                _logger.Info("Sharpen completed.");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Sharpen failed.");
                HexMessageBox.Show($"Sharpen failed: {ex.Message}", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExecuteEnhance()
        {
            if (!CheckImageLoaded()) return;

            _logger.Info("Enhance triggered.");
            try
            {
                var viewportVm = _containerProvider.Resolve<ViewportPanelViewModel>();
                if (viewportVm?.ImageSource is not BitmapSource src) return;

                var srcImage = BitmapSourceToImage(src);
                if (srcImage == null) return;

                // Histogram equalization runs on the single-channel gray image; like sharpen, the
                // result replaces the viewport image as a manual image labelled "Enhance".
                var processor = new HistogramEqualizationProcessor();
                var result = processor.Process(srcImage);
                var bmp = ImageToBitmapSource(result);

                _mainViewportService.SetManualImage(bmp, "Enhance");
                srcImage.Dispose();
                result.Dispose();

                _logger.Info("Enhance completed.");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Enhance failed.");
                HexMessageBox.Show($"Enhance failed: {ex.Message}", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Produces a single-channel 8-bit Emgu image from any WPF bitmap; non-Gray8 sources are
        /// first converted with FormatConvertedBitmap, so color input loses its color here.
        /// </summary>
        private Image<Gray, byte> BitmapSourceToImage(BitmapSource bitmapSource)
        {
            var gray = bitmapSource;
            if (bitmapSource.Format != System.Windows.Media.PixelFormats.Gray8)
            {
                gray = new FormatConvertedBitmap(bitmapSource, System.Windows.Media.PixelFormats.Gray8, null, 0);
            }

            int width = gray.PixelWidth;
            int height = gray.PixelHeight;
            // Gray8 uses one byte per pixel, so a tightly packed row is exactly width bytes; for a
            // 640 x 480 image the buffer holds 307200 bytes and pixel (3, 2) is at 2 * 640 + 3 =
            // 1283.
            int stride = width;
            byte[] pixels = new byte[width * height];
            gray.CopyPixels(pixels, stride, 0);

            var image = new Image<Gray, byte>(width, height);
            // Copies pixel by pixel through Data[y, x, 0] instead of one block copy, since the
            // Emgu image's own row stride may differ from the packed buffer's.
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    image.Data[y, x, 0] = pixels[y * stride + x];
                }
            }

            return image;
        }

        /// <summary>
        /// Inverse of BitmapSourceToImage: packs the Emgu data into width-byte rows and builds a
        /// Gray8 bitmap at 96 DPI with no palette.
        /// </summary>
        private BitmapSource ImageToBitmapSource(Image<Gray, byte> image)
        {
            int width = image.Width;
            int height = image.Height;
            int stride = width;
            byte[] pixels = new byte[width * height];

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    pixels[y * stride + x] = image.Data[y, x, 0];
                }
            }

            var bmp = BitmapSource.Create(
                width, height, 96, 96,
                System.Windows.Media.PixelFormats.Gray8, null,
                pixels, stride);
            // Freezing makes the new bitmap immutable, so it can be handed to the viewport service
            // and to other threads without further copying.
            bmp.Freeze();
            return bmp;
        }

        private void ExecuteOpenLanguageSwitcher()
        {
            try
            {
                // The language switcher opens modally with a container-resolved view model;
                // failures are only logged.
                var vm = _containerProvider.Resolve<LanguageSwitcherViewModel>();
                var window = new LanguageSwitcherWindow(vm)
                {
                    Owner = System.Windows.Application.Current.MainWindow,
                    ShowInTaskbar = true
                };
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to open language settings.");
            }
        }

        private void ExecuteOpenRealTimeLogViewer()
        {
            ShowOrActivate(_realTimeLogViewerWindow, w => _realTimeLogViewerWindow = w, () => new RealTimeLogViewer(2000), "实时日志");
        }

        #endregion

        #region Command Handlers

        /// <summary>
        /// The navigation and file handlers below only log and set LicenseInfo to a short label of
        /// the action.
        /// </summary>
        private void OnNavigateHome()
        {
            _logger.Info("Navigated to home.");
            LicenseInfo = "首页";
        }

        private void OnNavigateInspect()
        {
            _logger.Info("Navigated to inspection page.");
            LicenseInfo = "Inspection";
        }

        private void OnOpenFile()
        {
            _logger.Info("Open file.");
            LicenseInfo = "打开文件";
        }

        private void OnExport()
        {
            _logger.Info("Export data.");
            LicenseInfo = "导出数据";
        }

        private void OnClear()
        {
            _logger.Info("Clear data.");
            LicenseInfo = "清除数据";
        }

        private void OnEditProperties()
        {
            _logger.Info("Edit properties.");
            LicenseInfo = "Edit properties";
        }

        /// <summary>
        /// Raises the three computed notifications through the dispatcher with BeginInvoke, so they
        /// reach the UI on its thread whichever thread raised StateChanged; with no current
        /// Application or dispatcher nothing is raised.
        /// </summary>
        private void OnMainViewportStateChanged(object? sender, EventArgs e)
        {
            Application.Current?.Dispatcher?.BeginInvoke(() =>
            {
                RaisePropertyChanged(nameof(IsMainViewportRealtimeEnabled));
                RaisePropertyChanged(nameof(IsMeasurementToolsEnabled));
                RaisePropertyChanged(nameof(IsUsingLiveDetectorSource));
            });
        }

        private void OnPipelinePreviewUpdated(PipelinePreviewUpdatedPayload? payload)
        {
            // A null payload or a payload with no image is logged as a warning and leaves the
            // viewport unchanged.
            if (payload?.Image == null)
            {
                _logger.Warn("[Image] OnPipelinePreviewUpdated skipped because payload or image is null.");
                return;
            }

            _logger.Info("[Image] OnPipelinePreviewUpdated received a pipeline preview image and pushed it to MainViewportService.");
            // Pipeline previews are set with an empty source label, unlike loaded files and CNC
            // nodes, which carry a path or node name.
            _mainViewportService.SetManualImage(payload.Image, string.Empty);
        }
        #endregion

        /// <summary>
        /// DisplayName is the relative, extension-less, slash-separated name shown in the module
        /// list; FilePath is the full .xpm path passed to the CNC editor on insert.
        /// </summary>
        public sealed record BuiltInInspectionModuleItem(string DisplayName, string FilePath);
    }
}
