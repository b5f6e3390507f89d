/*
 * Shows measurement pass and fail totals fetched from the measurement data service, using the
 * recipe name and date range the user entered. Setting the filter properties does nothing on its
 * own. Only RefreshCommand sends them to GetStatisticsAsync and copies the four results into the
 * bound properties, and each of those raises its own change notification.
 */
using System;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Mvvm;
using BrameVan.Services;
using BrameVan.Services.Measurement;

namespace BrameVan.ViewModels.Cnc
{
    /// <summary>
    /// 测量统计 ViewModel / Measurement statistics ViewModel
    /// 负责统计数据展示和筛选功能
    /// </summary>
    public class MeasurementStatsViewModel : BindableBase
    {
        private readonly IMeasurementDataService _measurementDataService;
        private readonly ILoggerService _logger;

        /// <summary>
        /// These four hold the last successful result. A failed refresh leaves them unchanged, and
        /// they are zero before any refresh.
        /// </summary>
        private int _totalCount;
        private int _passCount;
        private int _failCount;
        private double _passRate;
        /// <summary>
        /// The filters are passed to the service exactly as held, including null. What an empty
        /// filter means is left to the service.
        /// </summary>
        private string _recipeName;
        private DateTime? _fromDate;
        private DateTime? _toDate;

        /// <summary>
        /// 构造函数 / Constructor
        /// </summary>
        public MeasurementStatsViewModel(
            IMeasurementDataService measurementDataService,
            ILoggerService logger)
        {
            _measurementDataService = measurementDataService ?? throw new ArgumentNullException(nameof(measurementDataService));
            _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForModule<MeasurementStatsViewModel>();

            // 初始化命令 / Initialize commands
            RefreshCommand = new DelegateCommand(async () => await ExecuteRefreshAsync());

            _logger.Info("MeasurementStatsViewModel 已初始化 | MeasurementStatsViewModel initialized");
        }

        #region 公开属性 / Public Properties

        /// <summary>
        /// 总共测量数量 / Total count
        /// </summary>
        public int TotalCount
        {
            get => _totalCount;
            set => SetProperty(ref _totalCount, value);
        }

        /// <summary>
        /// 通过数量 / Pass count
        /// </summary>
        public int PassCount
        {
            get => _passCount;
            set => SetProperty(ref _passCount, value);
        }

        /// <summary>
        /// 失败数量 / Fail count
        /// </summary>
        public int FailCount
        {
            get => _failCount;
            set => SetProperty(ref _failCount, value);
        }

        /// <summary>
        /// 通过率 / Pass rate
        /// </summary>
        public double PassRate
        {
            get => _passRate;
            set => SetProperty(ref _passRate, value);
        }

        /// <summary>
        /// 配方名称筛选 / Recipe name filter
        /// </summary>
        public string RecipeName
        {
            get => _recipeName;
            set => SetProperty(ref _recipeName, value);
        }

        /// <summary>
        /// 开始日期 / Start date
        /// </summary>
        public DateTime? FromDate
        {
            get => _fromDate;
            set => SetProperty(ref _fromDate, value);
        }

        /// <summary>
        /// 结束日期 / End date
        /// </summary>
        public DateTime? ToDate
        {
            get => _toDate;
            set => SetProperty(ref _toDate, value);
        }

        #endregion

        #region 命令 / Commands

        /// <summary>
        /// 刷新统计命令 / Refresh statistics command
        /// </summary>
        public DelegateCommand RefreshCommand { get; }

        #endregion

        #region 命令执行方法 / Command Execution Methods

        /// <summary>
        /// 执行刷新统计
        /// </summary>
        private async Task ExecuteRefreshAsync()
        {
            try
            {
                var stats = await _measurementDataService.GetStatisticsAsync(
                    RecipeName,
                    FromDate,
                    ToDate);

                // The values are copied from the returned statistics, not recomputed. PassRate is
                // therefore whatever the service reports and is not derived here from PassCount
                // and TotalCount.
                TotalCount = stats.TotalCount;
                PassCount = stats.PassCount;
                FailCount = stats.FailCount;
                PassRate = stats.PassRate;

                // The P1 format multiplies by 100 and keeps one decimal, so a PassRate of 0.953
                // logs as 95.3 %.
                _logger.Info("统计数据已刷新 | Statistics refreshed: Total={TotalCount}, Pass={PassCount}, Fail={FailCount}, Rate={PassRate:P1}",
                    stats.TotalCount, stats.PassCount, stats.FailCount, stats.PassRate);
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the user sees the previous counts unchanged.
                _logger.Error(ex, "刷新统计数据失败 | Failed to refresh statistics");
            }
        }

        #endregion
    }
}
