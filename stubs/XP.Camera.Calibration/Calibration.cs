// Stand-in for the product's camera calibration tools (XP.Camera.Calibration), which are not in
// this repository: the dialog service, the two tools' view models and their controls, in their
// plainest form (each control shows its tool's description).
namespace XP.Camera.Calibration
{
    /// <summary>Stand-in for the calibration tools' dialog service (file and message dialogs).</summary>
    public class DefaultCalibrationDialogService
    {
    }
}

namespace XP.Camera.Calibration.ViewModels
{
    /// <summary>Stand-in for the chessboard calibration tool's view model.</summary>
    public class ChessboardCalibrationViewModel(XP.Camera.Calibration.DefaultCalibrationDialogService dialogService)
    {
        public XP.Camera.Calibration.DefaultCalibrationDialogService DialogService { get; } = dialogService;
        public string Description => "棋盘格标定 | Chessboard calibration";
    }

    /// <summary>Stand-in for the camera calibration tool's view model.</summary>
    public class CalibrationViewModel(XP.Camera.Calibration.DefaultCalibrationDialogService dialogService)
    {
        public XP.Camera.Calibration.DefaultCalibrationDialogService DialogService { get; } = dialogService;
        public string Description => "相机标定 | Camera calibration";
    }
}

namespace XP.Camera.Calibration.Controls
{
    using System.Windows.Controls;
    using System.Windows.Data;

    /// <summary>Stand-in for the chessboard calibration control: shows its view model's description.</summary>
    public class ChessboardCalibrationControl : UserControl
    {
        public ChessboardCalibrationControl()
        {
            var text = new TextBlock { Margin = new System.Windows.Thickness(20), FontSize = 16 };
            text.SetBinding(TextBlock.TextProperty, new Binding("Description"));
            Content = text;
        }
    }

    /// <summary>Stand-in for the camera calibration control: shows its view model's description.</summary>
    public class CalibrationControl : UserControl
    {
        public CalibrationControl()
        {
            var text = new TextBlock { Margin = new System.Windows.Thickness(20), FontSize = 16 };
            text.SetBinding(TextBlock.TextProperty, new Binding("Description"));
            Content = text;
        }
    }
}
