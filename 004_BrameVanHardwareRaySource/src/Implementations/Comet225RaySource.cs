/*
 * Drives a Comet 225 X-ray source through the BR.AN.PviServices library, turning on/off, kV, µA,
 * warm-up and error acknowledgements into writes of PLC variables. InitializeAsync must succeed
 * first: it connects the Cpu over TCP/IP, creates and connects the variables, and hooks
 * ValueChanged handlers. Every other operation except CloseOffAsync and SetFocusAsync returns an
 * error result while _isInitialized is false. Readings are not fetched on demand. The handlers
 * copy PLC values into cached fields and publish Prism events, and the Read methods return those
 * caches. CloseOffAsync undoes the setup, sending the off command first when a session is up.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using BR.AN.PviServices;
using BrameVan.Hardware.RaySource.Abstractions;
using BrameVan.Hardware.RaySource.Abstractions.Enums;
using BrameVan.Hardware.RaySource.Abstractions.Events;
using BrameVan.Hardware.RaySource.Config;

namespace BrameVan.Hardware.RaySource.Implementations
{
    public class Comet225RaySource : XRaySourceBase
    {
        /// <summary>
        /// InitializeAsync creates the Service and Cpu. CloseOffAsync disposes them, and so does a
        /// failed initialization. Every Variable below is created on _cpu.
        /// </summary>
        private BR.AN.PviServices.Service _service;
        private BR.AN.PviServices.Cpu _cpu;
        private readonly RaySourceConfig _config;
        /// <summary>
        /// The new modifier hides the base class member of the same name, so all event publishing
        /// in this class goes through this field, which the constructor sets.
        /// </summary>
        private new readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Its token is passed to the Task.Run calls. If it were cancelled, work not yet started
        /// would end in an exception, and the surrounding catch would turn that into an error
        /// result.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        // PVI变量
        private BR.AN.PviServices.Variable _varKVS, _varKVR, _varMAS, _varMAR;
        private BR.AN.PviServices.Variable _varXonS, _varXoffS, _varXonR;
        private BR.AN.PviServices.Variable _varWarmUpS, _varWarmUpR;
        private BR.AN.PviServices.Variable _varVaconS, _varVaconR, _varVaconRV;
        private BR.AN.PviServices.Variable _varStartUpS, _varStartUpR;
        private BR.AN.PviServices.Variable _varCurrentKVAutoCenter, _varALLKVCenter, _varAutoCenterR;
        private BR.AN.PviServices.Variable _varFilamentAdjust, _varFilamentAdjustR;
        private BR.AN.PviServices.Variable _varInterLockR, _varWatchingDog;
        private BR.AN.PviServices.Variable _sysErrR, _sysErrS;
        private BR.AN.PviServices.Variable _hsgErrR, _hsgErrS;
        private BR.AN.PviServices.Variable _tubeErrR, _tubeErrS;
        private BR.AN.PviServices.Variable _tubeACErrR, _tubeACErrS;
        private BR.AN.PviServices.Variable _powerModeR, _powerModeS;
        private BR.AN.PviServices.Variable _txiR, _txiOpenS, _txiCloseS;

        // 运行时参数自动更新缓存
        private float _currentSetVoltage;
        /// <summary>
        /// The ValueChanged handlers fill these caches, and the Set methods also fill the two set
        /// values. They stay 0 and false until the first change arrives, and they are what the Read
        /// methods return.
        /// </summary>
        private float _currentActualVoltage;
        private float _currentSetCurrent;
        private float _currentActualCurrent;
        private bool _isXRayOn;

        public override string SourceName => "Comet 225 X-Ray Source";

        /// <summary>
        /// Both arguments are required. Nothing connects here, so construction never touches the
        /// PLC.
        /// </summary>
        public Comet225RaySource(RaySourceConfig config, IEventAggregator eventAggregator)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
        }

        // ============= 基础生命周期管理 =============
        public override async Task<XRayResult> InitializeAsync()
        {
            // A second call after success returns Ok at once without reconnecting.
            if (_isInitialized)
                return XRayResult.Ok("射线源已初始化");

            try
            {
                // The blocking PVI setup and the polling wait run on a worker thread, so the
                // caller's thread is not held for the whole timeout.
                await Task.Run(() =>
                {
                    _service = new BR.AN.PviServices.Service("XRayService");
                    _cpu = new BR.AN.PviServices.Cpu(_service, _config.CpuName);
                    _cpu.Connection.DeviceType = BR.AN.PviServices.DeviceType.TcpIp;
                    _cpu.Connection.TcpIp.DestinationIpAddress = _config.PlcIpAddress;
                    _cpu.Connection.TcpIp.DestinationPort = (short)_config.PlcPort;
                    _cpu.Connection.TcpIp.SourceStation = (byte)_config.StationNumber;
                    _cpu.Connect();

                    // Connect only starts the connection. The loop checks IsConnected every 100 ms
                    // until ConnectionTimeout, in milliseconds, runs out. For example, a timeout
                    // of 5000 gives about 50 checks before the TimeoutException.
                    DateTime timeout = DateTime.Now.AddMilliseconds(_config.ConnectionTimeout);
                    while (!_cpu.IsConnected && DateTime.Now < timeout) Thread.Sleep(100);
                    if (!_cpu.IsConnected) throw new TimeoutException("PVI连接超时");

                    // Variables are bound to the connected Cpu, then activated, then given their
                    // handlers. VariablesConnectedEvent(true) is published only after all three
                    // steps finish without throwing.
                    CreateVariables();
                    ActivateVariables();
                    AttachEventHandlers();
                    _eventAggregator?.GetEvent<VariablesConnectedEvent>().Publish(true);
                }, _cts.Token);

                // This is set only after the worker finishes, so any exception above leaves the
                // driver uninitialized and every guarded method keeps refusing.
                _isInitialized = true;
                _eventAggregator?.GetEvent<OperationResultEvent>().Publish(new OperationResultData("初始化", true, "PLC连接成功"));
                return XRayResult.Ok("初始化成功");
            }
            catch (Exception ex)
            {
                // 释放本次创建的 CPU 与服务 | Release the Cpu and Service this attempt created
                _cpu?.Dispose(); _cpu = null;
                _service?.Dispose(); _service = null;
                string errorMsg = "初始化失败: " + ex.Message;
                // The failure is reported both through ErrorOccurredEvent and in the returned
                // result.
                _eventAggregator?.GetEvent<ErrorOccurredEvent>().Publish(errorMsg);
                return XRayResult.Error(errorMsg);
            }
        }

        // ============= 射线控制 =============
        public override async Task<XRayResult> TurnOnAsync()
        {
            if (!_isInitialized) return XRayResult.Error("射线源未初始化");

            try
            {
                await Task.Run(() =>
                {
                    // Only the command bit is written. Ok means the write went out; the actual on
                    // state arrives later through the handler on _varXonR.
                    _varXonS.Value = true;
                    _varXonS.WriteValue();
                }, _cts.Token);

                _eventAggregator?.GetEvent<OperationResultEvent>().Publish(new OperationResultData("开启射线", true, null));
                return XRayResult.Ok("射线开启命令已发送");
            }
            catch (Exception ex)
            {
                string errorMsg = "开启射线失败: " + ex.Message;
                _eventAggregator?.GetEvent<ErrorOccurredEvent>().Publish(errorMsg);
                return XRayResult.Error(errorMsg);
            }
        }

        public override async Task<XRayResult> TurnOffAsync()
        {
            if (!_isInitialized) return XRayResult.Error("射线源未初始化");

            try
            {
                await Task.Run(() =>
                {
                    // Off uses its own command variable rather than clearing the on bit. As with
                    // TurnOnAsync, the real state is reported by the _varXonR handler.
                    _varXoffS.Value = true;
                    _varXoffS.WriteValue();
                }, _cts.Token);

                _eventAggregator?.GetEvent<OperationResultEvent>().Publish(new OperationResultData("关闭射线", true, null));
                return XRayResult.Ok("射线关闭命令已发送");
            }
            catch (Exception ex)
            {
                string errorMsg = "关闭射线失败: " + ex.Message;
                _eventAggregator?.GetEvent<ErrorOccurredEvent>().Publish(errorMsg);
                return XRayResult.Error(errorMsg);
            }
        }

        /// <summary>
        /// This method is not guarded by _isInitialized, so it can run after a failed or repeated
        /// initialization.
        /// </summary>
        public override async Task<XRayResult> CloseOffAsync()
        {
            try
            {
                // The off command is sent only when a session is up. A failed TurnOffAsync returns
                // an error result rather than throwing, so shutdown continues.
                if (_isInitialized && _varXoffS != null)
                {
                    await TurnOffAsync();
                    // Waits one second after the off command before the variables are
                    // disconnected.
                    await Task.Delay(1000);
                }

                // Variables are released first, then the Cpu, then the Service, so the children go
                // before the objects they were created on.
                await Task.Run(() => DisconnectVariables(), _cts.Token);
                // The CPU is disconnected while it is still connected, and disposed either way, so
                // a CPU that has already dropped its connection is released too.
                if (_cpu != null)
                {
                    if (_cpu.IsConnected) _cpu.Disconnect();
                    _cpu.Dispose();
                }
                _service?.Dispose();
                // This is cleared last, so if any step above throws, the driver still reports
                // itself initialized and the catch returns an error.
                _isInitialized = false;
                return XRayResult.Ok("设备已完全关闭");
            }
            catch (Exception ex)
            {
                // The error is returned but not published to ErrorOccurredEvent, unlike in
                // InitializeAsync and the on/off methods.
                return XRayResult.Error("完全关闭失败: " + ex.Message);
            }
        }

        // ============= 参数控制 =============
        public override async Task<XRayResult> SetVoltageAsync(float voltage)
        {
            if (!_isInitialized) return XRayResult.Error("射线源未初始化");
            // The bounds are inclusive and checked before anything is written. With MinVoltage 10
            // and MaxVoltage 20, a value of 20 passes and 20.5 is refused.
            if (voltage < _config.MinVoltage || voltage > _config.MaxVoltage)
                return XRayResult.Error($"电压超出范围{_config.MinVoltage}-{_config.MaxVoltage}kV");

            try
            {
                await Task.Run(() =>
                {
                    _varKVS.Value = voltage;
                    _varKVS.WriteValue();
                    // The cache is updated right after the write. The _varKVS handler may later
                    // overwrite it with the PLC's own value, rounded to two decimals.
                    _currentSetVoltage = voltage;
                }, _cts.Token);
                return XRayResult.Ok($"电压已设置为{voltage}kV");
            }
            catch (Exception ex)
            {
                // Write failures here only return an error result; nothing is published.
                return XRayResult.Error("设置电压失败: " + ex.Message);
            }
        }

        public override async Task<XRayResult> SetCurrentAsync(float current)
        {
            if (!_isInitialized) return XRayResult.Error("射线源未初始化");
            // This is the same inclusive check as for voltage, against MinCurrent and MaxCurrent
            // in µA.
            if (current < _config.MinCurrent || current > _config.MaxCurrent)
                return XRayResult.Error($"电流超出范围{_config.MinCurrent}-{_config.MaxCurrent}μA");

            try
            {
                await Task.Run(() =>
                {
                    _varMAS.Value = current;
                    _varMAS.WriteValue();
                    _currentSetCurrent = current;
                }, _cts.Token);
                return XRayResult.Ok($"电流已设置为{current}μA");
            }
            catch (Exception ex)
            {
                return XRayResult.Error("设置电流失败: " + ex.Message);
            }
        }

        // Comet 225不支持焦点控制
        public override Task<XRayResult> SetFocusAsync(float focus) => Task.FromResult(XRayResult.Error("Comet 225不支持焦点设置"));

        // ============= 参数读取 =============
        public override Task<XRayResult> ReadVoltageAsync()
        {
            // Returns the cached actual voltage without reading the PLC, so the value is only as
            // fresh as the last ValueChanged on _varKVR. Before any change it is 0.
            return Task.FromResult(!_isInitialized
                ? XRayResult.Error("射线源未初始化")
                : XRayResult.Ok(_currentActualVoltage));
        }

        public override Task<XRayResult> ReadCurrentAsync()
        {
            // This is the same cache-only read, fed by the _varMAR handler.
            return Task.FromResult(!_isInitialized
                ? XRayResult.Error("射线源未初始化")
                : XRayResult.Ok(_currentActualCurrent));
        }

        public override Task<XRayResult> ReadSystemStatusAsync()
        {
            if (!_isInitialized)
                return Task.FromResult(XRayResult.Error("射线源未初始化"));

            // Builds a snapshot of the caches. WarmUpStatus is the raw warm-up value as text, or
            // null if the variable or its value is null.
            var data = new SystemStatusData
            {
                SetVoltage = _currentSetVoltage,
                ActualVoltage = _currentActualVoltage,
                SetCurrent = _currentSetCurrent,
                ActualCurrent = _currentActualCurrent,
                IsXRayOn = _isXRayOn,
                WarmUpStatus = _varWarmUpR?.Value?.ToString()
            };
            return Task.FromResult(XRayResult.Ok(data));
        }

        // ============= 错误检查 =============
        public override async Task<XRayResult> CheckErrorsAsync()
        {
            if (!_isInitialized)
                return XRayResult.Error("射线源未初始化");

            try
            {
                await Task.Run(() =>
                {
                    // Only the first element of each error array is read. A missing variable or a
                    // null value counts as "0", meaning no error.
                    string sysErr = _sysErrR?.Value?.ToString() ?? "0";
                    string hsgErr = _hsgErrR?.Value?.ToString() ?? "0";
                    string tubeErr = _tubeErrR?.Value?.ToString() ?? "0";
                    string tubeACErr = _tubeACErrR?.Value?.ToString() ?? "0";

                    // The values are compared as strings, so any text other than "0" counts as an
                    // error. For example, sysErr "12" with the other three at "0" publishes one
                    // message that shows all four values.
                    if (sysErr != "0" || hsgErr != "0" || tubeErr != "0" || tubeACErr != "0")
                    {
                        string errorMsg = $"检测到错误 - 系统:{sysErr}, 高压:{hsgErr}, 射线管:{tubeErr}, 真空:{tubeACErr}";
                        _eventAggregator?.GetEvent<ErrorOccurredEvent>().Publish(errorMsg);
                    }
                }, _cts.Token);
                // Ok is returned whether or not errors were found. Listeners learn of errors only
                // through ErrorOccurredEvent.
                return XRayResult.Ok("错误检查完成");
            }
            catch (Exception ex)
            {
                return XRayResult.Error("检查错误失败: " + ex.Message);
            }
        }

        public override async Task<XRayResult> ClearErrorsAsync()
        {
            if (!_isInitialized) return XRayResult.Error("射线源未初始化");

            try
            {
                // 写入各错误确认变量 | Acknowledge each error group on the PLC
                await Task.Run(() =>
                {
                    // The four acknowledge variables are written in order. If one throws, the ones
                    // before it have already been written, and the catch reports failure.
                    foreach (var quit in new[] { _sysErrS, _hsgErrS, _tubeErrS, _tubeACErrS })
                    {
                        quit.Value = true;
                        quit.WriteValue();
                    }
                }, _cts.Token);
                return XRayResult.Ok("错误确认已发送");
            }
            catch (Exception ex)
            {
                return XRayResult.Error("清除错误失败: " + ex.Message);
            }
        }

        // ============= 预热 =============
        public override XRayResult WarmUp()
        {
            if (!_isInitialized) return XRayResult.Error("射线源未初始化");

            // Unlike the async methods, this writes on the caller's thread and is not given the
            // cancellation token.
            try
            {
                // 只发送命令；预热状态由 PLC_stat.u32_warmup 回报 | The state comes back through PLC_stat.u32_warmup
                _varWarmUpS.Value = true;
                _varWarmUpS.WriteValue();
                return XRayResult.Ok("预热命令已发送");
            }
            catch (Exception ex)
            {
                return XRayResult.Error("预热失败: " + ex.Message);
            }
        }

        // ============= 私有辅助方法 =============
        private void CreateVariables()
        {
            // Each Variable is bound to _cpu by its PLC path. Nothing is read or written until
            // ActivateVariables connects it.
            _varKVS = new BR.AN.PviServices.Variable(_cpu, "PC_cmd.r32_TubeVoltage_kV");
            _varKVR = new BR.AN.PviServices.Variable(_cpu, "PLC_stat.r32_TubeVoltage_kV_ist");
            _varMAS = new BR.AN.PviServices.Variable(_cpu, "PC_cmd.r32_TubeCurrent_uA");
            _varMAR = new BR.AN.PviServices.Variable(_cpu, "PLC_stat.r32_TubeCurrent_uA_ist");
            _varXonS = new BR.AN.PviServices.Variable(_cpu, "PC_cmd.xrayON");
            _varXoffS = new BR.AN.PviServices.Variable(_cpu, "PC_cmd.xrayOFF");
            _varXonR = new BR.AN.PviServices.Variable(_cpu, "PLC_stat.bo_Xray_on");
            _varWarmUpS = new BR.AN.PviServices.Variable(_cpu, "PC_cmd.warmUP");
            _varWarmUpR = new BR.AN.PviServices.Variable(_cpu, "PLC_stat.u32_warmup");
            _varVaconS = new BR.AN.PviServices.Variable(_cpu, "Vacon");
            _varVaconR = new BR.AN.PviServices.Variable(_cpu, "PLC_stat.u32_vacuum");
            _varVaconRV = new BR.AN.PviServices.Variable(_cpu, "Vac.ist_mbar");
            _varStartUpS = new BR.AN.PviServices.Variable(_cpu, "PC_cmd.startUP");
            _varStartUpR = new BR.AN.PviServices.Variable(_cpu, "PLC_stat.u32_startup");
            _varCurrentKVAutoCenter = new BR.AN.PviServices.Variable(_cpu, "PC_cmd.autocentkV");
            _varALLKVCenter = new BR.AN.PviServices.Variable(_cpu, "PC_cmd.autocentALL");
            _varAutoCenterR = new BR.AN.PviServices.Variable(_cpu, "PLC_stat.u32_autocenter");
            _varFilamentAdjust = new BR.AN.PviServices.Variable(_cpu, "PC_cmd.filamentadjust");
            _varFilamentAdjustR = new BR.AN.PviServices.Variable(_cpu, "PLC_stat.u32_filamentadjust");
            _sysErrR = new BR.AN.PviServices.Variable(_cpu, "Sys_error[0]");
            _sysErrS = new BR.AN.PviServices.Variable(_cpu, "Sys_errorquit");
            _hsgErrR = new BR.AN.PviServices.Variable(_cpu, "HSG_error[0]");
            _hsgErrS = new BR.AN.PviServices.Variable(_cpu, "HSG_errorquit");
            _tubeErrR = new BR.AN.PviServices.Variable(_cpu, "Tube_error[0]");
            _tubeErrS = new BR.AN.PviServices.Variable(_cpu, "Tube_errorquit");
            _tubeACErrR = new BR.AN.PviServices.Variable(_cpu, "TubeVac_error[0]");
            _tubeACErrS = new BR.AN.PviServices.Variable(_cpu, "Vac_errorquit");
            _varWatchingDog = new BR.AN.PviServices.Variable(_cpu, "PLC_stat.bo_Watchdog");
            _varInterLockR = new BR.AN.PviServices.Variable(_cpu, "Di_Interlock");
            _powerModeR = new BR.AN.PviServices.Variable(_cpu, "PLC_stat.u32_current_modenumber");
            _powerModeS = new BR.AN.PviServices.Variable(_cpu, "Mode.current_mode_number");
            _txiR = new BR.AN.PviServices.Variable(_cpu, "PLC_stat.bo_TXI");
            _txiOpenS = new BR.AN.PviServices.Variable(_cpu, "PC_cmd.Ti_reg_on");
            _txiCloseS = new BR.AN.PviServices.Variable(_cpu, "PC_cmd.Ti_reg_off");
        }

        private void ActivateVariables()
        {
            // This list and the one in DisconnectVariables name the same variables that
            // CreateVariables creates, so each variable is activated here and released on
            // shutdown.
            var vars = new[] { 
                _varKVS, _varKVR, _varMAS, _varMAR, _varXonS, _varXoffS, _varXonR, 
                _varWarmUpS, _varWarmUpR, _varVaconS, _varVaconR, _varVaconRV, _varStartUpS, _varStartUpR, 
                _varCurrentKVAutoCenter, _varALLKVCenter, _varAutoCenterR, _varFilamentAdjust, _varFilamentAdjustR, 
                _sysErrR, _sysErrS, _hsgErrR, _hsgErrS, _tubeErrR, _tubeErrS, _tubeACErrR, _tubeACErrS, 
                _varWatchingDog, _varInterLockR, _powerModeR, _powerModeS, _txiR, _txiOpenS, _txiCloseS 
            };
            foreach (var v in vars)
            {
                // Null entries are skipped. If Connect throws, the loop ends, later variables stay
                // unconnected, and the exception reaches the catch in InitializeAsync.
                if (v != null) { v.Active = true; v.Connect(); }
            }
        }

        /// <summary>
        /// Handlers go only on the set and actual kV and µA variables, the on/off status and the
        /// warm-up status. No other variable updates a cache or publishes an event.
        /// </summary>
        private void AttachEventHandlers()
        {
            if (_varKVS != null)
                _varKVS.ValueChanged += (s, e) =>
                {
                    try
                    {
                        // The value is rounded to two decimals, so 150.456 becomes 150.46. Any
                        // exception is swallowed, which leaves the previous cached value in place.
                        var val = ((BR.AN.PviServices.Variable)s).Value;
                        if (val != null)
                            _currentSetVoltage = (float)Math.Round((double)(double)val, 2);
                    }
                    catch { }
                };

            if (_varKVR != null)
                _varKVR.ValueChanged += (s, e) =>
                {
                    try
                    {
                        // This feeds the actual voltage that ReadVoltageAsync returns, rounded the
                        // same way.
                        var val = ((BR.AN.PviServices.Variable)s).Value;
                        if (val != null)
                            _currentActualVoltage = (float)Math.Round((double)(double)val, 2);
                    }
                    catch { }
                };

            if (_varMAS != null)
                _varMAS.ValueChanged += (s, e) =>
                {
                    try
                    {
                        var val = ((BR.AN.PviServices.Variable)s).Value;
                        if (val != null)
                            _currentSetCurrent = (float)Math.Round((double)(double)val, 2);
                    }
                    catch { }
                };

            if (_varMAR != null)
                _varMAR.ValueChanged += (s, e) =>
                {
                    try
                    {
                        // This feeds ReadCurrentAsync with the actual current, rounded to two
                        // decimals.
                        var val = ((BR.AN.PviServices.Variable)s).Value;
                        if (val != null)
                            _currentActualCurrent = (float)Math.Round((double)(double)val, 2);
                    }
                    catch { }
                };

            if (_varXonR != null)
                _varXonR.ValueChanged += (s, e) =>
                {
                    try
                    {
                        // Publishes both a plain bool event and a status event. True maps to
                        // Opened and false to Closed, which the converters turn into red or green.
                        var val = ((BR.AN.PviServices.Variable)s).Value;
                        if (val != null)
                        {
                            // The unbox needs a boxed bool. A null value is skipped and leaves
                            // _isXRayOn unchanged.
                            _isXRayOn = (bool)val;
                            _eventAggregator?.GetEvent<XrayStateChangedEvent>().Publish(_isXRayOn);
                            _eventAggregator?.GetEvent<RaySourceStatusChangedEvent>().Publish(_isXRayOn ? RaySourceStatus.Opened : RaySourceStatus.Closed);
                        }
                    }
                    catch { }
                };

            if (_varWarmUpR != null)
                _varWarmUpR.ValueChanged += (s, e) =>
                {
                    try
                    {
                        // 非零表示预热进行中 | A non-zero warm-up status means warm-up is running
                        var val = ((BR.AN.PviServices.Variable)s).Value;
                        // A zero value publishes nothing, so no status event marks the end of
                        // warm-up; the next status comes from the _varXonR handler. Any change to
                        // a non-zero value, such as 1 to 2, publishes WarmUp again.
                        if (val != null && val.ToString() != "0")
                        {
                            _eventAggregator?.GetEvent<RaySourceStatusChangedEvent>().Publish(RaySourceStatus.WarmUp);
                        }
                    }
                    catch { }
                };
        }

        private void DisconnectVariables()
        {
            try
            {
                // Both catches here only print, so nothing in this method stops CloseOffAsync from
                // disposing the Cpu and Service afterwards.
                var vars = new[] { 
                    _varKVS, _varKVR, _varMAS, _varMAR, _varXonS, _varXoffS, _varXonR, 
                    _varWarmUpS, _varWarmUpR, _varVaconS, _varVaconR, _varVaconRV, _varStartUpS, _varStartUpR, 
                    _varCurrentKVAutoCenter, _varALLKVCenter, _varAutoCenterR, _varFilamentAdjust, _varFilamentAdjustR, 
                    _sysErrR, _sysErrS, _hsgErrR, _hsgErrS, _tubeErrR, _tubeErrS, _tubeACErrR, _tubeACErrS, 
                    _varWatchingDog, _varInterLockR, _powerModeR, _powerModeS, _txiR, _txiOpenS, _txiCloseS 
                };
                foreach (var v in vars)
                {
                    // Each variable is deactivated, then disconnected, then disposed. A failure is
                    // printed and the loop goes on with the rest of the variables.
                    try { if (v != null) { v.Active = false; v.Disconnect(); v.Dispose(); } }
                    catch (Exception ex) { Console.WriteLine($"[断开变量异常] {v.Name}: {ex.Message}"); }
                }
                // VariablesConnectedEvent(false) is published after the loop, even if some
                // variables failed to release.
                _eventAggregator?.GetEvent<VariablesConnectedEvent>().Publish(false);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[断开变量异常] {ex.Message}");
            }
        }
    }
}
