/*
 * Builds two small measurement windows in code: a void-detection panel and a bubble-measure panel,
 * each holding a wrapped text line above a Close button. The void panel creates a
 * BgaDetectionViewModel in BubbleVoid mode and binds its text to the view model's Result. On
 * Loaded, it searches the owner window's visual tree for the first PolygonRoiCanvas and passes it
 * to the view model. On Closed, it calls RestoreContextMenu. The bubble panel has no view model
 * and only shows a fixed hint.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Prism.Ioc;
using XP.ImageProcessing.RoiControl.Controls;
using BrameVan.Services.MainViewport;
using BrameVan.ViewModels.ImageProcessing;

namespace BrameVan.Views.ImageProcessing
{
    /// <summary>
    /// 空隙检测面板：与 BGA 面板相同，画布切到空隙模式（气泡空隙），关闭时恢复
    /// Void detection panel: like the BGA panel, with the canvas in its (bubble) void mode until closed
    /// </summary>
    public class VoidDetectionPanel : Window
    {
        public VoidDetectionPanel()
        {
            Title = "空隙检测 | Voids";
            Width = 340;
            SizeToContent = SizeToContent.Height;
            // The viewport service is resolved from the Prism container; when
            // ContainerLocator.Current is null, the view model receives null instead.
            var vm = new BgaDetectionViewModel(ContainerLocator.Current?.Resolve<IMainViewportService>(), MeasureMode.BubbleVoid);
            DataContext = vm;
            Content = MeasurePanelContent.Build(this, "Result");
            // The canvas is looked up when the window loads, so Owner must be set before the
            // window is shown; with no owner, FindCanvas returns null.
            Loaded += (_, _) => vm.SetCanvas(MeasurePanelContent.FindCanvas(Owner));
            Closed += (_, _) => vm.RestoreContextMenu();
        }
    }

    /// <summary>
    /// 气泡测量面板：测量模式由 MainViewModel 打开时发布、关闭时结束；面板显示提示与关闭按钮
    /// Bubble panel: MainViewModel publishes the mode when it opens the panel and ends it when it closes
    /// </summary>
    public class BubbleMeasurePanel : Window
    {
        public BubbleMeasurePanel()
        {
            Title = "气泡测量 | Bubbles";
            Width = 340;
            SizeToContent = SizeToContent.Height;
            // The hint string itself is the DataContext, so the binding path "." used in Build
            // displays it as the text.
            DataContext = "在主视口中拖出矩形区域，结果显示在状态栏 | Drag a rectangle on the main viewport; the result shows in the status bar";
            Content = MeasurePanelContent.Build(this, ".");
        }
    }

    internal static class MeasurePanelContent
    {
        /// <summary>
        /// textPath is a binding path resolved against the window's DataContext: "Result" for the
        /// void panel and "." for the bubble panel.
        /// </summary>
        public static UIElement Build(Window window, string textPath)
        {
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
            text.SetBinding(TextBlock.TextProperty, new Binding(textPath));
            var close = new Button { Content = "关闭 | Close", Width = 90, HorizontalAlignment = HorizontalAlignment.Right };
            close.Click += (_, _) => window.Close();
            return new StackPanel { Margin = new Thickness(10), Children = { text, close } };
        }

        /// <summary>
        /// Depth-first search in child order, testing each child before its descendants, so the
        /// first canvas met in that order wins; returns null for a null root or when no canvas is
        /// in the visual tree yet.
        /// </summary>
        public static PolygonRoiCanvas? FindCanvas(DependencyObject? root)
        {
            if (root == null) return null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is PolygonRoiCanvas canvas) return canvas;
                if (FindCanvas(child) is { } found) return found;
            }
            return null;
        }
    }
}
