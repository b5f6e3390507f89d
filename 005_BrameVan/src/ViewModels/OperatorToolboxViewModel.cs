/*
 * Builds the operator toolbox. It turns each processor key from the image-processing service into
 * a descriptor, taking the display name from the service and the category and icons from
 * ProcessorUiMetadata. It then keeps a flat filtered list and a set of category groups in step
 * with SearchText. Each change to the search text reruns the filter, which rebuilds both
 * collections, orders the groups by a fixed category ranking, and selects the first group.
 * OperatorDescriptor is immutable, and a new OperatorGroupViewModel is created for each group on
 * every filter run.
 */
using System.Collections.ObjectModel;
using Prism.Mvvm;
using BrameVan.Services;

namespace BrameVan.ViewModels;

/// <summary>
/// 单个 Operator 的描述信息
/// </summary>
public class OperatorDescriptor
{
    public string Key { get; }
    public string DisplayName { get; }
    public string IconPath { get; }
    public string Category { get; }
    public string CategoryIcon { get; }

    /// <summary>
    /// When the caller omits them, the icon path is empty and the category and icon get
    /// general-purpose defaults.
    /// </summary>
    public OperatorDescriptor(string key, string displayName, string iconPath = "", string category = "通用", string categoryIcon = "⚙")
    {
        Key = key;
        DisplayName = displayName;
        IconPath = iconPath;
        Category = category;
        CategoryIcon = categoryIcon;
    }
}

/// <summary>
/// 单个分类组的 ViewModel
/// </summary>
public class OperatorGroupViewModel
{
    public string CategoryName { get; set; } = string.Empty;
    public string CategoryIcon { get; set; } = string.Empty;
    public ObservableCollection<OperatorDescriptor> Operators { get; set; } = new();
}

/// <summary>
/// 算子工具箱 ViewModel，管理算子列表、搜索过滤和分组数据
/// </summary>
public class OperatorToolboxViewModel : BindableBase
{
    private readonly IImageProcessingService _imageProcessingService;
    private OperatorGroupViewModel? _selectedGroup;
    private string _searchText = string.Empty;

    public OperatorToolboxViewModel(IImageProcessingService imageProcessingService)
    {
        _imageProcessingService = imageProcessingService ?? throw new ArgumentNullException(nameof(imageProcessingService));

        AvailableOperators = new ObservableCollection<OperatorDescriptor>();
        FilteredOperators = new ObservableCollection<OperatorDescriptor>();
        FilteredGroups = new ObservableCollection<OperatorGroupViewModel>();

        // The operator list is loaded and filtered once, during construction.
        LoadOperators();
    }

    /// <summary>所有可用算子</summary>
    public ObservableCollection<OperatorDescriptor> AvailableOperators { get; }

    /// <summary>过滤后的算子列表</summary>
    public ObservableCollection<OperatorDescriptor> FilteredOperators { get; }

    /// <summary>过滤后的分组列表</summary>
    public ObservableCollection<OperatorGroupViewModel> FilteredGroups { get; }

    /// <summary>当前选中的分组</summary>
    public OperatorGroupViewModel? SelectedGroup
    {
        get => _selectedGroup;
        set => SetProperty(ref _selectedGroup, value);
    }

    /// <summary>搜索文本，变更时自动触发过滤</summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            // SetProperty returns false when the new text equals the old one, so assigning the
            // same text does not rebuild the groups or reset the selection.
            if (SetProperty(ref _searchText, value))
            {
                ApplyFilter();
            }
        }
    }

    /// <summary>
    /// 加载所有算子，从 ImageProcessingService 读取处理器列表并填充 AvailableOperators
    /// </summary>
    private void LoadOperators()
    {
        AvailableOperators.Clear();

        var processors = _imageProcessingService.GetAvailableProcessors();
        foreach (var key in processors)
        {
            var displayName = _imageProcessingService.GetProcessorDisplayName(key);
            // 从元数据管理器获取分类和图标
            var (category, categoryIcon, metaIconPath) = ProcessorUiMetadata.Get(key);
            // IconPath 使用元数据中的图片路径
            AvailableOperators.Add(new OperatorDescriptor(key, displayName ?? key, metaIconPath, category, categoryIcon));
        }

        ApplyFilter();
    }

    /// <summary>
    /// 根据 SearchText 过滤 AvailableOperators，更新 FilteredOperators 和 FilteredGroups
    /// </summary>
    private void ApplyFilter()
    {
        FilteredOperators.Clear();
        FilteredGroups.Clear();

        // 切换筛选时先清空当前选中的分类
        SelectedGroup = null;

        // Empty or whitespace-only text keeps every operator. Otherwise an operator matches on a
        // case-insensitive substring of its display name or its category; for example, "增强"
        // matches every operator in the "图像增强" category. The query is lazy and is enumerated twice
        // below, which works because AvailableOperators does not change during the filter.
        var filtered = string.IsNullOrWhiteSpace(SearchText)
            ? AvailableOperators
            : AvailableOperators.Where(o =>
                o.DisplayName.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                o.Category.Contains(SearchText, StringComparison.OrdinalIgnoreCase));

        foreach (var op in filtered)
        {
            FilteredOperators.Add(op);
        }

        // 按分类分组
        var groups = filtered
            .GroupBy(o => o.Category)
            .OrderBy(g => GetCategoryOrder(g.Key));

        // GroupBy keeps operators in their original order within each group, and OrderBy is
        // stable. Categories missing from GetCategoryOrder all rank 99, so they appear last and in
        // the order they were first seen.
        foreach (var group in groups)
        {
            // A group takes its icon from its first operator, so differing icons within one
            // category are ignored.
            FilteredGroups.Add(new OperatorGroupViewModel
            {
                CategoryName = group.Key,
                CategoryIcon = group.First().CategoryIcon,
                Operators = new ObservableCollection<OperatorDescriptor>(group)
            });
        }

        // 默认选中第一个分类
        SelectedGroup = FilteredGroups.FirstOrDefault();
    }

    /// <summary>获取分类的排序顺序</summary>
    private static int GetCategoryOrder(string category) => category switch
    {
        "滤波与平滑" => 0,
        "图像增强" => 1,
        "图像变换" => 2,
        "数学运算" => 3,
        "形态学处理" => 4,
        "边缘检测" => 5,
        "定位识别" => 6,
        "检测分析" => 7,
        _ => 99
    };
}
