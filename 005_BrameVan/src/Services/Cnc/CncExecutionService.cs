/*
 * Runs a CNC program headlessly, taking its nodes in Index order. The four position and save node
 * kinds are only logged, wait nodes delay while reporting progress, pause nodes show a modal
 * dialog, and inspection nodes run their image pipeline on one source image captured at the start.
 * ExecuteAsync opens an inspection run in the result store, appends one node result per inspection
 * node, and closes the run as passed, failed, or null when cancelled. A linked cancellation source
 * is kept in a shared field so that a detector-disconnect event, handled on a background thread,
 * can cancel the run in progress. The viewport's manual controls stay locked for the whole run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Prism.Events;
using BrameVan.Hardware.Detector.Abstractions;
using XP.ImageProcessing.Core;
using BrameVan.Events;
using BrameVan.Models;
using BrameVan.Services.AppState;
using BrameVan.Services.InspectionResults;
using BrameVan.Services.MainViewport;
using BrameVan.ViewModels;

namespace BrameVan.Services.Cnc
{
    /// <summary>
    /// CNC 执行服务实现 — 按顺序执行 CncProgram 的所有节点。
    /// 支持取消、持久化节点结果、报告逐节点进度。
    /// 遇到异常时标记失败并继续执行后续节点。
    /// </summary>
    public class CncExecutionService : ICncExecutionService
    {
        /// <summary>
        /// Receives the run header first, then one node result per inspection node, then the run
        /// completion, in that order, all keyed by the same run id.
        /// </summary>
        private readonly IInspectionResultStore _store;
        private readonly ILoggerService _logger;
        private readonly IMainViewportService _mainViewportService;
        private readonly IAppStateService _appStateService;
        private readonly IPipelineExecutionService _pipelineExecutionService;
        private readonly IImageProcessingService _imageProcessingService;
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// CTS of the currently running execution — cancelled when the detector disconnects.
        /// </summary>
        private volatile CancellationTokenSource _executionCts;

        /// <summary>
        /// The store, logger, app state and event aggregator are required and throw on null. The
        /// viewport, pipeline and image-processing services may be null, and each use of them below
        /// is guarded.
        /// </summary>
        public CncExecutionService(
            IInspectionResultStore store,
            ILoggerService logger,
            IMainViewportService mainViewportService,
            IAppStateService appStateService,
            IPipelineExecutionService pipelineExecutionService,
            IImageProcessingService imageProcessingService,
            IEventAggregator eventAggregator)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Null is accepted here; without a viewport service, TryGetSourceImage falls through
            // to the latest detector frame and no result image is pushed to the display.
            _mainViewportService = mainViewportService;
            _appStateService = appStateService ?? throw new ArgumentNullException(nameof(appStateService));
            _pipelineExecutionService = pipelineExecutionService;
            _imageProcessingService = imageProcessingService;
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));

            // Cancel any running CNC execution when the detector disconnects.
            _eventAggregator.GetEvent<DetectorDisconnectedEvent>()
                .Subscribe(OnDetectorDisconnected, ThreadOption.BackgroundThread);
        }

        /// <summary>
        /// Runs on a background thread (ThreadOption.BackgroundThread), so it can fire while
        /// ExecuteAsync is between nodes or awaiting one.
        /// </summary>
        private void OnDetectorDisconnected()
        {
            // Reads the volatile field once into a local so that the finally block in ExecuteAsync
            // setting it to null cannot make the check and the Cancel call see different values.
            var cts = _executionCts;
            if (cts == null) return;
            // The source may already be disposed when ExecuteAsync's using scope ends just after
            // it was read; that ObjectDisposedException is swallowed because the run has already
            // finished.
            try
            {
                cts.Cancel();
                _logger.ForModule<CncExecutionService>().Warn("探测器断连，已取消当前 CNC 执行");
            }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// 按 Index 顺序执行 CncProgram 的所有节点。
        /// 通过 IProgress 报告逐节点状态；通过 CancellationToken 支持取消。
        /// 遇到异常时标记失败并继续执行后续节点。
        /// </summary>
        public async Task ExecuteAsync(CncProgram program, IProgress<CncNodeExecutionProgress> progress, CancellationToken cancellationToken)
        {
            // Linking lets both the caller's token and a detector disconnect cancel this run,
            // while disposal of only this linked source leaves the caller's source untouched.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                // Published before anything else so that a disconnect arriving at any point of the
                // run cancels it; cleared in the finally block.
                _executionCts = linkedCts;

                // Lock manual movement controls while CNC is running.
                _mainViewportService?.SetCncRunning(true);

                // Returns before any run record is written; the finally block still clears the
                // field and unlocks manual controls.
                if (linkedCts.Token.IsCancellationRequested)
                {
                    return;
                }

                // 1. Begin inspection run (header + source image).
                var inspectionNodeCount = program.Nodes.OfType<InspectionModuleNode>().Count();
                // Captured once; every inspection node later receives this same image, not the
                // previous node's result.
                var sourceImage = TryGetSourceImage();

                Guid runId;
                try
                {
                    // NodeCount counts only inspection module nodes, because only they append node
                    // results to the store.
                    var runRecord = new InspectionRunRecord
                    {
                        ProgramName = program.Name,
                        NodeCount = inspectionNodeCount,
                        StartedAt = DateTime.UtcNow,
                    };

                    InspectionAssetWriteRequest sourceAsset = null;
                    // With no source image available the run is still begun, just without a source
                    // asset; inspection pipelines are then skipped.
                    if (sourceImage != null)
                    {
                        sourceAsset = new InspectionAssetWriteRequest
                        {
                            AssetType = InspectionAssetType.RunSourceImage,
                            Content = EncodeBitmapToBmp(sourceImage),
                            FileFormat = "bmp",
                            Width = sourceImage.PixelWidth,
                            Height = sourceImage.PixelHeight,
                        };
                    }

                    await _store.BeginRunAsync(runRecord, sourceAsset);
                    // Read after BeginRunAsync returns, so whatever id the record holds at that
                    // point keys every node result and the completion call.
                    runId = runRecord.RunId;
                }
                catch (Exception ex)
                {
                    _logger.ForModule<CncExecutionService>().Error(
                        ex, "Failed to begin inspection run for program '{0}'", program.Name);
                    // If the run header cannot be written, no node executes at all and nothing is
                    // reported to progress.
                    return;
                }

                // 2. Execute nodes in Index order.
                bool cancelled = false;
                // Starts true and is only lowered by a failed node, so a program with no nodes
                // completes as passed.
                bool allSucceeded = true;
                // Carries across iterations: an inspection node that produced no image reports the
                // most recent earlier inspection result instead.
                BitmapSource lastResultImage = null;

                // OrderBy is stable, so nodes that share an Index run in their list order.
                foreach (var node in program.Nodes.OrderBy(n => n.Index))
                {
                    // Cancellation is checked only between nodes here; the node about to start is
                    // not reported at all when this breaks.
                    if (linkedCts.Token.IsCancellationRequested)
                    {
                        cancelled = true;
                        break;
                    }

                    // Every node that starts is first reported as Running at 0 percent; wait nodes
                    // then report further percentages themselves.
                    progress?.Report(new CncNodeExecutionProgress(node.Id, NodeExecutionState.Running, progressPercent: 0d));

                    bool nodeSucceeded = true;
                    bool programCompleted = false;
                    try
                    {
                        // Node types not matched by any case do nothing and fall through to a
                        // Succeeded report.
                        switch (node)
                        {
                            // Reference point and the three save node kinds are logged with their
                            // recorded axis and ray-source values; nothing is moved or saved here.
                            case ReferencePointNode rp:
                                _logger.ForModule<CncExecutionService>().Info(
                                    "Executing reference point node [{Index}] {Name} | " +
                                    "StageX={StageX} StageY={StageY} SourceZ={SourceZ} DetectorZ={DetectorZ} DetectorSwing={DetectorSwing} " +
                                    "FDD={FDD} FOD={FOD} Magnification={Magnification} " +
                                    "StageRotation={StageRotation} FixtureRotation={FixtureRotation} " +
                                    "RayOn={RayOn} Voltage={Voltage}kV Current={Current}uA",
                                    rp.Index, rp.Name,
                                    rp.StageX, rp.StageY, rp.SourceZ, rp.DetectorZ, rp.DetectorSwing,
                                    rp.FDD, rp.FOD, rp.Magnification,
                                    rp.StageRotation, rp.FixtureRotation,
                                    rp.IsRayOn, rp.Voltage, rp.Current);
                                break;

                            case SavePositionNode sp:
                                _logger.ForModule<CncExecutionService>().Info(
                                    "Executing save-position node [{Index}] {Name} | " +
                                    "StageX={StageX} StageY={StageY} SourceZ={SourceZ} DetectorZ={DetectorZ} DetectorSwing={DetectorSwing} " +
                                    "FDD={FDD} FOD={FOD} Magnification={Magnification} " +
                                    "StageRotation={StageRotation} FixtureRotation={FixtureRotation}",
                                    sp.Index, sp.Name,
                                    sp.MotionState.StageX, sp.MotionState.StageY,
                                    sp.MotionState.SourceZ, sp.MotionState.DetectorZ, sp.MotionState.DetectorSwing,
                                    sp.MotionState.FDD, sp.MotionState.FOD, sp.MotionState.Magnification,
                                    sp.MotionState.StageRotation, sp.MotionState.FixtureRotation);
                                break;

                            case SaveNodeNode sn:
                                _logger.ForModule<CncExecutionService>().Info(
                                    "Executing save node [{Index}] {Name} | " +
                                    "StageX={StageX} StageY={StageY} SourceZ={SourceZ} DetectorZ={DetectorZ} DetectorSwing={DetectorSwing} " +
                                    "FDD={FDD} FOD={FOD} Magnification={Magnification} " +
                                    "RayOn={RayOn} Voltage={Voltage}kV Power={Power}W",
                                    sn.Index, sn.Name,
                                    sn.MotionState.StageX, sn.MotionState.StageY,
                                    sn.MotionState.SourceZ, sn.MotionState.DetectorZ, sn.MotionState.DetectorSwing,
                                    sn.MotionState.FDD, sn.MotionState.FOD, sn.MotionState.Magnification,
                                    sn.RaySourceState.IsOn, sn.RaySourceState.Voltage, sn.RaySourceState.Power);
                                break;

                            case SaveNodeWithImageNode sni:
                                _logger.ForModule<CncExecutionService>().Info(
                                    "Executing save-with-image node [{Index}] {Name} | " +
                                    "StageX={StageX} StageY={StageY} SourceZ={SourceZ} DetectorZ={DetectorZ} DetectorSwing={DetectorSwing} " +
                                    "FDD={FDD} FOD={FOD} Magnification={Magnification} " +
                                    "RayOn={RayOn} Voltage={Voltage}kV Power={Power}W " +
                                    "ImageFile={ImageFile}",
                                    sni.Index, sni.Name,
                                    sni.MotionState.StageX, sni.MotionState.StageY,
                                    sni.MotionState.SourceZ, sni.MotionState.DetectorZ, sni.MotionState.DetectorSwing,
                                    sni.MotionState.FDD, sni.MotionState.FOD, sni.MotionState.Magnification,
                                    sni.RaySourceState.IsOn, sni.RaySourceState.Voltage, sni.RaySourceState.Power,
                                    sni.ImageFileName);
                                break;

                            // The delay throws OperationCanceledException (from
                            // ThrowIfCancellationRequested or Task.Delay) when cancelled; that is
                            // turned into the cancelled flag rather than a node failure.
                            case WaitDelayNode waitNode:
                                try
                                {
                                    await ExecuteWaitDelayWithProgressAsync(waitNode, progress, linkedCts.Token);
                                }
                                catch (OperationCanceledException)
                                {
                                    cancelled = true;
                                }
                                break;

                            case PauseDialogNode pd:
                                // Marshalled to the UI thread because MessageBox needs it; the run
                                // waits until the user closes the dialog, so a cancellation raised
                                // meanwhile is only noticed afterwards.
                                await Application.Current.Dispatcher.InvokeAsync(() =>
                                    MessageBox.Show(pd.DialogMessage, pd.DialogTitle));
                                if (linkedCts.Token.IsCancellationRequested)
                                {
                                    cancelled = true;
                                }
                                break;

                            case InspectionModuleNode inspectionNode:
                                try
                                {
                                    // Exceptions here include the ImageProcessingException thrown
                                    // for a Failed pipeline and any store failure; both make the
                                    // node Failed while the loop goes on.
                                    var img = await ExecuteInspectionNodeAsync(runId, inspectionNode, sourceImage, linkedCts.Token);
                                    if (img != null) lastResultImage = img;
                                }
                                catch (Exception ex)
                                {
                                    _logger.ForModule<CncExecutionService>().Error(
                                        ex, "Failed to append node result for node '{0}' (Id={1})", inspectionNode.Name, inspectionNode.Id);
                                    // A cancellation during the pipeline also ends up here as a
                                    // failure; the next loop iteration then sees the token and
                                    // stops the run.
                                    nodeSucceeded = false;
                                }
                                break;

                            // Reports its own Succeeded and sets programCompleted, so the loop
                            // breaks before the common report and nodes after it never run or get
                            // reported.
                            case CompleteProgramNode:
                                // Terminal node — stop executing further nodes.
                                progress?.Report(new CncNodeExecutionProgress(node.Id, NodeExecutionState.Succeeded));
                                programCompleted = true;
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.ForModule<CncExecutionService>().Error(
                            ex, "Unexpected error executing node '{0}' (Id={1})", node.Name, node.Id);
                        
                        // An unexpected error while cancellation is pending is treated as
                        // cancellation, so the node is reported Failed and the run is closed with
                        // a null result instead of a fail.
                        if (linkedCts.Token.IsCancellationRequested)
                            cancelled = true;
                        else
                            nodeSucceeded = false;
                    }

                    // Leaves the loop with cancelled still false, so the run completes with the
                    // pass value gathered so far.
                    if (programCompleted)
                        break;

                    // The interrupted node gets a Failed report and later nodes get no report at
                    // all.
                    if (cancelled)
                    {
                        progress?.Report(new CncNodeExecutionProgress(node.Id, NodeExecutionState.Failed));
                        break;
                    }

                    // Only inspection nodes carry an image in their final report; all other node
                    // kinds report null.
                    var nodeResultImage = node is InspectionModuleNode ? lastResultImage : null;
                    var finalState = nodeSucceeded
                        ? NodeExecutionState.Succeeded
                        : NodeExecutionState.Failed;
                        
                    progress?.Report(new CncNodeExecutionProgress(
                        node.Id,
                        finalState,
                        resultImage: nodeResultImage));

                    // One failed node makes the run fail overall, but execution still continues
                    // with the following nodes.
                    if (!nodeSucceeded)
                        allSucceeded = false;
                }

                // 3. Complete the inspection run.
                var overallPass = cancelled ? (bool?)null : allSucceeded;
                // Cancellation gives null (neither pass nor fail); otherwise true only if every
                // executed node succeeded. A store failure here is only logged, so the method
                // still returns normally.
                try
                {
                    await _store.CompleteRunAsync(runId, overallPass);
                }
                catch (Exception ex)
                {
                    _logger.ForModule<CncExecutionService>().Error(
                        ex, "Failed to complete inspection run '{0}'", runId);
                }
            }
            finally
            {
                // Runs on every exit path, including the early returns, so manual movement
                // controls are always unlocked and a later disconnect event finds no source to
                // cancel.
                _executionCts = null;
                _mainViewportService?.SetCncRunning(false);
            }
        }

        /// <summary>
        /// Get the source image for CNC execution.
        /// Returns the main viewport's latest manual image or display image (preferred),
        /// or the latest detector frame as fallback.
        /// </summary>
        private BitmapSource TryGetSourceImage()
        {
            // Preference order: the viewport's latest manual image, then its current display
            // image, then the latest detector frame converted from 16-bit gray.
            var latestImg = _mainViewportService?.LatestManualImage as BitmapSource;
            if (latestImg != null)
            {
                return latestImg;
            }

            var displayImg = _mainViewportService?.CurrentDisplayImage as BitmapSource;
            if (displayImg != null)
            {
                return displayImg;
            }

            var latestFrame = _appStateService?.LatestDetectorFrame;
            // A missing frame, missing pixel data, or zero width or height gives null, which skips
            // the source asset and all pipelines.
            if (latestFrame?.ImageData == null || latestFrame.Width == 0 || latestFrame.Height == 0)
            {
                return null;
            }

            var bitmap = ImageConverter.ConvertGray16ToBitmapSource(
                latestFrame.ImageData,
                (int)latestFrame.Width,
                (int)latestFrame.Height);
            // Freezing makes the WPF bitmap readable from any thread, which the async pipeline and
            // BMP encoding need.
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Execute an InspectionModuleNode: run pipeline, persist results.
        /// </summary>
        private async Task<BitmapSource> ExecuteInspectionNodeAsync(
            Guid runId,
            InspectionModuleNode inspectionNode,
            BitmapSource sourceImage,
            CancellationToken cancellationToken)
        {
            // Build node result record.
            var nodeResult = new InspectionNodeResult
            {
                RunId = runId,
                NodeId = inspectionNode.Id,
                NodeIndex = inspectionNode.Index,
                NodeName = inspectionNode.Name,
                PipelineName = inspectionNode.Pipeline?.Name ?? string.Empty,
            };

            // Build pipeline snapshot.
            PipelineExecutionSnapshot pipelineSnapshot = null;
            // The pipeline definition is serialized as JSON at run time, so the stored snapshot
            // records exactly what was executed even if the program is edited later.
            if (inspectionNode.Pipeline != null)
            {
                var pipelineJson = JsonSerializer.Serialize(inspectionNode.Pipeline);
                pipelineSnapshot = new PipelineExecutionSnapshot
                {
                    RunId = runId,
                    NodeId = inspectionNode.Id,
                    PipelineName = inspectionNode.Pipeline.Name,
                    PipelineDefinitionJson = pipelineJson,
                };
            }

            // Prepare artifacts.
            var assets = new List<InspectionAssetWriteRequest>();
            // The same source bytes are re-encoded and stored as an input asset for each
            // inspection node, not just once per run.
            if (sourceImage != null)
            {
                assets.Add(new InspectionAssetWriteRequest
                {
                    AssetType = InspectionAssetType.NodeInputImage,
                    Content = EncodeBitmapToBmp(sourceImage),
                    FileFormat = "bmp",
                    Width = sourceImage.PixelWidth,
                    Height = sourceImage.PixelHeight,
                });
            }

            // The pipeline only runs when the service exists, the pipeline has at least one node
            // and a source image is present; otherwise the result is appended without any result
            // asset or status change.
            BitmapSource resultImage = null;

            // Execute pipeline if available and source image exists.
            if (_pipelineExecutionService != null
                && inspectionNode.Pipeline?.Nodes?.Count > 0
                && sourceImage != null)
            {
                try
                {
                    var pipelineNodes = BuildPipelineNodeViewModels(inspectionNode.Pipeline);
                    var execResult = await _pipelineExecutionService.ExecutePipelineAsync(
                        pipelineNodes, sourceImage, null, cancellationToken);

                    // A null image leaves the status untouched and adds no result asset, but it is
                    // not treated as a failure here.
                    resultImage = execResult.Image;

                    if (resultImage != null)
                    {
                        var resultBytes = EncodeBitmapToBmp(resultImage);
                        assets.Add(new InspectionAssetWriteRequest
                        {
                            AssetType = InspectionAssetType.NodeResultImage,
                            Content = resultBytes,
                            FileFormat = "bmp",
                            Width = resultImage.PixelWidth,
                            Height = resultImage.PixelHeight,
                        });

                        // Success is recorded only when an image came back; it is also pushed to
                        // the main viewport under a name built from the CNC result source prefix
                        // and the node name.
                        nodeResult.Status = InspectionNodeStatus.Succeeded;

                        // Update the main viewport to show the processed image.
                        _mainViewportService?.SetManualImage(
                            resultImage,
                            MainViewportService.CncResultSource + inspectionNode.Name);
                    }
                }
                catch (Exception ex)
                {
                    // Failures, including cancellation, are recorded as a Failed node result and
                    // persisted below before the failure is reported to the run.
                    _logger.ForModule<CncExecutionService>().Warn(
                        "Pipeline execution failed for node '{0}': {1}", inspectionNode.Name, ex.Message);
                    // The exception is logged as a warning and not rethrown here, so the node
                    // result with its input asset and snapshot is still written below.
                    nodeResult.Status = InspectionNodeStatus.Failed;
                }
            }

            // Always appended, whether the pipeline ran, was skipped or failed, so the run holds
            // one record per executed inspection node.
            await _store.AppendNodeResultAsync(nodeResult, detail: null, pipelineSnapshot, assets);
            // Thrown only after the record is stored; ExecuteAsync catches it and marks the node
            // Failed.
            if (nodeResult.Status == InspectionNodeStatus.Failed)
                throw new ImageProcessingException($"Pipeline failed for node '{inspectionNode.Name}'");
            return resultImage;
        }

        /// <summary>
        /// Build PipelineNodeViewModel list from a PipelineModel (for headless execution).
        /// </summary>
        private IEnumerable<PipelineNodeViewModel> BuildPipelineNodeViewModels(PipelineModel pipeline)
        {
            // An empty list is returned for a pipeline without nodes, although the caller has
            // already checked that nodes exist.
            var result = new List<PipelineNodeViewModel>();
            if (pipeline?.Nodes == null) return result;

            // Steps are rebuilt in their saved Order, and that order is also copied onto each view
            // model.
            foreach (var nodeModel in pipeline.Nodes.OrderBy(n => n.Order))
            {
                // Falls back to the operator key as display name when the image-processing service
                // is missing or returns null.
                var displayName = _imageProcessingService?.GetProcessorDisplayName(nodeModel.OperatorKey)
                    ?? nodeModel.OperatorKey;

                var vm = new PipelineNodeViewModel(nodeModel.OperatorKey, displayName, string.Empty)
                {
                    Order = nodeModel.Order,
                    IsEnabled = nodeModel.IsEnabled,
                };

                // Populate parameters.
                if (_imageProcessingService != null)
                {
                    // Parameters come from the processor's current descriptors: saved values with
                    // no matching descriptor are dropped, and descriptors with no saved value keep
                    // the view model's default.
                    var paramDescriptors = _imageProcessingService.GetProcessorParameters(nodeModel.OperatorKey);
                    if (paramDescriptors != null)
                    {
                        foreach (var desc in paramDescriptors)
                        {
                            var paramVM = new ProcessorParameterVM(desc);
                            // Saved values are looked up by descriptor name and converted to the
                            // descriptor's value type before assignment.
                            if (nodeModel.Parameters != null && nodeModel.Parameters.TryGetValue(desc.Name, out var savedValue))
                            {
                                paramVM.Value = ConvertSavedValue(savedValue, desc.ValueType);
                            }
                            vm.Parameters.Add(paramVM);
                        }
                    }
                }

                result.Add(vm);
            }

            return result;
        }

        /// <summary>
        /// Convert a saved pipeline parameter value from JSON deserialization
        /// to the correct CLR type expected by the processor.
        /// </summary>
        private static object ConvertSavedValue(object savedValue, Type targetType)
        {
            // Only JsonElement values, as left by deserializing the saved pipeline, need
            // conversion; values of any other type are returned unchanged.
            if (savedValue is not JsonElement element)
                return savedValue;

            try
            {
                // For example, a JSON number 3 with target type int becomes the int 3, and with
                // target type double becomes 3.0.
                if (targetType == typeof(int)) return element.GetInt32();
                if (targetType == typeof(double)) return element.GetDouble();
                if (targetType == typeof(bool)) return element.GetBoolean();
                if (targetType == typeof(string)) return element.GetString() ?? string.Empty;
                return element.ToString();
            }
            catch
            {
                // A JSON kind that does not match the target type, such as a string for an int,
                // makes the getter throw; the element's text is returned instead, so a bad value
                // never stops the pipeline build.
                return element.ToString();
            }
        }

        /// <summary>
        /// Encode a BitmapSource to BMP byte array for artifact storage.
        /// </summary>
        private static byte[] EncodeBitmapToBmp(BitmapSource bitmap)
        {
            // Every stored image asset goes through this method, so all image assets are BMP,
            // matching the "bmp" file format set on each request.
            using var stream = new MemoryStream();
            var encoder = new BmpBitmapEncoder();
            // Wrapping the source in a single frame lets any BitmapSource, including frozen ones,
            // be encoded without being copied first.
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// 执行等待延时节点，分段播报进度。
        /// </summary>
        private static async Task ExecuteWaitDelayWithProgressAsync(
            WaitDelayNode waitNode,
            IProgress<CncNodeExecutionProgress>? progress,
            CancellationToken cancellationToken)
        {
            // Zero or negative delays finish at once with a single 100 percent report.
            var totalMs = waitNode.DelayMilliseconds;
            if (totalMs <= 0)
            {
                progress?.Report(new CncNodeExecutionProgress(waitNode.Id, NodeExecutionState.Running, progressPercent: 100));
                return;
            }

            var elapsed = 0;
            // Waits in slices of at most 50 ms so that progress updates often. For example, a 120
            // ms delay waits 50, 50, then 20 ms and reports about 41.7, 83.3, then 100 percent.
            while (elapsed < totalMs)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var remaining = totalMs - elapsed;
                // Clamping to the remaining time makes elapsed end exactly at totalMs, so the last
                // report is exactly 100 percent.
                var delay = Math.Min(50, remaining);
                await Task.Delay(delay, cancellationToken);
                elapsed += delay;
                // Reported after each slice, so the percentage rises monotonically and is never
                // reported above 100.
                progress?.Report(new CncNodeExecutionProgress(
                    waitNode.Id,
                    NodeExecutionState.Running,
                    progressPercent: elapsed * 100.0 / totalMs));
            }
        }
    }
}
