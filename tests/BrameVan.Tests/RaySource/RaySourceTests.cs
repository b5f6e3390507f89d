/*
 * Tests the ray source service through its module's registrations against a PVI controller reached
 * over TCP, with each test on its own port so no controller state is shared. Effects are checked
 * in two ways: by reading back through the service, and by collecting aggregator events into
 * concurrent queues, because events may be published from background threads. The monitoring test
 * polls because updates come from a timer. The dispose test shuts down from a thread whose
 * synchronization context never runs posted work.
 */
using System.Collections.Concurrent;
using BR.AN.PviServices;
using BrameVan.Hardware.RaySource.Abstractions.Enums;
using BrameVan.Hardware.RaySource.Abstractions.Events;
using BrameVan.Hardware.RaySource.Config;
using BrameVan.Hardware.RaySource.Module;
using BrameVan.Hardware.RaySource.Services;
using Prism.Events;
using Prism.Ioc;
using Xunit;

namespace BrameVan.Tests.RaySource
{
    public class RaySourceTests
    {
        /// <summary>The module's registrations, with the PVI address moved to a port of this test's own.</summary>
        private static (IRaySourceService Service, IEventAggregator Events) Initialized(int pviPort, bool monitoring = false)
        {
            var container = TestSupport.CommonContainer(out _);
            new RaySourceModule().RegisterTypes(container);
            // Starts from the stored settings and overrides only what the test needs: its own
            // port, monitoring on or off, and a short 20 ms poll.
            var config = ConfigLoader.LoadConfig();
            config.PlcPort = pviPort;
            config.EnableAutoStatusMonitoring = monitoring;
            config.StatusPollingInterval = 20;
            // Registered after the module, so this instance replaces the config the module would
            // supply.
            container.RegisterInstance(config);
            var service = container.Resolve<IRaySourceService>();
            // Blocks on the result because this helper is synchronous, and the error message is
            // shown if initialization fails.
            var result = service.InitializeAsync("Comet225").GetAwaiter().GetResult();
            Assert.True(result.Success, result.ErrorMessage);
            return (service, container.Resolve<IEventAggregator>());
        }

        [Fact]
        public async Task BeamOnThenOff_IsSeenInServiceAndPublishedEvents_AndShutdownDisconnects()
        {
            // Registers without Initialized, so that the subscriptions below are in place before
            // initialization and can catch the first connected event.
            var container = TestSupport.CommonContainer(out _);
            new RaySourceModule().RegisterTypes(container);
            var events = container.Resolve<IEventAggregator>();
            var statuses = new ConcurrentQueue<RaySourceStatus>();
            var connected = new ConcurrentQueue<bool>();
            events.GetEvent<RaySourceStatusChangedEvent>().Subscribe(statuses.Enqueue);
            events.GetEvent<VariablesConnectedEvent>().Subscribe(connected.Enqueue);
            var service = container.Resolve<IRaySourceService>();

            // Turning the beam on before initialization fails, and a second initialization is
            // refused.
            Assert.False((await service.TurnOnAsync()).Success);
            Assert.True((await service.InitializeAsync("Comet225")).Success);
            Assert.False((await service.InitializeAsync("Comet225")).Success);

            Assert.True((await service.TurnOnAsync()).Success);
            Assert.True(service.IsXRayOn);
            Assert.True((await service.TurnOffAsync()).Success);
            Assert.False(service.IsXRayOn);
            // Exactly one status event each for beam on and beam off, in that order.
            Assert.Equal(new[] { RaySourceStatus.Opened, RaySourceStatus.Closed }, statuses);

            // Emergency shutdown deinitializes the service, which publishes the disconnected event
            // after the earlier connected one.
            Assert.True((await service.EmergencyShutdownAsync()).Success);
            Assert.False(service.IsInitialized);
            Assert.Equal(new[] { true, false }, connected);
        }

        [Fact]
        public async Task VoltageAndCurrent_InsideLimitsFollowedByActuals_EvenWithBeamOn_OutsideRefused()
        {
            var (service, _) = Initialized(21001);
            await service.TurnOnAsync();

            Assert.True((await service.SetVoltageAsync(120f)).Success);
            Assert.True((await service.SetCurrentAsync(500f)).Success);
            Assert.Equal(120f, (await service.ReadVoltageAsync()).GetFloat());
            Assert.Equal(500f, (await service.ReadCurrentAsync()).GetFloat());

            // A voltage of 300 and a current of 5 lie outside the limits and are refused, and the
            // voltage stays at 120.
            Assert.False((await service.SetVoltageAsync(300f)).Success);
            Assert.False((await service.SetCurrentAsync(5f)).Success);
            Assert.Equal(120f, (await service.ReadVoltageAsync()).GetFloat());
        }

        [Fact]
        public async Task WarmUp_SendsCommand_AndWarmUpStatusFollows()
        {
            var (service, events) = Initialized(21002);
            var statuses = new ConcurrentQueue<RaySourceStatus>();
            events.GetEvent<RaySourceStatusChangedEvent>().Subscribe(statuses.Enqueue);

            // WarmUp is synchronous. It publishes the WarmUp status, and the controller then
            // reports "1" as its warm-up status.
            Assert.True(service.WarmUp().Success);
            Assert.Contains(RaySourceStatus.WarmUp, statuses);
            var status = (SystemStatusData)(await service.ReadSystemStatusAsync()).Data;
            Assert.Equal("1", status.WarmUpStatus);
        }

        [Fact]
        public async Task Errors_AreReportedByCheck_AndClearWritesTheAcknowledge()
        {
            var (service, events) = Initialized(21003);
            var errors = new ConcurrentQueue<string>();
            events.GetEvent<ErrorOccurredEvent>().Subscribe(errors.Enqueue);

            await service.CheckErrorsAsync();
            Assert.Empty(errors);

            // Another PVI client on the same controller raises a tube fault.
            var cpu = new Cpu(new Service("fault"), "X20CP1584");
            // Points the second client at the same port as this test's service.
            cpu.Connection.TcpIp.DestinationIpAddress = "127.0.0.1";
            cpu.Connection.TcpIp.DestinationPort = 21003;
            cpu.Connect();
            var tubeError = new Variable(cpu, "Tube_error[0]") { Active = true };
            tubeError.Connect();
            // The value is unsigned, written to element 0 of the tube error array.
            tubeError.Value = 17u;
            tubeError.WriteValue();

            await service.CheckErrorsAsync();
            // The reported text must carry the tube fault's code 17.
            Assert.Contains(errors, e => e.Contains("射线管:17"));

            Assert.True((await service.ClearErrorsAsync()).Success);
            // Clearing writes 0 to the same variable, which the second client can see.
            Assert.Equal("0", tubeError.Value!.ToString());
            // Empties the queue so the next check proves that no error is still reported.
            errors.Clear();
            await service.CheckErrorsAsync();
            Assert.Empty(errors);
        }

        [Fact]
        public async Task StatusUpdates_ArePublishedWhileMonitoringIsOn()
        {
            var (service, events) = Initialized(21004, monitoring: true);
            var updates = new ConcurrentQueue<SystemStatusData>();
            events.GetEvent<StatusUpdatedEvent>().Subscribe(updates.Enqueue);

            await service.SetVoltageAsync(80f);
            await service.TurnOnAsync();
            // Monitoring publishes from a timer, so the test polls until an update shows the beam
            // on at 80.
            Assert.True(TestSupport.WaitUntil(() => updates.Any(u => u.IsXRayOn && u.ActualVoltage == 80f)));
        }

        /// <summary>The UI thread's context while that thread is blocked: nothing posted to it runs.</summary>
        private sealed class BlockedUiContext : SynchronizationContext
        {
            /// <summary>
            /// Drops every callback, so any continuation posted back to this context never runs.
            /// Dispose therefore has to finish without one.
            /// </summary>
            public override void Post(SendOrPostCallback d, object? state) { }
        }

        [Fact]
        public void Dispose_OnTheBlockedUiThreadAtExit_Returns_WithBeamOffAndVariablesDisconnected()
        {
            var (service, events) = Initialized(21005);
            var connected = new ConcurrentQueue<bool>();
            events.GetEvent<VariablesConnectedEvent>().Subscribe(connected.Enqueue);
            service.TurnOnAsync().GetAwaiter().GetResult();

            // A background thread, so that if Dispose hangs it cannot keep the test process alive.
            var exit = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new BlockedUiContext());
                service.Dispose();
            }) { IsBackground = true };
            exit.Start();

            Assert.True(exit.Join(10000));
            Assert.False(service.IsXRayOn);
            Assert.False(service.IsInitialized);
            // Subscribed after initialization, so only the disconnect from Dispose is seen.
            Assert.Equal(new[] { false }, connected);
        }

        [Fact]
        public void Settings_SavedToAFileOrTheAppSettings_LoadBack()
        {
            var path = Path.Combine(TestSupport.TempDir(), "raysource.config");
            // Saves to an explicit file path and loads back from the same path.
            ConfigLoader.SaveConfig(new RaySourceConfig { MaxVoltage = 160f, PlcIpAddress = "127.0.0.1", PlcPort = 11170 }, path);
            var loaded = ConfigLoader.LoadConfig(path);
            Assert.Equal(160f, loaded.MaxVoltage);
            Assert.Equal(11170, loaded.PlcPort);

            // Saving to the app settings changes what LoadConfig reads when no path is given.
            ConfigLoader.SaveConfigToAppSettings(new RaySourceConfig { GeneralOperationTimeout = 12345 });
            Assert.Equal(12345, ConfigLoader.LoadConfig().GeneralOperationTimeout);
        }
    }
}
