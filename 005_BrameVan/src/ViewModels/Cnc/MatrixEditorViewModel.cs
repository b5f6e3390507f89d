/*
 * Edits a grid of cells held as an immutable layout from the matrix service, and rebuilds the cell
 * view models whenever that layout changes. Rows, Columns and the spacings are only form values
 * until UpdateLayoutCommand passes them to the service, which creates the first layout and
 * replaces it afterwards. While no layout exists, toggling, program association and saving only
 * return, some after logging a warning. Every change reassigns _currentLayout with the value the
 * service returns and then calls RefreshCells, which rebuilds Cells and carries the selection
 * across by row and column. Saving and loading share one fixed relative file name.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using BrameVan.Services;
using BrameVan.Services.Cnc;
using BrameVan.Services.Matrix;

namespace BrameVan.ViewModels.Cnc
{
    /// <summary>
    /// 矩阵编辑器 ViewModel / Matrix editor ViewModel
    /// 负责矩阵布局编辑、单元格状态管理、CNC程序关联和持久化
    /// </summary>
    public class MatrixEditorViewModel : BindableBase
    {
        private readonly IMatrixService _matrixService;
        private readonly ICncProgramService _cncProgramService;
        private readonly IEventAggregator _eventAggregator;
        private readonly ILoggerService _logger;

        /// <summary>
        /// The one source for the grid. Each service call returns a new layout that replaces this
        /// one. It stays null until the first update or a successful load.
        /// </summary>
        private BrameVan.Models.MatrixLayout _currentLayout;
        private int _rows = 1;
        private int _columns = 1;
        private double _rowSpacing;
        private double _columnSpacing;
        /// <summary>
        /// Rebuilt from _currentLayout by RefreshCells rather than edited in place, so view models
        /// taken from it before a refresh are no longer in the collection afterwards.
        /// </summary>
        private ObservableCollection<MatrixCellViewModel> _cells;
        private MatrixCellViewModel _selectedCell;
        /// <summary>
        /// Text typed by the user or restored by loading. It is read only when a program is
        /// associated.
        /// </summary>
        private string _associatedProgramPath;

        /// <summary>
        /// 构造函数 / Constructor
        /// </summary>
        public MatrixEditorViewModel(
            IMatrixService matrixService,
            ICncProgramService cncProgramService,
            IEventAggregator eventAggregator,
            ILoggerService logger)
        {
            _matrixService = matrixService ?? throw new ArgumentNullException(nameof(matrixService));
            _cncProgramService = cncProgramService ?? throw new ArgumentNullException(nameof(cncProgramService));
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            // A null dependency throws here, before any command exists. The logger returned by
            // ForModule is the one every later call writes to.
            _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForModule<MatrixEditorViewModel>();

            _cells = new ObservableCollection<MatrixCellViewModel>();

            // 初始化命令 / Initialize commands
            UpdateLayoutCommand = new DelegateCommand(ExecuteUpdateLayout);
            ToggleCellCommand = new DelegateCommand<MatrixCellViewModel>(ExecuteToggleCell);
            SelectCellCommand = new DelegateCommand<MatrixCellViewModel>(ExecuteSelectCell);
            // No can-execute predicates are given, so these commands are always enabled, and each
            // method's own guards and try/catch decide the outcome. The command does not await the
            // async lambdas.
            AssociateProgramCommand = new DelegateCommand(async () => await ExecuteAssociateProgramAsync());
            SaveLayoutCommand = new DelegateCommand(async () => await ExecuteSaveLayoutAsync());
            LoadLayoutCommand = new DelegateCommand(async () => await ExecuteLoadLayoutAsync());

            _logger.Info("MatrixEditorViewModel 已初始化 | MatrixEditorViewModel initialized");
        }

        #region 公开属性 / Public Properties

        /// <summary>
        /// 矩阵行数 / Matrix row count
        /// </summary>
        public int Rows
        {
            get => _rows;
            // Changing Rows, Columns or the spacings does not touch the layout. The values take
            // effect only when UpdateLayoutCommand runs.
            set => SetProperty(ref _rows, value);
        }

        /// <summary>
        /// 矩阵列数 / Matrix column count
        /// </summary>
        public int Columns
        {
            get => _columns;
            set => SetProperty(ref _columns, value);
        }

        /// <summary>
        /// 行间距 / Row spacing
        /// </summary>
        public double RowSpacing
        {
            get => _rowSpacing;
            set => SetProperty(ref _rowSpacing, value);
        }

        /// <summary>
        /// 列间距 / Column spacing
        /// </summary>
        public double ColumnSpacing
        {
            get => _columnSpacing;
            set => SetProperty(ref _columnSpacing, value);
        }

        /// <summary>
        /// 矩阵单元格集合 / Matrix cells collection
        /// </summary>
        public ObservableCollection<MatrixCellViewModel> Cells
        {
            get => _cells;
            set => SetProperty(ref _cells, value);
        }

        /// <summary>
        /// 当前选中的单元格 / Currently selected cell
        /// </summary>
        public MatrixCellViewModel SelectedCell
        {
            get => _selectedCell;
            set => SetProperty(ref _selectedCell, value);
        }

        /// <summary>
        /// 关联的CNC程序路径 / Associated CNC program path
        /// </summary>
        public string AssociatedProgramPath
        {
            get => _associatedProgramPath;
            set => SetProperty(ref _associatedProgramPath, value);
        }

        #endregion

        #region 命令 / Commands

        /// <summary>
        /// 更新布局命令 / Update layout command
        /// </summary>
        public DelegateCommand UpdateLayoutCommand { get; }

        /// <summary>
        /// 切换单元格状态命令 / Toggle cell state command
        /// </summary>
        public DelegateCommand<MatrixCellViewModel> ToggleCellCommand { get; }

        /// <summary>
        /// 选择单元格命令 / Select cell command
        /// </summary>
        public DelegateCommand<MatrixCellViewModel> SelectCellCommand { get; }

        /// <summary>
        /// 关联CNC程序命令 / Associate CNC program command
        /// </summary>
        public DelegateCommand AssociateProgramCommand { get; }

        /// <summary>
        /// 保存布局命令 / Save layout command
        /// </summary>
        public DelegateCommand SaveLayoutCommand { get; }

        /// <summary>
        /// 加载布局命令 / Load layout command
        /// </summary>
        public DelegateCommand LoadLayoutCommand { get; }

        #endregion

        #region 命令执行方法 / Command Execution Methods

        /// <summary>
        /// 执行更新布局
        /// </summary>
        private void ExecuteUpdateLayout()
        {
            try
            {
                // 如果没有当前布局，创建新布局 / If no current layout, create a new one
                if (_currentLayout == null)
                {
                    // A layout is created only the first time. Afterwards the existing layout is
                    // handed to UpdateLayout together with the new sizes.
                    _currentLayout = _matrixService.CreateLayout(Rows, Columns, RowSpacing, ColumnSpacing);
                }
                else
                {
                    _currentLayout = _matrixService.UpdateLayout(_currentLayout, Rows, Columns, RowSpacing, ColumnSpacing);
                }

                // 刷新单元格集合 / Refresh cells collection
                RefreshCells();
                _logger.Info("已更新矩阵布局 | Updated matrix layout: Rows={Rows}, Columns={Columns}",
                    Rows, Columns);
            }
            catch (Exception ex)
            {
                // A failure is only logged, so the form values stay as typed even if they no
                // longer match the layout.
                _logger.Error(ex, "更新矩阵布局失败 | Failed to update matrix layout");
            }
        }

        /// <summary>
        /// 执行单元格选择
        /// </summary>
        private void ExecuteSelectCell(MatrixCellViewModel cellVm)
        {
            if (cellVm == null)
                return;

            // 取消之前的选择 / Deselect previous selection
            if (SelectedCell != null)
            {
                // Clearing the old flag first means this command leaves only the new cell marked.
                // Choosing the same cell again clears the flag and then sets it, so the cell stays
                // selected.
                SelectedCell.IsSelected = false;
            }

            // 选择新单元格 / Select new cell
            cellVm.IsSelected = true;
            SelectedCell = cellVm;
        }

        /// <summary>
        /// 执行切换单元格状态
        /// </summary>
        private void ExecuteToggleCell(MatrixCellViewModel cellVm)
        {
            // Toggling needs an existing layout. The service finds the cell by its Row and Column,
            // not by the view model instance.
            if (_currentLayout == null || cellVm == null)
                return;

            try
            {
                _currentLayout = _matrixService.ToggleCellEnabled(_currentLayout, cellVm.Row, cellVm.Column);
                // The rebuild replaces every cell view model, cellVm included, with a fresh one
                // read from the new layout.
                RefreshCells();
                _logger.Info("已切换单元格状态 | Toggled cell state: Row={Row}, Column={Column}", cellVm.Row, cellVm.Column);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "切换单元格状态失败 | Failed to toggle cell state");
            }
        }

        /// <summary>
        /// 执行关联CNC程序
        /// </summary>
        private async Task ExecuteAssociateProgramAsync()
        {
            if (_currentLayout == null)
            {
                _logger.Warn("无法关联程序：当前无矩阵布局 | Cannot associate program: no current layout");
                return;
            }

            if (string.IsNullOrWhiteSpace(AssociatedProgramPath))
            {
                _logger.Warn("无法关联程序：程序路径为空 | Cannot associate program: program path is empty");
                return;
            }

            // If LoadAsync throws, the assignment below never runs, so the previous layout and its
            // stored program path are kept.
            try
            {
                // 加载CNC程序 / Load CNC program
                var program = await _cncProgramService.LoadAsync(AssociatedProgramPath);

                // 关联程序；布局保存的是程序文件路径，加载后可再次关联 / Associate program; the layout
                // keeps the program's file path, which loading reads back for the next association
                _currentLayout = _matrixService.AssociateCncProgram(_currentLayout, program) with { CncProgramPath = AssociatedProgramPath };

                _logger.Info("已关联 CNC 程序 | Associated CNC program: {ProgramPath}", AssociatedProgramPath);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "关联 CNC 程序失败 | Failed to associate CNC program");
            }
        }

        /// <summary>
        /// 执行保存布局
        /// </summary>
        private async Task ExecuteSaveLayoutAsync()
        {
            if (_currentLayout == null)
            {
                _logger.Warn("无法保存：当前无矩阵布局 | Cannot save: no current layout");
                return;
            }

            try
            {
                // The same file that loading reads. A relative path like this resolves against the
                // process's current directory.
                var filePath = "matrix_layout.json";
                // A failure is only logged, and the layout in memory is not changed either way.
                await _matrixService.SaveAsync(_currentLayout, filePath);
                _logger.Info("矩阵布局已保存 | Matrix layout saved: {FilePath}", filePath);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "保存矩阵布局失败 | Failed to save matrix layout");
            }
        }

        /// <summary>
        /// 执行加载布局
        /// </summary>
        private async Task ExecuteLoadLayoutAsync()
        {
            try
            {
                // 简化实现：使用固定文件名 / Simplified implementation: use fixed filename
                var filePath = "matrix_layout.json";
                // The layout is replaced before the form fields are filled, so if LoadAsync
                // throws, both the old layout and the old fields remain.
                _currentLayout = await _matrixService.LoadAsync(filePath);

                // 更新UI属性 / Update UI properties
                Rows = _currentLayout.Rows;
                // These setters only update the form and do not rebuild the layout, so the layout
                // read from the file is used exactly as stored.
                Columns = _currentLayout.Columns;
                RowSpacing = _currentLayout.RowSpacing;
                ColumnSpacing = _currentLayout.ColumnSpacing;
                // Restoring the path lets AssociateProgramCommand load the same program again
                // without retyping it.
                AssociatedProgramPath = _currentLayout.CncProgramPath;

                // 刷新单元格集合 / Refresh cells collection
                RefreshCells();
                _logger.Info("矩阵布局已加载 | Matrix layout loaded: Rows={Rows}, Columns={Columns}", Rows, Columns);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "加载矩阵布局失败 | Failed to load matrix layout");
            }
        }

        #endregion

        #region 辅助方法 / Helper Methods

        /// <summary>
        /// 刷新单元格集合
        /// </summary>
        private void RefreshCells()
        {
            // Clearing first means that a missing layout or cell list leaves the grid empty rather
            // than still showing the previous cells.
            Cells.Clear();

            if (_currentLayout?.Cells == null)
                return;

            foreach (var cell in _currentLayout.Cells)
            {
                var cellVm = new MatrixCellViewModel(cell);
                Cells.Add(cellVm);
            }

            // 恢复选中状态 / Restore selection state
            if (SelectedCell != null)
            {
                // SelectedCell still refers to the old view model here, so its Row and Column
                // locate the new match. For example, if a cell in row 5 was selected and the grid
                // shrinks to 3 rows, no match is found and the first cell is taken instead. An
                // empty grid gives null.
                var selectedCellVm = Cells.FirstOrDefault(c =>
                    c.Row == SelectedCell.Row && c.Column == SelectedCell.Column);
                SelectedCell = selectedCellVm ?? Cells.FirstOrDefault();
                // The flag is set on the new instance, because the old instance that carried it is
                // no longer in Cells.
                if (SelectedCell != null) SelectedCell.IsSelected = true;
            }
        }

        #endregion
    }
}
