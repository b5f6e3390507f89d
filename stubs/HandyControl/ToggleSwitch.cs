// Stand-in for HandyControl's ToggleSwitch (HandyControl is not served here): a ToggleButton that
// shows CheckedContent instead of Content while it is checked.
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]

namespace HandyControl.Controls
{
    public class ToggleSwitch : ToggleButton
    {
        public static readonly DependencyProperty CheckedContentProperty =
            DependencyProperty.Register(nameof(CheckedContent), typeof(object), typeof(ToggleSwitch));

        private object? _uncheckedContent;

        public object? CheckedContent
        {
            get => GetValue(CheckedContentProperty);
            set => SetValue(CheckedContentProperty, value);
        }

        protected override void OnChecked(RoutedEventArgs e)
        {
            _uncheckedContent = Content;
            if (CheckedContent != null) Content = CheckedContent;
            base.OnChecked(e);
        }

        protected override void OnUnchecked(RoutedEventArgs e)
        {
            if (_uncheckedContent != null) Content = _uncheckedContent;
            base.OnUnchecked(e);
        }
    }
}
