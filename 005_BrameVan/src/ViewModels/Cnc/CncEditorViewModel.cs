/*
 * Edits, runs and stores a CNC inspection program held as one CncProgram record in
 * _currentProgram. Each insert, delete or move replaces that record and then calls
 * OnProgramEdited, which marks the program modified, rebuilds the flat Nodes list and the
 * SavePosition-grouped tree in RefreshNodes, and publishes CncProgramChangedEvent. Field edits
 * made inside a node view model come back through HandleNodeModelChanged without a rebuild. A
 * SavePosition node plus the InspectionModule and InspectionMarker nodes directly after it form a
 * block that deletes, moves and inserts treat as one unit. Running hands the program to the
 * execution service, maps its progress reports onto node view models, and disables editing while
 * IsRunning is true.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using BrameVan.Services;
using BrameVan.Events;
using BrameVan.Models; // 必须显式引用 BrameVan.Models
using BrameVan.Services.Cnc;
using BrameVan.Services.Storage;
using BrameVan.Services.AppState;

namespace BrameVan.ViewModels.Cnc
{
    /// <summary>
    /// CNC 编辑器 ViewModel
    /// </summary>
    public class CncEditorViewModel : BindableBase
    {
        private readonly ICncProgramService _cncProgramService;
        private readonly IAppStateService _appStateService;
        private readonly IEventAggregator _eventAggregator;
        private readonly ILoggerService _logger;
        private readonly ICncExecutionService _cncExecutionService;
        private readonly IXpDataPathService _dataPathService;
        private readonly BrameVan.Services.IPipelinePersistenceService _pipelinePersistenceService;

        /// <summary>
        /// The program being edited. Edits never change it in place: each one assigns back the
        /// program returned by the service or built with a with-expression, and RefreshNodes then
        /// rebuilds the view models from it. It is null until a program is created or loaded;
        /// insert paths create one on demand.
        /// </summary>
        private CncProgram? _currentProgram;
        /// <summary>
        /// Flat view models in the same order as _currentProgram.Nodes, so a view model's Index is
        /// also its position in the program. _treeNodes holds the same objects regrouped, with
        /// block children moved under their SavePosition.
        /// </summary>
        private ObservableCollection<CncNodeViewModel> _nodes;
        private ObservableCollection<CncNodeViewModel> _treeNodes;
        private ObservableCollection<CncProgramTreeRootViewModel> _programTreeRoots;
        private CncNodeViewModel? _selectedNode;
        private bool _isModified;
        private string? _programName;
        /// <summary>
        /// One-shot selection target that RefreshNodes selects and then clears. Edits set it to the
        /// inserted or moved node so the selection follows that node and does not fall back to the
        /// last row.
        /// </summary>
        private Guid? _preferredSelectedNodeId;
        /// <summary>
        /// Anchor for the next insert, set by PrepareInsertAbove/Below. _pendingInsertAfterAnchor
        /// chooses between inserting after the anchor (true) and before it (false). Any completed
        /// insert, load or new program clears both fields.
        /// </summary>
        private Guid? _pendingInsertAnchorNodeId;
        private bool _pendingInsertAfterAnchor;
        /// <summary>
        /// Starts equal to the name shown by the root built in the constructor. Later values come
        /// from the saved or loaded file name, or from FormatProgramDisplayName for a new program.
        /// </summary>
        private string _programDisplayName = "新建检测程序.xp";
        /// <summary>
        /// Exists only while ExecuteRunAsync is running. StopCncCommand cancels it, and the finally
        /// block of the run disposes it and sets it back to null.
        /// </summary>
        private CancellationTokenSource? _cts;
        private bool _isRunning;
        private string _statusMessage = "就绪";
        /// <summary>
        /// ExecutionError and HasExecutionError are set together, both by a thrown execution
        /// failure and by a Failed progress report. Each new run clears both.
        /// </summary>
        private string? _executionError;
        private bool _hasExecutionError;

        public CncEditorViewModel(
            ICncProgramService cncProgramService,
            IAppStateService appStateService,
            IEventAggregator eventAggregator,
            ILoggerService logger,
            ICncExecutionService cncExecutionService,
            IXpDataPathService dataPathService,
            BrameVan.Services.IPipelinePersistenceService pipelinePersistenceService)
        {
            // Each dependency is required, so a missing registration fails here at construction
            // and not later on first use.
            _cncProgramService = cncProgramService ?? throw new ArgumentNullException(nameof(cncProgramService));
            _appStateService = appStateService ?? throw new ArgumentNullException(nameof(appStateService));
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            // The logger is wrapped with ForModule for this type, and the field keeps only the
            // wrapped instance.
            _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForModule<CncEditorViewModel>();
            _cncExecutionService = cncExecutionService ?? throw new ArgumentNullException(nameof(cncExecutionService));
            _dataPathService = dataPathService ?? throw new ArgumentNullException(nameof(dataPathService));
            _pipelinePersistenceService = pipelinePersistenceService ?? throw new ArgumentNullException(nameof(pipelinePersistenceService));

            _nodes = new ObservableCollection<CncNodeViewModel>();
            _treeNodes = new ObservableCollection<CncNodeViewModel>();
            // The single tree root wraps the same _treeNodes instance. RefreshNodes later replaces
            // TreeNodes and builds a new root around the new collection.
            _programTreeRoots = new ObservableCollection<CncProgramTreeRootViewModel>
            {
                new CncProgramTreeRootViewModel(_programDisplayName, _treeNodes)
            };

            // 初始化节点插入命令
            InsertReferencePointCommand = new DelegateCommand(
                () => ExecuteInsertNode(CncNodeType.ReferencePoint),
                () => !IsRunning);

            // Insert commands check only !IsRunning. Nothing here observes IsRunning, so the
            // setter calls RaiseEditCommandsCanExecuteChanged to make bound controls query them
            // again.
            InsertSaveNodeWithImageCommand = new DelegateCommand(
                () => ExecuteInsertNode(CncNodeType.SaveNodeWithImage),
                () => !IsRunning);
            InsertSaveNodeCommand = new DelegateCommand(
                () => ExecuteInsertNode(CncNodeType.SaveNode),
                () => !IsRunning);
            InsertSavePositionCommand = new DelegateCommand(
                () => ExecuteInsertNode(CncNodeType.SavePosition),
                () => !IsRunning);
            // Module and marker inserts also need a selection inside a SavePosition block.
            // ResolveInsertAfterIndex enforces that rule, not CanExecute, so the button stays
            // enabled and a blocked click is only logged.
            InsertInspectionModuleCommand = new DelegateCommand(
                () => ExecuteInsertNode(CncNodeType.InspectionModule),
                () => !IsRunning);
            InsertInspectionMarkerCommand = new DelegateCommand(
                () => ExecuteInsertNode(CncNodeType.InspectionMarker),
                () => !IsRunning);

            InsertPauseDialogCommand = new DelegateCommand(
                () => ExecuteInsertNode(CncNodeType.PauseDialog),
                () => !IsRunning);

            InsertWaitDelayCommand = new DelegateCommand(
                () => ExecuteInsertNode(CncNodeType.WaitDelay),
                () => !IsRunning);

            InsertCompleteProgramCommand = new DelegateCommand(
                () => ExecuteInsertNode(CncNodeType.CompleteProgram),
                () => !IsRunning);

            // 初始化删除和移动命令
            DeleteNodeCommand = new DelegateCommand(
                ExecuteDeleteNode,
                CanExecuteDeleteNode)
                .ObservesProperty(() => SelectedNode);

            // Move commands have no CanExecute and always report executable.
            // ExecuteMoveNodeUp/Down check IsRunning, null input and the index range themselves,
            // and simply return when a move is not possible.
            MoveNodeUpCommand = new DelegateCommand<CncNodeViewModel>(
                ExecuteMoveNodeUp);

            MoveNodeDownCommand = new DelegateCommand<CncNodeViewModel>(
                ExecuteMoveNodeDown);

            // These only record an anchor and select the row. Nothing is inserted until one of the
            // insert commands runs.
            PrepareInsertAboveCommand = new DelegateCommand<CncNodeViewModel>((nodeVm) =>
                SetPendingInsertAnchor(nodeVm, insertAfter: false));

            PrepareInsertBelowCommand = new DelegateCommand<CncNodeViewModel>((nodeVm) =>
                SetPendingInsertAnchor(nodeVm, insertAfter: true));

            // 初始化文件操作命令
            SaveProgramCommand = new DelegateCommand(
                async () => await ExecuteSaveProgramAsync());

            // 运行中不替换正在执行的程序 | The running program is not replaced mid-run
            LoadProgramCommand = new DelegateCommand(
                async () => await ExecuteLoadProgramAsync(),
                () => !IsRunning);

            // Replaces the current program outright with a fresh one and resets IsModified.
            NewProgramCommand = new DelegateCommand(ExecuteNewProgram, () => !IsRunning);
            
            // Save and CSV export have no CanExecute, so they stay available during a run. Both
            // only read _currentProgram.
            ExportCsvCommand = new DelegateCommand(ExecuteExportCsv);

            // 初始化执行控制命令
            RunCncCommand = new DelegateCommand(
                async () => await ExecuteRunAsync(),
                CanExecuteRun);

            // Enabled only while a run is active. ExecuteStop just requests cancellation;
            // ExecuteRunAsync decides which status message to show.
            StopCncCommand = new DelegateCommand(
                ExecuteStop,
                CanExecuteStop);

            _logger.Info("CncEditorViewModel initialized");
        }

        /// <summary>
        /// 节点集合
        /// </summary>
        public ObservableCollection<CncNodeViewModel> Nodes
        {
            // Replaced wholesale by RefreshNodes. OnExecutionProgress looks nodes up here by Id,
            // and ResetAllNodeStates walks this list.
            get => _nodes;
            private set => SetProperty(ref _nodes, value);
        }

        /// <summary>
        /// 节点树集合（顶层节点，含 Children）
        /// </summary>
        public ObservableCollection<CncNodeViewModel> TreeNodes
        {
            // Tree roots are ReferencePoint, SavePosition and other nodes not inside a block;
            // module and marker nodes that follow a SavePosition appear only in that node's
            // Children.
            get => _treeNodes;
            private set => SetProperty(ref _treeNodes, value);
        }

        /// <summary>
        /// 顶层树根（当前仅绑定一项 .xp 程序节点）
        /// </summary>
        public ObservableCollection<CncProgramTreeRootViewModel> ProgramTreeRoots
        {
            // Always rebuilt as a one-item collection whose root shows ProgramDisplayName above
            // TreeNodes.
            get => _programTreeRoots;
            private set => SetProperty(ref _programTreeRoots, value);
        }

        /// <summary>
        /// 选中节点
        /// </summary>
        public CncNodeViewModel? SelectedNode
        {
            get => _selectedNode;
            set
            {
                // HasSelection is computed, so its change is raised only when the selection itself
                // changes.
                if (SetProperty(ref _selectedNode, value))
                    RaisePropertyChanged(nameof(HasSelection));
            }
        }

        public bool HasSelection => SelectedNode is not null;

        /// <summary>
        /// 是否已修改
        /// </summary>
        public bool IsModified
        {
            get => _isModified;
            set => SetProperty(ref _isModified, value);
        }

        public string? ProgramName
        {
            get => _programName;
            set => SetProperty(ref _programName, value);
        }

        public string ProgramDisplayName
        {
            get => _programDisplayName;
            private set
            {
                // Updates the existing root's label in place, so renaming after a save or load
                // needs no tree rebuild. The count check covers the moment before any root exists.
                if (SetProperty(ref _programDisplayName, value) &&
                    ProgramTreeRoots is { Count: > 0 })
                    ProgramTreeRoots[0].DisplayName = value;
            }
        }

        /// <summary>
        /// 是否正在执行
        /// </summary>
        public bool IsRunning
        {
            get => _isRunning;
            private set
            {
                // Commands are re-queried only on an actual change of state. This setter is how
                // starting and ending a run enables and disables editing.
                if (SetProperty(ref _isRunning, value))
                {
                    RunCncCommand.RaiseCanExecuteChanged();
                    StopCncCommand.RaiseCanExecuteChanged();
                    RaiseEditCommandsCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// 状态消息
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// 当前执行错误信息（null 表示无错误）
        /// </summary>
        public string? ExecutionError
        {
            get => _executionError;
            private set => SetProperty(ref _executionError, value);
        }

        /// <summary>
        /// 是否存在执行错误
        /// </summary>
        public bool HasExecutionError
        {
            get => _hasExecutionError;
            private set => SetProperty(ref _hasExecutionError, value);
        }

        /// <summary>
        /// 插入参考点命令
        /// </summary>
        public DelegateCommand InsertReferencePointCommand { get; }

        /// <summary>
        /// 插入保存节点（含图像）命令
        /// </summary>
        public DelegateCommand InsertSaveNodeWithImageCommand { get; }

        /// <summary>
        /// 插入保存节点命令
        /// </summary>
        public DelegateCommand InsertSaveNodeCommand { get; }

        /// <summary>
        /// 插入保存位置命令
        /// </summary>
        public DelegateCommand InsertSavePositionCommand { get; }

        /// <summary>
        /// 插入检测模块命令
        /// </summary>
        public DelegateCommand InsertInspectionModuleCommand { get; }
        public DelegateCommand InsertInspectionMarkerCommand { get; }

        /// <summary>
        /// 插入对话框节点命令
        /// </summary>
        public DelegateCommand InsertPauseDialogCommand { get; }

        /// <summary>
        /// 插入等待延时节点命令
        /// </summary>
        public DelegateCommand InsertWaitDelayCommand { get; }

        /// <summary>
        /// 插入完成程序节点命令
        /// </summary>
        public DelegateCommand InsertCompleteProgramCommand { get; }

        /// <summary>
        /// 删除节点命令
        /// </summary>
        public DelegateCommand DeleteNodeCommand { get; }

        /// <summary>
        /// 上移节点命令
        /// </summary>
        public DelegateCommand<CncNodeViewModel> MoveNodeUpCommand { get; }

        /// <summary>
        /// 下移节点命令
        /// </summary>
        public DelegateCommand<CncNodeViewModel> MoveNodeDownCommand { get; }
        /// <summary>
        /// The command parameter is the row's view model. A null parameter or no current program
        /// makes SetPendingInsertAnchor do nothing.
        /// </summary>
        public DelegateCommand<CncNodeViewModel> PrepareInsertAboveCommand { get; }
        public DelegateCommand<CncNodeViewModel> PrepareInsertBelowCommand { get; }

        /// <summary>
        /// 保存程序命令
        /// </summary>
        public DelegateCommand SaveProgramCommand { get; }

        /// <summary>
        /// 加载程序命令
        /// </summary>
        public DelegateCommand LoadProgramCommand { get; }

        /// <summary>
        /// 新建程序命令
        /// </summary>
        public DelegateCommand NewProgramCommand { get; }

        /// <summary>
        /// 导出 CSV 命令
        /// </summary>
        public DelegateCommand ExportCsvCommand { get; }

        /// <summary>
        /// 执行 CNC 程序命令
        /// </summary>
        public DelegateCommand RunCncCommand { get; }

        /// <summary>
        /// 停止执行命令
        /// </summary>
        public DelegateCommand StopCncCommand { get; }

        /// <summary>
        /// Creates a node of the given type, finds its position with ResolveInsertAfterIndex,
        /// inserts it through the service and then rebuilds the views with the new node selected.
        /// </summary>
        private void ExecuteInsertNode(CncNodeType nodeType)
        {
            // Prism's DelegateCommand does not check CanExecute when Execute is called directly,
            // so the running guard is repeated here.
            if (IsRunning)
                return;

            // Ensures a program exists, which makes the null-forgiving use of _currentProgram
            // below valid.
            if (_currentProgram is null)
            {
                ExecuteNewProgram();
            }

            try
            {
                // Save-type nodes take a snapshot of the machine state at insert time, not at run
                // time.
                var node = WithMachineState(_cncProgramService.CreateNode(nodeType));
                // Returns -1 for an empty program. Example: nodes [0 Ref, 1 SavePos, 2 Module, 3
                // Marker, 4 Wait] with index 2 selected and a Wait inserted gives owner 1 and
                // block end 3, so the new node is inserted after index 3 and the block stays
                // whole.
                var insertAfterIndex = ResolveInsertAfterIndex(nodeType);
                _currentProgram = _cncProgramService.InsertNode(_currentProgram!, insertAfterIndex, node);
                // Consumed by RefreshNodes in OnProgramEdited, so the new node becomes the
                // selection.
                _preferredSelectedNodeId = node.Id;
                ClearPendingInsertAnchor();
                OnProgramEdited();
                _logger.Info("Inserted node: Type={NodeType}", nodeType);
            }
            catch (InvalidOperationException ex)
            {
                // A module or marker insert without a SavePosition selection lands here. Nothing
                // is inserted and the user only gets a log entry.
                _logger.Warn("Node insertion blocked: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// 保存类节点记录机器的当前状态 | Save nodes capture the machine's current state
        /// </summary>
        private CncNode WithMachineState(CncNode node) => node switch
        {
            SaveNodeWithImageNode n => n with { MotionState = _appStateService.MotionState, RaySourceState = _appStateService.RaySourceState, DetectorState = _appStateService.DetectorState },
            SaveNodeNode n => n with { MotionState = _appStateService.MotionState, RaySourceState = _appStateService.RaySourceState, DetectorState = _appStateService.DetectorState },
            SavePositionNode n => n with { MotionState = _appStateService.MotionState },
            _ => node
        };

        /// <summary>
        /// Deletes the selected node. A SavePosition takes its whole block with it, while any other
        /// node is removed alone through the service.
        /// </summary>
        private void ExecuteDeleteNode()
        {
            if (_currentProgram is null || SelectedNode is null)
                return;

            try
            {
                // Valid as a program position because RefreshNodes renumbers Index after every
                // structural edit.
                var index = SelectedNode.Index;

                // Removing a SavePosition alone would leave its children attached to whatever
                // comes before. Example: SavePos at 1 with children at 2 and 3 gives end 3 and
                // RemoveRange(1, 3).
                if (SelectedNode.IsSavePosition)
                {
                    var rootNodes = _currentProgram.Nodes.ToList();
                    var end = GetSavePositionBlockEndIndex(index);
                    rootNodes.RemoveRange(index, end - index + 1);
                    _currentProgram = ReplaceProgramNodes(rootNodes);
                }
                else
                {
                    _currentProgram = _cncProgramService.RemoveNode(_currentProgram!, index);
                }

                OnProgramEdited();
                // The anchor may have been the deleted node or one of its block children.
                ClearPendingInsertAnchorIfMissing();
                _logger.Info("Deleted node at index: {Index}", index);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                _logger.Warn("Delete node failed: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Requiring more than one node means the command can never empty the program.
        /// ObservesProperty re-queries this on each SelectedNode change, and RefreshNodes
        /// re-queries it after edits.
        /// </summary>
        private bool CanExecuteDeleteNode()
        {
            return !IsRunning
                && SelectedNode is not null
                && _currentProgram is not null
                && _currentProgram.Nodes.Count > 1;
        }

        /// <summary>
        /// Routes a block child to a move inside its own block and every other node to a swap with
        /// the neighbouring root block.
        /// </summary>
        private void ExecuteMoveNodeUp(CncNodeViewModel? nodeVm)
        {
            // Index 0 cannot move up. An orphan child that can't move raises
            // InvalidOperationException in MoveSavePositionChild, which the catch below logs.
            if (IsRunning || _currentProgram is null || nodeVm is null || nodeVm.Index <= 0)
                return;

            try
            {
                // The node type decides the route, so a SavePosition moves together with its
                // children.
                if (IsSavePositionChild(nodeVm.NodeType))
                    MoveSavePositionChild(nodeVm, moveDown: false);
                else
                    MoveRootBlock(nodeVm, moveDown: false);

                OnProgramEdited();
            }
            catch (Exception ex) when (ex is ArgumentOutOfRangeException or InvalidOperationException)
            {
                _logger.Warn("Move node up failed: {Message}", ex.Message);
            }
        }

        private void ExecuteMoveNodeDown(CncNodeViewModel? nodeVm)
        {
            // The last node cannot move down. For a SavePosition whose block runs to the end,
            // MoveRootBlock returns without change because its block is the last one.
            if (IsRunning || _currentProgram is null || nodeVm is null || nodeVm.Index >= _currentProgram.Nodes.Count - 1)
                return;

            try
            {
                if (IsSavePositionChild(nodeVm.NodeType))
                    MoveSavePositionChild(nodeVm, moveDown: true);
                else
                    MoveRootBlock(nodeVm, moveDown: true);

                OnProgramEdited();
            }
            catch (Exception ex) when (ex is ArgumentOutOfRangeException or InvalidOperationException)
            {
                _logger.Warn("Move node down failed: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Saves through a file dialog opened in the plan directory. Only a successful write
        /// updates the display name and clears IsModified.
        /// </summary>
        private async Task ExecuteSaveProgramAsync()
        {
            if (_currentProgram is null)
            {
                _logger.Warn("Cannot save: no current program");
                return;
            }

            try
            {
                // The file name starts as the program name; the dialog adds .xp when the user
                // types no extension.
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "保存 CNC 程序",
                    Filter = "CNC 程序文件 (*.xp)|*.xp|所有文件 (*.*)|*.*",
                    DefaultExt = ".xp",
                    FileName = _currentProgram.Name,
                    InitialDirectory = GetPlanDirectory()
                };

                // ShowDialog returns bool?, and both cancel and null count as not confirmed.
                if (dlg.ShowDialog() != true)
                    return;

                await _cncProgramService.SaveAsync(_currentProgram, dlg.FileName);
                // Only the display name follows the chosen file; ProgramName keeps the name stored
                // in the program.
                ProgramDisplayName = Path.GetFileName(dlg.FileName);
                IsModified = false;
            }
            catch (Exception ex)
            {
                // A failed save is only logged and IsModified stays true.
                _logger.Error(ex, "Failed to save program");
            }
        }

        /// <summary>
        /// Replaces the current program with one loaded from a chosen .xp file. The running guard
        /// lives in LoadProgramCommand's CanExecute.
        /// </summary>
        private async Task ExecuteLoadProgramAsync()
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "加载 CNC 程序",
                    Filter = "CNC 程序文件 (*.xp)|*.xp|所有文件 (*.*)|*.*",
                    DefaultExt = ".xp",
                    InitialDirectory = GetPlanDirectory()
                };

                if (dlg.ShowDialog() != true)
                    return;

                // LoadAsync exceptions are caught below, and the previous program stays in place.
                _currentProgram = await _cncProgramService.LoadAsync(dlg.FileName);
                ProgramName = _currentProgram.Name;
                ProgramDisplayName = Path.GetFileName(dlg.FileName);
                IsModified = false;
                ClearPendingInsertAnchor();
                // RefreshNodes may renumber indices and reset default names in the loaded program
                // without setting IsModified.
                RefreshNodes();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to load program");
            }
        }

        /// <summary>
        /// Also called implicitly by insert paths when no program exists yet.
        /// </summary>
        private void ExecuteNewProgram()
        {
            _currentProgram = _cncProgramService.CreateProgram("新建检测程序");
            ProgramName = _currentProgram.Name;
            // For example, the default name becomes "新建检测程序.xp" because the extension is added
            // when missing.
            ProgramDisplayName = FormatProgramDisplayName(_currentProgram.Name);
            IsModified = false;
            ClearPendingInsertAnchor();
            RefreshNodes();
        }

        /// <summary>
        /// Writes one CSV row per node, with a fixed header. Each node type fills only the columns
        /// that apply to it and leaves the rest empty.
        /// </summary>
        private void ExecuteExportCsv()
        {
            if (_currentProgram is null || _currentProgram.Nodes.Count == 0)
            {
                _logger.Warn("Cannot export CSV: no program or empty nodes");
                return;
            }

            try
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "导出 CSV",
                    Filter = "CSV 文件 (*.csv)|*.csv|所有文件 (*.*)|*.*",
                    DefaultExt = ".csv",
                    FileName = _currentProgram.Name,
                };

                if (dlg.ShowDialog() != true)
                    return;

                // The header names 28 columns. Rows reuse the motion columns for ReferencePoint
                // values and for the MotionState of save-type nodes.
                var sb = new System.Text.StringBuilder();
                // 表头
                sb.AppendLine("Index,NodeType,Name,SourceZ,DetectorZ,StageX,StageY,DetectorSwing,StageRotation,FixtureRotation,FOD,FDD,Magnification,Voltage_kV,Current_uA,Power_W,RayOn,DetectorConnected,FrameRate,Resolution,ImageFile,MarkerType,MarkerX,MarkerY,DialogTitle,DialogMessage,DelayMs,Pipeline");

                // Invariant culture keeps a dot as the decimal separator; a culture that writes
                // 12.5 as "12,5" would split the value across two columns.
                var fmt = System.Globalization.CultureInfo.InvariantCulture;
                foreach (var node in _currentProgram.Nodes)
                {
                    // ReferencePoint rows leave Power_W empty, and save-node rows leave Current_uA
                    // empty. Booleans are written as True or False.
                    string line = node switch
                    {
                        ReferencePointNode r =>
                            $"{r.Index},{r.NodeType},{Esc(r.Name)}," +
                            $"{r.SourceZ.ToString(fmt)},{r.DetectorZ.ToString(fmt)},{r.StageX.ToString(fmt)},{r.StageY.ToString(fmt)}," +
                            $"{r.DetectorSwing.ToString(fmt)},{r.StageRotation.ToString(fmt)},{r.FixtureRotation.ToString(fmt)}," +
                            $"{r.FOD.ToString(fmt)},{r.FDD.ToString(fmt)},{r.Magnification.ToString(fmt)}," +
                            $"{r.Voltage.ToString(fmt)},{r.Current.ToString(fmt)},,{r.IsRayOn}" +
                            $",,,,,,,,,,,",
                        SaveNodeWithImageNode s =>
                            $"{s.Index},{s.NodeType},{Esc(s.Name)}," +
                            $"{s.MotionState.SourceZ.ToString(fmt)},{s.MotionState.DetectorZ.ToString(fmt)},{s.MotionState.StageX.ToString(fmt)},{s.MotionState.StageY.ToString(fmt)}," +
                            $"{s.MotionState.DetectorSwing.ToString(fmt)},{s.MotionState.StageRotation.ToString(fmt)},{s.MotionState.FixtureRotation.ToString(fmt)}," +
                            $"{s.MotionState.FOD.ToString(fmt)},{s.MotionState.FDD.ToString(fmt)},{s.MotionState.Magnification.ToString(fmt)}," +
                            $"{s.RaySourceState.Voltage.ToString(fmt)},,{s.RaySourceState.Power.ToString(fmt)},{s.RaySourceState.IsOn}," +
                            $"{s.DetectorState.IsConnected},{s.DetectorState.FrameRate.ToString(fmt)},{Esc(s.DetectorState.Resolution)}," +
                            $"{Esc(s.ImageFileName)},,,,,,,",
                        SaveNodeNode s =>
                            $"{s.Index},{s.NodeType},{Esc(s.Name)}," +
                            $"{s.MotionState.SourceZ.ToString(fmt)},{s.MotionState.DetectorZ.ToString(fmt)},{s.MotionState.StageX.ToString(fmt)},{s.MotionState.StageY.ToString(fmt)}," +
                            $"{s.MotionState.DetectorSwing.ToString(fmt)},{s.MotionState.StageRotation.ToString(fmt)},{s.MotionState.FixtureRotation.ToString(fmt)}," +
                            $"{s.MotionState.FOD.ToString(fmt)},{s.MotionState.FDD.ToString(fmt)},{s.MotionState.Magnification.ToString(fmt)}," +
                            $"{s.RaySourceState.Voltage.ToString(fmt)},,{s.RaySourceState.Power.ToString(fmt)},{s.RaySourceState.IsOn}," +
                            $"{s.DetectorState.IsConnected},{s.DetectorState.FrameRate.ToString(fmt)},{Esc(s.DetectorState.Resolution)}" +
                            $",,,,,,,,",
                        SavePositionNode s =>
                            $"{s.Index},{s.NodeType},{Esc(s.Name)}," +
                            $"{s.MotionState.SourceZ.ToString(fmt)},{s.MotionState.DetectorZ.ToString(fmt)},{s.MotionState.StageX.ToString(fmt)},{s.MotionState.StageY.ToString(fmt)}," +
                            $"{s.MotionState.DetectorSwing.ToString(fmt)},{s.MotionState.StageRotation.ToString(fmt)},{s.MotionState.FixtureRotation.ToString(fmt)}," +
                            $"{s.MotionState.FOD.ToString(fmt)},{s.MotionState.FDD.ToString(fmt)},{s.MotionState.Magnification.ToString(fmt)}" +
                            $",,,,,,,,,,,,,,,",
                        InspectionModuleNode insp =>
                            $"{insp.Index},{insp.NodeType},{Esc(insp.Name)}" +
                            $",,,,,,,,,,,,,,,,,,,,,,,,,{Esc(insp.Pipeline?.Name ?? string.Empty)}",
                        InspectionMarkerNode marker =>
                            $"{marker.Index},{marker.NodeType},{Esc(marker.Name)}" +
                            $",,,,,,,,,,,,,,,,,,,{Esc(marker.MarkerType)},{marker.MarkerX.ToString(fmt)},{marker.MarkerY.ToString(fmt)},,,,",
                        PauseDialogNode pause =>
                            $"{pause.Index},{pause.NodeType},{Esc(pause.Name)}" +
                            $",,,,,,,,,,,,,,,,,,,,,,{Esc(pause.DialogTitle)},{Esc(pause.DialogMessage)},,",
                        WaitDelayNode delay =>
                            $"{delay.Index},{delay.NodeType},{Esc(delay.Name)}" +
                            $",,,,,,,,,,,,,,,,,,,,,,,,{delay.DelayMilliseconds},",
                        CompleteProgramNode done =>
                            $"{done.Index},{done.NodeType},{Esc(done.Name)}" +
                            $",,,,,,,,,,,,,,,,,,,,,,,,,",
                        _ =>
                            $"{node.Index},{node.NodeType},{Esc(node.Name)}" +
                            $",,,,,,,,,,,,,,,,,,,,,,,,,",
                    };
                    // AppendLine uses Environment.NewLine, so row endings follow the platform.
                    sb.AppendLine(line);
                }

                // Encoding.UTF8 makes WriteAllText write a UTF-8 byte order mark first. An
                // existing file at the chosen path is overwritten.
                File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Dialog or write failures are only logged; a partial file may remain if the write
                // itself fails.
                _logger.Error(ex, "Failed to export CSV");
            }
        }

        /// <summary>
        /// 从指定的 .xp 文件路径插入内置检测模块节点。
        /// 仅在加载 .xp 插件时调用，不影响普通 CNC 节点插入流程。
        /// </summary>
        /// <param name="filePath">.xp 插件文件的绝对路径</param>
        public async Task InsertInspectionModuleFromPipelineFileAsync(string filePath)
        {
            // Inserts an InspectionModule node that carries a pipeline loaded from a file. Unlike
            // ExecuteInsertNode, argument errors, load failures and blocked inserts reach the
            // caller as exceptions; only the running check returns silently.
            if (IsRunning)
                return;

            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("检测模块文件路径不能为空。", nameof(filePath));

            if (!System.IO.File.Exists(filePath))
                throw new System.IO.FileNotFoundException("检测模块文件不存在。", filePath);

            // Same on-demand program creation as ExecuteInsertNode. In a new program no
            // SavePosition exists yet, so ResolveInsertAfterIndex throws below.
            if (_currentProgram is null)
                ExecuteNewProgram();

            // This call sits outside the try, so its exceptions propagate unlogged.
            var pipeline = await _pipelinePersistenceService.LoadAsync(filePath);

            try
            {
                // Null if the service returns a node of another type for this type.
                var node = _cncProgramService.CreateNode(CncNodeType.InspectionModule) as InspectionModuleNode;
                if (node is null)
                    throw new InvalidOperationException("无法创建检测模块节点。");

                // Example: an unnamed pipeline loaded from "C:\plans\Weld.xp" gets the name
                // "Weld".
                var moduleName = string.IsNullOrWhiteSpace(pipeline.Name)
                    ? System.IO.Path.GetFileNameWithoutExtension(filePath)
                    : pipeline.Name;
                // Writes the chosen name back into the loaded pipeline object, so the CSV Pipeline
                // column and the node's pipeline show it.
                pipeline.Name = moduleName;

                var insertedNode = node with
                {
                    Pipeline = pipeline,
                    Name = moduleName
                };

                var insertAfterIndex = ResolveInsertAfterIndex(CncNodeType.InspectionModule);
                _currentProgram = _cncProgramService.InsertNode(_currentProgram!, insertAfterIndex, insertedNode);
                _preferredSelectedNodeId = insertedNode.Id;
                ClearPendingInsertAnchor();
                // RefreshNodes runs ApplyDefaultNodeNames here, so the node's own Name becomes a
                // numbered default like "检测模块_0"; only Pipeline.Name keeps moduleName.
                OnProgramEdited();
                StatusMessage = $"已插入检测模块：{moduleName}";
                _logger.Info("Inserted built-in inspection module from file: {FilePath}", filePath);
            }
            catch (InvalidOperationException ex)
            {
                _logger.Warn("Built-in inspection module insertion blocked: {Message}", ex.Message);
                // Logged and then rethrown so the caller can report why nothing was inserted.
                throw;
            }
        }

        /// <summary>
        /// CreateDirectory does nothing when the folder already exists, so the dialogs always get a
        /// real starting folder.
        /// </summary>
        private string GetPlanDirectory()
        {
            var dir = _dataPathService.PlanPath;
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Quotes a field only when it holds a comma, quote or newline, and doubles any inner
        /// quotes. Example: He said "hi", becomes "He said ""hi""," with surrounding quotes. Null
        /// and empty both give an empty field.
        /// </summary>
        private static string Esc(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
                return $"\"{value.Replace("\"", "\"\"")}\"";
            return value;
        }

        /// <summary>
        /// A null program or node list gives a null count, and null &gt; 0 is false.
        /// </summary>
        private bool CanExecuteRun() => !IsRunning && _currentProgram?.Nodes?.Count > 0;
        private bool CanExecuteStop() => IsRunning;

        /// <summary>
        /// Resets node states, disables editing, runs the program through the execution service and
        /// ends with a status for completion, stop, cancellation or failure. The finally block
        /// always re-enables editing and releases the token source.
        /// </summary>
        private async Task ExecuteRunAsync()
        {
            // Created before IsRunning becomes true, so StopCncCommand never sees a running state
            // without a token to cancel.
            _cts = new CancellationTokenSource();
            // Clears the highlights left by a previous run before new progress arrives.
            ResetAllNodeStates();
            IsRunning = true;
            HasExecutionError = false;
            ExecutionError = null;
            StatusMessage = $"正在执行：{_currentProgram?.Name ?? "程序"}（共 {_currentProgram?.Nodes?.Count ?? 0} 个节点）";

            try
            {
                // Progress<T> captures the SynchronizationContext present at its creation, so
                // OnExecutionProgress runs there and not on the service's worker thread.
                var progress = new Progress<CncNodeExecutionProgress>(OnExecutionProgress);
                await _cncExecutionService.ExecuteAsync(_currentProgram!, progress, _cts.Token);
                // A service that returns normally after cancel gets "执行已停止"; one that throws
                // OperationCanceledException gets "执行已取消" below.
                StatusMessage = _cts.IsCancellationRequested ? "执行已停止" : $"执行完成：{_currentProgram?.Name}";
            }
            catch (OperationCanceledException)
            {
                // Cancellation is expected and does not set ExecutionError.
                StatusMessage = "执行已取消";
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "CNC execution failed");
                ExecutionError = ex.Message;
                HasExecutionError = true;
                StatusMessage = $"执行失败：{ex.Message}";
            }
            finally
            {
                // The second reset returns every node to Idle once the run ends; result images set
                // during the run are kept.
                IsRunning = false;
                ResetAllNodeStates();
                _cts?.Dispose();
                _cts = null;
            }
        }

        /// <summary>
        /// Only requests cancellation; how fast execution stops depends on the service observing
        /// the token.
        /// </summary>
        private void ExecuteStop()
        {
            _cts?.Cancel();
        }

        /// <summary>
        /// Maps one progress report onto the node view model with the same Id. Reports for Ids not
        /// in Nodes are ignored.
        /// </summary>
        private void OnExecutionProgress(CncNodeExecutionProgress progress)
        {
            var nodeVm = Nodes.FirstOrDefault(n => n.Id == progress.NodeId);
            if (nodeVm is null) return;

            nodeVm.ExecutionState = progress.State;
            // A missing percent becomes 100 for Succeeded and 0 otherwise. Example: a Running
            // report with a null percent shows 0, and a later Succeeded report with null shows
            // 100.
            nodeVm.ExecutionProgressPercent = progress.ProgressPercent
                ?? (progress.State == NodeExecutionState.Succeeded ? 100 : 0);

            if (progress.State == NodeExecutionState.Running)
            {
                // Index is zero-based, so the node at Index 2 of 5 shows "3/5".
                StatusMessage = $"正在执行节点：{nodeVm.Name}（{nodeVm.Index + 1}/{_currentProgram?.Nodes?.Count ?? 0}）";
            }
            else if (progress.State == NodeExecutionState.Succeeded)
            {
                // A success without an image keeps any image the node already had.
                if (progress.ResultImage is not null)
                    nodeVm.ResultImage = progress.ResultImage;
            }
            else if (progress.State == NodeExecutionState.Failed)
            {
                // Records the failure only; whether the run goes on is up to the execution
                // service.
                HasExecutionError = true;
                ExecutionError = $"节点 [{nodeVm.Name}] 执行失败";
                StatusMessage = $"错误：节点 [{nodeVm.Name}] 执行失败";
            }
        }

        /// <summary>
        /// Resets state and percent but leaves ResultImage untouched.
        /// </summary>
        private void ResetAllNodeStates()
        {
            foreach (var node in Nodes)
            {
                node.ExecutionState = NodeExecutionState.Idle;
                node.ExecutionProgressPercent = 0;
            }
        }

        /// <summary>
        /// Re-queries every command that depends on IsRunning, the selection or the node count. It
        /// runs after each rebuild and on each change of IsRunning.
        /// </summary>
        private void RaiseEditCommandsCanExecuteChanged()
        {
            InsertReferencePointCommand.RaiseCanExecuteChanged();
            InsertSaveNodeWithImageCommand.RaiseCanExecuteChanged();
            InsertSaveNodeCommand.RaiseCanExecuteChanged();
            InsertSavePositionCommand.RaiseCanExecuteChanged();
            InsertInspectionModuleCommand.RaiseCanExecuteChanged();
            InsertInspectionMarkerCommand.RaiseCanExecuteChanged();
            InsertPauseDialogCommand.RaiseCanExecuteChanged();
            InsertWaitDelayCommand.RaiseCanExecuteChanged();
            InsertCompleteProgramCommand.RaiseCanExecuteChanged();
            DeleteNodeCommand.RaiseCanExecuteChanged();
            MoveNodeUpCommand.RaiseCanExecuteChanged();
            MoveNodeDownCommand.RaiseCanExecuteChanged();
            RunCncCommand.RaiseCanExecuteChanged();
            StopCncCommand.RaiseCanExecuteChanged();
            LoadProgramCommand.RaiseCanExecuteChanged();
            NewProgramCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Order matters: IsModified is set before PublishProgramChanged, so the payload reports
        /// the program as modified.
        /// </summary>
        private void OnProgramEdited()
        {
            IsModified = true;
            RefreshNodes();
            PublishProgramChanged();
        }

        /// <summary>
        /// Callback handed to each CncNodeViewModel in RefreshNodes. It writes the edited node back
        /// at nodeVm.Index, which matches the program position because the view models are rebuilt
        /// after every structural edit. Views are not rebuilt here, so a name change to a
        /// ReferencePoint, SavePosition or InspectionModule lasts only until the next RefreshNodes
        /// resets it.
        /// </summary>
        private void HandleNodeModelChanged(CncNodeViewModel nodeVm, CncNode updatedNode)
        {
            if (_currentProgram is null)
                return;

            _currentProgram = _cncProgramService.UpdateNode(_currentProgram, nodeVm.Index, updatedNode);
            IsModified = true;
            ProgramName = _currentProgram.Name;
            PublishProgramChanged();
        }

        /// <summary>
        /// Rebuilds Nodes, TreeNodes and ProgramTreeRoots from _currentProgram while keeping each
        /// node's expanded state and the selection, both matched by Id.
        /// </summary>
        private void RefreshNodes()
        {
            // Normalizing first gives the new view models renumbered indices and default names.
            NormalizeDefaultNodeNamesInCurrentProgram();
            // The one-shot preferred Id wins over the current selection.
            var selectedId = _preferredSelectedNodeId ?? SelectedNode?.Id;
            // Keyed by node Id, so Ids must be unique; ToDictionary throws on a duplicate.
            var expandedStates = Nodes.ToDictionary(node => node.Id, node => node.IsExpanded);
            var flatNodes = new List<CncNodeViewModel>();
            var treeRoots = new List<CncNodeViewModel>();
            CncNodeViewModel? currentSavePositionNode = null;

            if (_currentProgram?.Nodes is not null)
            {
                foreach (var cncNode in _currentProgram.Nodes)
                {
                    // Nodes not seen before start expanded.
                    var nodeVm = new CncNodeViewModel(cncNode, HandleNodeModelChanged)
                    {
                        IsExpanded = expandedStates.TryGetValue(cncNode.Id, out var isExpanded)
                            ? isExpanded
                            : true
                    };
                    flatNodes.Add(nodeVm);

                    // A SavePosition becomes a tree root and opens a block for the children that
                    // follow.
                    if (nodeVm.IsSavePosition)
                    {
                        treeRoots.Add(nodeVm);
                        currentSavePositionNode = nodeVm;
                        continue;
                    }

                    // Example: [Ref, SavePos, Module, Marker, Wait, Marker] gives roots Ref,
                    // SavePos (children Module and Marker), Wait and Marker. The last Marker
                    // follows a non-block node and so stays a root.
                    if (currentSavePositionNode is not null && IsSavePositionChild(nodeVm.NodeType))
                    {
                        currentSavePositionNode.Children.Add(nodeVm);
                        continue;
                    }

                    // Any other node closes the open block.
                    treeRoots.Add(nodeVm);
                    currentSavePositionNode = null;
                }
            }

            // The collections are replaced, not cleared, so bindings rebind on PropertyChanged and
            // see no per-item changes.
            Nodes = new ObservableCollection<CncNodeViewModel>(flatNodes);
            TreeNodes = new ObservableCollection<CncNodeViewModel>(treeRoots);
            ProgramTreeRoots =
                new ObservableCollection<CncProgramTreeRootViewModel>
                {
                    new CncProgramTreeRootViewModel(ProgramDisplayName, TreeNodes)
                };
            // A selection whose Id vanished, for example a deleted node, falls back to the last
            // node; an empty program gives null.
            SelectedNode = selectedId is null
                ? Nodes.LastOrDefault()
                : Nodes.FirstOrDefault(node => node.Id == selectedId.Value) ?? Nodes.LastOrDefault();
            _preferredSelectedNodeId = null;
            // The node count and the selection may have changed, which affects Delete and Run.
            RaiseEditCommandsCanExecuteChanged();
        }

        /// <summary>
        /// Renumbers indices and resets default names, and replaces _currentProgram only when at
        /// least one node really changes. Unlike ReplaceProgramNodes it leaves UpdatedAt alone.
        /// </summary>
        private void NormalizeDefaultNodeNamesInCurrentProgram()
        {
            if (_currentProgram?.Nodes is null || _currentProgram.Nodes.Count == 0)
                return;

            var normalizedNodes = ApplyDefaultNodeNames(_currentProgram.Nodes);
            var hasChanges = false;

            for (var i = 0; i < normalizedNodes.Count; i++)
            {
                // The nodes are records, so Equals compares their values and an unchanged node
                // counts as equal.
                if (!Equals(normalizedNodes[i], _currentProgram.Nodes[i]))
                {
                    hasChanges = true;
                    break;
                }
            }

            if (!hasChanges)
                return;

            _currentProgram = _currentProgram with { Nodes = normalizedNodes };
        }

        /// <summary>
        /// Returns the index after which a new node of nodeType goes, or -1 for an empty program. A
        /// pending anchor comes first, then the selection, then the end of the program. Module and
        /// marker nodes must go at the end of the selected node's SavePosition block.
        /// </summary>
        private int ResolveInsertAfterIndex(CncNodeType nodeType)
        {
            if (_currentProgram is null || _currentProgram.Nodes.Count == 0)
                return -1;

            // Anchors apply only to non-child types; see TryResolvePendingInsertAfterIndex.
            if (TryResolvePendingInsertAfterIndex(nodeType, out var pendingInsertAfterIndex))
                return pendingInsertAfterIndex;

            if (!IsSavePositionChild(nodeType))
            {
                // Non-null only when the selection is a SavePosition or one of its children.
                var selectedSavePositionIndex = FindOwningSavePositionIndex(SelectedNode?.Index);
                if (selectedSavePositionIndex is not null)
                {
                    // 选中某个保存位置块时，新的保存位置应插到该块之后，避免分割已有子阶段。
                    return GetSavePositionBlockEndIndex(selectedSavePositionIndex.Value);
                }

                // With nothing selected the node goes after the last one, which is Count - 1.
                return SelectedNode?.Index ?? (_currentProgram.Nodes.Count - 1);
            }

            // Child types go to the end of the owning block. Example: with SavePos at 1 and
            // children at 2 and 3, selecting 1, 2 or 3 inserts after 3.
            var sourceIndex = FindOwningSavePositionIndex(SelectedNode?.Index);
            if (sourceIndex is null)
            {
                // ExecuteInsertNode logs this message; InsertInspectionModuleFromPipelineFileAsync
                // passes it to its caller.
                throw new InvalidOperationException("请先选择一个“保存位置”节点，再插入标记点或检测模块。");
            }

            return GetSavePositionBlockEndIndex(sourceIndex.Value);
        }

        /// <summary>
        /// Selecting the anchor node also moves SelectedNode, so a later child insert that ignores
        /// the anchor still uses this node as its reference.
        /// </summary>
        private void SetPendingInsertAnchor(CncNodeViewModel? nodeVm, bool insertAfter)
        {
            if (_currentProgram is null || nodeVm is null)
                return;

            _pendingInsertAnchorNodeId = nodeVm.Id;
            _pendingInsertAfterAnchor = insertAfter;
            SelectedNode = nodeVm;
        }

        /// <summary>
        /// Turns the stored anchor Id into an after-index. An anchor whose node no longer exists is
        /// cleared and reported as unresolved.
        /// </summary>
        private bool TryResolvePendingInsertAfterIndex(CncNodeType nodeType, out int afterIndex)
        {
            afterIndex = -1;
            if (_pendingInsertAnchorNodeId is null || _currentProgram is null)
                return false;

            // Children must stay inside a block, so their position always comes from the selection
            // path in ResolveInsertAfterIndex.
            if (IsSavePositionChild(nodeType))
                return false;

            // The lookup is by Id because indices shift with edits made after the anchor was set.
            var anchorIndex = FindNodeIndexById(_pendingInsertAnchorNodeId.Value);
            if (anchorIndex < 0)
            {
                ClearPendingInsertAnchor();
                return false;
            }

            // Example: anchor at index 3 gives 3 for below, so the new node takes index 4, and 2
            // for above, so the new node takes index 3.
            afterIndex = _pendingInsertAfterAnchor ? anchorIndex : anchorIndex - 1;
            return true;
        }

        /// <summary>
        /// Linear search; returns -1 when there is no program or no match.
        /// </summary>
        private int FindNodeIndexById(Guid nodeId)
        {
            if (_currentProgram?.Nodes is null)
                return -1;

            for (int i = 0; i < _currentProgram.Nodes.Count; i++)
            {
                if (_currentProgram.Nodes[i].Id == nodeId)
                    return i;
            }

            return -1;
        }

        private void ClearPendingInsertAnchor()
        {
            _pendingInsertAnchorNodeId = null;
            _pendingInsertAfterAnchor = false;
        }

        /// <summary>
        /// Keeps an anchor that still exists so an insert after a delete can use it.
        /// </summary>
        private void ClearPendingInsertAnchorIfMissing()
        {
            if (_pendingInsertAnchorNodeId is null)
                return;

            if (FindNodeIndexById(_pendingInsertAnchorNodeId.Value) < 0)
                ClearPendingInsertAnchor();
        }

        /// <summary>
        /// Moves a module or marker by one step inside its own block. A move that would leave the
        /// block returns without change.
        /// </summary>
        private void MoveSavePositionChild(CncNodeViewModel nodeVm, bool moveDown)
        {
            var ownerIndex = FindOwningSavePositionIndex(nodeVm.Index);
            if (ownerIndex is null)
            {
                throw new InvalidOperationException("当前子节点未归属于任何保存位置，无法移动。");
            }

            // Example: SavePos at 1 with children at 2 to 4 gives a movable range of 2 to 4;
            // moving index 2 up targets 1 and is ignored.
            var blockStart = ownerIndex.Value + 1;
            var blockEnd = GetSavePositionBlockEndIndex(ownerIndex.Value);
            var targetIndex = moveDown ? nodeVm.Index + 1 : nodeVm.Index - 1;

            // The block range keeps children from crossing into the SavePosition or past the
            // block's end.
            if (targetIndex < blockStart || targetIndex > blockEnd)
                return;

            _currentProgram = _cncProgramService.MoveNode(_currentProgram!, nodeVm.Index, targetIndex);
            _preferredSelectedNodeId = nodeVm.Id;
        }

        /// <summary>
        /// Swaps the node's root block with its neighbour, carrying a SavePosition's children
        /// along.
        /// </summary>
        private void MoveRootBlock(CncNodeViewModel nodeVm, bool moveDown)
        {
            var blocks = BuildRootBlocks(_currentProgram!.Nodes);
            // Only a block start can move this way, and orphan children start no block.
            var currentBlockIndex = blocks.FindIndex(block => block.StartIndex == nodeVm.Index);
            if (currentBlockIndex < 0)
                return;

            if (!moveDown && currentBlockIndex == 0)
                return;

            if (moveDown && currentBlockIndex >= blocks.Count - 1)
                return;

            var currentBlock = blocks[currentBlockIndex];
            var targetBlock = blocks[moveDown ? currentBlockIndex + 1 : currentBlockIndex - 1];
            var rootNodes = _currentProgram.Nodes.ToList();
            // The list is copied so the program's own node list is not touched before
            // ReplaceProgramNodes.
            var findBlockNodes = rootNodes.GetRange(currentBlock.StartIndex, currentBlock.EndIndex - currentBlock.StartIndex + 1);

            rootNodes.RemoveRange(currentBlock.StartIndex, findBlockNodes.Count);

            // After the removal, target indices that followed shift back by the block length.
            // Example: blocks A=(0,0), B=(1,3); moving A down removes one node, B becomes 0 to 2,
            // and insertIndex = 3 - 1 + 1 = 3 puts A after B. Moving up uses the target's start,
            // which the removal does not shift.
            var insertIndex = moveDown
                ? targetBlock.EndIndex - findBlockNodes.Count + 1
                : targetBlock.StartIndex;

            rootNodes.InsertRange(insertIndex, findBlockNodes);
            _currentProgram = ReplaceProgramNodes(rootNodes);
            _preferredSelectedNodeId = nodeVm.Id;
        }

        /// <summary>
        /// Returns the index of the SavePosition that owns a node: the node's own index if it is a
        /// SavePosition, the nearest earlier SavePosition reached through an unbroken run of
        /// children if it is a child, and null otherwise.
        /// </summary>
        private int? FindOwningSavePositionIndex(int? startIndex)
        {
            if (startIndex is null || _currentProgram is null)
                return null;

            var index = startIndex.Value;
            if (index < 0 || index >= _currentProgram.Nodes.Count)
                return null;

            var type = _currentProgram.Nodes[index].NodeType;
            if (_currentProgram.Nodes[index].NodeType == CncNodeType.SavePosition)
                return index;

            if (!IsSavePositionChild(type))
                return null;

            // Example: [Ref, SavePos, Module, Marker] starting at 3 passes the Module at 2 and
            // returns 1. A non-child node before any SavePosition ends the search with null.
            for (int i = index - 1; i >= 0; i--)
            {
                var currentType = _currentProgram.Nodes[i].NodeType;
                if (currentType == CncNodeType.SavePosition)
                    return i;

                if (!IsSavePositionChild(currentType))
                    break;
            }

            return null;
        }

        /// <summary>
        /// Returns the last index of the children run right after savePositionIndex, or
        /// savePositionIndex itself when there are none. Example: SavePos at 1, children at 2 and
        /// 3, Wait at 4 gives 3.
        /// </summary>
        private int GetSavePositionBlockEndIndex(int savePositionIndex)
        {
            if (_currentProgram is null)
                return savePositionIndex;

            var end = savePositionIndex;
            for (int i = savePositionIndex + 1; i < _currentProgram.Nodes.Count; i++)
            {
                if (!IsSavePositionChild(_currentProgram.Nodes[i].NodeType))
                    break;

                end = i;
            }

            return end;
        }

        /// <summary>
        /// Splits the node list into inclusive (start, end) ranges, one per non-child node. A
        /// SavePosition range also covers its children. Example: [Ref, SavePos, Module, Marker,
        /// Wait] gives (0,0), (1,3), (4,4).
        /// </summary>
        private static List<(int StartIndex, int EndIndex)> BuildRootBlocks(IReadOnlyList<CncNode> nodes)
        {
            var blocks = new List<(int, int)>();

            for (var i = 0; i < nodes.Count; i++)
            {
                var node = nodes[i];
                // Children never start a block; orphan children belong to no range at all.
                if (IsSavePositionChild(node.NodeType))
                    continue;

                var endIndex = i;
                if (node.NodeType == CncNodeType.SavePosition)
                {
                    for (var j = i + 1; j < nodes.Count; j++)
                    {
                        if (!IsSavePositionChild(nodes[j].NodeType))
                            break;

                        endIndex = j;
                    }
                }

                blocks.Add((i, endIndex));
            }

            return blocks;
        }

        /// <summary>
        /// Used by block deletes and block moves that rebuild the list here instead of through the
        /// service. It renumbers, resets default names and stamps UpdatedAt in UTC.
        /// </summary>
        private CncProgram ReplaceProgramNodes(List<CncNode> nodes)
        {
            var normalizedNodes = ApplyDefaultNodeNames(nodes);
            return _currentProgram! with
            {
                Nodes = normalizedNodes,
                UpdatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Sets each Index to its position and gives ReferencePoint, SavePosition and
        /// InspectionModule nodes numbered names, each type with its own counter from 0. Example:
        /// [Ref, SavePos, Module, SavePos, Module] gives 参考点_0, 保存位置_0, 检测模块_0, 保存位置_1, 检测模块_1.
        /// Names of other types are kept.
        /// </summary>
        private static IReadOnlyList<CncNode> ApplyDefaultNodeNames(IReadOnlyList<CncNode> nodes)
        {
            var normalizedNodes = new List<CncNode>(nodes.Count);
            var refIndex = 0;
            var posIndex = 0;
            var moduleIndex = 0;

            for (int i = 0; i < nodes.Count; i++)
            {
                // Index is set before the type switch, so the renamed copies also carry the new
                // index.
                var node = nodes[i] with { Index = i };
                normalizedNodes.Add(
                    node switch
                    {
                        ReferencePointNode refNode => refNode with { Name = $"参考点_{refIndex++}" },
                        SavePositionNode posNode => posNode with { Name = $"保存位置_{posIndex++}" },
                        InspectionModuleNode moduleNode => moduleNode with { Name = $"检测模块_{moduleIndex++}" },
                        _ => node
                    });
            }

            return normalizedNodes.AsReadOnly();
        }

        /// <summary>
        /// Defines which node types belong inside a SavePosition block. The tree, block moves,
        /// deletes and insert placement all depend on this test.
        /// </summary>
        private static bool IsSavePositionChild(CncNodeType type)
        {
            return type is CncNodeType.InspectionModule or CncNodeType.InspectionMarker;
        }

        /// <summary>
        /// Called from OnProgramEdited and HandleNodeModelChanged. Save, load and new program
        /// change IsModified without publishing.
        /// </summary>
        private void PublishProgramChanged()
        {
            _eventAggregator
                .GetEvent<CncProgramChangedEvent>()
                .Publish(new CncProgramChangedPayload(ProgramName ?? string.Empty, IsModified));
        }

        /// <summary>
        /// Example: "Part" becomes "Part.xp" and "Part.XP" stays as it is. An empty or whitespace
        /// name uses the default program name.
        /// </summary>
        private static string FormatProgramDisplayName(string programName)
        {
            var trimmed = string.IsNullOrWhiteSpace(programName) ? "新建检测程序" : programName;
            return trimmed.EndsWith(".xp", StringComparison.OrdinalIgnoreCase)
                ? trimmed
                : trimmed + ".xp";
        }
    }
}
