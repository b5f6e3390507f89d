using BrameVan.Hardware.PLC;
using BrameVan.Hardware.PLC.Configs;
using BrameVan.Hardware.PLC.Helpers;
using BrameVan.Hardware.PLC.ViewModels;
using BrameVan.Hardware.Plc.Abstractions;
using BrameVan.Hardware.Plc.Exceptions;
using BrameVan.Hardware.Plc.Services;
using Microsoft.Extensions.Configuration;
using Prism.Ioc;
using Xunit;

namespace BrameVan.Tests.Plc
{
    public class PlcTests
    {
        private static UnityContainerExtension PlcContainer()
        {
            var container = TestSupport.CommonContainer(out _);
            new PLCModule().RegisterTypes(container);
            return container;
        }

        private static PlcConfig ShippedSettings(IContainerProvider container)
        {
            var configuration = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();
            return container.Resolve<ConfigLoader>().LoadFromConfiguration(configuration, "PlcConfig");
        }

        [Fact]
        public async Task PlcService_ConnectsWithShippedSettings_AndWritesThenReadsBack()
        {
            var container = PlcContainer();
            var service = container.Resolve<PlcService>();
            // PlcService must resolve to the same instance each time.
            Assert.Same(service, container.Resolve<PlcService>());

            Assert.True(await service.InitializeAsync(ShippedSettings(container)));
            Assert.True(service.IsConnected);

            // DBW addresses a 16-bit word, so a short round-trips through it.
            Assert.True(await service.WriteValueAsync("DB7.DBW10", (short)-1234));
            Assert.Equal(-1234, await service.ReadValueAsync<short>("DB7.DBW10"));
            service.Dispose();
        }

        [Fact]
        public async Task Monitor_RetriesAReconnectThatFailed_UntilTheLinkIsBack()
        {
            var container = PlcContainer();
            var client = container.Resolve<IPlcClient>();
            // bReConnect turns on reconnecting. Below, the test changes IpAddress on this same
            // object and expects the reconnect attempts to follow it.
            var config = new PlcConfig { IpAddress = "127.0.0.1", Port = 5102, bReConnect = true };
            using var service = new PlcService(client, container.Resolve<BrameVan.Common.Logging.Interfaces.ILoggerService>());
            Assert.True(await service.InitializeAsync(config));

            config.IpAddress = "";  // the PLC cannot be reached for the first reconnect
            client.Disconnect();    // the link drops
            // Waits up to 3 s for the status text to show that a reconnect attempt failed.
            Assert.True(TestSupport.WaitUntil(() => service.StatusText.Contains("Reconnection exception"), 3000), service.StatusText);
            Assert.False(service.IsConnected);
            config.IpAddress = "127.0.0.1";
            // Once the address is valid again, the monitor must keep retrying and reconnect within
            // 10 s.
            Assert.True(TestSupport.WaitUntil(() => client.IsConnected, 10000), service.StatusText);
        }

        [Fact]
        public async Task Client_TypedWritesReadBack_ForEverySupportedType()
        {
            var client = PlcContainer().Resolve<IPlcClient>();
            await client.ConnectAsync(new PlcConfig { IpAddress = "127.0.0.1", Port = 1102 });

            // Writes value, reads the same address back as the same type and requires equality.
            async Task RoundTrip<T>(string address, T value)
            {
                Assert.True(await client.WriteAsync(address, value));
                Assert.Equal(value, await client.ReadAsync<T>(address));
            }
            // M10.3 is a single bit. Its neighbour M10.2 in the same byte must stay false, so a
            // bit write leaves the other bits alone.
            await RoundTrip("M10.3", true);
            Assert.False(await client.ReadAsync<bool>("M10.2"));
            // DBB holds a byte, DBW a 16-bit signed or unsigned word, and DBD a 32-bit int, uint
            // or float. A double and two strings are also stored at the given offsets.
            await RoundTrip("DB2.DBB0", (byte)200);
            await RoundTrip("DB2.DBW2", (short)-300);
            await RoundTrip("DB2.DBW4", (ushort)60000);
            await RoundTrip("DB2.DBD6", -70000);
            await RoundTrip("DB2.DBD10", 4000000000u);
            await RoundTrip("DB2.DBD14", 1.5f);
            await RoundTrip("DB2.DBD18", Math.PI);
            await RoundTrip("DB2.30", "PART-7");
            await RoundTrip("DB2.40", "SERIAL-0123456789");
            // An address that was never written reads as zero.
            Assert.Equal(0, await client.ReadAsync<int>("DB3.DBD0"));
        }

        [Fact]
        public async Task Client_ByteBlockWriteThenRead_UsesBigEndianDbLayout()
        {
            var client = PlcContainer().Resolve<IPlcClient>();
            await client.ConnectAsync(new PlcConfig { IpAddress = "127.0.0.1", Port = 2102 });

            // Three bytes are written at offset 8. Reading 4 bytes from offset 7 gives the
            // untouched byte 7 (0) followed by the three.
            Assert.True(await client.WriteBytesAsync("DB4", 8, new byte[] { 0x12, 0x34, 0x56 }));
            Assert.Equal(new byte[] { 0, 0x12, 0x34, 0x56 }, await client.ReadBytesAsync("DB4", 7, 4));
            // DBW8 reads bytes 0x12 and 0x34 as 0x1234, which shows the DB layout is big-endian.
            Assert.Equal((short)0x1234, await client.ReadAsync<short>("DB4.DBW8"));
        }

        [Fact]
        public async Task UnsupportedTypeAndDisconnectedCalls_FailAsTheCodeSays()
        {
            var container = PlcContainer();
            var client = container.Resolve<IPlcClient>();
            // Reading before any connection must throw PlcException.
            await Assert.ThrowsAsync<PlcException>(() => client.ReadAsync<int>("DB1.DBD0"));

            await client.ConnectAsync(new PlcConfig { IpAddress = "127.0.0.1", Port = 3102 });
            // long is not a supported type, for reads or for writes.
            await Assert.ThrowsAsync<PlcException>(() => client.ReadAsync<long>("DB1.DBD0"));
            await Assert.ThrowsAsync<PlcException>(() => client.WriteAsync("DB1.DBD0", 5L));

            client.Disconnect();
            Assert.False(client.IsConnected);
            await Assert.ThrowsAsync<PlcException>(() => client.ReadBytesAsync("DB1", 0, 2));

            // This service was never initialised. Its write reports false, while its read throws.
            var service = container.Resolve<PlcService>();
            Assert.False(await service.WriteValueAsync("DB1.DBW0", (short)1));
            await Assert.ThrowsAsync<PlcException>(() => service.ReadValueAsync<short>("DB1.DBW0"));
        }

        [Fact]
        public void Settings_BindFromShippedFile_AndInvalidPortIsRefused()
        {
            var container = PlcContainer();
            var config = ShippedSettings(container);
            Assert.Equal("127.0.0.1", config.IpAddress);
            // The shipped file sets port 102 and an S7-1200 PLC type.
            Assert.Equal(102, config.Port);
            Assert.Equal(PlcType.S1200, config.PlcType);

            // Port 70000 is above 65535, and the loader must reject it with PlcException.
            var bad = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["PlcConfig:Port"] = "70000" }).Build();
            Assert.Throws<PlcException>(() => container.Resolve<ConfigLoader>().LoadFromConfiguration(bad, "PlcConfig"));
        }

        [Fact]
        public async Task AddressWindow_ConnectsWritesAndReadsOneAddress()
        {
            var container = PlcContainer();
            // The registered config is the one the address editor view model receives when it is
            // resolved.
            container.RegisterInstance(new PlcConfig { IpAddress = "127.0.0.1", Port = 4102 });
            var vm = container.Resolve<PlcAddrConfigEditorViewModel>();

            await vm.ConnectAsync();
            Assert.True(vm.PlcService.IsConnected);
            vm.Address = "DB5.DBD4";
            // The data type and value are given as text. "2.25" is exactly representable as a
            // float, so it formats back unchanged.
            vm.DataType = "float";
            vm.Value = "2.25";
            await vm.WriteAsync();
            // Clearing Value first means the read has to fill it in again.
            vm.Value = "";
            await vm.ReadAsync();
            Assert.Equal("2.25", vm.Value);
            vm.PlcService.Dispose();
        }
    }
}
