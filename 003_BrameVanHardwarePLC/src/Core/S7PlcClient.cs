/*
 * Wraps HslCommunication's SiemensS7Net so the Siemens S7 protocol can be used through the
 * IPlcClient contract, and logs each step through a module logger. ConnectAsync must be called
 * first: it builds the SiemensS7Net from the PlcConfig and sets the connected flag. Every read and
 * write method checks IsConnected before using the shared _siemensTcpNet field, and throws
 * PlcException when it is false. Typed reads and writes choose a library call by comparing
 * typeof(T) with a fixed set of primitive types, while the byte methods build a "block.offset"
 * address string. Each blocking library call runs through Task.Run, and errors leave as
 * PlcException, except protocol-level write failures, which return false.
 */
using System;
using System.Threading.Tasks;
using HslCommunication;
using HslCommunication.Profinet.Siemens;
using BrameVan.Common.Logging;
using BrameVan.Common.Logging.Interfaces;
using BrameVan.Hardware.Plc.Abstractions;
using BrameVan.Hardware.Plc.Exceptions;
using BrameVan.Hardware.PLC.Configs;
using BrameVan.Hardware.PLC.Helpers;

namespace BrameVan.Hardware.Plc.Core
{
    /// <summary>
    /// 西门子 S7 PLC 客户端实现
    /// 基于 HslCommunication 库实现 Siemens S7 协议通信
    /// 支持 S7-200SMART、S7-300、S7-400、S7-1200、S7-1500 等型号
    /// </summary>
    public class S7PlcClient : IPlcClient
    {
        /// <summary>
        /// 西门子 TCP 通信实例
        /// </summary>
        private SiemensS7Net? _siemensTcpNet;
        
        /// <summary>
        /// PLC 配置
        /// </summary>
        private PlcConfig? _config;
        
        /// <summary>
        /// 日志服务
        /// </summary>
        private readonly ILoggerService _logger;
        
        /// <summary>
        /// 指示 PLC 是否已连接
        /// </summary>
        public bool IsConnected => _siemensTcpNet != null && _isConnected;
        
        /// <summary>
        /// 连接状态标志
        /// </summary>
        private bool _isConnected = false;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="logger">日志服务</param>
        public S7PlcClient(ILoggerService logger)
        {
            // Every later log call in this class goes through the logger returned by ForModule,
            // not the one passed in.
            _logger = logger.ForModule("S7PlcClient");
        }

        /// <summary>
        /// 异步连接到 PLC
        /// </summary>
        /// <param name="config">PLC 配置</param>
        /// <returns>连接是否成功</returns>
        public async Task<bool> ConnectAsync(PlcConfig config)
        {
            // The config is stored before Disconnect runs, and the SiemensS7Net initializer below
            // reads its address, port, rack, slot and timeouts from this field rather than from
            // the parameter.
            _config = config;
            
            // 如果已经连接，先断开
            Disconnect();

            // Any exception raised inside ends as PlcException, including the unsupported-type one
            // from ConvertPlcType and any library error, and the method never returns false, so
            // callers learn of a failed connect only through an exception.
            try
            {
                _logger.Info("正在连接 PLC: {IpAddress}:{Port}, Rack={Rack}, Slot={Slot}, 型号={PlcType}",
                    config.IpAddress, config.Port, config.Rack, config.Slot, config.PlcType);
                
                // 创建西门子 S7 通信对象
                var plcType = ConvertPlcType(config.PlcType);
                // Rack and Slot are cast to byte, which in the default unchecked context keeps
                // only the low 8 bits, so a configured slot of 256 would become 0.
                // ConnectTimeoutMs becomes the connect timeout and ReadTimeoutMs the receive
                // timeout used by later reads and writes.
                _siemensTcpNet = new SiemensS7Net(plcType)
                {
                    IpAddress = _config.IpAddress,
                    Port = _config.Port,
                    Rack = (byte)_config.Rack,
                    Slot = (byte)_config.Slot,
                    ConnectTimeOut = _config.ConnectTimeoutMs,
                    ReceiveTimeOut = _config.ReadTimeoutMs
                };
                
                // 异步建立连接
                var connectResult = await Task.Run(() => _siemensTcpNet.ConnectServer());
                
                // On failure the new SiemensS7Net stays assigned but _isConnected stays false, so
                // IsConnected still reports false, and the next ConnectAsync or Disconnect closes
                // that object.
                if (connectResult.IsSuccess)
                {
                    // This is the only place that sets _isConnected to true, so IsConnected turns
                    // true only after ConnectServer reports success.
                    _isConnected = true;
                    _logger.Info("PLC 连接成功: {IpAddress}", config.IpAddress);
                    return true;
                }
                else
                {
                    _logger.Error(null, "PLC 连接失败: {IpAddress}, 错误: {Message}", 
                        config.IpAddress, connectResult.Message);
                    // The next catch rethrows this PlcException unchanged, so it is logged once,
                    // here, and is not wrapped a second time.
                    throw new PlcException($"连接失败: {connectResult.Message}");
                }
            }
            catch (PlcException)
            {
                // 重新抛出自定义异常
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "连接 PLC 时发生错误: {IpAddress}, 错误: {Message}", 
                    config.IpAddress, ex.Message);
                // Any other exception is logged with its stack and wrapped, and the original is
                // kept as InnerException.
                throw new PlcException($"连接PLC时发生错误: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 断开 PLC 连接
        /// </summary>
        public void Disconnect()
        {
            // When there is no connection object this does nothing, so a second call, or a call
            // before any ConnectAsync, has no effect.
            if (_siemensTcpNet != null)
            {
                _logger.Info("正在断开 PLC 连接");
                _siemensTcpNet.ConnectClose();
                // Setting the field to null after ConnectClose makes IsConnected false on its own,
                // so the read and write methods reject calls until the next successful connect.
                _siemensTcpNet = null;
                _isConnected = false;
                _logger.Info("PLC 连接已断开");
            }
        }
        
        /// <summary>
        /// 转换 PLC 类型枚举
        /// </summary>
        /// <param name="plcType">自定义 PLC 类型</param>
        /// <returns>HslCommunication 的 SiemensPLCS 枚举</returns>
        private SiemensPLCS ConvertPlcType(PlcType plcType)
        {
            // Each PlcType member maps to the SiemensPLCS value of the same name. The discard arm
            // only catches an integer cast to PlcType that matches no member, such as (PlcType)7,
            // and throws before any connection object is created.
            return plcType switch
            {
                PlcType.S200Smart => SiemensPLCS.S200Smart,
                PlcType.S300 => SiemensPLCS.S300,
                PlcType.S400 => SiemensPLCS.S400,
                PlcType.S1200 => SiemensPLCS.S1200,
                PlcType.S1500 => SiemensPLCS.S1500,
                _ => throw new PlcException($"不支持的 PLC 类型: {plcType}")
            };
        }

        /// <summary>
        /// 异步读取 PLC 数据
        /// </summary>
        /// <typeparam name="T">数据类型（bool, byte, short, int, float, double, string）</typeparam>
        /// <param name="address">PLC 地址（如 "M100.0", "DB1.DBW0"）</param>
        /// <returns>读取的值</returns>
        public async Task<T> ReadAsync<T>(string address)
        {
            // The connection check sits before the try, so this PlcException reaches the caller
            // directly and is not logged a second time by the catch blocks.
            if (!IsConnected)
            {
                _logger.Error(null, "读取失败: PLC 未连接, 地址={Address}", address);
                throw new PlcException("PLC未连接");
            }

            try
            {
                _logger.Debug("读取 PLC 数据: 地址={Address}, 类型={Type}", address, typeof(T).Name);
                
                // 异步读取
                var result = await Task.Run(() =>
                {
                    OperateResult readResult;
                    object? value = null;

                    // The branches compare typeof(T) exactly, so types such as int? or long fall
                    // through to the unsupported-type exception, while ushort and uint are handled
                    // as well. Each branch boxes the library's Content into value.
                    if (typeof(T) == typeof(bool))
                    {
                        var boolResult = _siemensTcpNet!.ReadBool(address);
                        readResult = boolResult;
                        value = boolResult.Content;
                    }
                    else if (typeof(T) == typeof(byte))
                    {
                        var byteResult = _siemensTcpNet!.ReadByte(address);
                        readResult = byteResult;
                        value = byteResult.Content;
                    }
                    else if (typeof(T) == typeof(short))
                    {
                        var shortResult = _siemensTcpNet!.ReadInt16(address);
                        readResult = shortResult;
                        value = shortResult.Content;
                    }
                    else if (typeof(T) == typeof(ushort))
                    {
                        var ushortResult = _siemensTcpNet!.ReadUInt16(address);
                        readResult = ushortResult;
                        value = ushortResult.Content;
                    }
                    else if (typeof(T) == typeof(int))
                    {
                        var intResult = _siemensTcpNet!.ReadInt32(address);
                        readResult = intResult;
                        value = intResult.Content;
                    }
                    else if (typeof(T) == typeof(uint))
                    {
                        var uintResult = _siemensTcpNet!.ReadUInt32(address);
                        readResult = uintResult;
                        value = uintResult.Content;
                    }
                    else if (typeof(T) == typeof(float))
                    {
                        var floatResult = _siemensTcpNet!.ReadFloat(address);
                        readResult = floatResult;
                        value = floatResult.Content;
                    }
                    else if (typeof(T) == typeof(double))
                    {
                        var doubleResult = _siemensTcpNet!.ReadDouble(address);
                        readResult = doubleResult;
                        value = doubleResult.Content;
                    }
                    else if (typeof(T) == typeof(string))
                    {
                        // Strings are read as the S7 STRING that WriteAsync writes, whose length
                        // comes from its header, so the whole text written is read back.
                        var stringResult = _siemensTcpNet!.ReadString(address);
                        readResult = stringResult;
                        value = stringResult.Content;
                    }
                    else
                    {
                        // This is thrown inside the Task.Run lambda, surfaces at the await, and is
                        // caught by the PlcException handler below, which logs the address and
                        // rethrows it.
                        throw new PlcException($"不支持的数据类型: {typeof(T).Name}");
                    }

                    // The library result goes to PlcHelper.CheckSuccess before the value is logged
                    // or cast, so the success log and the cast come only after that check.
                    PlcHelper.CheckSuccess(readResult);
                    _logger.Debug("读取成功: 地址={Address}, 值={Value}", address, value);
                    // The boxed Content is unboxed to T, and because the branch was chosen by
                    // typeof(T), the boxed type is exactly T.
                    return (T)value!;
                });

                return result;
            }
            catch (PlcException)
            {
                // This handler receives the unsupported-type exception and any PlcException from
                // the check inside the task. It logs only the address and rethrows without
                // wrapping.
                _logger.Error(null, "读取失败: 地址={Address}", address);
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "读取 PLC 数据时发生错误: 地址={Address}, 错误={Message}", address, ex.Message);
                // Library and runtime errors are converted here, with the original exception kept
                // as InnerException.
                throw new PlcException($"读取失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 异步写入 PLC 数据
        /// </summary>
        /// <typeparam name="T">数据类型（bool, byte, short, int, float, double, string）</typeparam>
        /// <param name="address">PLC 地址</param>
        /// <param name="value">要写入的值</param>
        /// <returns>写入是否成功</returns>
        public async Task<bool> WriteAsync<T>(string address, T value)
        {
            // As in ReadAsync, a missing connection is rejected before the try, so the general
            // catch below does not wrap it.
            if (!IsConnected)
            {
                _logger.Error(null, "写入失败: PLC 未连接, 地址={Address}", address);
                throw new PlcException("PLC未连接");
            }

            try
            {
                _logger.Debug("写入 PLC 数据: 地址={Address}, 值={Value}", address, value);
                // Every supported branch assigns writeResult, and the else branch throws, so
                // writeResult is definitely assigned by the time IsSuccess is checked.
                OperateResult writeResult;

                // 异步写入
                if (typeof(T) == typeof(bool))
                {
                    // T is already bool here, so Convert.ToBoolean returns the boxed value
                    // unchanged. In each branch the Convert call turns the generic T into a
                    // concrete type so that the matching SiemensS7Net.Write overload is chosen.
                    writeResult = await Task.Run(() => _siemensTcpNet!.Write(address, Convert.ToBoolean(value)));
                }
                else if (typeof(T) == typeof(byte))
                {
                    writeResult = await Task.Run(() => _siemensTcpNet!.Write(address, Convert.ToByte(value)));
                }
                else if (typeof(T) == typeof(short))
                {
                    writeResult = await Task.Run(() => _siemensTcpNet!.Write(address, Convert.ToInt16(value)));
                }
                else if (typeof(T) == typeof(ushort))
                {
                    writeResult = await Task.Run(() => _siemensTcpNet!.Write(address, Convert.ToUInt16(value)));
                }
                else if (typeof(T) == typeof(int))
                {
                    writeResult = await Task.Run(() => _siemensTcpNet!.Write(address, Convert.ToInt32(value)));
                }
                else if (typeof(T) == typeof(uint))
                {
                    writeResult = await Task.Run(() => _siemensTcpNet!.Write(address, Convert.ToUInt32(value)));
                }
                else if (typeof(T) == typeof(float))
                {
                    writeResult = await Task.Run(() => _siemensTcpNet!.Write(address, Convert.ToSingle(value)));
                }
                else if (typeof(T) == typeof(double))
                {
                    writeResult = await Task.Run(() => _siemensTcpNet!.Write(address, Convert.ToDouble(value)));
                }
                else if (typeof(T) == typeof(string))
                {
                    // A null string makes value!.ToString() throw NullReferenceException inside
                    // the task, and the catch below wraps it into PlcException; the null-forgiving
                    // operators only silence compiler warnings.
                    writeResult = await Task.Run(() => _siemensTcpNet!.Write(address, value!.ToString()!));
                }
                else
                {
                    // There is no separate PlcException catch here, so this exception goes to the
                    // general handler and is rethrown wrapped inside a second PlcException whose
                    // message starts with "写入失败".
                    throw new PlcException($"不支持的数据类型: {typeof(T).Name}");
                }

                // A failed library result is logged and returned as false rather than thrown, so
                // callers must check the return value; only exceptions become PlcException.
                if (writeResult.IsSuccess)
                {
                    _logger.Debug("写入成功: 地址={Address}", address);
                    return true;
                }
                else
                {
                    _logger.Error(null, "写入失败: 地址={Address}, 错误={Message}", address, writeResult.Message);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "写入 PLC 数据时发生错误: 地址={Address}, 错误={Message}", address, ex.Message);
                throw new PlcException($"写入失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 异步批量读取 PLC 字节数据
        /// </summary>
        /// <param name="dbBlock">数据块地址（如 "DB1"）</param>
        /// <param name="startAddress">起始地址</param>
        /// <param name="length">读取长度（字节）</param>
        /// <returns>读取的字节数组</returns>
        public async Task<byte[]> ReadBytesAsync(string dbBlock, int startAddress, int length)
        {
            if (!IsConnected)
            {
                _logger.Error(null, "批量读取失败: PLC 未连接, 数据块={DbBlock}, 地址={Address}, 长度={Length}", 
                    dbBlock, startAddress, length);
                throw new PlcException("PLC未连接");
            }

            // Inside, length is cast to ushort, so in the default unchecked context -1 becomes
            // 65535 and 70000 becomes 4464 before the request is sent.
            try
            {
                _logger.Debug("批量读取 PLC 数据: 数据块={DbBlock}, 起始地址={Address}, 长度={Length}",
                    dbBlock, startAddress, length);
                
                // 构建完整地址：DB1.0 表示从 DB1 的第 0 字节开始
                var address = $"{dbBlock}.{startAddress}";
                
                // 异步批量读取
                var result = await Task.Run(() => _siemensTcpNet!.Read(address, (ushort)length));

                PlcHelper.CheckSuccess(result);
                _logger.Debug("批量读取成功: 数据块={DbBlock}, 读取字节数={Length}",
                    dbBlock, result.Content.Length);
                // The library's Content array is returned as it is, and the log above records its
                // actual length rather than the requested one.
                return result.Content;
            }
            catch (PlcException)
            {
                _logger.Error(null, "批量读取失败: 数据块={DbBlock}, 地址={Address}", dbBlock, startAddress);
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "批量读取 PLC 数据时发生错误: 数据块={DbBlock}, 地址={Address}, 错误={Message}", 
                    dbBlock, startAddress, ex.Message);
                throw new PlcException($"批量读取失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 异步批量写入 PLC 字节数据
        /// </summary>
        /// <param name="dbBlock">数据块地址（如 "DB1"）</param>
        /// <param name="startAddress">起始地址</param>
        /// <param name="data">要写入的字节数组</param>
        /// <returns>写入是否成功</returns>
        public async Task<bool> WriteBytesAsync(string dbBlock, int startAddress, byte[] data)
        {
            if (!IsConnected)
            {
                // data?.Length ?? 0 lets this log call succeed when data is null. The try block
                // reads data.Length directly, so a null array on a connected client throws
                // NullReferenceException, which ends as PlcException.
                _logger.Error(null, "批量写入失败: PLC 未连接, 数据块={DbBlock}, 地址={Address}, 长度={Length}",
                    dbBlock, startAddress, data?.Length ?? 0);
                throw new PlcException("PLC未连接");
            }

            try
            {
                _logger.Debug("批量写入 PLC 数据: 数据块={DbBlock}, 起始地址={Address}, 长度={Length}",
                    dbBlock, startAddress, data.Length);
                
                // 构建完整地址
                var address = $"{dbBlock}.{startAddress}";
                
                // 异步批量写入
                var result = await Task.Run(() => _siemensTcpNet!.Write(address, data));

                // As in WriteAsync, a protocol-level failure returns false, and only exceptions
                // are turned into PlcException.
                if (result.IsSuccess)
                {
                    _logger.Debug("批量写入成功: 数据块={DbBlock}, 写入字节数={Length}",
                        dbBlock, data.Length);
                    return true;
                }
                else
                {
                    _logger.Error(null, "批量写入失败: 数据块={DbBlock}, 地址={Address}, 错误={Message}",
                        dbBlock, startAddress, result.Message);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "批量写入 PLC 数据时发生错误: 数据块={DbBlock}, 地址={Address}, 错误={Message}", 
                    dbBlock, startAddress, ex.Message);
                throw new PlcException($"批量写入失败: {ex.Message}", ex);
            }
        }

        #region IDisposable 实现

        /// <summary>
        /// 标记是否已释放资源
        /// </summary>
        private bool disposedValue = false;

        /// <summary>
        /// 释放资源
        /// </summary>
        /// <param name="disposing">是否是显式调用 Dispose</param>
        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes a second Dispose call do nothing, so Disconnect and its log
            // lines run at most once through this path.
            if (!disposedValue)
            {
                // With disposing false only the flag is set; the connection object is closed only
                // on the explicit Dispose path.
                if (disposing)
                {
                    _logger.Info("正在释放 S7PlcClient 资源");
                    Disconnect();
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // 不要更改此代码。将清理代码放入“Dispose(bool disposing)”中。
            Dispose(disposing: true);
            // SuppressFinalize tells the runtime that no finalizer needs to run for this object
            // once it has been disposed explicitly.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
