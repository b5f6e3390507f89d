/*
 * Backs the operate view. It mirrors the service's X-ray state as an open or closed status, turns
 * slider changes into voltage and current set commands, and shows errors and failed results as
 * message boxes. State arrives through four aggregator events, all delivered on the UI thread, and
 * through a read of the service's IsXRayOn after each successful on or off command. The status
 * drives the status text, whether slider changes reach the service, and which of the two commands
 * can run. Dispose removes the four subscriptions.
 */
using Prism.Commands;
using Prism.Mvvm;
using System;
using BrameVan.Hardware.RaySource.Abstractions;
using BrameVan.Hardware.RaySource.Abstractions.Enums;
using BrameVan.Hardware.RaySource.Config;
using System.Windows;
using System.Threading.Tasks;
using BrameVan.Hardware.RaySource.Services;
using Prism.Events;
using BrameVan.Hardware.RaySource.Abstractions.Events;

namespace BrameVan.Hardware.RaySource.ViewModels
{
    /// <summary>
    /// 射线源操作视图 ViewModel
    /// 负责射线源的控制操作和状态管理
    /// </summary>
    public class RaySourceOperateViewModel : BindableBase, IDisposable
    {
        #region 依赖注入字段

        /// <summary>
        /// 射线源服务（通过构造函数注入）
        /// </summary>
        private readonly IRaySourceService _raySourceService;

        /// <summary>
        /// 事件聚合器（通过构造函数注入）
        /// </summary>
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// 射线源配置（通过构造函数注入）
        /// </summary>
        private readonly RaySourceConfig _config;

        /// <summary>
        /// 资源是否已释放
        /// </summary>
        private bool _isDisposed = false;

        #endregion

        #region 绑定属性

        /// <summary>
        /// 射线源状态（开/关）
        /// </summary>
        private RaySourceStatus _raySourceStatus = RaySourceStatus.Closed;
        public RaySourceStatus RaySourceStatus
        {
            get => _raySourceStatus;
            set 
            { 
                // SetProperty returns false for an unchanged value, so the dependent notifications
                // and CanExecute refreshes fire only on a real change between open and closed.
                if (SetProperty(ref _raySourceStatus, value))
                {
                    // 状态变化时更新相关属性
                    RaisePropertyChanged(nameof(StatusText));
                    RaisePropertyChanged(nameof(IsSlidersEnabled));
                    TurnOnCommand?.RaiseCanExecuteChanged();
                    TurnOffCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// 状态显示文本
        /// </summary>
        public string StatusText => RaySourceStatus == RaySourceStatus.Closed ? "射线源\n已关闭" : "射线源\n已开启";

        /// <summary>
        /// 滑块是否启用（仅射线源开启时启用）
        /// </summary>
        public bool IsSlidersEnabled => RaySourceStatus == RaySourceStatus.Opened;

        /// <summary>
        /// 电压最小值
        /// </summary>
        private double _voltageMin;
        /// <summary>
        /// Set once in the constructor from the same config limits that the service uses for its
        /// range check.
        /// </summary>
        public double VoltageMin 
        { 
            get => _voltageMin; 
            set => SetProperty(ref _voltageMin, value); 
        }

        /// <summary>
        /// 电压最大值
        /// </summary>
        private double _voltageMax;
        public double VoltageMax 
        { 
            get => _voltageMax; 
            set => SetProperty(ref _voltageMax, value); 
        }

        /// <summary>
        /// 电压设定值
        /// </summary>
        private double _voltageValue;
        public double VoltageValue 
        { 
            get => _voltageValue;
            set 
            { 
                // Every changed value, including the constructor's midpoint and a rollback
                // assignment, starts SetVoltageAsync without awaiting it. That method catches its
                // own exceptions.
                if (SetProperty(ref _voltageValue, value))
                {
                    SetVoltageAsync((float)value);
                }
            }
        }

        /// <summary>
        /// 电压实际值
        /// </summary>
        private double _voltageActual;
        /// <summary>
        /// Written only by status updates. Its setter does not notify VoltageActualText, so
        /// OnStatusUpdated raises that notification itself.
        /// </summary>
        public double VoltageActual 
        { 
            get => _voltageActual;
            set => SetProperty(ref _voltageActual, value);
        }

        /// <summary>
        /// 电压实际值显示文本
        /// </summary>
        public string VoltageActualText => $"实际 {VoltageActual:F1}";

        /// <summary>
        /// 电流最小值
        /// </summary>
        private double _currentMin;
        public double CurrentMin 
        { 
            get => _currentMin; 
            set => SetProperty(ref _currentMin, value); 
        }

        /// <summary>
        /// 电流最大值
        /// </summary>
        private double _currentMax;
        public double CurrentMax 
        { 
            get => _currentMax; 
            set => SetProperty(ref _currentMax, value); 
        }

        /// <summary>
        /// 电流设定值
        /// </summary>
        private double _currentValue;
        public double CurrentValue 
        { 
            get => _currentValue;
            set 
            { 
                // Same flow as VoltageValue, going through SetCurrentAsync.
                if (SetProperty(ref _currentValue, value))
                {
                    SetCurrentAsync((float)value);
                }
            }
        }

        /// <summary>
        /// 电流实际值
        /// </summary>
        private double _currentActual;
        public double CurrentActual 
        { 
            get => _currentActual;
            set => SetProperty(ref _currentActual, value);
        }

        /// <summary>
        /// 电流实际值显示文本
        /// </summary>
        public string CurrentActualText => $"实际 {CurrentActual:F1}";

        #endregion

        #region 命令

        /// <summary>
        /// 开启射线源命令
        /// </summary>
        public DelegateCommand TurnOnCommand { get; }

        /// <summary>
        /// 关闭射线源命令
        /// </summary>
        public DelegateCommand TurnOffCommand { get; }

        #endregion

        /// <summary>
        /// 构造函数（依赖注入）
        /// </summary>
        /// <param name="raySourceService">射线源服务</param>
        /// <param name="eventAggregator">事件聚合器</param>
        /// <param name="config">射线源配置</param>
        public RaySourceOperateViewModel(
            IRaySourceService raySourceService,
            IEventAggregator eventAggregator,
            RaySourceConfig config)
        {
            _raySourceService = raySourceService ?? throw new ArgumentNullException(nameof(raySourceService));
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            _config = config ?? throw new ArgumentNullException(nameof(config));

            // 从配置初始化滑块范围
            VoltageMin = _config.MinVoltage;
            VoltageMax = _config.MaxVoltage;
            CurrentMin = _config.MinCurrent;
            CurrentMax = _config.MaxCurrent;

            // 初始化设定值为中间值
            VoltageValue = (_config.MinVoltage + _config.MaxVoltage) / 2;
            // The midpoints, for example limits of 40 and 120 giving 80, go through the setters.
            // The status is still Closed at this point, so both set methods return before calling
            // the service.
            CurrentValue = (_config.MinCurrent + _config.MaxCurrent) / 2;

            // 初始化命令
            TurnOnCommand = new DelegateCommand(async () => await ExecuteTurnOnAsync(), CanExecuteTurnOn);
            // Both commands wrap async methods, so Execute returns at the first await. CanExecute
            // is re-evaluated only when RaiseCanExecuteChanged is called.
            TurnOffCommand = new DelegateCommand(async () => await ExecuteTurnOffAsync(), CanExecuteTurnOff);

            // 订阅event事件
            SubscribeEvents();

            // 初始化状态
            UpdateStatusFromService();
        }

        #region 事件订阅

        /// <summary>
        /// 订阅系统event
        /// </summary>
        private void SubscribeEvents()
        {
            // 订阅X射线状态变化event
            _eventAggregator.GetEvent<XrayStateChangedEvent>().Subscribe(OnXrayStateChanged, ThreadOption.UIThread);
            
            // 订阅状态更新event
            _eventAggregator.GetEvent<StatusUpdatedEvent>().Subscribe(OnStatusUpdated, ThreadOption.UIThread);
            
            // 订阅错误event
            _eventAggregator.GetEvent<ErrorOccurredEvent>().Subscribe(OnErrorOccurred, ThreadOption.UIThread);
            
            // 订阅操作结果event
            _eventAggregator.GetEvent<OperationResultEvent>().Subscribe(OnOperationResult, ThreadOption.UIThread);
        }

        /// <summary>
        /// X射线状态变化event处理
        /// </summary>
        /// <param name="isXRayOn">是否开启</param>
        private void OnXrayStateChanged(bool isXRayOn)
        {
            // Delivered on the UI thread, so the setter's notifications and CanExecute refreshes
            // are raised from that thread.
            RaySourceStatus = isXRayOn ? RaySourceStatus.Opened : RaySourceStatus.Closed;
        }

        /// <summary>
        /// 状态更新event处理
        /// </summary>
        /// <param name="statusData">系统状态数据</param>
        private void OnStatusUpdated(SystemStatusData statusData)
        {
            // A null payload is ignored.
            if (statusData != null)
            {
                VoltageActual = statusData.ActualVoltage;
                CurrentActual = statusData.ActualCurrent;
                RaisePropertyChanged(nameof(VoltageActualText));
                RaisePropertyChanged(nameof(CurrentActualText));
                // Each poll's IsXRayOn also sets the status, so the display follows polls as well
                // as state-change events.
                RaySourceStatus = statusData.IsXRayOn ? RaySourceStatus.Opened : RaySourceStatus.Closed;
            }
        }

        /// <summary>
        /// 错误event处理
        /// </summary>
        /// <param name="errorMessage">错误消息</param>
        private void OnErrorOccurred(string errorMessage)
        {
            // 显示错误弹窗
            System.Windows.MessageBox.Show(errorMessage, "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }

        /// <summary>
        /// 操作结果event处理
        /// </summary>
        /// <param name="resultData">操作结果数据</param>
        private void OnOperationResult(OperationResultData resultData)
        {
            // CanExecute reads IsInitialized, which changes with initialisation and shutdown results.
            TurnOnCommand.RaiseCanExecuteChanged();
            TurnOffCommand.RaiseCanExecuteChanged();
            // Successful results, such as a completed emergency shutdown or cleared errors, show
            // nothing; only a failure opens a warning with its Message.
            if (resultData != null && !resultData.IsSuccess)
            {
                // 显示操作失败弹窗
                System.Windows.MessageBox.Show(resultData.Message, "操作失败", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        #endregion

        #region 命令执行方法

        /// <summary>
        /// 执行开启射线源（异步）
        /// </summary>
        private async System.Threading.Tasks.Task ExecuteTurnOnAsync()
        {
            try
            {
                XRayResult result = await _raySourceService.TurnOnAsync();
                if (result.Success)
                {
                    // The status comes from the service's IsXRayOn, not from this result, so it
                    // stays Closed until the service has handled XrayStateChangedEvent.
                    UpdateStatusFromService();
                }
                else
                {
                    System.Windows.MessageBox.Show(result.ErrorMessage, "开启失败", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"开启射线源异常: {ex.Message}", "异常", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 检查是否可以开启射线源
        /// </summary>
        private bool CanExecuteTurnOn()
        {
            // Both conditions matter: after an emergency shutdown IsInitialized is false, so
            // neither command can run until initialisation succeeds again.
            return RaySourceStatus == RaySourceStatus.Closed && _raySourceService.IsInitialized;
        }

        /// <summary>
        /// 执行关闭射线源（异步）
        /// </summary>
        private async System.Threading.Tasks.Task ExecuteTurnOffAsync()
        {
            try
            {
                XRayResult result = await _raySourceService.TurnOffAsync();
                if (result.Success)
                {
                    // As for turning on, the status is re-read from the service's IsXRayOn.
                    UpdateStatusFromService();
                }
                else
                {
                    System.Windows.MessageBox.Show(result.ErrorMessage, "关闭失败", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"关闭射线源异常: {ex.Message}", "异常", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 检查是否可以关闭射线源
        /// </summary>
        private bool CanExecuteTurnOff()
        {
            return RaySourceStatus == RaySourceStatus.Opened && _raySourceService.IsInitialized;
        }

        /// <summary>
        /// 设置电压（输出指令） - 一次性操作
        /// </summary>
        private async System.Threading.Tasks.Task SetVoltageAsync(float voltage)
        {
            // 仅在滑块启用时执行
            if (!IsSlidersEnabled) return;

            try
            {
                // Reached only while the status is Opened. The service still rejects values
                // outside the config limits before it takes its lock.
                XRayResult result = await _raySourceService.SetVoltageAsync(voltage);
                // The rollback goes through the VoltageValue setter. If the actual reading
                // differs, this sends a new set with that value; if it is equal, SetProperty stops
                // the change.
                if (!result.Success)
                {
                    // 指令失败，将滑块返回到实际值
                    VoltageValue = VoltageActual;
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"设置电压异常: {ex.Message}", "异常", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                // 回滚滑块到实际值
                VoltageValue = VoltageActual;
            }
        }

        /// <summary>
        /// 设置电流（输出指令） - 一次性操作
        /// </summary>
        private async System.Threading.Tasks.Task SetCurrentAsync(float current)
        {
            // 仅在滑块启用时执行
            if (!IsSlidersEnabled) return;

            try
            {
                XRayResult result = await _raySourceService.SetCurrentAsync(current);
                // Same rollback through the CurrentValue setter as for voltage.
                if (!result.Success)
                {
                    // 指令失败，将滑块返回到实际值
                    CurrentValue = CurrentActual;
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"设置电流异常: {ex.Message}", "异常", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                // 回滚滑块到实际值
                CurrentValue = CurrentActual;
            }
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 从服务更新状态
        /// </summary>
        private void UpdateStatusFromService()
        {
            // Used at construction and after each successful on or off command.
            RaySourceStatus = _raySourceService.IsXRayOn ? RaySourceStatus.Opened : RaySourceStatus.Closed;
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Only the event subscriptions are released here; the injected service is not
            // disposed.
            if (!_isDisposed)
            {
                // 取消订阅 event
                _eventAggregator.GetEvent<XrayStateChangedEvent>().Unsubscribe(OnXrayStateChanged);
                _eventAggregator.GetEvent<StatusUpdatedEvent>().Unsubscribe(OnStatusUpdated);
                _eventAggregator.GetEvent<ErrorOccurredEvent>().Unsubscribe(OnErrorOccurred);
                _eventAggregator.GetEvent<OperationResultEvent>().Unsubscribe(OnOperationResult);
                
                // Later calls do nothing.
                _isDisposed = true;
            }
        }

        #endregion
    }
}
