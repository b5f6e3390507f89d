using System;
using System.Runtime.CompilerServices;
using Emgu.CV;
using Emgu.CV.Structure;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrameVan.Services
{
    /// <summary>
    /// 图像格式转换器 / Image Format Converter
    /// 统一处理 WPF BitmapSource 与 Emgu CV 图像格式之间的安全转换
    /// </summary>
    public static class ImageConverter
    {
        /// <summary>
        /// 从 WPF BitmapSource 提取原始像素数据（Gray8 格式）
        /// 智能处理 WPF 的 4 字节行对齐（4-byte row alignment）
        /// </summary>
        /// <param name="bitmapSource">WPF 位图源</param>
        /// <param name="width">输出参数：转换后的图像宽度</param>
        /// <param name="height">输出参数：转换后的图像高度</param>
        /// <returns>去除行对齐填充的连续 Gray8 像素数组</returns>
        public static byte[] ExtractGray8Pixels(BitmapSource bitmapSource, out int width, out int height)
        {
            if (bitmapSource == null)
                throw new ArgumentNullException(nameof(bitmapSource));

            // 强制转为 Gray8 像素格式
            FormatConvertedBitmap convertedBitmap = new FormatConvertedBitmap(
                bitmapSource,
                PixelFormats.Gray8,
                null,
                0);

            width = convertedBitmap.PixelWidth;
            height = convertedBitmap.PixelHeight;

            int actualStride = width; // Gray8 每像素 1 字节
            // With the stride equal to the width, rows are packed with no gaps: a 101 x 3 image
            // gives a 303-byte array.
            byte[] result = new byte[height * actualStride];

            // CopyPixels 会自动处理行对齐，将每行无填充的数据依次拷贝到结果数组
            convertedBitmap.CopyPixels(result, actualStride, 0);

            return result;
        }

        /// <summary>
        /// 将 WPF BitmapSource (自动转为 Gray8 格式) 转换为 Emgu CV 灰度图像
        /// 按 Emgu CV 图像的行步长拷贝像素，安全处理行对齐
        /// </summary>
        /// <param name="bitmapSource">输入的 WPF 位图源</param>
        /// <returns>Emgu CV 灰度图像</returns>
        public static Image<Gray, byte> ToEmguCV(BitmapSource bitmapSource)
        {
            if (bitmapSource == null)
                throw new ArgumentNullException(nameof(bitmapSource));

            // 强制转为 Gray8 像素格式
            var convertedBitmap = new FormatConvertedBitmap(
                bitmapSource,
                PixelFormats.Gray8,
                null,
                0);

            int width = convertedBitmap.PixelWidth;
            int height = convertedBitmap.PixelHeight;

            // 创建 Emgu CV 灰度图像
            var emguImage = new Image<Gray, byte>(width, height);

            // 计算 Emgu CV 图像的实际行步长（可能含有 Emgu 内部对齐填充）
            int emguStride = emguImage.Bytes.Length / height;

            // 准备源数组：CopyPixels 直接拷贝，由 WPF 内部逐行写入正确位置
            byte[] sourcePixels = new byte[height * emguStride];
            // Passing the Emgu stride places each row where Emgu expects it, and padding bytes
            // stay zero. If 101-pixel rows were padded to 104 bytes, the buffer would hold 104 x
            // height bytes. A zero height divides by zero when the stride is computed.
            convertedBitmap.CopyPixels(sourcePixels, emguStride, 0);

            // 将拷贝后的源数组赋给 Emgu CV 图像
            emguImage.Bytes = sourcePixels;

            return emguImage;
        }

        /// <summary>
        /// 从连续的 Gray8 像素数组创建 Emgu CV 灰度图像
        /// 用于处理已经手动去除行对齐填充的像素数据
        /// </summary>
        /// <param name="pixels">连续的 Gray8 像素数组（行距 = width * 1，无对齐填充）</param>
        /// <param name="width">图像宽度</param>
        /// <param name="height">图像高度</param>
        /// <returns>Emgu CV 灰度图像</returns>
        public static Image<Gray, byte> ToEmguCVFromPixels(byte[] pixels, int width, int height)
        {
            var emguImage = new Image<Gray, byte>(width, height);
            // This is the size of the whole buffer, not a row stride. It equals pixels.Length when
            // Emgu adds no row padding; for example, 100 x 50 gives 5000 bytes.
            int targetStride = emguImage.Bytes.Length;

            if (pixels.Length == targetStride)
            {
                // 行距一致，直接赋值
                emguImage.Bytes = pixels;
            }
            else
            {
                // 行距不一致，逐行拷贝
                int srcStride = width;
                byte[] adjusted = new byte[targetStride];
                for (int y = 0; y < height; y++)
                    Buffer.BlockCopy(pixels, y * srcStride, adjusted, y * (targetStride / height), width);
                emguImage.Bytes = adjusted;
            }

            return emguImage;
        }

        /// <summary>
        /// 将 Emgu CV 灰度图像转换为 WPF BitmapSource
        /// 正确处理行对齐，确保 BitmapSource.Create 使用正确的 stride
        /// </summary>
        /// <param name="emguImage">Emgu CV 单通道灰度图像</param>
        /// <returns>WPF 位图源</returns>
        public static BitmapSource ToBitmapSource(Image<Gray, byte> emguImage)
        {
            if (emguImage == null)
                throw new ArgumentNullException(nameof(emguImage));

            int width = emguImage.Width;
            int height = emguImage.Height;
            byte[] data = emguImage.Bytes;

            // 计算实际的行跨度（可能含有对齐填充）
            int stride = data.Length / height;

            // The stride includes any padding, so it is never less than the width. At 96 DPI, one
            // pixel maps to one device-independent unit. A zero height divides by zero when the
            // stride is computed.
            BitmapSource bitmapSource = BitmapSource.Create(
                width,
                height,
                96,
                96,
                PixelFormats.Gray8,
                null,
                data,
                stride);

            return bitmapSource;
        }

        /// <summary>
        /// 将 16 位灰度像素（探测器帧）转换为 WPF Gray16 位图；调用方负责 Freeze
        /// Converts 16-bit grey pixels (a detector frame) into a Gray16 bitmap; callers freeze it
        /// </summary>
        public static BitmapSource ConvertGray16ToBitmapSource(ushort[] data, int width, int height)
        {
            ArgumentNullException.ThrowIfNull(data);
            if (width <= 0 || height <= 0 || data.Length < width * height)
                throw new ArgumentException("像素数小于 宽×高 | Fewer pixels than width × height", nameof(data));
            return BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray16, null, data, width * sizeof(ushort));
        }

        /// <summary>
        /// 探测器 short[] 帧的重载：按位解释为无符号 16 位
        /// Overload for the detector's short[] frames, read bit for bit as unsigned 16-bit
        /// </summary>
        public static BitmapSource ConvertGray16ToBitmapSource(short[] data, int width, int height)
        {
            ArgumentNullException.ThrowIfNull(data);
            var pixels = new ushort[data.Length];
            Buffer.BlockCopy(data, 0, pixels, 0, data.Length * sizeof(short));
            return ConvertGray16ToBitmapSource(pixels, width, height);
        }
    }
}
