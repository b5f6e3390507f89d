using System.Text.Json;
using Prism.Mvvm;
using XP.ImageProcessing.Core;

namespace BrameVan.ViewModels;

/// <summary>处理器下拉项 | An item of the processor list</summary>
public record ProcessorItem(string Key, string? DisplayName);

/// <summary>
/// 一个处理器参数的可编辑值 | The editable value of one processor parameter
/// </summary>
public class ProcessorParameterVM : BindableBase
{
    private object? _value;

    public ProcessorParameterVM(ProcessorParameter parameter)
    {
        Name = parameter.Name;
        DisplayName = string.IsNullOrEmpty(parameter.DisplayName) ? parameter.Name : parameter.DisplayName;
        ValueType = parameter.ValueType;
        Options = parameter.Options;
        _value = parameter.Value;
    }

    public string Name { get; }
    public string DisplayName { get; }
    public Type ValueType { get; }
    public IReadOnlyList<string>? Options { get; }

    public object? Value
    {
        get => _value;
        set => SetProperty(ref _value, value is JsonElement element ? FromJson(element) : value);
    }

    /// <summary>保存后读回的 JSON 值转为普通值 | A JSON value read back from a file, as a plain value</summary>
    private static object? FromJson(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Number => element.TryGetInt32(out var i) ? (object)i : element.GetDouble(),
        JsonValueKind.True or JsonValueKind.False => element.GetBoolean(),
        JsonValueKind.String => element.GetString(),
        _ => element.ToString()
    };
}

/// <summary>
/// 算子工具箱的分类、分类图标和算子图标 | The toolbox category, category icon and operator icon of each processor
/// </summary>
public static class ProcessorUiMetadata
{
    public static (string Category, string CategoryIcon, string IconPath) Get(string processorKey) => processorKey switch
    {
        "Sharpen" or "HistogramEqualization" => ("图像增强", "✨", string.Empty),
        _ => ("通用", "⚙", string.Empty)
    };
}
