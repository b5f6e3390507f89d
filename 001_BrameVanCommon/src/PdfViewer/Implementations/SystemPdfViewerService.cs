using System.Diagnostics;
using System.IO;
using BrameVan.Common.PdfViewer.Interfaces;

namespace BrameVan.Common.PdfViewer.Implementations
{
    /// <summary>
    /// 以系统默认的 PDF 查看器打开文档（先复制到临时文件）| Opens the PDF with the system's viewer, from a temp copy
    /// </summary>
    public class SystemPdfViewerService : IPdfViewerService
    {
        public void OpenViewer(Stream stream, string fileName)
        {
            var path = Path.Combine(Path.GetTempPath(), "BrameVan", Path.GetFileName(fileName));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (stream)
            using (var file = File.Create(path))
                stream.CopyTo(file);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
