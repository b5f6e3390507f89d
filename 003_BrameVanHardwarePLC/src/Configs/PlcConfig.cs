/*
 * Holds the PLC connection and data-area settings with their defaults; ConfigLoader binds it from
 * configuration and validates it.
 */
namespace BrameVan.Hardware.PLC.Configs
{
    public class PlcConfig
    {
        public string IpAddress { get; set; } = "127.0.0.1";
        public int Port { get; set; }= 502;
        public short Rack { get; set; }=0;
        public short Slot { get; set; } = 1;
        public PlcType PlcType { get; set; } = PlcType.S1200;
        public string ReadDbBlock { get; set; } = "DB1";
        public string WriteDbBlock { get; set; } = "DB1";
        public int ReadStartAddress { get; set; } = 0;
        public int ReadLength { get; set; } = 100;
        public int ConnectTimeoutMs { get; set; } = 3000;
        public int ReadTimeoutMs { get; set; } = 3000;
        public int WriteTimeoutMs { get; set; } = 3000;
        /// <summary>
        /// When true, PlcService's monitor retries the connection on each check that finds the
        /// client disconnected.
        /// </summary>
        public bool bReConnect { get; set; } = false;
    }
}
