// Stand-in for Emgu.CV's Image<TColor, TDepth> and the Gray colour type (Emgu.CV is not served
// here). It holds single-channel pixels as Data[row, column, channel]; Bytes is a row-major copy of
// them without row padding, and assigning Bytes replaces the pixels.
using System.Runtime.InteropServices;

namespace Emgu.CV.Structure
{
    /// <summary>Single-channel grey colour.</summary>
    public struct Gray
    {
        public Gray(double intensity) => Intensity = intensity;
        public double Intensity { get; set; }
    }
}

namespace Emgu.CV
{
    public class Image<TColor, TDepth> : IDisposable
        where TColor : struct
        where TDepth : unmanaged
    {
        public Image(int width, int height)
        {
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(width <= 0 ? nameof(width) : nameof(height));
            Data = new TDepth[height, width, 1];
        }

        public TDepth[,,] Data { get; private set; }
        public int Width => Data.GetLength(1);
        public int Height => Data.GetLength(0);

        public byte[] Bytes
        {
            get => MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref Data[0, 0, 0], Data.Length)).ToArray();
            set
            {
                var target = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref Data[0, 0, 0], Data.Length));
                if (value.Length != target.Length) throw new ArgumentException("Byte count does not match the image size.", nameof(value));
                value.CopyTo(target);
            }
        }

        public void Dispose()
        {
        }
    }
}
