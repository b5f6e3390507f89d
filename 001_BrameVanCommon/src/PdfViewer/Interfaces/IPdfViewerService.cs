using System.IO;

namespace BrameVan.Common.PdfViewer.Interfaces
{
    /// <summary>
    /// 显示 PDF 文档 | Shows a PDF document
    /// </summary>
    public interface IPdfViewerService
    {
        /// <summary>显示流中的 PDF；服务负责关闭该流 | Shows the PDF in the stream, which the service closes</summary>
        void OpenViewer(Stream stream, string fileName);
    }
}
