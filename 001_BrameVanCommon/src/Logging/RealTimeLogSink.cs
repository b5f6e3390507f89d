using System;
using System.Collections.Generic;
using Serilog.Core;
using Serilog.Events;

namespace BrameVan.Common.Logging
{
    /// <summary>
    /// 实时日志接收器：保留最新的若干条日志并通知实时日志窗口
    /// Real-time log sink: keeps the newest lines and tells the open real-time viewers about each one
    /// </summary>
    public sealed class RealTimeLogSink : ILogEventSink
    {
        private readonly Queue<string> _lines = new();
        private readonly int _capacity;

        public RealTimeLogSink(int capacity) => _capacity = capacity;

        /// <summary>程序日志写入的接收器（SerilogInitializer 添加）| The sink the program's logger writes to</summary>
        public static RealTimeLogSink Instance { get; } = new(5000);

        public event Action<string>? LineWritten;

        public void Emit(LogEvent logEvent)
        {
            var line = $"{logEvent.Timestamp:HH:mm:ss.fff} [{logEvent.Level}] {logEvent.RenderMessage()}";
            if (logEvent.Exception != null) line += Environment.NewLine + logEvent.Exception;
            lock (_lines)
            {
                _lines.Enqueue(line);
                while (_lines.Count > _capacity) _lines.Dequeue();
            }
            LineWritten?.Invoke(line);
        }

        /// <summary>最新的至多 count 条，按写入顺序 | The newest lines, at most count, oldest first</summary>
        public IReadOnlyList<string> GetLatest(int count)
        {
            lock (_lines)
            {
                var all = _lines.ToArray();
                return all[Math.Max(0, all.Length - count)..];
            }
        }
    }
}
