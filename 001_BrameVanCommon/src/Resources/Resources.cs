namespace BrameVan.Common.Resources
{
    /// <summary>
    /// 界面文字资源 | Text resources of the user interface
    /// </summary>
    public static class Resources
    {
        public static string ChessboardToolTitle => "棋盘格标定工具 | Chessboard calibration";
        public static string CalibrationToolTitle => "相机标定工具 | Camera calibration";
    }
}
