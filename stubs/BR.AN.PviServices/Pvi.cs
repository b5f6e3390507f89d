// Stand-in for B&R PVI Services (BR.AN.PviServices), which no registry here serves. Nothing goes
// over the network: each Cpu connects to a simulated Comet 225 controller, one per IP address and
// port, so every client of the same address sees the same PLC variables. The controller's status
// variables follow its command variables: xrayON/xrayOFF switch PLC_stat.bo_Xray_on, the kV and uA
// set points become the actual values, warmUP starts the warm-up status, and each *_errorquit
// clears its error array. r32 values are held as boxed doubles, flags as bools, status words and
// error codes as uints (an error reads "0" until something sets it).
using System.Collections.Concurrent;

namespace BR.AN.PviServices
{
    public enum DeviceType
    {
        TcpIp
    }

    public class TcpIpSettings
    {
        public string DestinationIpAddress { get; set; } = string.Empty;
        public short DestinationPort { get; set; }
        public byte SourceStation { get; set; }
    }

    public class Connection
    {
        public DeviceType DeviceType { get; set; }
        public TcpIpSettings TcpIp { get; } = new();
    }

    public class Service : IDisposable
    {
        public Service(string name) => Name = name;
        public string Name { get; }
        public void Dispose() { }
    }

    public class Cpu : IDisposable
    {
        public Cpu(Service service, string name)
        {
            Service = service;
            Name = name;
        }

        public Service Service { get; }
        public string Name { get; }
        public Connection Connection { get; } = new();
        public bool IsConnected => Controller != null;
        internal CometController? Controller { get; private set; }

        public void Connect()
        {
            if (string.IsNullOrWhiteSpace(Connection.TcpIp.DestinationIpAddress)) return;
            Controller = CometController.At($"{Connection.TcpIp.DestinationIpAddress}:{Connection.TcpIp.DestinationPort}");
        }

        public void Disconnect() => Controller = null;
        public void Dispose() => Disconnect();
    }

    public class VariableEventArgs : EventArgs
    {
    }

    public delegate void VariableEventHandler(object sender, VariableEventArgs e);

    public class Variable : IDisposable
    {
        private readonly Cpu _cpu;
        private CometController? _controller;

        public Variable(Cpu cpu, string name)
        {
            _cpu = cpu;
            Name = name;
        }

        public string Name { get; }
        public bool Active { get; set; }
        public object? Value { get; set; }
        public event VariableEventHandler? ValueChanged;

        public void Connect()
        {
            _controller = _cpu.Controller ?? throw new InvalidOperationException("CPU is not connected");
            Value = _controller.Attach(this);
        }

        public void Disconnect()
        {
            _controller?.Detach(this);
            _controller = null;
        }

        /// <summary>Sends Value to the controller; the variables it changes raise ValueChanged.</summary>
        public void WriteValue()
        {
            if (_controller == null || !Active) throw new InvalidOperationException($"Variable {Name} is not connected");
            _controller.Write(Name, Value);
        }

        public void Dispose() => Disconnect();

        internal void Update(object value)
        {
            Value = value;
            ValueChanged?.Invoke(this, new VariableEventArgs());
        }
    }

    /// <summary>The simulated Comet 225 controller behind one PVI address.</summary>
    internal class CometController
    {
        private static readonly ConcurrentDictionary<string, CometController> Controllers = new();
        private static readonly Dictionary<string, string> Follows = new()
        {
            ["PC_cmd.r32_TubeVoltage_kV"] = "PLC_stat.r32_TubeVoltage_kV_ist",
            ["PC_cmd.r32_TubeCurrent_uA"] = "PLC_stat.r32_TubeCurrent_uA_ist",
            ["Sys_errorquit"] = "Sys_error[0]",
            ["HSG_errorquit"] = "HSG_error[0]",
            ["Tube_errorquit"] = "Tube_error[0]",
            ["Vac_errorquit"] = "TubeVac_error[0]",
        };

        private readonly Dictionary<string, object> _values = new();
        private readonly List<Variable> _variables = new();

        public static CometController At(string address) => Controllers.GetOrAdd(address, _ => new CometController());

        public object Attach(Variable variable)
        {
            lock (this)
            {
                _variables.Add(variable);
                return Read(variable.Name);
            }
        }

        public void Detach(Variable variable)
        {
            lock (this) _variables.Remove(variable);
        }

        public void Write(string name, object? value)
        {
            var stored = value switch
            {
                float f => (double)f,
                null => Default(name),
                _ => value
            };
            Set(name, stored);
            if (Follows.TryGetValue(name, out var status))
                Set(status, name.EndsWith("errorquit") ? 0u : stored);
            else if (name == "PC_cmd.xrayON" && stored is true)
                Set("PLC_stat.bo_Xray_on", true);
            else if (name == "PC_cmd.xrayOFF" && stored is true)
                Set("PLC_stat.bo_Xray_on", false);
            else if (name == "PC_cmd.warmUP" && stored is true)
                Set("PLC_stat.u32_warmup", 1u);
        }

        private object Read(string name) => _values.TryGetValue(name, out var value) ? value : Default(name);

        private static object Default(string name)
            => name.Contains("r32") || name.Contains("mbar") ? 0.0
             : name.Contains("u32") || name.Contains("error[") || name.Contains("mode") ? 0u
             : false;

        private void Set(string name, object value)
        {
            Variable[] listeners;
            lock (this)
            {
                if (Equals(Read(name), value) && _values.ContainsKey(name)) return;
                _values[name] = value;
                listeners = _variables.Where(v => v.Name == name).ToArray();
            }
            foreach (var listener in listeners) listener.Update(value);
        }
    }
}
