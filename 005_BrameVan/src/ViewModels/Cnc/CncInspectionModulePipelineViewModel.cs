/*
 * Ties the generic pipeline editor to the CNC editor's selection. Whenever the editor's
 * SelectedNode changes, the node's pipeline is loaded if the node is an inspection module;
 * otherwise the editor is cleared. Every later edit is converted back to a model and stored on
 * that module node before the base preview starts.
 */
using System.ComponentModel;
using Prism.Events;
using BrameVan.Services;
using BrameVan.Services.MainViewport;

namespace BrameVan.ViewModels.Cnc
{
    /// <summary>
    /// 检测模块节点的流水线编辑器：选中检测模块时载入其流水线，编辑后写回该节点
    /// The pipeline editor over an inspection module: the selected module's pipeline is loaded, and each edit is written back to it
    /// </summary>
    public class CncInspectionModulePipelineViewModel : PipelineEditorViewModel
    {
        private readonly CncEditorViewModel _editor;
        private CncNodeViewModel? _module;

        public CncInspectionModulePipelineViewModel(CncEditorViewModel editor, IImageProcessingService imageProcessingService,
            IPipelinePersistenceService persistenceService, ILoggerService logger, IPipelineExecutionService executionService,
            IMainViewportService mainViewportService, IEventAggregator eventAggregator)
            : base(imageProcessingService, executionService, persistenceService, mainViewportService, eventAggregator, logger)
        {
            _editor = editor;
            _editor.PropertyChanged += OnEditorPropertyChanged;
            // The current selection is loaded once here, since the handler only reacts to later
            // changes.
            LoadSelectedModule();
        }

        private void OnEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CncEditorViewModel.SelectedNode)) LoadSelectedModule();
        }

        private void LoadSelectedModule()
        {
            // Any other kind of selection sets the module to null, so LoadModel(null) empties the
            // editor and later edits are stored nowhere.
            _module = _editor.SelectedNode is { IsInspectionModule: true } node ? node : null;
            LoadModel(_module?.Pipeline);
        }

        protected override void OnPipelineChanged()
        {
            // The node receives the new model before the preview is started by the base call.
            _module?.UpdatePipeline(ToModel());
            base.OnPipelineChanged();
        }
    }
}
