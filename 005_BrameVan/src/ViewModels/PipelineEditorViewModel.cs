/*
 * Holds an editable list of image operators and keeps a preview of it. Commands add nodes by
 * operator key and remove, move or toggle them. Each of these changes and every parameter edit
 * reaches the virtual OnPipelineChanged, which runs the pipeline through the execution service and
 * publishes the resulting image. ToModel and LoadModel convert to and from PipelineModel, which
 * the save and load commands write and read. LoadModel itself raises no change, so its callers
 * decide whether to preview.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using BrameVan.Events;
using BrameVan.Models;
using BrameVan.Services;
using BrameVan.Services.MainViewport;

namespace BrameVan.ViewModels;

/// <summary>流水线中节点的移动 | A move of a pipeline node</summary>
public class PipelineReorderArgs
{
    /// <summary>
    /// Both indexes are positions in PipelineNodes before the move.
    /// </summary>
    public int OldIndex { get; set; }
    public int NewIndex { get; set; }
}

/// <summary>
/// 流水线中的一个算子 | One operator in a pipeline
/// </summary>
public class PipelineNodeViewModel : BindableBase
{
    /// <summary>
    /// A zero-based position, kept equal to the node's index in PipelineNodes by Append and
    /// Renumber; execution sorts by it.
    /// </summary>
    private int _order;
    /// <summary>
    /// New nodes start enabled.
    /// </summary>
    private bool _isEnabled = true;

    public PipelineNodeViewModel(string operatorKey, string displayName, string iconPath)
    {
        OperatorKey = operatorKey;
        DisplayName = displayName;
        IconPath = iconPath;
    }

    public string OperatorKey { get; }
    public string DisplayName { get; }
    public string IconPath { get; }
    public int Order { get => _order; set => SetProperty(ref _order, value); }
    public bool IsEnabled { get => _isEnabled; set => SetProperty(ref _isEnabled, value); }
    public ObservableCollection<ProcessorParameterVM> Parameters { get; } = new();
}

/// <summary>
/// 流水线编辑器视图所需的宿主 | What the pipeline editor view needs of its host
/// </summary>
public interface IPipelineEditorHostViewModel
{
    ObservableCollection<PipelineNodeViewModel> PipelineNodes { get; }
    PipelineNodeViewModel? SelectedNode { get; set; }
    DelegateCommand<string> AddOperatorCommand { get; }
    DelegateCommand<PipelineNodeViewModel> RemoveOperatorCommand { get; }
    DelegateCommand<PipelineReorderArgs> ReorderOperatorCommand { get; }
    DelegateCommand<PipelineNodeViewModel> ToggleOperatorEnabledCommand { get; }
}

/// <summary>
/// 流水线编辑器：按算子键添加、删除、排序、启停、编辑参数；每次更改后在主视口图像上预览
/// （以 PipelinePreviewUpdatedEvent 发布），并以 *.xpm 保存与加载
/// Pipeline editor: add by operator key, remove, reorder, enable, edit parameters; after each change
/// the pipeline runs on the viewport's image and the result is published as PipelinePreviewUpdatedEvent.
/// </summary>
public class PipelineEditorViewModel : BindableBase, IPipelineEditorHostViewModel
{
    protected readonly IImageProcessingService _imageProcessingService;
    private readonly IPipelineExecutionService _executionService;
    protected readonly IPipelinePersistenceService _persistenceService;
    private readonly IMainViewportService _mainViewportService;
    private readonly IEventAggregator _eventAggregator;
    protected readonly ILoggerService _logger;
    private PipelineNodeViewModel? _selectedNode;
    /// <summary>
    /// Once resolved, it stays fixed until a ManualImageLoadedEvent replaces it, so later viewport
    /// frames are not picked up.
    /// </summary>
    private BitmapSource? _sourceImage;
    private string _pipelineName = "Pipeline";
    private string _statusMessage = string.Empty;

    public PipelineEditorViewModel(IImageProcessingService imageProcessingService, IPipelineExecutionService executionService,
        IPipelinePersistenceService persistenceService, IMainViewportService mainViewportService, IEventAggregator eventAggregator, ILoggerService logger)
    {
        _imageProcessingService = imageProcessingService;
        _executionService = executionService;
        _persistenceService = persistenceService;
        _mainViewportService = mainViewportService;
        _eventAggregator = eventAggregator;
        _logger = logger.ForModule<PipelineEditorViewModel>();
        AddOperatorCommand = new DelegateCommand<string>(AddOperator);
        RemoveOperatorCommand = new DelegateCommand<PipelineNodeViewModel>(RemoveOperator);
        ReorderOperatorCommand = new DelegateCommand<PipelineReorderArgs>(ReorderOperator);
        ToggleOperatorEnabledCommand = new DelegateCommand<PipelineNodeViewModel>(ToggleOperator);
        // Preview, save and load run asynchronously, and the command returns before they finish.
        PreviewCommand = new DelegateCommand(async () => await RefreshPreviewAsync());
        SavePipelineCommand = new DelegateCommand(async () => await SavePipelineAsync());
        LoadPipelineCommand = new DelegateCommand(async () => await LoadPipelineAsync());
        // 新加载的手动图像成为预览的源图 | A newly loaded manual image becomes the preview source
        _eventAggregator.GetEvent<ManualImageLoadedEvent>().Subscribe(p => _sourceImage = p.Image as BitmapSource, ThreadOption.UIThread);
    }

    public ObservableCollection<PipelineNodeViewModel> PipelineNodes { get; } = new();
    public PipelineNodeViewModel? SelectedNode { get => _selectedNode; set => SetProperty(ref _selectedNode, value); }
    public string PipelineName { get => _pipelineName; set => SetProperty(ref _pipelineName, value); }
    public string StatusMessage { get => _statusMessage; protected set => SetProperty(ref _statusMessage, value); }

    public DelegateCommand<string> AddOperatorCommand { get; }
    public DelegateCommand<PipelineNodeViewModel> RemoveOperatorCommand { get; }
    public DelegateCommand<PipelineReorderArgs> ReorderOperatorCommand { get; }
    public DelegateCommand<PipelineNodeViewModel> ToggleOperatorEnabledCommand { get; }
    public DelegateCommand PreviewCommand { get; }
    public DelegateCommand SavePipelineCommand { get; }
    public DelegateCommand LoadPipelineCommand { get; }

    /// <summary>当前流水线的模型 | The pipeline as a model</summary>
    public PipelineModel ToModel() => new()
    {
        Name = PipelineName,
        Nodes = PipelineNodes.Select(n => new PipelineNodeModel
        {
            OperatorKey = n.OperatorKey,
            Order = n.Order,
            IsEnabled = n.IsEnabled,
            Parameters = n.Parameters.Where(p => p.Value != null).ToDictionary(p => p.Name, p => p.Value!)
        }).ToList()
    };

    /// <summary>以模型替换当前流水线（不触发更改）| Replaces the pipeline with a model, without raising a change</summary>
    public void LoadModel(PipelineModel? model)
    {
        PipelineNodes.Clear();
        PipelineName = model?.Name ?? "Pipeline";
        // Nodes are sorted by their saved Order and then renumbered by Append, so saved orders 0,
        // 5, 9 become 0, 1, 2.
        foreach (var node in model?.Nodes.OrderBy(n => n.Order) ?? Enumerable.Empty<PipelineNodeModel>())
        {
            var vm = CreateNode(node.OperatorKey);
            // Append has not attached OnNodeChanged yet, so setting IsEnabled or a parameter value
            // here starts no preview.
            vm.IsEnabled = node.IsEnabled;
            // The parameter list comes from the operator's current metadata. Saved values whose
            // names it lacks are ignored, and parameters missing from the file keep their
            // defaults.
            foreach (var parameter in vm.Parameters)
                if (node.Parameters != null && node.Parameters.TryGetValue(parameter.Name, out var saved))
                    parameter.Value = saved;
            Append(vm);
        }
        // The first node is selected, or none when the loaded pipeline is empty.
        SelectedNode = PipelineNodes.FirstOrDefault();
    }

    private PipelineNodeViewModel CreateNode(string operatorKey)
    {
        // The display name falls back to the key when the service returns null.
        var node = new PipelineNodeViewModel(operatorKey, _imageProcessingService.GetProcessorDisplayName(operatorKey) ?? operatorKey,
            ProcessorUiMetadata.Get(operatorKey).IconPath);
        foreach (var parameter in _imageProcessingService.GetProcessorParameters(operatorKey))
            node.Parameters.Add(new ProcessorParameterVM(parameter));
        return node;
    }

    private void Append(PipelineNodeViewModel node)
    {
        // The count before adding is the new last index: with three nodes, the fourth gets Order
        // 3.
        node.Order = PipelineNodes.Count;
        node.PropertyChanged += OnNodeChanged;
        // These subscriptions are what make toggling a node or editing a parameter reach
        // OnPipelineChanged.
        foreach (var parameter in node.Parameters) parameter.PropertyChanged += OnParameterChanged;
        PipelineNodes.Add(node);
    }

    private void AddOperator(string operatorKey)
    {
        try
        {
            var node = CreateNode(operatorKey);
            Append(node);
            SelectedNode = node;
            OnPipelineChanged();
        }
        catch (ArgumentException ex)
        {
            StatusMessage = ex.Message;
            _logger.Warn("无法添加算子 {Key} | Cannot add operator {Key}", operatorKey);
        }
    }

    private void RemoveOperator(PipelineNodeViewModel node)
    {
        // A null node or one not in the list is ignored, with no preview.
        if (node == null || !PipelineNodes.Remove(node)) return;
        // Renumbering closes the gap: removing index 1 from orders 0, 1, 2 leaves 0, 1.
        Renumber();
        // If the removed node was selected, the selection moves to the first node, or to null when
        // the list is now empty.
        if (SelectedNode == node) SelectedNode = PipelineNodes.FirstOrDefault();
        OnPipelineChanged();
    }

    private void ReorderOperator(PipelineReorderArgs args)
    {
        // Out-of-range indexes are ignored. Equal old and new indexes still pass and trigger a
        // preview.
        if (args == null || args.OldIndex < 0 || args.OldIndex >= PipelineNodes.Count || args.NewIndex < 0 || args.NewIndex >= PipelineNodes.Count) return;
        PipelineNodes.Move(args.OldIndex, args.NewIndex);
        // Move shifts the nodes in between: moving 0 to 2 in A, B, C gives B, C, A, renumbered 0,
        // 1, 2.
        Renumber();
        OnPipelineChanged();
    }

    private void ToggleOperator(PipelineNodeViewModel node)
    {
        if (node == null) return;
        node.IsEnabled = !node.IsEnabled; // 经 OnNodeChanged 通知更改 | reported through OnNodeChanged
    }

    private void Renumber()
    {
        // Keeps Order equal to the list position after a removal or move.
        for (int i = 0; i < PipelineNodes.Count; i++) PipelineNodes[i].Order = i;
    }

    /// <summary>
    /// Any property change on any parameter counts, not only its value.
    /// </summary>
    private void OnParameterChanged(object? sender, PropertyChangedEventArgs e) => OnPipelineChanged();

    /// <summary>启停（复选框或切换命令）与参数更改走同一路径 | Enabling or disabling (check box or toggle command) takes the same path as a parameter edit</summary>
    private void OnNodeChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Order and selection changes on a node are not treated as pipeline changes.
        if (e.PropertyName == nameof(PipelineNodeViewModel.IsEnabled)) OnPipelineChanged();
    }

    /// <summary>流水线每次更改后调用：预览结果 | Called after each change: previews the result</summary>
    protected virtual void OnPipelineChanged() => _ = RefreshPreviewAsync();

    /// <summary>
    /// 在源图上执行流水线并发布预览；源图为最近手动加载的图像，否则为主视口的图像
    /// Runs the pipeline on the source image (the last manually loaded image, else the viewport's) and publishes the preview
    /// </summary>
    public async Task RefreshPreviewAsync()
    {
        // The manual image is preferred over the detector image. An ImageSource that is not a
        // BitmapSource casts to null and leaves the preview unrun.
        _sourceImage ??= (_mainViewportService.LatestManualImage ?? _mainViewportService.LatestDetectorImage) as BitmapSource;
        // Nothing runs without a source image or without nodes. A list of only disabled nodes
        // still runs and publishes the unchanged source.
        if (_sourceImage == null || PipelineNodes.Count == 0) return;
        try
        {
            // A copy of the node list is passed, so nodes added or removed during the await do not
            // alter the sequence being executed.
            var result = await _executionService.ExecutePipelineAsync(PipelineNodes.ToList(), _sourceImage, null, CancellationToken.None);
            _eventAggregator.GetEvent<PipelinePreviewUpdatedEvent>().Publish(new PipelinePreviewUpdatedPayload(result.Image));
            // The step count shown counts enabled nodes only.
            StatusMessage = $"预览已更新 | Preview updated ({PipelineNodes.Count(n => n.IsEnabled)} steps)";
        }
        catch (Exception ex)
        {
            StatusMessage = $"预览失败 | Preview failed: {ex.Message}";
            _logger.Error(ex, "流水线预览失败 | Pipeline preview failed");
        }
    }

    private async Task SavePipelineAsync()
    {
        var dialog = new SaveFileDialog { Filter = "流水线模块|*.xpm", DefaultExt = ".xpm", FileName = PipelineName };
        if (dialog.ShowDialog() != true) return;
        // The chosen file name without its extension becomes the pipeline name, which is then
        // written inside the model.
        PipelineName = Path.GetFileNameWithoutExtension(dialog.FileName);
        await _persistenceService.SaveAsync(ToModel(), dialog.FileName);
        StatusMessage = $"已保存 | Saved: {dialog.FileName}";
    }

    private async Task LoadPipelineAsync()
    {
        var dialog = new OpenFileDialog { Filter = "流水线模块|*.xpm" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            LoadModel(await _persistenceService.LoadAsync(dialog.FileName));
            // LoadModel raises no change, so the preview is started here. In a subclass that
            // overrides OnPipelineChanged, the loaded pipeline also passes through that override.
            OnPipelineChanged();
            StatusMessage = $"已加载 | Loaded: {dialog.FileName}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"加载失败 | Load failed: {ex.Message}";
            _logger.Error(ex, "流水线加载失败 | Pipeline load failed");
        }
    }
}
