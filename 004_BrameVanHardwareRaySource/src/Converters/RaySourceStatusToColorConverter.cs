/*
 * Turns a RaySourceStatus into WPF binding values: a fill brush, a darker border brush, and a bool
 * that enables sliders. Closed maps to the green pair and Opened to the red pair. Every other
 * status, and any value that is not a RaySourceStatus, falls back to gray. All three converters
 * are one-way.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using BrameVan.Hardware.RaySource.Abstractions.Enums;

namespace BrameVan.Hardware.RaySource.Converters
{
    /// <summary>
    /// 射线源状态转换为颜色
    /// </summary>
    public class RaySourceStatusToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is RaySourceStatus status)
            {
                // Each call builds a new brush. A status other than Closed or Opened, such as
                // WarmUp, takes the gray arm.
                return status switch
                {
                    RaySourceStatus.Closed => new SolidColorBrush(Color.FromRgb(76, 175, 80)), // 绿色
                    RaySourceStatus.Opened => new SolidColorBrush(Color.FromRgb(244, 67, 54)), // 红色
                    _ => new SolidColorBrush(Color.FromRgb(204, 204, 204)) // 灰色
                };
            }
            // Null or a value of another type gets the same gray as the default arm, so the
            // binding never receives null.
            return new SolidColorBrush(Color.FromRgb(204, 204, 204));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only source-to-target bindings are supported; a TwoWay binding would throw here.
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// 射线源状态转换为边框颜色
    /// </summary>
    public class RaySourceStatusToBorderColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is RaySourceStatus status)
            {
                return status switch
                {
                    RaySourceStatus.Closed => new SolidColorBrush(Color.FromRgb(46, 125, 50)), // 深绿色
                    RaySourceStatus.Opened => new SolidColorBrush(Color.FromRgb(198, 40, 40)), // 深红色
                    _ => new SolidColorBrush(Color.FromRgb(153, 153, 153)) // 深灰色
                };
            }
            // Non-status input gets the same darker gray as the default arm above.
            return new SolidColorBrush(Color.FromRgb(153, 153, 153));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// 射线源状态转换为滑块启用状态
    /// </summary>
    public class RaySourceStatusToSliderEnabledConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is RaySourceStatus status)
            {
                // 只有射线打开时，才能继续调节参数
                return status == RaySourceStatus.Opened;
            }
            // Null or a non-status value disables the slider, the same as every status other than
            // Opened.
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
