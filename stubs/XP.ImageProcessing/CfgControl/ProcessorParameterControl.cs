// Stand-in for the product's processor parameter editor (XP.ImageProcessing.CfgControl): one row
// per parameter of the loaded processor (a combo box for options, a check box for flags, a text
// box otherwise); an accepted edit is written to the processor and raises ParameterChanged.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using XP.ImageProcessing.Core;

namespace XP.ImageProcessing.CfgControl
{
    public class ProcessorParameterControl : UserControl
    {
        private readonly StackPanel _rows = new();
        private ImageProcessorBase? _processor;

        public ProcessorParameterControl() => Content = new ScrollViewer { Content = _rows };

        public event EventHandler? ParameterChanged;

        public void LoadProcessor(object processor)
        {
            _processor = processor as ImageProcessorBase ?? throw new ArgumentException("Not an image processor.", nameof(processor));
            _rows.Children.Clear();
            foreach (var parameter in _processor.GetParameters())
                _rows.Children.Add(BuildRow(parameter));
        }

        public void Clear()
        {
            _processor = null;
            _rows.Children.Clear();
        }

        private UIElement BuildRow(ProcessorParameter parameter)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(new TextBlock { Text = parameter.DisplayName, Width = 90, VerticalAlignment = VerticalAlignment.Center });
            FrameworkElement editor;
            if (parameter.Options != null)
            {
                var combo = new ComboBox { ItemsSource = parameter.Options, SelectedItem = parameter.Value.ToString() };
                combo.SelectionChanged += (_, _) => Apply(parameter.Name, combo.SelectedItem!, combo);
                editor = combo;
            }
            else if (parameter.ValueType == typeof(bool))
            {
                var check = new CheckBox { IsChecked = (bool)parameter.Value };
                check.Click += (_, _) => Apply(parameter.Name, check.IsChecked == true, check);
                editor = check;
            }
            else
            {
                var text = new TextBox { Text = Convert.ToString(parameter.Value, CultureInfo.InvariantCulture) };
                text.LostFocus += (_, _) => Apply(parameter.Name, text.Text, text);
                editor = text;
            }
            row.Children.Add(editor);
            return row;
        }

        private void Apply(string name, object value, FrameworkElement editor)
        {
            if (_processor == null) return;
            try
            {
                _processor.SetParameter(name, value);
                editor.ToolTip = null;
                ParameterChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (ArgumentException ex)
            {
                editor.ToolTip = ex.Message;
            }
        }
    }
}
