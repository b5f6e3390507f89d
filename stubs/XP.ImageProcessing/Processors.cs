// Stand-in for the product's image-processing library (XP.ImageProcessing), which is not in this
// repository: the processor base with its parameter descriptors, and the two processors the
// program names, doing the real operation on 8-bit grey images.
using Emgu.CV;
using Emgu.CV.Structure;
using System.Globalization;

namespace XP.ImageProcessing.Core
{
    /// <summary>One parameter of a processor: its name, type, current value and allowed values.</summary>
    public class ProcessorParameter
    {
        public string Name { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public Type ValueType { get; init; } = typeof(double);
        public object Value { get; set; } = 0.0;
        public double? MinValue { get; init; }
        public double? MaxValue { get; init; }
        public IReadOnlyList<string>? Options { get; init; }
    }

    /// <summary>A processor with named, typed parameters that turns a grey image into another.</summary>
    public abstract class ImageProcessorBase
    {
        private readonly List<ProcessorParameter> _parameters = new();

        public abstract string Name { get; }

        protected void DefineParameter(ProcessorParameter parameter) => _parameters.Add(parameter);

        /// <summary>Copies of the descriptors, holding the current values.</summary>
        public IReadOnlyList<ProcessorParameter> GetParameters()
            => _parameters.Select(p => new ProcessorParameter
            {
                Name = p.Name, DisplayName = p.DisplayName, ValueType = p.ValueType, Value = p.Value,
                MinValue = p.MinValue, MaxValue = p.MaxValue, Options = p.Options
            }).ToList();

        public object GetParameter(string name) => Find(name).Value;

        /// <summary>Converts the value to the parameter's type and checks its range or options.</summary>
        public void SetParameter(string name, object value)
        {
            var parameter = Find(name);
            object converted;
            try
            {
                converted = parameter.ValueType.IsEnum
                    ? Enum.Parse(parameter.ValueType, Convert.ToString(value, CultureInfo.InvariantCulture)!, true)
                    : Convert.ChangeType(value, parameter.ValueType, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                throw new ArgumentException($"'{value}' is not a valid {parameter.ValueType.Name} for {name}.", nameof(value), ex);
            }
            if (converted is IConvertible number && parameter.ValueType != typeof(string) && parameter.ValueType != typeof(bool))
            {
                var d = number.ToDouble(CultureInfo.InvariantCulture);
                if (d < parameter.MinValue || d > parameter.MaxValue)
                    throw new ArgumentException($"{name} must lie between {parameter.MinValue} and {parameter.MaxValue}.", nameof(value));
            }
            if (parameter.Options != null && !parameter.Options.Contains(converted.ToString()))
                throw new ArgumentException($"{name} must be one of {string.Join(", ", parameter.Options)}.", nameof(value));
            parameter.Value = converted;
        }

        public abstract Image<Gray, byte> Process(Image<Gray, byte> input);

        private ProcessorParameter Find(string name)
            => _parameters.FirstOrDefault(p => p.Name == name) ?? throw new ArgumentException($"{Name} has no parameter {name}.", nameof(name));

        protected static byte Clamp(double value) => (byte)Math.Clamp(Math.Round(value), 0, 255);
    }
}

namespace XP.ImageProcessing.Processors
{
    using XP.ImageProcessing.Core;

    /// <summary>
    /// Unsharp mask: out = in + Strength · (in − box blur over KernelSize × KernelSize), or with
    /// Method "Laplacian": out = in + Strength · (4·in − the four neighbours).
    /// </summary>
    public class SharpenProcessor : ImageProcessorBase
    {
        public SharpenProcessor()
        {
            DefineParameter(new ProcessorParameter { Name = "Method", DisplayName = "方法", ValueType = typeof(string), Value = "UnsharpMask", Options = new[] { "UnsharpMask", "Laplacian" } });
            DefineParameter(new ProcessorParameter { Name = "Strength", DisplayName = "强度", ValueType = typeof(double), Value = 1.0, MinValue = 0, MaxValue = 10 });
            DefineParameter(new ProcessorParameter { Name = "KernelSize", DisplayName = "核大小", ValueType = typeof(int), Value = 3, MinValue = 3, MaxValue = 31 });
        }

        public override string Name => "Sharpen";

        public override Image<Gray, byte> Process(Image<Gray, byte> input)
        {
            int w = input.Width, h = input.Height, radius = (int)GetParameter("KernelSize") / 2;
            var strength = (double)GetParameter("Strength");
            var laplacian = (string)GetParameter("Method") == "Laplacian";
            var src = input.Data;
            var output = new Image<Gray, byte>(w, h);
            byte At(int y, int x) => src[Math.Clamp(y, 0, h - 1), Math.Clamp(x, 0, w - 1), 0];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    double detail;
                    if (laplacian)
                        detail = 4.0 * src[y, x, 0] - At(y - 1, x) - At(y + 1, x) - At(y, x - 1) - At(y, x + 1);
                    else
                    {
                        double sum = 0;
                        for (int dy = -radius; dy <= radius; dy++)
                            for (int dx = -radius; dx <= radius; dx++)
                                sum += At(y + dy, x + dx);
                        detail = src[y, x, 0] - sum / ((2 * radius + 1) * (2 * radius + 1));
                    }
                    output.Data[y, x, 0] = Clamp(src[y, x, 0] + strength * detail);
                }
            return output;
        }
    }

    /// <summary>Histogram equalisation: each grey level maps to 255 · (its cumulative count − the first) / (pixels − the first).</summary>
    public class HistogramEqualizationProcessor : ImageProcessorBase
    {
        public override string Name => "HistogramEqualization";

        public override Image<Gray, byte> Process(Image<Gray, byte> input)
        {
            int w = input.Width, h = input.Height;
            var histogram = new int[256];
            foreach (var value in input.Bytes) histogram[value]++;
            var cumulative = new int[256];
            for (int i = 0, sum = 0; i < 256; i++) cumulative[i] = sum += histogram[i];
            int first = cumulative.First(c => c > 0), total = w * h;
            var output = new Image<Gray, byte>(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    output.Data[y, x, 0] = total == first ? input.Data[y, x, 0]
                        : Clamp(255.0 * (cumulative[input.Data[y, x, 0]] - first) / (total - first));
            return output;
        }
    }
}
