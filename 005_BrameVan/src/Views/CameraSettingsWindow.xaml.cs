/*
 * Binds this window to whatever view model object the caller passes in. The apply-all handler
 * looks up five command properties by name through reflection and runs them in a fixed order:
 * exposure, gain, width, height, then pixel format.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrameVan.Views
{
    public partial class CameraSettingsWindow : Window
    {
        public CameraSettingsWindow(object viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;
        }

        private void ApplyAll_Click(object sender, RoutedEventArgs e)
        {
            // 依次执行所有参数的确认写入命令
            // 通过反射获取命令并执行
            var dc = this.DataContext;
            // With no DataContext, nothing is applied.
            if (dc == null) return;

            var type = dc.GetType();
            ExecuteCommand(type, dc, "ApplyExposureCommand");
            ExecuteCommand(type, dc, "ApplyGainCommand");
            ExecuteCommand(type, dc, "ApplyWidthCommand");
            ExecuteCommand(type, dc, "ApplyHeightCommand");
            ExecuteCommand(type, dc, "ApplyPixelFormatCommand");
        }

        private static void ExecuteCommand(System.Type type, object dc, string cmdName)
        {
            var prop = type.GetProperty(cmdName);
            var cmd = prop?.GetValue(dc) as System.Windows.Input.ICommand;
            // A missing property, a value that is not an ICommand, or a CanExecute of false skips
            // that command silently, so the remaining commands still run.
            if (cmd != null && cmd.CanExecute(null))
                cmd.Execute(null);
        }
    }
}
