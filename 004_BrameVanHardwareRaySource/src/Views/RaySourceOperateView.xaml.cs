/*
 * Holds the operate view's code-behind and a converter that sizes the filled part of a slider. The
 * converter turns the slider's value into a width proportional to its position between Minimum and
 * Maximum. It reads the bounds and ActualWidth from the Slider passed as the parameter, or, in the
 * multi-value form, from the second bound value. Both conversions are one-way.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace BrameVan.Hardware.RaySource.Views
{
    public partial class RaySourceOperateView : UserControl
    {
        public RaySourceOperateView()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Slider宽度转换器
    /// 根据滑块值和容器宽度计算实际绿色条应占的宽度
    /// </summary>
    public class SliderWidthConverter : IValueConverter, IMultiValueConverter
    {
        /// <summary>
        /// Returns 0.0 when the value is not a double, when the parameter is not a Slider, or when
        /// Maximum does not exceed Minimum.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // 获取滑块值
            if (value is double sliderValue && 
                parameter is FrameworkElement container &&
                container is Slider slider)
            {
                // 计算相对比例 (value - minimum) / (maximum - minimum)
                double minimum = slider.Minimum;
                double maximum = slider.Maximum;
                double range = maximum - minimum;
                
                if (range > 0)
                {
                    // For example, Minimum 0, Maximum 100 and value 25 give a ratio of 0.25; with
                    // an ActualWidth of 200 the width is 50.
                    double ratio = (sliderValue - minimum) / range;
                    // 返回容器宽度的相应比例
                    return slider.ActualWidth * ratio;
                }
            }
            return 0.0;
        }

        /// <summary>
        /// Multi-binding form used by the slider template: Value, the Slider, and its ActualWidth
        /// (bound only so that a resize recomputes the width).
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            => Convert(values[0], targetType, values[1], culture);

        /// <summary>
        /// Both ConvertBack forms throw, so a binding that writes back through this converter
        /// fails.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
