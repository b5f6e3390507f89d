/*
 * Checks the image processing service's processor registry and the saving and loading of
 * pipelines. Service registers ImageProcessingService as a singleton in the common container and
 * resolves it. The second test saves a two-node pipeline to a .xpm file and loads it back. It then
 * passes the loaded parameter values through ProcessorParameterVM and checks their types survive.
 */
using BrameVan.Models;
using BrameVan.Services;
using Prism.Ioc;
using Xunit;

namespace BrameVan.Tests.Program
{
    public class ImageProcessingTests
    {
        private static IImageProcessingService Service()
        {
            var container = TestSupport.CommonContainer(out _);
            container.RegisterSingleton<IImageProcessingService, ImageProcessingService>();
            return container.Resolve<IImageProcessingService>();
        }

        [Fact]
        public void Service_ReportsProcessorsAndTheirParameters_AndRefusesUnknownKeys()
        {
            var service = Service();
            // Processors are listed in this fixed order.
            Assert.Equal(new[] { "Sharpen", "HistogramEqualization" }, service.GetAvailableProcessors());
            Assert.Equal("锐化", service.GetProcessorDisplayName("Sharpen"));
            // An unknown key gives a null display name, but the parameter and processor lookups
            // below throw ArgumentException for it.
            Assert.Null(service.GetProcessorDisplayName("Nope"));

            var parameters = service.GetProcessorParameters("Sharpen").ToDictionary(p => p.Name);
            Assert.Equal(new[] { "Method", "Strength", "KernelSize" }, parameters.Keys);
            // Strength is a double with a default value of 1.0.
            Assert.Equal((typeof(double), 1.0), (parameters["Strength"].ValueType, parameters["Strength"].Value));
            Assert.Empty(service.GetProcessorParameters("HistogramEqualization"));

            Assert.Throws<ArgumentException>(() => service.GetProcessorParameters("Nope"));
            Assert.Throws<ArgumentException>(() => service.GetProcessor("Nope"));
            // A key returns the same processor instance each time it is looked up.
            Assert.Same(service.GetProcessor("Sharpen"), service.GetProcessor("Sharpen"));
            // The processor refuses a KernelSize of 99 with ArgumentException.
            Assert.Throws<ArgumentException>(() => service.GetProcessor("Sharpen").SetParameter("KernelSize", 99));
        }

        [Fact]
        public async Task PipelineModule_SavedAndLoadedBack_WithNodesOrderFlagsAndValues()
        {
            IPipelinePersistenceService persistence = new PipelinePersistenceService();
            var pipeline = new PipelineModel
            {
                Name = "Voids",
                Nodes =
                {
                    new PipelineNodeModel { OperatorKey = "HistogramEqualization", Order = 0, IsEnabled = false },
                    new PipelineNodeModel { OperatorKey = "Sharpen", Order = 1, Parameters = new Dictionary<string, object> { ["Strength"] = 2.5, ["KernelSize"] = 5, ["Method"] = "Laplacian" } }
                }
            };
            var path = Path.Combine(TestSupport.TempDir(), "Tools", "voids.xpm");
            await persistence.SaveAsync(pipeline, path);
            var loaded = await persistence.LoadAsync(path);

            Assert.Equal("Voids", loaded.Name);
            // The first node's disabled flag survives. The Sharpen node never set IsEnabled and
            // comes back true.
            Assert.Equal(new[] { ("HistogramEqualization", 0, false), ("Sharpen", 1, true) }, loaded.Nodes.Select(n => (n.OperatorKey, n.Order, n.IsEnabled)));
            // The loaded objects go through the view model's Value setter. The asserts require
            // Strength to come out equal to the double 2.5 and KernelSize to be exactly an int.
            var values = new BrameVan.ViewModels.ProcessorParameterVM(new XP.ImageProcessing.Core.ProcessorParameter { Name = "Strength" });
            values.Value = loaded.Nodes[1].Parameters!["Strength"];
            Assert.Equal(2.5, values.Value);
            values.Value = loaded.Nodes[1].Parameters!["KernelSize"];
            Assert.Equal(5, Assert.IsType<int>(values.Value));
        }
    }
}
