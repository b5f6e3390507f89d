// Stand-in for the product's report engine (XP.ReportEngine), which is not in this repository: the
// report window's view model and window in their plainest form.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace XP.ReportEngine.ViewModels
{
    public class ReportDemoViewModel
    {
        public string Title => "报告 | Report";
        public string Description => "报告引擎不在本仓库中；此窗口为其替身。| The report engine is not in this repository; this window stands in for it.";
    }
}

namespace XP.ReportEngine.Views
{
    public class ReportDemoWindow : Window
    {
        public ReportDemoWindow(XP.ReportEngine.ViewModels.ReportDemoViewModel viewModel)
        {
            DataContext = viewModel;
            Width = 480;
            SizeToContent = SizeToContent.Height;
            SetBinding(TitleProperty, new Binding(nameof(viewModel.Title)));
            var text = new TextBlock { Margin = new Thickness(16), TextWrapping = TextWrapping.Wrap };
            text.SetBinding(TextBlock.TextProperty, new Binding(nameof(viewModel.Description)));
            Content = text;
        }
    }
}
