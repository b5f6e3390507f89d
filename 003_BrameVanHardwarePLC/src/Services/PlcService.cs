/*
 * Wraps one IPlcClient as a bindable service. It connects with a PlcConfig, exposes connection
 * state and status text for binding, and forwards reads and writes while logging failures.
 * InitializeAsync must succeed first, because only then does a timer start that polls the client's
 * connection state and, when bReConnect is set, drives reconnect attempts. The timer callback and
 * the reconnects share IsConnected, StatusText and the attempt counter with the caller-facing
 * methods. Dispose stops the timer and then disposes the client.
 */
using HslCommunication;
using Prism.Mvvm;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BrameVan.Common.Logging.Interfaces;
using BrameVan.Hardware.PLC.Configs;
using BrameVan.Hardware.PLC.Helpers;
using BrameVan.Hardware.Plc.Abstractions;
using BrameVan.Hardware.Plc.Exceptions;

namespace BrameVan.Hardware.Plc.Services
{
    /// <summary>
    /// PLC 服务
    /// PLC Service
    /// </summary>
    public class PlcService : BindableBase, IDisposable
    {
        private readonly IPlcClient _plcClient;
        private readonly ILoggerService _logger;
        /// <summary>
        /// Set by InitializeAsync and reused by every reconnect. It stays null until then, and the
        /// monitor treats null as reconnect disabled.
        /// </summary>
        private PLC.Configs.PlcConfig _config;
        /// <summary>
        /// Null while monitoring is off; it also guards against starting a second timer.
        /// </summary>
        private Timer _connectionMonitorTimer;

        private bool _isConnected;

        /// <summary>
        /// PLC 连接状态 | PLC connection status
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;
            // SetProperty raises PropertyChanged only when the value changes. When the monitor
            // sets it, this happens on a thread-pool thread.
            private set => SetProperty(ref _isConnected, value);
        }

        private string _statusText;

        /// <summary>
        /// 状态文本 | Status text
        /// </summary>
        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        /// <summary>
        /// Counts consecutive reconnect attempts for the status and log text; only a successful
        /// reconnect resets it to 0.
        /// </summary>
        private int _reconnectAttempts = 0;
        private bool _disposed = false;

        public PlcService(IPlcClient plcClient, ILoggerService logger)
        {
            _plcClient = plcClient ?? throw new ArgumentNullException(nameof(plcClient));
            _logger = logger?.ForModule(nameof(PlcService)) ?? throw new ArgumentNullException(nameof(logger));

            StatusText = "未初始化 | Not initialized";
        }

        /// <summary>
        /// 初始化 PLC 连接
        /// Initialize PLC connection
        /// </summary>
        public async Task<bool> InitializeAsync(PlcConfig config)
        {
            try
            {
                // A null config throws here and is caught by the general handler below, so the
                // caller gets false plus an error dialog, not an exception.
                _config = config ?? throw new ArgumentNullException(nameof(config));

                _logger.Info("正在初始化 PLC 连接... | Initializing PLC connection...");

                var result = await _plcClient.ConnectAsync(config);

                if (result)
                {
                    IsConnected = true;
                    StatusText = "连接成功 | Connection successful";
                    _logger.Info("PLC 连接成功 | PLC connection successful");

                    // 启动连接监控
                    // Start connection monitoring
                    StartConnectionMonitoring();
                }
                else
                {
                    // No monitor is started on failure, so even with bReConnect set nothing
                    // retries until InitializeAsync is called again.
                    StatusText = "连接失败 | Connection failed";
                    _logger.Warn("PLC 连接失败 | PLC connection failed");
                }

                return result;
            }
            catch (PlcException ex)
            {
                // Both handlers set the status, log the error and show a modal box that blocks
                // this call until it is dismissed. They then return false, so the caller never
                // sees the exception.
                StatusText = $"连接异常: {ex.Message} | Connection exception: {ex.Message}";
                _logger.Error(ex, $"PLC 初始化失败: {ex.Message} | PLC initialization failed: {ex.Message}");
                ShowInitializationError(ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                StatusText = $"连接异常: {ex.Message} | Connection exception: {ex.Message}";
                _logger.Error(ex, $"PLC 初始化异常: {ex.Message} | PLC initialization exception: {ex.Message}");
                ShowInitializationError(ex.Message);
                return false;
            }
        }

        // 消息框单独成方法：连接成功的路径不加载 WPF | Kept apart so the success path never loads WPF
        private static void ShowInitializationError(string message)
        {
            MessageBox.Show(
                $"PLC初始化失败: {message}\n\nPLC initialization failed: {message}",
                "错误 | Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        /// <summary>
        /// 开始连接监控
        /// Start connection monitoring
        /// </summary>
        private void StartConnectionMonitoring()
        {

            // Returns early if a timer already exists, so repeated successful InitializeAsync
            // calls keep a single monitor.
            if (_connectionMonitorTimer != null)
            {
                return;
            }

            // The timer first fires 1 s after start and then every 5 s, on a thread-pool thread. A
            // start at t=0 is therefore checked at 1 s, 6 s, 11 s and so on.
            _logger.Info("启动连接状态监控 | Starting connection status monitoring");

            // 每5秒检查一次连接状态
            // Check connection status every 5 seconds
            _connectionMonitorTimer = new Timer(
                CheckConnectionStatus,
                null,
                TimeSpan.FromSeconds(1),  // 首次延迟 | Initial delay
                TimeSpan.FromSeconds(5)); // 检查间隔 | Check interval
        }

        /// <summary>
        /// 停止连接监控
        /// Stop connection monitoring
        /// </summary>
        private void StopConnectionMonitoring()
        {
            if (_connectionMonitorTimer != null)
            {
                _logger.Info("停止连接状态监控 | Stopping connection status monitoring");
                // Disposing stops further ticks from being scheduled. Clearing the field lets
                // StartConnectionMonitoring create a new timer later.
                _connectionMonitorTimer.Dispose();
                _connectionMonitorTimer = null;
            }
        }

        /// <summary>
        /// 检查连接状态
        /// Check connection status
        /// </summary>
        private void CheckConnectionStatus(object state)
        {
            try
            {
                // Compares the cached IsConnected with the client's live flag. Trace with
                // bReConnect on: at 1 s the cache is true and the live flag false, so IsConnected
                // becomes false and attempt 1 starts. At 6 s both are false, so the else-branch
                // starts attempt 2. If that attempt succeeds, at 11 s the live true differs from
                // the cached false, and IsConnected returns to true.
                var wasConnected = IsConnected;
                var isCurrentlyConnected = _plcClient.IsConnected;

                // 连接状态发生变化
                // Connection status changed
                if (wasConnected != isCurrentlyConnected)
                {
                    IsConnected = isCurrentlyConnected;

                    if (isCurrentlyConnected)
                    {
                        StatusText = "PLC 连接正常 | PLC connection normal";
                        _logger.Info("PLC 连接状态恢复 | PLC connection status restored");
                    }
                    else
                    {
                        StatusText = "PLC 连接断开 | PLC connection disconnected";
                        _logger.Warn("检测到 PLC 连接断开 | PLC connection disconnected detected");

                        // 如果启用了重连，触发重连
                        // If reconnection is enabled, trigger reconnection
                        if (_config?.bReConnect ?? false)
                        {
                            // Started without awaiting, so the timer callback returns at once;
                            // TryReconnectAsync catches its own exceptions.
                            _ = TryReconnectAsync();
                        }
                    }
                }
                else if (!isCurrentlyConnected && (_config?.bReConnect ?? false))
                {
                    // 重连失败后，之后每次检查再试一次 | After a failed reconnect, each later check tries again
                    _ = TryReconnectAsync();
                }
            }
            catch (Exception ex)
            {
                // Any error is logged and swallowed, because an exception escaping a timer
                // callback on the thread pool would end the process.
                _logger.Error(ex, $"检查连接状态时发生异常: {ex.Message} | Exception occurred while checking connection status: {ex.Message}");
            }
        }

        /// <summary>
        /// 尝试重连
        /// Try to reconnect
        /// </summary>
        private async Task TryReconnectAsync()
        {
            // The counter rises before connecting, so the first attempt after a success is
            // numbered 1.
            _reconnectAttempts++;
            _logger.Warn($"检测到连接断开，尝试第 {_reconnectAttempts} 次重连... | Connection disconnected detected, attempting reconnection #{_reconnectAttempts}...");

            StatusText = $"正在重连 (第 {_reconnectAttempts} 次)... | Reconnecting (attempt #{_reconnectAttempts})...";

            try
            {
                // Reuses the config from InitializeAsync. On success only the status text changes;
                // IsConnected is updated by the next monitor tick that sees the client connected.
                var success = await _plcClient.ConnectAsync(_config);

                if (success)
                {
                    _reconnectAttempts = 0;
                    StatusText = "重连成功 | Reconnection successful";
                    _logger.Info("PLC 重连成功 | PLC reconnection successful");
                }
                else
                {
                    // A failed attempt leaves the counter as it is, so the next tick's attempt
                    // shows the next number, e.g. 2 after 1.
                    StatusText = $"重连失败 (第 {_reconnectAttempts} 次) | Reconnection failed (attempt #{_reconnectAttempts})";
                    _logger.Warn($"PLC 重连失败 (第 {_reconnectAttempts} 次) | PLC reconnection failed (attempt #{_reconnectAttempts})");
                }
            }
            catch (PlcException ex)
            {
                StatusText = $"重连异常: {ex.Message} | Reconnection exception: {ex.Message}";
                _logger.Error(ex, $"PLC 重连失败 (第 {_reconnectAttempts} 次): {ex.Message} | PLC reconnection failed (attempt #{_reconnectAttempts}): {ex.Message}");
            }
            catch (Exception ex)
            {
                StatusText = $"重连异常: {ex.Message} | Reconnection exception: {ex.Message}";
                _logger.Error(ex, $"PLC 重连异常 (第 {_reconnectAttempts} 次): {ex.Message} | PLC reconnection exception (attempt #{_reconnectAttempts}): {ex.Message}");
            }
        }

        /// <summary>
        /// 读取 PLC 虚拟地址值（外部逻辑可直接调用）
        /// Read PLC virtual address value (can be called directly by external logic)
        /// </summary>
        public async Task<T> ReadValueAsync<T>(string address)
        {
            try
            {
                // Only PlcException is intercepted: it updates the status and the log and is
                // rethrown unchanged with its stack. Any other exception passes through untouched.
                return await _plcClient.ReadAsync<T>(address);
            }
            catch (PlcException ex)
            {
                StatusText = $"读取失败: {ex.Message} | Read failed: {ex.Message}";
                _logger.Error(ex, $"读取 PLC 数据失败: 地址={address}, 错误={ex.Message} | Failed to read PLC data: address={address}, error={ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// 写入数据到 PLC 虚拟地址
        /// Write data to PLC virtual address
        /// </summary>
        public async Task<bool> WriteValueAsync<T>(string address, T value)
        {
            try
            {
                // A false result and a PlcException both set the status and yield false; other
                // exception types propagate to the caller.
                var result = await _plcClient.WriteAsync<T>(address, value);

                if (!result)
                {
                    StatusText = $"写入失败: 地址={address} | Write failed: address={address}";
                    _logger.Warn($"写入 PLC 数据失败: 地址={address}, 值={value} | Failed to write PLC data: address={address}, value={value}");
                }

                return result;
            }
            catch (PlcException ex)
            {
                StatusText = $"写入异常: {ex.Message} | Write exception: {ex.Message}";
                _logger.Error(ex, $"写入 PLC 数据异常: 地址={address}, 值={value}, 错误={ex.Message} | Exception writing PLC data: address={address}, value={value}, error={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 释放资源
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            // The flag makes repeated Dispose calls no-ops.
            if (_disposed)
            {
                return;
            }

            // Stopping the timer before disposing the client keeps new ticks from polling or
            // reconnecting it afterwards.
            _logger.Info("正在释放 PlcService 资源... | Disposing PlcService resources...");

            // 停止监控
            // Stop monitoring
            StopConnectionMonitoring();

            // 断开连接
            // Disconnect
            _plcClient?.Dispose();

            _disposed = true;

            _logger.Info("PlcService 资源已释放 | PlcService resources disposed");
        }
    }
}
