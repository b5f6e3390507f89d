/*
 * WPF value converters that map a ray source status to visibility, to enabled state or to an
 * on/off flag, plus a negated boolean-to-visibility converter. The visibility and enabled
 * converters share IsAvailable, so a control appears and is enabled under the same rule. None of
 * them convert back; ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using BrameVan.Hardware.RaySource.Abstractions.Enums;

namespace BrameVan.Hardware.RaySource.Converters
{
    /// <summary>
    /// 布尔值取反转换为可见性（true → Collapsed，false → Visible）
    /// </summary>
    public class InverseBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is true ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// 射线源状态转换为可见性：状态值不大于参数（最高可用状态）时可见
    /// Visible while the status is at most the parameter (the highest status the control serves)
    /// </summary>
    public class RaySourceStatusToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => RaySourceStatusToIsEnabledConverter.IsAvailable(value, parameter) ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// 射线源状态转换为可用性：状态值不大于参数（最高可用状态）时可用
    /// Enabled while the status is at most the parameter (the highest status the control serves)
    /// </summary>
    public class RaySourceStatusToIsEnabledConverter : IValueConverter
    {
        internal static bool IsAvailable(object value, object parameter)
            => value is RaySourceStatus status && (int)status <= System.Convert.ToInt32(parameter ?? 0, CultureInfo.InvariantCulture);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => IsAvailable(value, parameter);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// 射线源状态转换为开关状态（射线开启或预热时为 true）
    /// </summary>
    public class RaySourceStatusToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is RaySourceStatus status && status != RaySourceStatus.Closed;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
