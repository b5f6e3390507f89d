using System;
using System.Threading.Tasks;
using BrameVan.Hardware.PLC.Configs;

namespace BrameVan.Hardware.Plc.Abstractions
{
    /// <summary>
    /// PLC 客户端接口
    /// 定义 PLC 通信的核心操作
    /// </summary>
    public interface IPlcClient : IDisposable
    {
        /// <summary>
        /// 指示 PLC 是否已连接
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// 异步连接到 PLC
        /// </summary>
        /// <param name="config">PLC 配置</param>
        /// <returns>连接是否成功</returns>
        Task<bool> ConnectAsync(PlcConfig config);

        /// <summary>
        /// 断开 PLC 连接
        /// </summary>
        void Disconnect();

        /// <summary>
        /// 异步读取 PLC 数据
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="address">PLC 地址</param>
        /// <returns>读取的值</returns>
        Task<T> ReadAsync<T>(string address);

        /// <summary>
        /// 异步写入 PLC 数据
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="address">PLC 地址</param>
        /// <param name="value">要写入的值</param>
        /// <returns>写入是否成功</returns>
        Task<bool> WriteAsync<T>(string address, T value);

        /// <summary>
        /// 异步批量读取 PLC 字节数据
        /// </summary>
        /// <param name="dbBlock">数据块地址（如 "DB1"）</param>
        /// <param name="startAddress">起始地址</param>
        /// <param name="length">读取长度</param>
        /// <returns>读取的字节数组</returns>
        Task<byte[]> ReadBytesAsync(string dbBlock, int startAddress, int length);

        /// <summary>
        /// 异步批量写入 PLC 字节数据
        /// </summary>
        /// <param name="dbBlock">数据块地址（如 "DB1"）</param>
        /// <param name="startAddress">起始地址</param>
        /// <param name="data">要写入的字节数组</param>
        /// <returns>写入是否成功</returns>
        Task<bool> WriteBytesAsync(string dbBlock, int startAddress, byte[] data);
    }
}
