// Stand-in for the motion module's debug window: each simulated axis with its position, a target
// to move it to, and the axis reset.
using System.Windows;
using Prism.Ioc;
using XP.Hardware.MotionControl.Abstractions;

namespace XP.Hardware.MotionControl.Views
{
    public partial class MotionDebugWindow : Window
    {
        private readonly IMotionSystem _motionSystem;

        public MotionDebugWindow()
        {
            InitializeComponent();
            _motionSystem = ContainerLocator.Current!.Resolve<IMotionSystem>();
            Refresh();
        }

        /// <summary>One row of the window: an axis, its position and the target typed for it.</summary>
        public class AxisRow
        {
            public string Name { get; init; } = string.Empty;
            public double Position { get; init; }
            public double Target { get; set; }
            public Func<double, MotionResult> Move { get; init; } = _ => MotionResult.Ok();
        }

        private void Refresh()
        {
            AxesList.ItemsSource = _motionSystem.LinearAxes
                .Select(a => new AxisRow { Name = a.Id.ToString(), Position = a.ActualPosition, Target = a.ActualPosition, Move = a.MoveTo })
                .Concat(_motionSystem.RotaryAxes.Select(a => new AxisRow { Name = a.Id.ToString(), Position = a.ActualAngle, Target = a.ActualAngle, Move = a.MoveTo }))
                .ToList();
        }

        private void OnMoveClick(object sender, RoutedEventArgs e)
        {
            var row = (AxisRow)((FrameworkElement)sender).Tag;
            Show(row.Move(row.Target));
        }

        private void OnResetClick(object sender, RoutedEventArgs e) => Show(_motionSystem.AxisReset.Reset());

        private void Show(MotionResult result)
        {
            MessageText.Text = result.Success ? "OK" : result.ErrorMessage;
            Refresh();
        }
    }
}
