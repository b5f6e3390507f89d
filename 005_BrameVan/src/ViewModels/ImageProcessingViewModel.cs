/*
 * Drives an image-processing tool window. It lists processors from the image-processing service,
 * loads the chosen processor's parameters into an editable collection, and runs that processor
 * asynchronously on the current bitmap. Choosing a processor through SelectedProcessorItem or
 * SelectProcessorCommand rebuilds CurrentParameters. Applying copies those parameters into a
 * dictionary and replaces CurrentImage with the service's result, updating progress and status as
 * it goes. OriginalImage keeps the loaded bitmap so reset can restore it, and saving is allowed
 * only while CurrentImage is set.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;
using XP.ImageProcessing.Core;
using BrameVan.Services;

namespace BrameVan.ViewModels;

/// <summary>
/// Image processing tool window ViewModel.
/// </summary>
public class ImageProcessingViewModel : BindableBase
{
    private readonly IImageProcessingService _imageProcessingService;
    private readonly ILoggerService _logger;

    private ProcessorItem? _selectedProcessorItem;
    private BitmapSource? _currentImage;
    private BitmapSource? _originalImage;
    private double _processingProgress;
    private bool _isProcessing;
    private string? _statusMessage;

    public ImageProcessingViewModel(
        IImageProcessingService imageProcessingService,
        ILoggerService logger)
    {
        _imageProcessingService = imageProcessingService;
        // The logger is scoped to this class through ForModule. A null logger, or a null result
        // from ForModule, throws ArgumentNullException.
        _logger = logger?.ForModule<ImageProcessingViewModel>() ?? throw new ArgumentNullException(nameof(logger));

        AvailableProcessors = new ObservableCollection<ProcessorItem>();
        CurrentParameters = new ObservableCollection<ProcessorParameterVM>();

        // Populate available processors with their display names
        foreach (var key in _imageProcessingService.GetAvailableProcessors())
        {
            // Each key is stored together with its display name, so the list can show the name
            // while selection and processing use the key.
            AvailableProcessors.Add(new ProcessorItem(key, _imageProcessingService.GetProcessorDisplayName(key)));
        }

        SelectProcessorCommand = new DelegateCommand<string>(OnSelectProcessor);
        ApplyProcessingCommand = new DelegateCommand(OnApplyProcessing);
        ResetImageCommand = new DelegateCommand(OnResetImage);
        LoadImageCommand = new DelegateCommand(OnLoadImage);
        // This predicate reads CurrentImage. The CurrentImage setter calls RaiseCanExecuteChanged
        // so that the save button's enabled state follows the image.
        SaveResultCommand = new DelegateCommand(OnSaveResult, () => CurrentImage is not null);
    }

    /// <summary>
    /// Available processors list.
    /// </summary>
    public ObservableCollection<ProcessorItem> AvailableProcessors { get; }

    /// <summary>
    /// Current processor parameters.
    /// </summary>
    public ObservableCollection<ProcessorParameterVM> CurrentParameters { get; }

    /// <summary>
    /// Selected processor item (for ComboBox two-way binding).
    /// </summary>
    public ProcessorItem? SelectedProcessorItem
    {
        get => _selectedProcessorItem;
        set
        {
            // OnSelectProcessor runs on every non-null assignment, even when the same item is set
            // again, and each run rebuilds the parameter list. Setting null leaves the previous
            // parameters in place.
            SetProperty(ref _selectedProcessorItem, value);
            if (value is not null)
                OnSelectProcessor(value.Key);
        }
    }

    /// <summary>
    /// Selected processor name (delegates to SelectedProcessorItem for internal use).
    /// </summary>
    public string? SelectedProcessor => _selectedProcessorItem?.Key;

    /// <summary>
    /// Current processed image.
    /// </summary>
    public BitmapSource? CurrentImage
    {
        get => _currentImage;
        set
        {
            SetProperty(ref _currentImage, value);
            // The null-conditional call covers the setter running before the constructor has
            // created the command.
            SaveResultCommand?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Original image (for reset).
    /// </summary>
    public BitmapSource? OriginalImage
    {
        get => _originalImage;
        set => SetProperty(ref _originalImage, value);
    }

    /// <summary>
    /// Processing progress (0.0 ~ 1.0).
    /// </summary>
    public double ProcessingProgress
    {
        get => _processingProgress;
        set => SetProperty(ref _processingProgress, value);
    }

    /// <summary>
    /// Whether processing is in progress.
    /// </summary>
    public bool IsProcessing
    {
        get => _isProcessing;
        set => SetProperty(ref _isProcessing, value);
    }

    /// <summary>
    /// Status message.
    /// </summary>
    public string? StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Select processor command.
    /// </summary>
    public DelegateCommand<string> SelectProcessorCommand { get; }

    /// <summary>
    /// Apply processing command.
    /// </summary>
    public DelegateCommand ApplyProcessingCommand { get; }

    /// <summary>
    /// Reset to original image command.
    /// </summary>
    public DelegateCommand ResetImageCommand { get; }

    /// <summary>
    /// Load image from file command.
    /// </summary>
    public DelegateCommand LoadImageCommand { get; }

    /// <summary>
    /// Save processing result command.
    /// </summary>
    public DelegateCommand SaveResultCommand { get; }

    /// <summary>Select a processor and load its parameters.</summary>
    private void OnSelectProcessor(string processorName)
    {
        // A null or empty key does nothing, so the current parameter list stays as it is.
        if (string.IsNullOrEmpty(processorName)) return;
        try
        {
            // The parameters are fetched before Clear runs. If the service throws
            // ArgumentException, the old list therefore survives and only the status and warning
            // change. Any other exception type propagates to the caller.
            var paramInfos = _imageProcessingService.GetProcessorParameters(processorName);
            CurrentParameters.Clear();
            foreach (var param in paramInfos)
                CurrentParameters.Add(new ProcessorParameterVM(param));
        }
        catch (ArgumentException ex)
        {
            StatusMessage = $"Error loading parameters: {ex.Message}";
            _logger.Warn("Failed to load parameters for processor: {ProcessorName}", processorName);
        }
    }

    /// <summary>Apply the selected processor with current parameters.</summary>
    private async void OnApplyProcessing()
    {
        // Processing needs both a loaded image and a selected processor key; without either, the
        // command returns silently.
        if (CurrentImage is null || string.IsNullOrEmpty(SelectedProcessor))
            return;

        // The finally block clears IsProcessing on success and on every handled error. An
        // exception type not caught below still reaches finally, but it then escapes this async
        // void method.
        IsProcessing = true;
        ProcessingProgress = 0;
        try
        {
            // Collect current parameters
            var parameters = new Dictionary<string, object?>();
            // Parameter values are keyed by name, so if two parameters share a name, the later
            // one's value wins.
            foreach (var param in CurrentParameters)
                parameters[param.Name] = param.Value;

            // Progress<double> captures the synchronization context at construction. Because this
            // runs on the UI thread, reported values update ProcessingProgress on that thread.
            var progress = new Progress<double>(p => ProcessingProgress = p);

            var result = await _imageProcessingService.ProcessImageAsync(
                CurrentImage, SelectedProcessor, parameters, progress);
            // Only CurrentImage is replaced. Repeated applies therefore chain on the previous
            // result, while reset still returns to the loaded file.
            CurrentImage = result;
            StatusMessage = $"Processing complete: {SelectedProcessor}";
            _logger.Info("Image processing completed: {ProcessorName}", SelectedProcessor);
        }
        catch (ArgumentException ex) { StatusMessage = $"Processing error: {ex.Message}"; _logger.Warn("Processing failed for processor: {ProcessorName}", SelectedProcessor); }
        catch (OperationCanceledException) { StatusMessage = "Processing cancelled"; _logger.Info("Image processing cancelled"); }
        catch (ImageProcessingException ex) { StatusMessage = $"Processing failed: {ex.Message}"; _logger.Error(ex, "Image processing exception for processor: {ProcessorName}", SelectedProcessor); }
        finally { IsProcessing = false; }
    }

    /// <summary>Reset to original image.</summary>
    private void OnResetImage()
    {
        // The original is reassigned, not copied. If nothing was loaded, both are null and the
        // save command becomes disabled.
        CurrentImage = OriginalImage;
        StatusMessage = "Image reset to original";
        ProcessingProgress = 0;
    }

    /// <summary>从文件加载图像并设置为当前图像。</summary>
    private void OnLoadImage()
    {
        var dlg = new OpenFileDialog
        {
            Title = "加载图像",
            Filter = "图像文件|*.bmp;*.png;*.jpg;*.jpeg;*.tif;*.tiff|所有文件|*.*"
        };
        // ShowDialog returns a nullable bool, and anything other than true (such as a cancelled
        // dialog) ends the load.
        if (dlg.ShowDialog() != true) return;

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(dlg.FileName);
            // OnLoad decodes the whole file at EndInit, so the file is not held open afterwards
            // and decode errors are raised inside this try block.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            // Freezing makes the bitmap immutable, so it can be read from threads other than the
            // one that created it.
            bitmap.Freeze();

            // The same instance goes into both properties, so a reset restores exactly the loaded
            // bitmap.
            OriginalImage = bitmap;
            CurrentImage = bitmap;
            StatusMessage = $"已加载：{Path.GetFileName(dlg.FileName)}";
            ProcessingProgress = 0;

        }
        catch (Exception ex)
        {
            StatusMessage = $"加载失败：{ex.Message}";
            _logger.Error(ex, "Failed to load image: {Path}", dlg.FileName);
        }
    }

    /// <summary>把当前处理结果保存为文件。</summary>
    private void OnSaveResult()
    {
        if (CurrentImage is null) return;

        var dlg = new SaveFileDialog
        {
            Title = "保存结果",
            Filter = "PNG 图像|*.png|BMP 图像|*.bmp|JPEG 图像|*.jpg",
            DefaultExt = ".png"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            // The lower-cased extension picks the encoder: ".bmp" gives BMP, ".jpg" or ".jpeg"
            // gives JPEG, and anything else gives PNG. For example, "out.TIF" is written as PNG
            // data. The cast gives all switch arms the common type BitmapEncoder.
            var encoder = Path.GetExtension(dlg.FileName).ToLower() switch
            {
                ".bmp" => (BitmapEncoder)new BmpBitmapEncoder(),
                ".jpg" or ".jpeg" => new JpegBitmapEncoder(),
                _ => new PngBitmapEncoder()
            };
            encoder.Frames.Add(BitmapFrame.Create(CurrentImage));
            // File.Create overwrites an existing file. The using declaration closes the stream
            // when the method leaves the try block.
            using var stream = File.Create(dlg.FileName);
            encoder.Save(stream);
            StatusMessage = $"已保存：{Path.GetFileName(dlg.FileName)}";

        }
        catch (Exception ex)
        {
            StatusMessage = $"保存失败：{ex.Message}";
            _logger.Error(ex, "Failed to save image: {Path}", dlg.FileName);
        }
    }

}
