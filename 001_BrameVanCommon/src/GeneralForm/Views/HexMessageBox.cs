using System.Windows;

namespace BrameVan.Common.GeneralForm.Views
{
    /// <summary>
    /// 程序统一的消息框（标题为程序名）| The program's message box, titled with the program name
    /// </summary>
    public static class HexMessageBox
    {
        public static MessageBoxResult Show(string message, MessageBoxButton buttons, MessageBoxImage icon)
            => MessageBox.Show(message, "BrameVan", buttons, icon);
    }
}
