/*
 * Code-behind for a page that pairs a tree of CNC nodes with a property editor. On load, it takes
 * the editor view model from the DataContext or the Prism container, builds a pipeline view model
 * once for the nested inspection-module editor, and hooks tree events. Selection changes,
 * context-menu opening and every layout pass each re-run the same two refreshes. The first clears
 * local card styling so the style's own setters apply. The second swaps property inputs between
 * editable controls and read-only labels. Those labels are created lazily and cached per input,
 * and all tree searches use one recursive depth-first enumerator.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Prism.Events;
using Prism.Ioc;
using BrameVan.Services;
using BrameVan.Services.MainViewport;
using BrameVan.ViewModels.Cnc;

namespace BrameVan.Views.Cnc
{
    public partial class CncPageView : UserControl
    {
        /// <summary>
        /// Set once in OnLoaded; while it is non-null, later Loaded events skip the whole setup.
        /// </summary>
        private CncInspectionModulePipelineViewModel? _inspectionModulePipelineViewModel;
        /// <summary>
        /// Holds the read-only label inserted beside each editor TextBox, so repeated refreshes
        /// reuse it instead of inserting another.
        /// </summary>
        private readonly Dictionary<TextBox, Label> _textDisplayLabels = new Dictionary<TextBox, Label>();
        private readonly Dictionary<CheckBox, Label> _checkDisplayLabels = new Dictionary<CheckBox, Label>();

        public CncPageView()
        {
            InitializeComponent();
            // Setup waits for Loaded because the visual-tree searches below need the generated
            // tree, and Loaded can fire again if the control is re-added.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The container is consulted only when no CncEditorViewModel was inherited or
            // assigned.
            var vm = DataContext as CncEditorViewModel;
            if (vm is null)
            {
                try
                {
                    // If Current is null, vm stays null and the method returns at the next check.
                    vm = ContainerLocator.Current?.Resolve<CncEditorViewModel>();
                    DataContext = vm;
                }
                catch (Exception)
                {
                    // Suppress during design-time or missing registration
                }
            }

            // If pipeline construction threw on an earlier load, the field is still null and this
            // load tries again.
            if (vm is null || _inspectionModulePipelineViewModel is not null)
                return;

            try
            {
                // A missing registration throws here, leaving the pipeline editor with its
                // inherited DataContext while the tree wiring below still runs.
                var imageProcessingService = ContainerLocator.Current.Resolve<IImageProcessingService>();
                var pipelinePersistenceService = ContainerLocator.Current.Resolve<IPipelinePersistenceService>();
                var loggerService = ContainerLocator.Current.Resolve<ILoggerService>();
                var pipelineExecutionService = ContainerLocator.Current.Resolve<IPipelineExecutionService>();
                var mainViewportService = ContainerLocator.Current.Resolve<IMainViewportService>();
                var eventAggregator = ContainerLocator.Current.Resolve<IEventAggregator>();

                _inspectionModulePipelineViewModel = new CncInspectionModulePipelineViewModel(
                    vm,
                    imageProcessingService,
                    pipelinePersistenceService,
                    loggerService,
                    pipelineExecutionService,
                    mainViewportService,
                    eventAggregator);

                // Only the nested editor gets the pipeline view model; the rest of the page stays
                // bound to the CncEditorViewModel.
                InspectionModulePipelineEditor.DataContext = _inspectionModulePipelineViewModel;
            }
            catch (Exception)
            {
                // Suppress during design-time or missing registration
            }

            // Removing before adding keeps a retried load from attaching the same handler twice.
            CncTreeView.ContextMenuOpening -= CncTreeView_ContextMenuOpening;
            CncTreeView.ContextMenuOpening += CncTreeView_ContextMenuOpening;
            CncTreeView.LayoutUpdated -= CncTreeView_LayoutUpdated;
            CncTreeView.LayoutUpdated += CncTreeView_LayoutUpdated;
            UpdateNodeVisualState();
            UpdatePropertyEditorState();
        }

        private void CncTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (DataContext is CncEditorViewModel vm)
            {
                // A null or non-node selection sets SelectedNode to null, which shows the empty
                // state in the property panel.
                vm.SelectedNode = e.NewValue as CncNodeViewModel;
            }

            UpdateNodeVisualState();
            UpdatePropertyEditorState();
        }

        private void CncTreeView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete || DataContext is not CncEditorViewModel vm)
                return;

            // When the command cannot run, the key is left unhandled for the tree's default
            // handling.
            if (!vm.DeleteNodeCommand.CanExecute())
                return;

            vm.DeleteNodeCommand.Execute();
            // Marking it handled stops the tree from also reacting to Delete.
            e.Handled = true;
        }

        private void CncTreeView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (DataContext is not CncEditorViewModel vm)
            {
                return;
            }

            // Hit-tests at the mouse position and walks up to the enclosing TreeViewItem to find
            // the node under the pointer.
            var position = Mouse.GetPosition(CncTreeView);
            var hit = VisualTreeHelper.HitTest(CncTreeView, position);
            var treeViewItem = FindAncestor<TreeViewItem>(hit?.VisualHit);
            var node = (treeViewItem?.DataContext) as CncNodeViewModel;
            if (node is null)
            {
                // Over empty space the menu is removed so nothing opens; each opening rebuilds it
                // for the node found.
                CncTreeView.ContextMenu = null;
                return;
            }

            // The clicked node becomes the selection first, so the editor shows the node the menu
            // acts on.
            vm.SelectedNode = node;
            UpdateNodeVisualState();
            UpdatePropertyEditorState();

            // Both entries pass the clicked node to the insert-above and insert-below commands.
            CncTreeView.ContextMenu = new ContextMenu
            {
                Items =
                {
                    new MenuItem
                    {
                        Header = "在上方插入位置",
                        Command = vm.PrepareInsertAboveCommand,
                        CommandParameter = node
                    },
                    new MenuItem
                    {
                        Header = "在下方插入位置",
                        Command = vm.PrepareInsertBelowCommand,
                        CommandParameter = node
                    }
                }
            };
        }

        /// <summary>
        /// Runs after every layout pass, so containers generated later, for example for newly
        /// expanded nodes, also get the refreshes.
        /// </summary>
        private void CncTreeView_LayoutUpdated(object? sender, EventArgs e)
        {
            HideInlineDeleteButtons();
            UpdateNodeVisualState();
            UpdatePropertyEditorState();
        }

        /// <summary>
        /// Acts only on buttons whose ToolTip is a string; disabling hit testing keeps them from
        /// taking clicks.
        /// </summary>
        private void HideInlineDeleteButtons()
        {
            foreach (var button in FindVisualDescendants<Button>(CncTreeView))
            {
                if (button.ToolTip is not string)
                {
                    continue;
                }

                button.Visibility = Visibility.Collapsed;
                button.IsHitTestVisible = false;
            }
        }

        private void UpdateNodeVisualState()
        {
            foreach (var item in FindVisualDescendants<TreeViewItem>(CncTreeView))
            {
                // Only containers bound to a node are processed; others, and nodes without a
                // matching card, are skipped.
                if (item.DataContext is not CncNodeViewModel)
                {
                    continue;
                }

                var card = FindNodeCard(item);
                if (card is null)
                {
                    continue;
                }

                // Always let the style handle background/border from IsSelected
                card.ClearValue(Border.BackgroundProperty);
                card.ClearValue(Border.BorderBrushProperty);

                // Don't override text colors either — let the style handle it
                ClearNodeTextForeground(card);
            }
        }

        private void UpdatePropertyEditorState()
        {
            if (DataContext is not CncEditorViewModel vm)
            {
                return;
            }

            var editorRoot = FindPropertyEditorRoot();
            if (editorRoot is null)
            {
                return;
            }

            // A null selection counts as editable.
            var isReadOnlyNode = vm.SelectedNode?.IsReadOnlyNodeProperties == true;
            // An inspection-module node hides the editor but is not null, so the empty state stays
            // hidden too and neither panel shows.
            var showEditor = vm.SelectedNode is not null && !vm.SelectedNode.IsInspectionModule;
            NodePropertyEditor.Visibility = showEditor ? Visibility.Visible : Visibility.Collapsed;
            NodePropertyEmptyState.Visibility = vm.SelectedNode is null ? Visibility.Visible : Visibility.Collapsed;

            foreach (var textBox in FindVisualDescendants<TextBox>(editorRoot))
            {
                var bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                // The binding path identifies the field; an input without a binding is skipped and
                // never gets a label.
                var bindingPath = bindingExpression?.ParentBinding?.Path?.Path ?? string.Empty;
                if (string.IsNullOrWhiteSpace(bindingPath))
                {
                    continue;
                }

                // Index and node type always show as labels; for example, a box bound to
                // "SelectedNode.Index" on an editable node is still hidden behind its label.
                var forceReadOnly = bindingPath is "SelectedNode.Index" or "SelectedNode.NodeTypeDisplay";
                var displayLabel = EnsureTextDisplayLabel(textBox, bindingPath);
                var shouldReadOnly = forceReadOnly || isReadOnlyNode;
                textBox.IsReadOnly = shouldReadOnly;
                // Read-only fields are swapped for the label rather than only made read-only.
                textBox.Visibility = shouldReadOnly ? Visibility.Collapsed : Visibility.Visible;
                displayLabel.Visibility = shouldReadOnly ? Visibility.Visible : Visibility.Collapsed;
            }

            foreach (var checkBox in FindVisualDescendants<CheckBox>(editorRoot))
            {
                var bindingExpression = checkBox.GetBindingExpression(CheckBox.IsCheckedProperty);
                var bindingPath = bindingExpression?.ParentBinding?.Path?.Path ?? string.Empty;
                if (string.IsNullOrWhiteSpace(bindingPath))
                {
                    continue;
                }

                var displayLabel = EnsureCheckDisplayLabel(checkBox, bindingPath);
                // Check boxes have no always-read-only paths; they follow only the node's flag.
                checkBox.IsEnabled = !isReadOnlyNode;
                checkBox.Visibility = isReadOnlyNode ? Visibility.Collapsed : Visibility.Visible;
                displayLabel.Visibility = isReadOnlyNode ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private Label EnsureTextDisplayLabel(TextBox textBox, string bindingPath)
        {
            if (_textDisplayLabels.TryGetValue(textBox, out var existing))
            {
                return existing;
            }

            // Style falls back to null if the resource is not found; the label starts collapsed so
            // the caller decides its visibility.
            var displayLabel = new Label
            {
                Style = TryFindResource("DisplayValueLabel") as Style,
                Visibility = Visibility.Collapsed
            };

            // The binding has no explicit source, so it resolves against the DataContext the label
            // inherits from its new parent.
            displayLabel.SetBinding(Label.ContentProperty, new System.Windows.Data.Binding(bindingPath));
            InsertCompanionControl(textBox, displayLabel);
            // Cached even when insertion was skipped, so insertion is not retried on later
            // refreshes.
            _textDisplayLabels[textBox] = displayLabel;
            return displayLabel;
        }

        private Label EnsureCheckDisplayLabel(CheckBox checkBox, string bindingPath)
        {
            if (_checkDisplayLabels.TryGetValue(checkBox, out var existing))
            {
                return existing;
            }

            var displayLabel = new Label
            {
                Style = TryFindResource("DisplayValueLabel") as Style,
                Visibility = Visibility.Collapsed
            };

            // ContentProperty here resolves to ContentControl.ContentProperty, the same property
            // Label exposes. Without the converter resource, the raw bool is shown.
            displayLabel.SetBinding(
                ContentProperty,
                new System.Windows.Data.Binding(bindingPath)
                {
                    Converter = TryFindResource("BoolToDisplayTextConverter") as System.Windows.Data.IValueConverter
                });

            InsertCompanionControl(checkBox, displayLabel);
            _checkDisplayLabels[checkBox] = displayLabel;
            return displayLabel;
        }

        /// <summary>
        /// Places the companion right after the source in the same Panel. For example, a source at
        /// index 2 puts the label at 3 and shifts later children up by one.
        /// </summary>
        private static void InsertCompanionControl(Control sourceControl, Control companionControl)
        {
            if (VisualTreeHelper.GetParent(sourceControl) is not Panel parent)
            {
                // Nothing is inserted when the visual parent is not a Panel.
                return;
            }

            // Prevents the same label from being inserted twice.
            if (parent.Children.Contains(companionControl))
            {
                return;
            }

            var insertIndex = parent.Children.IndexOf(sourceControl);
            parent.Children.Insert(insertIndex + 1, companionControl);
        }

        private static void ClearNodeTextForeground(Border card)
        {
            foreach (var textBlock in FindVisualDescendants<TextBlock>(card))
            {
                // Removing local values lets Foreground come from the style or from inheritance.
                textBlock.ClearValue(TextBlock.ForegroundProperty);
            }
        }

        private DependencyObject? FindPropertyEditorRoot()
        {
            return NodePropertyEditor;
        }

        /// <summary>
        /// Recognises the card by its shape: the first Border in depth-first order that is bound to
        /// a node, with a top-left corner radius of 4 and a left border of 1. Returns null if none
        /// matches.
        /// </summary>
        private static Border? FindNodeCard(DependencyObject root)
        {
            foreach (var border in FindVisualDescendants<Border>(root))
            {
                if (border.DataContext is CncNodeViewModel &&
                    border.CornerRadius.TopLeft == 4 &&
                    border.BorderThickness.Left == 1)
                {
                    return border;
                }
            }

            return null;
        }

        /// <summary>
        /// Starts with the object itself, so a T passed in is returned as is; returns null for null
        /// input or when no ancestor matches.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? dependencyObject)
            where T : DependencyObject
        {
            var current = dependencyObject;
            while (current is not null)
            {
                if (current is T typed)
                {
                    return typed;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// Lazy pre-order walk that yields each child before its descendants and never yields the
        /// root itself.
        /// </summary>
        private static IEnumerable<T> FindVisualDescendants<T>(DependencyObject? root)
            where T : DependencyObject
        {
            if (root is null)
            {
                // A null root yields nothing.
                yield break;
            }

            var childCount = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);

                if (child is T typed)
                {
                    yield return typed;
                }

                foreach (var descendant in FindVisualDescendants<T>(child))
                {
                    yield return descendant;
                }
            }
        }
    }
}
