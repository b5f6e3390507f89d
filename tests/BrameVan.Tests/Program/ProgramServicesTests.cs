/*
 * Tests the program-side services, each resolved from a fresh common container and then driven
 * through a scripted sequence whose results are asserted. The CNC tests show that every edit
 * returns a new program, leaves the input unchanged and renumbers node indexes. The editor test
 * stands in for the machine with DispatchProxy stubs so it can check which axis lands in which
 * field. The matrix, measurement, data-path and result-store tests each write to their own temp
 * directory or database, so no test depends on another's files.
 */
using System.Reflection;
using System.Text.Json;
using BrameVan.Models;
using BrameVan.Services;
using BrameVan.Services.AppState;
using BrameVan.Services.Cnc;
using BrameVan.Services.InspectionResults;
using BrameVan.Services.Matrix;
using BrameVan.Services.Measurement;
using BrameVan.Services.Storage;
using BrameVan.ViewModels.Cnc;
using Prism.Ioc;
using Xunit;

namespace BrameVan.Tests.Program
{
    public class ProgramServicesTests
    {
        /// <summary>
        /// Builds a new container on each call, so every test gets its own temp database. The
        /// container resolves through the interface, and the cast back to T holds because of the
        /// mapping registered just before it.
        /// </summary>
        private static T Resolve<TFrom, T>() where T : TFrom
        {
            // The database path is not needed here and is discarded.
            var container = TestSupport.CommonContainer(out _);
            container.Register<TFrom, T>();
            return (T)container.Resolve<TFrom>()!;
        }

        [Fact]
        public void CncProgram_InsertRemoveMoveUpdate_RenumberNodesAndKeepTheOriginal()
        {
            var service = Resolve<ICncProgramService, CncProgramService>();
            var empty = service.CreateProgram("P1");
            var a = service.CreateNode(CncNodeType.ReferencePoint);
            var b = service.CreateNode(CncNodeType.WaitDelay);
            var c = service.CreateNode(CncNodeType.CompleteProgram);

            // The -1 position inserts at the front, and position i inserts right after node i.
            // Trace: [c], then a at -1 gives [a, c], then b at 0 gives [a, b, c].
            var program = service.InsertNode(service.InsertNode(service.InsertNode(empty, -1, c), -1, a), 0, b);
            // The original program keeps no nodes, which shows that InsertNode builds a new
            // program rather than changing the one passed in.
            Assert.Empty(empty.Nodes);
            Assert.Equal(new[] { a.Id, b.Id, c.Id }, program.Nodes.Select(n => n.Id));
            Assert.Equal(new[] { 0, 1, 2 }, program.Nodes.Select(n => n.Index));
            // A node whose Id is already in the program is refused.
            Assert.Throws<InvalidOperationException>(() => service.InsertNode(program, 0, a));

            // Moving from index 2 to 0 takes c to the front and gives [c, a, b], so b's Index
            // becomes 2.
            var moved = service.MoveNode(program, 2, 0);
            Assert.Equal(new[] { c.Id, a.Id, b.Id }, moved.Nodes.Select(n => n.Id));
            Assert.Equal(2, moved.Nodes.Single(n => n.Id == b.Id).Index);

            // The record is copied with a new delay, and UpdateNode puts it in place at the same
            // index.
            var updated = service.UpdateNode(moved, 2, (WaitDelayNode)moved.Nodes[2] with { DelayMilliseconds = 250 });
            Assert.Equal(250, ((WaitDelayNode)updated.Nodes[2]).DelayMilliseconds);

            // Removing c from [c, a, b] leaves [a, b], and the indexes close up to 0 and 1.
            var removed = service.RemoveNode(updated, 0);
            Assert.Equal(new[] { a.Id, b.Id }, removed.Nodes.Select(n => n.Id));
            Assert.Equal(new[] { 0, 1 }, removed.Nodes.Select(n => n.Index));
            Assert.Throws<ArgumentOutOfRangeException>(() => service.RemoveNode(removed, 5));
        }

        [Fact]
        public void CncProgram_InsertingBeforeASavePositionKeepsItsChildrenRightAfterIt()
        {
            var service = Resolve<ICncProgramService, CncProgramService>();
            var save = service.CreateNode(CncNodeType.SavePosition);
            var module = service.CreateNode(CncNodeType.InspectionModule);
            var marker = service.CreateNode(CncNodeType.InspectionMarker);
            // Built as [save, module, marker]: module goes after index 0 and marker after index 1.
            var program = service.InsertNode(service.InsertNode(service.InsertNode(service.CreateProgram("P"), -1, save), 0, module), 1, marker);

            // A node added at the front shifts the save node and its two children by one, and they
            // stay together in the same order, now at indexes 1 to 3.
            program = service.InsertNode(program, -1, service.CreateNode(CncNodeType.ReferencePoint));
            Assert.Equal(new[] { CncNodeType.ReferencePoint, CncNodeType.SavePosition, CncNodeType.InspectionModule, CncNodeType.InspectionMarker },
                program.Nodes.Select(n => n.NodeType));
            Assert.Equal((1, 2, 3), (program.Nodes[1].Index, program.Nodes[2].Index, program.Nodes[3].Index));

            // Removes the module (index 2), so the marker moves up next to the save node and takes
            // Index 2.
            program = service.RemoveNode(program, 2);
            Assert.Equal(new[] { save.Id, marker.Id }, program.Nodes.Skip(1).Select(n => n.Id));
            Assert.Equal(2, program.Nodes[2].Index);
        }

        /// <summary>Answers reads of the machine state with the values given; every other member does nothing.</summary>
        public class MachineStateReads : DispatchProxy
        {
            /// <summary>
            /// These are public fields so that a test can set them through the proxy object after
            /// DispatchProxy has created it.
            /// </summary>
            public MotionState Motion = MotionState.Default;
            public RaySourceState RaySource = RaySourceState.Default;

            /// <summary>
            /// Property reads arrive as their get_ accessor methods. The detector always reads as
            /// its default, and any other member returns null.
            /// </summary>
            protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod!.Name switch
            {
                "get_MotionState" => Motion,
                "get_RaySourceState" => RaySource,
                "get_DetectorState" => DetectorState.Default,
                _ => null
            };
        }

        [Fact]
        public void CncEditor_SaveNodes_CaptureTheMachinesCurrentAxesGeometryAndBeam()
        {
            var container = TestSupport.CommonContainer(out _);
            container.Register<ICncProgramService, CncProgramService>();
            container.Register<IPipelinePersistenceService, PipelinePersistenceService>();
            container.RegisterInstance<IXpDataPathService>(new XpDataPathService(Path.Combine(TestSupport.TempDir(), "root.txt")));
            // The execution service is a stub too, so it answers with the default motion and ray
            // source states.
            container.RegisterInstance(DispatchProxy.Create<ICncExecutionService, MachineStateReads>());
            // The object DispatchProxy creates is both the interface and a MachineStateReads, so
            // casting through object gives access to its fields.
            var state = DispatchProxy.Create<IAppStateService, MachineStateReads>();
            var reads = (MachineStateReads)(object)state;
            // As AppStateService builds it: X, Y, Z, XRay, imaging angle, FDD, 6 × beam, detector tilt, sample rotation, FOD, magnification, 2 × beam.
            reads.Motion = new MotionState(25, 5, 420, 60, 15, 800, 0, 0, 0, 0, 0, 0, 3, 90, 200, 4, 0, 0);
            reads.RaySource = new RaySourceState(true, 90, 9);
            container.RegisterInstance(state);
            var editor = container.Resolve<CncEditorViewModel>();

            editor.InsertSavePositionCommand.Execute();
            var position = editor.SelectedNode!;
            // The editor maps the axes by meaning, not by position. For example, XRay 60 goes to
            // SourceZ, Z 420 to DetectorZ, the imaging angle 15 to FixtureRotation, the tilt 3 to
            // DetectorSwing and the sample rotation 90 to StageRotation.
            Assert.Equal((25.0, 5.0, 60.0, 420.0, 3.0, 90.0, 15.0, 200.0, 800.0),
                (position.StageX, position.StageY, position.SourceZ, position.DetectorZ, position.DetectorSwing,
                 position.StageRotation, position.FixtureRotation, position.FOD, position.FDD));
            // The node with an image keeps whole state records rather than single fields, so its
            // StageX is 25 and its voltage is 90.
            editor.InsertSaveNodeWithImageCommand.Execute();
            var withImage = (SaveNodeWithImageNode)editor.SelectedNode!.Model;
            Assert.Equal((25.0, 90.0), (withImage.MotionState.StageX, withImage.RaySourceState.Voltage));
        }

        [Fact]
        public async Task CncProgram_SaveThenLoad_KeepsEveryNodeTypeAndItsFields()
        {
            var service = Resolve<ICncProgramService, CncProgramService>();
            var program = service.CreateProgram("Board A");
            // A new program is empty, so the first insert goes at -1 (the front) and each later
            // one goes after the last node. The nodes therefore follow the enum's declaration
            // order, and the casts at fixed indexes below rely on that order.
            foreach (var type in Enum.GetValues<CncNodeType>())
                program = service.InsertNode(program, program.Nodes.Count - 1, service.CreateNode(type));
            var motion = MotionState.Default with { StageX = 1.5, FOD = 120, XPosition = 3 };
            program = service.UpdateNode(program, 0, (ReferencePointNode)program.Nodes[0] with { Voltage = 90, IsRayOn = true, FDD = 800 });
            program = service.UpdateNode(program, 1, (SaveNodeWithImageNode)program.Nodes[1] with
            {
                MotionState = motion, RaySourceState = new RaySourceState(true, 80, 8), DetectorState = DetectorState.Default with { FrameRate = 15, Resolution = "64x48" },
                ImageFileName = "a.png"
            });
            program = service.UpdateNode(program, 4, (InspectionModuleNode)program.Nodes[4] with
            {
                Pipeline = new PipelineModel { Name = "Voids", Nodes = { new PipelineNodeModel { OperatorKey = "Sharpen", Order = 0, Parameters = new Dictionary<string, object> { ["Strength"] = 1.5 } } } }
            });
            // The marker is rebuilt positionally, keeping the existing Id and Index 5.
            program = service.UpdateNode(program, 5, new InspectionMarkerNode(program.Nodes[5].Id, 5, "M", "Circle", 10, 20));

            // The plan subfolder does not exist yet, so the save succeeds only if the service
            // creates it.
            var path = Path.Combine(TestSupport.TempDir(), "plan", "board.xp");
            await service.SaveAsync(program, path);
            var loaded = await service.LoadAsync(path);

            Assert.Equal("Board A", loaded.Name);
            // Compares type, Id, Index and NodeType together, so the nodes must come back in the
            // same order and as the same concrete subclasses.
            Assert.Equal(program.Nodes.Select(n => (n.GetType(), n.Id, n.Index, n.NodeType)), loaded.Nodes.Select(n => (n.GetType(), n.Id, n.Index, n.NodeType)));
            var reference = (ReferencePointNode)loaded.Nodes[0];
            Assert.Equal((90.0, true, 800.0), (reference.Voltage, reference.IsRayOn, reference.FDD));
            var saved = (SaveNodeWithImageNode)loaded.Nodes[1];
            Assert.Equal(motion, saved.MotionState);
            Assert.Equal(new RaySourceState(true, 80, 8), saved.RaySourceState);
            Assert.Equal((15.0, "64x48", "a.png"), (saved.DetectorState.FrameRate, saved.DetectorState.Resolution, saved.ImageFileName));
            var pipeline = ((InspectionModuleNode)loaded.Nodes[4]).Pipeline!;
            Assert.Equal(("Voids", "Sharpen"), (pipeline.Name, pipeline.Nodes[0].OperatorKey));
            // Parameter values are held as object, so after loading they come back as JsonElement
            // instead of double and are read with GetDouble.
            Assert.Equal(1.5, ((JsonElement)pipeline.Nodes[0].Parameters!["Strength"]).GetDouble());
            // Whole records are compared by value here, so every field of the marker node and of
            // node 7 must survive the save and load.
            Assert.Equal(program.Nodes[5], loaded.Nodes[5]);
            Assert.Equal(program.Nodes[7], loaded.Nodes[7]);
        }

        [Fact]
        public async Task Matrix_CreateUpdateToggleAssociate_SaveThenLoad()
        {
            var service = Resolve<IMatrixService, MatrixService>();
            // Two rows, three columns, row spacing 10 and column spacing 12.5. Cell (1, 2)
            // therefore sits at X = 2 × 12.5 = 25 and Y = 1 × 10 = 10.
            var layout = service.CreateLayout(2, 3, 10, 12.5);
            Assert.Equal(6, layout.Cells.Count);
            Assert.Equal((12.5 * 2, 10.0), (service.GetCell(layout, 1, 2).X, service.GetCell(layout, 1, 2).Y));

            // Now three rows by two columns with spacing 5 both ways, still 6 cells. Cell (2, 1)
            // is at Y = 2 × 5 = 10.
            layout = service.UpdateLayout(layout, 3, 2, 5, 5);
            Assert.Equal(6, layout.Cells.Count);
            Assert.Equal(10.0, service.GetCell(layout, 2, 1).Y);

            var toggled = service.ToggleCellEnabled(layout, 2, 1);
            Assert.False(service.GetCell(toggled, 2, 1).IsEnabled);
            // Toggling returned a new layout and left the one passed in enabled.
            Assert.True(service.GetCell(layout, 2, 1).IsEnabled);

            var associated = service.AssociateCncProgram(toggled, new CncProgram(Guid.NewGuid(), "Board A", DateTime.UtcNow, DateTime.UtcNow, Array.Empty<CncNode>()));
            // The program's name, not a file path, is what ends up in CncProgramPath.
            Assert.Equal("Board A", associated.CncProgramPath);

            var path = Path.Combine(TestSupport.TempDir(), "matrix.json");
            await service.SaveAsync(associated, path);
            var loaded = await service.LoadAsync(path);
            Assert.Equal(associated.Id, loaded.Id);
            // Compares cell by cell, so the order and every field of each cell must round-trip.
            Assert.Equal(associated.Cells, loaded.Cells);
            Assert.Equal("Board A", loaded.CncProgramPath);
            // A relative path that climbs to a parent folder is refused with
            // UnauthorizedAccessException.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.LoadAsync("../matrix.json"));
        }

        [Fact]
        public async Task Measurements_SavedOverTheCommonContext_QueriedWithFiltersAndCounted()
        {
            var service = Resolve<IMeasurementDataService, MeasurementDataService>();
            // Called before any save or query, as the service requires here.
            await service.InitializeAsync();
            var day = new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc);
            await service.SaveMeasurementAsync(new MeasurementRecord { RecipeName = "A", StepIndex = 0, Timestamp = day, ResultValue = 1.5, IsPass = true });
            await service.SaveMeasurementAsync(new MeasurementRecord { RecipeName = "A", StepIndex = 1, Timestamp = day.AddHours(1), ResultValue = 2.5, IsPass = false });
            await service.SaveMeasurementAsync(new MeasurementRecord { RecipeName = "B", StepIndex = 0, Timestamp = day.AddDays(1), ResultValue = 3.5, IsPass = true });

            // Null bounds mean no time filter. Recipe A's two records come back in the order they
            // were saved.
            var recipeA = await service.QueryAsync("A", null, null);
            Assert.Equal(new[] { 1.5, 2.5 }, recipeA.Select(r => r.ResultValue));
            // Converts to UTC before comparing, so the check does not depend on the DateTime kind
            // the store hands back.
            Assert.Equal((day, false), (recipeA[0].Timestamp.ToUniversalTime(), recipeA[1].IsPass));
            // The window from 8:00 to 10:00 on the first day catches both A records and excludes
            // B, which is a day later.
            var firstDay = await service.QueryAsync(null, day, day.AddHours(2));
            Assert.Equal(2, firstDay.Count);

            var all = await service.GetStatisticsAsync(null, null, null);
            Assert.Equal((3, 2, 1), (all.TotalCount, all.PassCount, all.FailCount));
            // With 2 passes out of 3, the rate is 0.666…, compared to 6 decimal places.
            Assert.Equal(2.0 / 3, all.PassRate, 6);
            var b = await service.GetStatisticsAsync("B", null, null);
            Assert.Equal((1, 1, 0), (b.TotalCount, b.PassCount, b.FailCount));
        }

        [Fact]
        public void DataPath_SavedRootIsReadBack_AndFoldersFollowIt()
        {
            var settings = Path.Combine(TestSupport.TempDir(), "data-root.txt");
            var service = new XpDataPathService(settings);
            // The settings file does not exist yet, so the default root applies.
            Assert.Equal(service.DefaultRootPath, service.RootPath);

            var root = Path.Combine(TestSupport.TempDir(), "data");
            service.SaveRootPath(root + Path.DirectorySeparatorChar);
            // The saved root is made absolute and keeps its trailing separator, and saving it also
            // creates the folder.
            Assert.Equal(Path.GetFullPath(root + Path.DirectorySeparatorChar), service.RootPath);
            Assert.True(Directory.Exists(root));

            // A second instance reads the root back from the settings file.
            var reread = new XpDataPathService(settings);
            Assert.Equal(service.RootPath, reread.RootPath);
            Assert.Equal(Path.Combine(reread.RootPath, "Plan"), reread.PlanPath);
            Assert.Equal(Path.Combine(reread.RootPath, "Results"), reread.DataPath);
            // A path that is only whitespace is rejected.
            Assert.Throws<ArgumentException>(() => reread.SaveRootPath(" "));
        }

        [Fact]
        public async Task ResultStore_RunWithANodeResultAndAnAsset_LandsOnDisk()
        {
            var paths = new XpDataPathService(Path.Combine(TestSupport.TempDir(), "root.txt"));
            paths.SaveRootPath(TestSupport.TempDir());
            IInspectionResultStore store = new InspectionResultStore(paths);

            var run = new InspectionRunRecord { ProgramName = "Board A", NodeCount = 1, StartedAt = DateTime.UtcNow };
            // RunId starts empty and is assigned by BeginRunAsync. The run's source image is
            // written as source.bmp.
            await store.BeginRunAsync(run, new InspectionAssetWriteRequest { AssetType = InspectionAssetType.RunSourceImage, Content = new byte[] { 1, 2 } });
            Assert.NotEqual(Guid.Empty, run.RunId);
            var node = new InspectionNodeResult { RunId = run.RunId, NodeId = Guid.NewGuid(), NodeIndex = 3, NodeName = "Voids", Status = InspectionNodeStatus.Failed };
            // The node folder name comes from NodeIndex padded to three digits: index 3 gives
            // node_003.
            await store.AppendNodeResultAsync(node, detail: null,
                new PipelineExecutionSnapshot { RunId = run.RunId, PipelineName = "P", PipelineDefinitionJson = "{}" },
                new[] { new InspectionAssetWriteRequest { AssetType = InspectionAssetType.NodeResultImage, Content = new byte[] { 7 } } });
            await store.CompleteRunAsync(run.RunId, overallPass: false);

            // The run folder may sit anywhere under DataPath, so the search is recursive and looks
            // for the RunId in "N" form (32 hex digits without dashes).
            var runFolder = Directory.GetDirectories(paths.DataPath, run.RunId.ToString("N"), SearchOption.AllDirectories).Single();
            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(Path.Combine(runFolder, "source.bmp")));
            Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(Path.Combine(runFolder, "node_003", "NodeResultImage.bmp")));
            // The status is written as a number in indented JSON, and Failed is stored as 2.
            Assert.Contains("\"Status\": 2", File.ReadAllText(Path.Combine(runFolder, "node_003", "result.json")));
            // CompleteRunAsync rewrites run.json with the overall result and a completion time.
            var saved = JsonSerializer.Deserialize<InspectionRunRecord>(File.ReadAllText(Path.Combine(runFolder, "run.json")))!;
            Assert.Equal((false, "Board A"), (saved.OverallPass, saved.ProgramName));
            Assert.NotNull(saved.CompletedAt);
        }
    }
}
