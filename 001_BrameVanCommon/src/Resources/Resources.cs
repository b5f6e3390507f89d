using System.Globalization;

namespace BrameVan.Common.Resources
{
    /// <summary>
    /// 界面文字资源：随界面文化为中文，英语文化下为英文
    /// Text resources of the user interface: Chinese, or English under an English UI culture
    /// </summary>
    public static class Resources
    {
        private static bool IsEnglish => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en";

        public static string ChessboardToolTitle => IsEnglish ? "Chessboard calibration" : "棋盘格标定工具";
        public static string CalibrationToolTitle => IsEnglish ? "Camera calibration" : "相机标定工具";
    }
}
