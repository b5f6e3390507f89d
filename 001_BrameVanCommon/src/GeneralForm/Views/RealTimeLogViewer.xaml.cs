/*
 * Shows a live log window. It fills a bound list with the shared sink's newest lines, adds each
 * new line as it arrives, drops lines from the front to keep the given maximum, and stops
 * listening to the sink when the window closes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BrameVan.Common.Logging;

namespace BrameVan.Common.GeneralForm.Views
{
    /// <summary>
    /// 实时日志窗口：显示最新的至多 maxLines 条日志，并随写入追加
    /// Real-time log window: the newest log lines, at most maxLines, appended as they are written
    /// </summary>
    public partial class RealTimeLogViewer : Window
    {
        private readonly ObservableCollection<string> _lines;
        private readonly int _maxLines;

        public RealTimeLogViewer(int maxLines)
        {
            InitializeComponent();
            _maxLines = maxLines;
            _lines = new ObservableCollection<string>(RealTimeLogSink.Instance.GetLatest(maxLines));
            LogList.ItemsSource = _lines;
            RealTimeLogSink.Instance.LineWritten += OnLineWritten;
            Closed += (_, _) => RealTimeLogSink.Instance.LineWritten -= OnLineWritten;
        }

        /// <summary>
        /// The sink raises its event on whichever thread wrote the log line, so the change to the
        /// bound list is queued on this window's dispatcher.
        /// </summary>
        private void OnLineWritten(string line) => Dispatcher.BeginInvoke(() =>
        {
            _lines.Add(line);
            while (_lines.Count > _maxLines) _lines.RemoveAt(0);
            LogList.ScrollIntoView(line);
        });
    }
}
