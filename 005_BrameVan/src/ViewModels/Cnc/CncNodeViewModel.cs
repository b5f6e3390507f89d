/*
 * Wraps an immutable CNC node record for binding. Each editable property reads from the current
 * record and writes through Write. Write applies a with-expression only when the record is of the
 * expected subtype, swaps in the new record, raises a change and hands the new record to the owner
 * callback. Motion values come from a reference point's own fields or from the MotionState of the
 * saved kinds. Expansion, execution state, progress and result image live only here and never
 * reach the record. A second class holds the tree root's name and its top-level children.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Prism.Mvvm;
using BrameVan.Models;
using BrameVan.Services.Cnc;

namespace BrameVan.ViewModels.Cnc
{
    /// <summary>
    /// 一个 CNC 节点的视图模型：可编辑字段更改时，以更新后的不可变节点回调编辑器
    /// One CNC node: an edited field calls back the editor with the updated immutable node
    /// </summary>
    public class CncNodeViewModel : BindableBase
    {
        /// <summary>
        /// Receives this view model and the updated record after each edit that changes the record.
        /// It is not called when a setter does not apply to the node kind or the value is
        /// unchanged.
        /// </summary>
        private readonly Action<CncNodeViewModel, CncNode> _onModelChanged;
        /// <summary>
        /// Replaced, not mutated: each accepted edit swaps in a new record built by a
        /// with-expression.
        /// </summary>
        private CncNode _node;
        private bool _isExpanded;
        private NodeExecutionState _executionState;
        private double _executionProgressPercent;
        private ImageSource? _resultImage;

        public CncNodeViewModel(CncNode node, Action<CncNodeViewModel, CncNode> onModelChanged)
        {
            _node = node ?? throw new ArgumentNullException(nameof(node));
            _onModelChanged = onModelChanged ?? throw new ArgumentNullException(nameof(onModelChanged));
        }

        public CncNode Model => _node;
        public Guid Id => _node.Id;
        public int Index => _node.Index;
        public CncNodeType NodeType => _node.NodeType;
        public string NodeTypeDisplay => _node.NodeType.ToString();
        public bool IsSavePosition => _node is SavePositionNode;
        public bool IsInspectionModule => _node is InspectionModuleNode;
        public bool IsReferencePoint => _node is ReferencePointNode;
        public bool IsInspectionMarker => _node is InspectionMarkerNode;
        public bool IsPauseDialog => _node is PauseDialogNode;
        public bool IsWaitDelay => _node is WaitDelayNode;
        /// <summary>
        /// Reference points carry motion fields directly, while the three saved kinds carry them
        /// inside MotionState.
        /// </summary>
        public bool HasMotion => _node is ReferencePointNode or SavePositionNode or SaveNodeNode or SaveNodeWithImageNode;
        /// <summary>保存的位置/状态节点只读 | Saved position and state nodes are read-only</summary>
        public bool IsReadOnlyNodeProperties => _node is SavePositionNode or SaveNodeNode or SaveNodeWithImageNode or CompleteProgramNode;
        /// <summary>
        /// Nothing in this class adds to this collection; it is filled from outside.
        /// </summary>
        public ObservableCollection<CncNodeViewModel> Children { get; } = new();

        public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }
        public NodeExecutionState ExecutionState { get => _executionState; set => SetProperty(ref _executionState, value); }
        public double ExecutionProgressPercent { get => _executionProgressPercent; set => SetProperty(ref _executionProgressPercent, value); }
        public ImageSource? ResultImage { get => _resultImage; set => SetProperty(ref _resultImage, value); }

        /// <summary>
        /// Write is typed to the CncNode base here, so Name can be edited on every node kind; null
        /// is stored as an empty string.
        /// </summary>
        public string Name { get => _node.Name; set => Write<CncNode>(n => n with { Name = value ?? string.Empty }); }

        // 运动字段：参考点可编辑，保存节点显示其保存的运动状态 | Motion: editable on a reference point, shown for saved nodes
        public double StageX { get => Read(r => r.StageX, m => m.StageX); set => Write<ReferencePointNode>(r => r with { StageX = value }); }
        /// <summary>
        /// Setting a motion field on anything but a reference point is ignored, because Write
        /// returns when the record is not a ReferencePointNode. A saved node's motion therefore
        /// shows but cannot change.
        /// </summary>
        public double StageY { get => Read(r => r.StageY, m => m.StageY); set => Write<ReferencePointNode>(r => r with { StageY = value }); }
        public double SourceZ { get => Read(r => r.SourceZ, m => m.SourceZ); set => Write<ReferencePointNode>(r => r with { SourceZ = value }); }
        public double DetectorZ { get => Read(r => r.DetectorZ, m => m.DetectorZ); set => Write<ReferencePointNode>(r => r with { DetectorZ = value }); }
        public double DetectorSwing { get => Read(r => r.DetectorSwing, m => m.DetectorSwing); set => Write<ReferencePointNode>(r => r with { DetectorSwing = value }); }
        public double StageRotation { get => Read(r => r.StageRotation, m => m.StageRotation); set => Write<ReferencePointNode>(r => r with { StageRotation = value }); }
        public double FixtureRotation { get => Read(r => r.FixtureRotation, m => m.FixtureRotation); set => Write<ReferencePointNode>(r => r with { FixtureRotation = value }); }
        public double FOD { get => Read(r => r.FOD, m => m.FOD); set => Write<ReferencePointNode>(r => r with { FOD = value }); }
        public double FDD { get => Read(r => r.FDD, m => m.FDD); set => Write<ReferencePointNode>(r => r with { FDD = value }); }
        public double Magnification { get => Read(r => r.Magnification, m => m.Magnification); set => Write<ReferencePointNode>(r => r with { Magnification = value }); }

        /// <summary>
        /// Voltage, current and ray state exist only on reference points; any other node reads 0 or
        /// false.
        /// </summary>
        public double Voltage { get => (_node as ReferencePointNode)?.Voltage ?? 0; set => Write<ReferencePointNode>(r => r with { Voltage = value }); }
        public double Current { get => (_node as ReferencePointNode)?.Current ?? 0; set => Write<ReferencePointNode>(r => r with { Current = value }); }
        public bool IsRayOn { get => (_node as ReferencePointNode)?.IsRayOn ?? false; set => Write<ReferencePointNode>(r => r with { IsRayOn = value }); }

        /// <summary>
        /// Marker fields apply only to inspection markers; other nodes read an empty type and zero
        /// coordinates, and their setters do nothing.
        /// </summary>
        public string MarkerType { get => (_node as InspectionMarkerNode)?.MarkerType ?? string.Empty; set => Write<InspectionMarkerNode>(m => m with { MarkerType = value ?? string.Empty }); }
        public double MarkerX { get => (_node as InspectionMarkerNode)?.MarkerX ?? 0; set => Write<InspectionMarkerNode>(m => m with { MarkerX = value }); }
        public double MarkerY { get => (_node as InspectionMarkerNode)?.MarkerY ?? 0; set => Write<InspectionMarkerNode>(m => m with { MarkerY = value }); }

        /// <summary>
        /// Dialog text applies only to pause dialogs; a null value is stored as an empty string.
        /// </summary>
        public string DialogTitle { get => (_node as PauseDialogNode)?.DialogTitle ?? string.Empty; set => Write<PauseDialogNode>(p => p with { DialogTitle = value ?? string.Empty }); }
        public string DialogMessage { get => (_node as PauseDialogNode)?.DialogMessage ?? string.Empty; set => Write<PauseDialogNode>(p => p with { DialogMessage = value ?? string.Empty }); }

        /// <summary>
        /// Other node kinds read a delay of 0.
        /// </summary>
        public int DelayMilliseconds { get => (_node as WaitDelayNode)?.DelayMilliseconds ?? 0; set => Write<WaitDelayNode>(w => w with { DelayMilliseconds = value }); }

        /// <summary>
        /// Null for every node that is not an inspection module.
        /// </summary>
        public PipelineModel? Pipeline => (_node as InspectionModuleNode)?.Pipeline;

        /// <summary>写回检测模块编辑后的流水线 | Stores the edited pipeline of an inspection module</summary>
        public void UpdatePipeline(PipelineModel pipeline) => Write<InspectionModuleNode>(n => n with { Pipeline = pipeline }, nameof(Pipeline));

        /// <summary>
        /// Only the three saved kinds carry a MotionState; every other node yields null here.
        /// </summary>
        private MotionState? SavedMotion => _node switch
        {
            SavePositionNode s => s.MotionState,
            SaveNodeNode s => s.MotionState,
            SaveNodeWithImageNode s => s.MotionState,
            _ => null
        };

        /// <summary>
        /// Example: StageX on a SavePositionNode reads its MotionState.StageX. On a WaitDelayNode
        /// neither case matches, so it reads 0.
        /// </summary>
        private double Read(Func<ReferencePointNode, double> fromReference, Func<MotionState, double> fromSaved)
            => _node is ReferencePointNode r ? fromReference(r) : SavedMotion is { } m ? fromSaved(m) : 0;

        /// <summary>
        /// CallerMemberName fills in the setter's property name, so each setter raises its own
        /// change. UpdatePipeline passes the name of Pipeline explicitly, because its caller is a
        /// method, not that property.
        /// </summary>
        private void Write<T>(Func<T, CncNode> update, [CallerMemberName] string? propertyName = null) where T : CncNode
        {
            // A record of another subtype drops the edit silently, with no change raised and no
            // callback.
            if (_node is not T typed) return;
            var updated = update(typed);
            // Records compare by value, so writing a field's current value stops here without a
            // notification or callback.
            if (Equals(updated, _node)) return;
            _node = updated;
            RaisePropertyChanged(propertyName);
            // The callback runs after the record is swapped in, so the owner also sees the new
            // record through Model.
            _onModelChanged(this, updated);
        }
    }

    /// <summary>程序树的根：程序名与顶层节点 | The program tree's root: the program name and its top-level nodes</summary>
    public class CncProgramTreeRootViewModel : BindableBase
    {
        private string _displayName;

        /// <summary>
        /// The children collection is kept as passed in, not copied, so changes made to it show
        /// under this root.
        /// </summary>
        public CncProgramTreeRootViewModel(string displayName, ObservableCollection<CncNodeViewModel> children)
        {
            _displayName = displayName;
            Children = children;
        }

        public string DisplayName { get => _displayName; set => SetProperty(ref _displayName, value); }
        public ObservableCollection<CncNodeViewModel> Children { get; }
    }
}
