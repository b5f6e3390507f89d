using BrameVan.Models;

namespace BrameVan.Services.Measurement;

/// <summary>
/// 测量数据：建表、保存、查询与统计
/// Measurement data: create the table, save, query and count
/// </summary>
public interface IMeasurementDataService
{
    Task InitializeAsync();
    Task SaveMeasurementAsync(MeasurementRecord record);
    Task<IReadOnlyList<MeasurementRecord>> QueryAsync(string? recipeName, DateTime? from, DateTime? to);
    Task<MeasurementStatistics> GetStatisticsAsync(string? recipeName, DateTime? from, DateTime? to);
}
