namespace BrameVan.Models;

/// <summary>一条测量数据 | One measurement</summary>
public class MeasurementRecord
{
    public long Id { get; set; }
    public string RecipeName { get; set; } = string.Empty;
    public int StepIndex { get; set; }
    public DateTime Timestamp { get; set; }
    public double ResultValue { get; set; }
    public bool IsPass { get; set; }
}

/// <summary>测量统计（PassRate 为 0–1 的比例）| Measurement statistics (PassRate as a fraction)</summary>
public record MeasurementStatistics(int TotalCount, int PassCount, int FailCount, double PassRate);
