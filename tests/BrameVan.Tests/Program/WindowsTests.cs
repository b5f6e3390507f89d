/*
 * Drives UI-facing pieces without windows: the matrix editor's commands, which save and load a
 * file in the working directory; the language switcher, which changes the process UI culture; and
 * the log sink's bounded buffer. The save and load commands finish in the background, so the
 * matrix test polls for their effects.
 */
using System.Globalization;
using BrameVan.Common.Localization.ViewModels;
using BrameVan.Common.Logging;
using BrameVan.Services.Cnc;
using BrameVan.Services.Matrix;
using BrameVan.ViewModels.Cnc;
using Prism.Ioc;
using Serilog;
using Xunit;

namespace BrameVan.Tests.Program
{
    public class WindowsTests
    {
        [Fact]
        public void MatrixEditor_SaveThenLoad_ReturnsTheSavedLayout_AndKeepsTheSelectionMarked()
        {
            var container = TestSupport.CommonContainer(out _);
            container.Register<IMatrixService, MatrixService>();
            container.Register<ICncProgramService, CncProgramService>();
            var editor = container.Resolve<MatrixEditorViewModel>();

            editor.Rows = 2;
            editor.Columns = 3;
            editor.ColumnSpacing = 5;
            editor.UpdateLayoutCommand.Execute();
            // Selecting and then toggling the same cell must leave it both selected and disabled,
            // and SelectedCell must be the very instance in Cells.
            editor.SelectCellCommand.Execute(editor.Cells[4]);
            editor.ToggleCellCommand.Execute(editor.Cells[4]);
            Assert.True(editor.SelectedCell.IsSelected);
            Assert.Same(editor.SelectedCell, editor.Cells[4]);

            // Removes any older copy so the wait below only sees this save's file.
            File.Delete("matrix_layout.json");
            editor.SaveLayoutCommand.Execute();
            Assert.True(TestSupport.WaitUntil(() => File.Exists("matrix_layout.json") && new FileInfo("matrix_layout.json").Length > 0));
            // A non-zero length can show up before the write has finished, so a short pause
            // follows before reading.
            Thread.Sleep(50);

            // A second resolve gives a new editor, so the values checked below come only from the
            // file.
            var reopened = container.Resolve<MatrixEditorViewModel>();
            reopened.LoadLayoutCommand.Execute();
            Assert.True(TestSupport.WaitUntil(() => reopened.Cells.Count == 6));
            Assert.Equal((2, 3, 5.0), (reopened.Rows, reopened.Columns, reopened.ColumnSpacing));
            Assert.False(reopened.Cells[4].IsEnabled);
            Assert.True(reopened.Cells[3].IsEnabled);
        }

        [Fact]
        public void LanguageSwitcher_Apply_SwitchesTheResourceTexts()
        {
            // Applying a language changes the process-wide cultures, so both are saved here and
            // restored in the finally block.
            var (ui, defaultUi) = (CultureInfo.CurrentUICulture, CultureInfo.DefaultThreadCurrentUICulture);
            try
            {
                var switcher = new LanguageSwitcherViewModel();
                switcher.SelectedLanguage = switcher.Languages.Single(c => c.Name == "en-US");
                switcher.ApplyCommand.Execute();
                // The generated resource lookup follows the current UI culture, so the text shows
                // which language was applied.
                Assert.Equal("Chessboard calibration", BrameVan.Common.Resources.Resources.ChessboardToolTitle);

                switcher.SelectedLanguage = switcher.Languages.Single(c => c.Name == "zh-CN");
                switcher.ApplyCommand.Execute();
                Assert.Equal("相机标定工具", BrameVan.Common.Resources.Resources.CalibrationToolTitle);
            }
            finally
            {
                (CultureInfo.CurrentUICulture, CultureInfo.DefaultThreadCurrentUICulture) = (ui, defaultUi);
            }
        }

        [Fact]
        public void RealTimeLogSink_KeepsTheNewestEvents_AndHandsEachOneOn()
        {
            // Keeps at most 3 events.
            var sink = new RealTimeLogSink(3);
            var written = new List<string>();
            sink.LineWritten += written.Add;
            using var logger = new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();
            for (int i = 1; i <= 5; i++) logger.Information("event {Number}", i);

            // The LineWritten event fires for all 5 events, even though only 3 are kept.
            Assert.Equal(5, written.Count);
            var latest = sink.GetLatest(10);
            Assert.Equal(3, latest.Count);
            // Of the 5 events, the newest 3 are kept, oldest first, so asking for 10 gives events
            // 3, 4 and 5.
            Assert.EndsWith("event 3", latest[0]);
            Assert.EndsWith("event 5", latest[2]);
            Assert.EndsWith("event 5", Assert.Single(sink.GetLatest(1)));
        }
    }
}
