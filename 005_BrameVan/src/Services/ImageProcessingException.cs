using System;

namespace BrameVan.Services
{
    /// <summary>
    /// 图像处理异常 / Image processing exception
    /// </summary>
    public class ImageProcessingException : Exception
    {
        /// <summary>
        /// 构造函数 / Constructor
        /// </summary>
        public ImageProcessingException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// 构造函数（带内部异常）/ Constructor with inner exception
        /// </summary>
        public ImageProcessingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
