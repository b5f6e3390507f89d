/*
 * Turns mouse and keyboard input on a list of pipeline nodes into commands on a host view model. A
 * left press selects a node, and moving past the system drag distance drags it within the list to
 * reorder it. A string key dropped from elsewhere adds an operator, a double-click toggles a
 * node's enabled state, and Delete removes the selected node. Drag state lives in fields set on
 * press, used on move, and cleared on release, on drop, or after the drag returns. OnLoaded wires
 * every handler and resolves a view model when none is set.
 */
using Prism.Ioc;
using Serilog;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BrameVan.Services;
using BrameVan.Models;
using BrameVan.ViewModels;

namespace BrameVan.Views
{
    /// <summary>
    /// 流水线编辑器视图
    /// 支持拖拽和双击交互
    /// </summary>
    public partial class PipelineEditorView : UserControl
    {
        /// <summary>
        /// Marks drags started inside this list, apart from the "PipelineOperatorKey" format that
        /// carries a new operator from outside.
        /// </summary>
        private const string PipelineNodeDragFormat = "PipelineNodeDrag";
        /// <summary>
        /// Null when no container or logger is available, so every log call uses the
        /// null-conditional operator.
        /// </summary>
        private readonly ILoggerService? _logger;

        // 拖拽状态
        private Point _dragStartPoint;
        /// <summary>
        /// True while a node drag is running; further moves then start no second drag.
        /// </summary>
        private bool _isInternalDragging;
        /// <summary>
        /// Stays set after a drag so the mouse-up that ends it is not handled as a click that
        /// selects a node.
        /// </summary>
        private bool _suppressClickToggle;
        /// <summary>
        /// Node under the cursor at the last left press, or null when the press missed every node,
        /// which blocks dragging.
        /// </summary>
        private PipelineNodeViewModel? _draggedNode;

        public PipelineEditorView()
        {
            InitializeComponent();
            var loggerService = ContainerLocator.Current?.Resolve<ILoggerService>();
            // Falls back to the unscoped logger when ForModule returns null.
            _logger = loggerService?.ForModule<PipelineEditorView>() ?? loggerService;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A host view model assigned from outside is kept. If resolving fails, the error is
            // logged and the DataContext is left as it was, so the command handlers find no host
            // and return.
            if (DataContext is not IPipelineEditorHostViewModel)
            {
                try
                {
                    DataContext = ContainerLocator.Current.Resolve<PipelineEditorViewModel>();
                }
                catch (Exception ex)
                {
                    _logger?.Error(ex, "PipelineEditorViewModel 解析失败");
                }
            }

            PipelineListBox.AllowDrop = true;
            PipelineListBox.Focusable = true;
            // Loaded can fire more than once, for example when the control is added to the visual
            // tree again. Detaching before attaching keeps each handler subscribed once.
            PipelineListBox.Drop -= OnListBoxDrop;
            PipelineListBox.Drop += OnListBoxDrop;
            PipelineListBox.DragOver -= OnDragOver;
            PipelineListBox.DragOver += OnDragOver;
            PipelineListBox.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
            PipelineListBox.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            PipelineListBox.PreviewMouseMove -= OnPreviewMouseMove;
            PipelineListBox.PreviewMouseMove += OnPreviewMouseMove;
            PipelineListBox.PreviewMouseLeftButtonUp -= OnPreviewMouseLeftButtonUp;
            PipelineListBox.PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
            PipelineListBox.PreviewMouseRightButtonDown -= OnPreviewMouseRightButtonDown;
            PipelineListBox.PreviewMouseRightButtonDown += OnPreviewMouseRightButtonDown;
            PipelineListBox.MouseDoubleClick -= OnMouseDoubleClick;
            PipelineListBox.MouseDoubleClick += OnMouseDoubleClick;
            PipelineListBox.PreviewKeyDown -= OnPreviewKeyDown;
            PipelineListBox.PreviewKeyDown += OnPreviewKeyDown;
        }

        private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Stored in list coordinates so that later moves can measure their distance from it.
            _dragStartPoint = e.GetPosition(PipelineListBox);
            _isInternalDragging = false;
            _draggedNode = FindNodeFromOriginalSource(e.OriginalSource);
            if (_draggedNode != null)
            {
                // Selecting on press means a node is already selected when a drag starts from it.
                PipelineListBox.SelectedItem = _draggedNode;
                PipelineListBox.Focus();
            }
        }

        private void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _draggedNode == null) return;
            // Moves over a button, text box or scroll bar inside an item belong to that control,
            // so selecting text does not start a node drag.
            if (IsInteractiveChild(e.OriginalSource)) return;

            Point currentPoint = e.GetPosition(PipelineListBox);
            Vector delta = currentPoint - _dragStartPoint;

            if (_isInternalDragging) return;

            // Either axis alone is enough: with minimums of 4, a move of (5, 0) starts the drag.
            if (Math.Abs(delta.X) >= SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(delta.Y) >= SystemParameters.MinimumVerticalDragDistance)
            {
                _isInternalDragging = true;
                _suppressClickToggle = true;
                var data = new DataObject(PipelineNodeDragFormat, _draggedNode);
                // DoDragDrop blocks until the drop ends or is cancelled. The cleanup is posted at
                // Background priority so that it runs after the pending mouse-up has seen
                // _suppressClickToggle still set.
                DragDrop.DoDragDrop(PipelineListBox, data, DragDropEffects.Move);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _suppressClickToggle = false;
                    ResetDragState();
                }), DispatcherPriority.Background);
            }
        }

        private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var node = FindNodeFromOriginalSource(e.OriginalSource);
            if (_isInternalDragging)
            {
                ResetDragState();
                return;
            }

            // Catches a release that arrives after the drag state was reset but before the posted
            // cleanup has cleared the flag.
            if (_suppressClickToggle)
            {
                _suppressClickToggle = false;
                ResetDragState();
                return;
            }

            // A plain click on a node's body selects it. Marking it handled stops the list's own
            // mouse-up handling.
            if (node != null && !IsInteractiveChild(e.OriginalSource))
            {
                PipelineListBox.SelectedItem = node;
                PipelineListBox.Focus();
                e.Handled = true;
            }
            ResetDragState();
        }

        private void OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var node = FindNodeFromOriginalSource(e.OriginalSource);
            // Selects the node under the cursor before any further right-click handling, unless
            // the press landed on a control inside the item.
            if (node != null && !IsInteractiveChild(e.OriginalSource))
            {
                PipelineListBox.SelectedItem = node;
                PipelineListBox.Focus();
            }
        }

        private void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var hostVm = DataContext as IPipelineEditorHostViewModel;
            var node = FindNodeFromOriginalSource(e.OriginalSource);
            // Double-clicks on buttons, text boxes or scroll bars inside a node are left to those
            // controls.
            if (hostVm == null || node == null || IsInteractiveChild(e.OriginalSource)) return;
            hostVm.ToggleOperatorEnabledCommand.Execute(node);
            e.Handled = true;
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Delete removes the selected node, unless focus is in a text box inside the list,
            // where the key edits the text.
            if (e.Key != Key.Delete || e.OriginalSource is TextBoxBase) return;
            var hostVm = DataContext as IPipelineEditorHostViewModel;
            if (hostVm?.SelectedNode == null) return;
            hostVm.RemoveOperatorCommand.Execute(hostVm.SelectedNode);
            e.Handled = true;
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("PipelineOperatorKey"))
                e.Effects = DragDropEffects.Copy;
            else if (e.Data.GetDataPresent(PipelineNodeDragFormat))
                e.Effects = DragDropEffects.Move;
            else
                e.Effects = DragDropEffects.None;

            e.Handled = true;
        }

        private void OnListBoxDrop(object sender, DragEventArgs e)
        {
            // With no host the drop does nothing, but the drag state is still cleared.
            if (DataContext is not IPipelineEditorHostViewModel viewModel)
            {
                ResetDragState();
                return;
            }

            if (e.Data.GetDataPresent("PipelineOperatorKey"))
            {
                OnOperatorDropped(viewModel, e);
            }
            else if (e.Data.GetDataPresent(PipelineNodeDragFormat))
            {
                OnInternalNodeDropped(viewModel, e);
            }

            ResetDragState();
            e.Handled = true;
        }

        private void OnOperatorDropped(IPipelineEditorHostViewModel vm, DragEventArgs e)
        {
            // A key that is missing, not a string, or blank is logged and ignored.
            if (e.Data.GetData("PipelineOperatorKey") is not string operatorKey || string.IsNullOrWhiteSpace(operatorKey))
            {
                _logger?.Warn("Drop 触发，但 OperatorKey 为空");
                return;
            }

            vm.AddOperatorCommand.Execute(operatorKey);
        }

        private void OnInternalNodeDropped(IPipelineEditorHostViewModel vm, DragEventArgs e)
        {
            var item = e.Data.GetData(PipelineNodeDragFormat) as PipelineNodeViewModel;
            // A node that is no longer in the collection is ignored.
            if (item == null || !vm.PipelineNodes.Contains(item)) return;

            var oldIndex = vm.PipelineNodes.IndexOf(item);
            var hoverIndex = GetDropInsertionIndex(e.GetPosition(PipelineListBox), vm.PipelineNodes.Count);
            // hoverIndex counts slots before the dragged node is taken out, and removing it shifts
            // later nodes up by one. With 5 nodes, dragging index 1 onto the lower half of index 3
            // gives hoverIndex 4 and newIndex 3.
            var newIndex = hoverIndex > oldIndex ? hoverIndex - 1 : hoverIndex;
            // Dropping below every item gives hoverIndex 5 for 5 nodes; newIndex is then 4, kept
            // within 0..Count-1.
            newIndex = Math.Max(0, Math.Min(newIndex, vm.PipelineNodes.Count - 1));

            if (oldIndex == newIndex)
            {
                return;
            }

            vm.ReorderOperatorCommand.Execute(new PipelineReorderArgs
            {
                OldIndex = oldIndex,
                NewIndex = newIndex
            });
        }

        private int GetDropInsertionIndex(Point position, int itemCount)
        {
            var listBoxItem = GetItemAtPosition(position);
            if (listBoxItem == null)
            {
                // A position over no item, such as empty space below the last one, appends at the
                // end.
                return itemCount;
            }

            var index = PipelineListBox.ItemContainerGenerator.IndexFromContainer(listBoxItem);
            if (index < 0)
            {
                return itemCount;
            }

            var itemTop = listBoxItem.TranslatePoint(new Point(0, 0), PipelineListBox).Y;
            var itemMiddle = itemTop + (listBoxItem.ActualHeight / 2.0);
            // The upper half inserts before the item and the lower half after it: with top 60 and
            // height 30 the middle is 75, so Y 80 returns index + 1.
            return position.Y > itemMiddle ? index + 1 : index;
        }

        private ListBoxItem? GetItemAtPosition(Point position)
        {
            var hitTarget = PipelineListBox.InputHitTest(position) as DependencyObject;
            while (hitTarget != null)
            {
                if (hitTarget is ListBoxItem listBoxItem)
                {
                    return listBoxItem;
                }

                hitTarget = VisualTreeHelper.GetParent(hitTarget);
            }

            return null;
        }

        private PipelineNodeViewModel? FindNodeFromOriginalSource(object originalSource)
        {
            var current = originalSource as DependencyObject;
            while (current != null)
            {
                // The first ancestor whose DataContext is a node wins, so any element in an item's
                // template resolves to that node. Empty list space yields null.
                if (current is FrameworkElement fe && fe.DataContext is PipelineNodeViewModel node)
                    return node;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        private static bool IsInteractiveChild(object originalSource)
        {
            var current = originalSource as DependencyObject;
            while (current != null)
            {
                // Reaching the item first means no control lies between the source and the item,
                // so the item's body was hit. Controls outside any item, such as the list's own
                // scroll bar, still count as interactive.
                if (current is ListBoxItem)
                    return false;
                if (current is ButtonBase || current is TextBoxBase || current is ScrollBar)
                    return true;
                current = VisualTreeHelper.GetParent(current);
            }
            return false;
        }

        private void ResetDragState()
        {
            // _suppressClickToggle is not cleared here; only mouse-up and the posted drag cleanup
            // clear it.
            _isInternalDragging = false;
            _draggedNode = null;
        }
    }
}
