/*
 * Backs the PLC address window. ConnectAsync starts the PLC service with the loaded configuration.
 * ReadAsync and WriteAsync call the service's generic read and write methods, choosing the type
 * argument at run time by reflection from the selected type name. Values travel as text converted
 * with the invariant culture, and every outcome, exceptions included, ends up in Message.
 */
using System.Globalization;
using Prism.Commands;
using Prism.Mvvm;
using BrameVan.Hardware.PLC.Configs;
using BrameVan.Hardware.Plc.Services;

namespace BrameVan.Hardware.PLC.ViewModels
{
    /// <summary>
    /// PLC 地址配置窗口：显示已加载的 PLC 配置，连接，并通过 PlcService 读写单个地址
    /// PLC address window: shows the loaded settings, connects, reads and writes one address through PlcService
    /// </summary>
    public class PlcAddrConfigEditorViewModel : BindableBase
    {
        private readonly PlcService _plcService;
        /// <summary>
        /// Defaults shown when the window opens. DataType must be a key of DataTypes, or the lookup
        /// throws during a read or write and the error lands in Message.
        /// </summary>
        private string _address = "DB1.DBW0";
        private string _dataType = "short";
        private string _value = string.Empty;
        private string _message = string.Empty;

        /// <summary>S7PlcClient 支持的数据类型 | Types the S7 client reads and writes</summary>
        public static IReadOnlyDictionary<string, Type> DataTypes { get; } = new Dictionary<string, Type>
        {
            ["bool"] = typeof(bool), ["byte"] = typeof(byte), ["short"] = typeof(short), ["ushort"] = typeof(ushort),
            ["int"] = typeof(int), ["uint"] = typeof(uint), ["float"] = typeof(float), ["double"] = typeof(double),
            ["string"] = typeof(string)
        };

        public PlcAddrConfigEditorViewModel(PlcService plcService, PlcConfig config)
        {
            _plcService = plcService;
            Config = config;
            ConnectCommand = new DelegateCommand(async () => await ConnectAsync());
            ReadCommand = new DelegateCommand(async () => await ReadAsync());
            WriteCommand = new DelegateCommand(async () => await WriteAsync());
        }

        public PlcConfig Config { get; }
        public PlcService PlcService => _plcService;
        public IEnumerable<string> DataTypeNames => DataTypes.Keys;

        public string Address { get => _address; set => SetProperty(ref _address, value); }
        public string DataType { get => _dataType; set => SetProperty(ref _dataType, value); }
        public string Value { get => _value; set => SetProperty(ref _value, value); }
        public string Message { get => _message; private set => SetProperty(ref _message, value); }

        public DelegateCommand ConnectCommand { get; }
        public DelegateCommand ReadCommand { get; }
        public DelegateCommand WriteCommand { get; }

        public async Task ConnectAsync()
        {
            var connected = await _plcService.InitializeAsync(Config);
            // InitializeAsync only returns a bool, so on failure the service's StatusText gives
            // the reason.
            Message = connected ? $"已连接 {Config.IpAddress}:{Config.Port}" : _plcService.StatusText;
        }

        public async Task ReadAsync()
        {
            try
            {
                // ReadValueAsync is generic, so it is closed over the chosen CLR type and invoked
                // by reflection. The call comes back as an untyped Task.
                var task = (Task)typeof(PlcService).GetMethod(nameof(PlcService.ReadValueAsync))!
                    .MakeGenericMethod(DataTypes[DataType]).Invoke(_plcService, new object[] { Address })!;
                await task;
                // The typed value is read through the task's Result property, which is already
                // complete after the await. It is formatted with the invariant culture, so 1.5f
                // shows as 1.5 whatever the UI culture.
                Value = Convert.ToString(task.GetType().GetProperty("Result")!.GetValue(task), CultureInfo.InvariantCulture) ?? string.Empty;
                Message = $"读取成功 {Address}";
            }
            catch (Exception ex)
            {
                Message = $"读取失败: {ex.Message}";
            }
        }

        public async Task WriteAsync()
        {
            try
            {
                var type = DataTypes[DataType];
                // Text is converted with the invariant culture before writing, so the decimal
                // separator is a period. Text that does not convert throws and lands in the catch.
                var value = Convert.ChangeType(Value, type, CultureInfo.InvariantCulture);
                var task = (Task<bool>)typeof(PlcService).GetMethod(nameof(PlcService.WriteValueAsync))!
                    .MakeGenericMethod(type).Invoke(_plcService, new[] { Address, value })!;
                // A false return shows the service's StatusText instead of a success message.
                Message = await task ? $"写入成功 {Address}" : _plcService.StatusText;
            }
            catch (Exception ex)
            {
                Message = $"写入失败: {ex.Message}";
            }
        }
    }
}
