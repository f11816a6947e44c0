/*
 * Code-behind for a WPF view with a folder tree, a search box, a message grid, a tabbed reading
 * pane and a body viewer. On load it subscribes to the PropertyChanged event of the Viewer object
 * exposed by a WizardShellViewModel data context, and it unsubscribes on unload. When
 * PreviewDocument changes, it queues a scroll of the body viewer back to the top. A single
 * tunneling key handler routes shortcuts between panes: page keys scroll the body, F6 cycles
 * focus, Ctrl+Alt+digit picks a tab, and Return, Down and Escape move focus out of the search box.
 * Other handlers forward folder selection and filter clearing to the view model, collapse or
 * restore the folder column, and scroll scrollable regions, using tree-walking helpers that
 * swallow exceptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PstViewer.Models;
using PstViewer.ViewModels;

namespace PstViewer.Views
{
    public partial class PstPreviewView : UserControl
    {
        /// <summary>
        /// The Viewer instance captured by AttachViewModel, kept so DetachViewModel removes the
        /// handler from that same object even if DataContext has changed since.
        /// </summary>
        private INotifyPropertyChanged _viewModel;

        public PstPreviewView()
        {
            InitializeComponent();
            // Pairing Loaded with Unloaded keeps the view model from holding this control's
            // handler while the control is out of the tree; each new load attaches again.
            Loaded += PstPreviewView_Loaded;
            Unloaded += PstPreviewView_Unloaded;
        }

        private void PstPreviewView_Loaded(object sender, RoutedEventArgs e)
        {
            AttachViewModel();
        }

        private void PstPreviewView_Unloaded(object sender, RoutedEventArgs e)
        {
            DetachViewModel();
        }

        private void AttachViewModel()
        {
            // If DataContext is not a WizardShellViewModel or its Viewer is null, _viewModel stays
            // null and preview changes never trigger a scroll.
            _viewModel = (DataContext as WizardShellViewModel)?.Viewer;
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged += ViewModel_PropertyChanged;
            }
        }

        private void DetachViewModel()
        {
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }

            // Clearing the reference makes a second Unloaded, or an Unloaded with nothing
            // attached, a no-op.
            _viewModel = null;
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // nameof yields only the name "PreviewDocument", so a property with that name on
            // whatever object raised the event passes this filter.
            if (e.PropertyName != nameof(MainViewModel.PreviewDocument))
            {
                return;
            }

            // Loaded priority is lower than DataBind and Render, so the scroll runs after the new
            // document has been bound and laid out rather than against the old content.
            Dispatcher.BeginInvoke((Action)ScrollBodyToTop, DispatcherPriority.Loaded);
        }

        private void ScrollBodyToTop()
        {
            // Depth-first search below BodyPreviewViewer, or the viewer itself if it is a
            // ScrollViewer; if no ScrollViewer exists yet, nothing happens.
            FindVisualChild<ScrollViewer>(BodyPreviewViewer)?.ScrollToTop();
        }

        /// <summary>
        /// PreviewKeyDown tunnels, so this sees keys before the focused child, and setting Handled
        /// keeps the child from acting on them. Page keys are checked first, so PageUp and PageDown
        /// scroll the body whichever pane has focus. If no ScrollViewer is found, the key is left
        /// unhandled for the focused control.
        /// </summary>
        private void PstPreviewView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Prior || e.Key == Key.Next)
            {
                var scrollViewer = FindVisualChild<ScrollViewer>(BodyPreviewViewer);
                if (scrollViewer != null)
                {
                    if (e.Key == Key.Prior) scrollViewer.PageUp();
                    else scrollViewer.PageDown();
                    e.Handled = true;
                }
                return;
            }

            if (e.Key == Key.F6)
            {
                // Shift+F6 walks the focus ring backwards, plain F6 forwards.
                bool reverse = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                CyclePaneFocus(reverse);
                e.Handled = true;
                return;
            }

            // Ctrl+Alt+1..8: Switch reading pane tabs
            if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) == (ModifierKeys.Control | ModifierKeys.Alt))
            {
                // -1 marks "no tab key"; other keys, or a digit beyond the tab count (Ctrl+Alt+5
                // with four tabs), fall through unhandled to the checks below.
                int tabIndex = -1;
                switch (e.Key)
                {
                    case Key.D1 or Key.NumPad1: tabIndex = 0; break;
                    case Key.D2 or Key.NumPad2: tabIndex = 1; break;
                    case Key.D3 or Key.NumPad3: tabIndex = 2; break;
                    case Key.D4 or Key.NumPad4: tabIndex = 3; break;
                    case Key.D5 or Key.NumPad5: tabIndex = 4; break;
                    case Key.D6 or Key.NumPad6: tabIndex = 5; break;
                    case Key.D7 or Key.NumPad7: tabIndex = 6; break;
                    case Key.D8 or Key.NumPad8: tabIndex = 7; break;
                }

                if (tabIndex >= 0 && ReadingPaneTabControl != null && tabIndex < ReadingPaneTabControl.Items.Count)
                {
                    ReadingPaneTabControl.SelectedIndex = tabIndex;
                    ReadingPaneTabControl.Focus();
                    e.Handled = true;
                    return;
                }
            }

            // Checked before the plain-Return branch, so Return in the search box commits the
            // search instead of moving focus to the reading pane.
            if (PreviewSearchBox != null && (PreviewSearchBox.IsKeyboardFocusWithin || PreviewSearchBox.IsFocused))
            {
                if (e.Key == Key.Return || e.Key == Key.Down)
                {
                    // Pushes the typed text to the bound source now, before focus moves to the
                    // grid, instead of waiting for the binding's own update trigger.
                    PreviewSearchBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                    if (MessagesGrid != null)
                    {
                        MessagesGrid.Focus();
                        // Selects the first row only when nothing is selected, so an existing
                        // selection survives.
                        if (MessagesGrid.Items.Count > 0 && MessagesGrid.SelectedItem == null)
                        {
                            MessagesGrid.SelectedIndex = 0;
                        }
                    }
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    // Non-empty text is cleared and the empty value pushed so the bound filter
                    // resets; with empty text Escape only moves focus to the grid.
                    if (!string.IsNullOrEmpty(PreviewSearchBox.Text))
                    {
                        PreviewSearchBox.Text = string.Empty;
                        PreviewSearchBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                    }
                    MessagesGrid?.Focus();
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.None)
            {
                // Unmodified Return moves focus forward, tree to grid and grid to reading pane;
                // Return elsewhere is left unhandled.
                if (FolderTree != null && FolderTree.IsKeyboardFocusWithin)
                {
                    MessagesGrid?.Focus();
                    e.Handled = true;
                }
                else if (MessagesGrid != null && MessagesGrid.IsKeyboardFocusWithin)
                {
                    ReadingPaneTabControl?.Focus();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Builds the focus ring fresh on each call in fixed order: folder tree (only while the
        /// folder panel is visible), search box, grid, reading pane. Null controls are skipped.
        /// </summary>
        private void CyclePaneFocus(bool reverse)
        {
            var focusableElements = new List<UIElement>();
            if (FolderPanel != null && FolderPanel.Visibility == Visibility.Visible && FolderTree != null)
            {
                focusableElements.Add(FolderTree);
            }
            if (PreviewSearchBox != null)
            {
                focusableElements.Add(PreviewSearchBox);
            }
            if (MessagesGrid != null)
            {
                focusableElements.Add(MessagesGrid);
            }
            if (ReadingPaneTabControl != null)
            {
                focusableElements.Add(ReadingPaneTabControl);
            }

            if (focusableElements.Count == 0)
            {
                return;
            }

            // Stays -1 when focus is in none of the ring's elements.
            int currentIndex = -1;
            for (int i = 0; i < focusableElements.Count; i++)
            {
                if (focusableElements[i].IsKeyboardFocusWithin || focusableElements[i].IsFocused)
                {
                    currentIndex = i;
                    break;
                }
            }

            int nextIndex;
            if (reverse)
            {
                // With four elements, reverse from index 0 or from none goes to 3, and forward
                // from 3 or from none goes to 0. With the folder panel hidden there are three, so
                // forward from the grid (index 1) reaches the reading pane (2).
                nextIndex = currentIndex <= 0 ? focusableElements.Count - 1 : currentIndex - 1;
            }
            else
            {
                nextIndex = currentIndex < 0 || currentIndex >= focusableElements.Count - 1 ? 0 : currentIndex + 1;
            }

            focusableElements[nextIndex].Focus();

            // On the search box, the caret goes to the end with no selection, so typing appends to
            // the query instead of replacing it.
            if (focusableElements[nextIndex] is TextBox textBox)
            {
                textBox.SelectionLength = 0;
                textBox.CaretIndex = textBox.Text?.Length ?? 0;
            }
        }

        /// <summary>
        /// The scroll is deferred until after layout; the captured item is checked against Items
        /// again because the list may be refiltered or replaced before the callback runs.
        /// </summary>
        private void MessagesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = MessagesGrid.SelectedItem;
            if (item == null)
            {
                return;
            }

            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (item != null && MessagesGrid.Items.Contains(item))
                {
                    MessagesGrid.ScrollIntoView(item);
                }
            }), DispatcherPriority.Loaded);
        }

        private void FolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Only FolderTreeNode items are forwarded; other selections, or a different
            // DataContext, are ignored.
            if (DataContext is WizardShellViewModel viewModel && e.NewValue is FolderTreeNode folderNode)
            {
                viewModel.Viewer.SelectFolder(folderNode);
            }
        }

        private void ClearPreviewFilters_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is WizardShellViewModel viewModel)
            {
                viewModel.Viewer.ClearPreviewFilters();
            }
        }

        /// <summary>
        /// Copies the check box state to its row's AttachmentSelectionItem; an unchecked or
        /// indeterminate (null) state becomes false.
        /// </summary>
        private void MessageAttachmentSelection_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox checkBox)
            {
                return;
            }

            if (checkBox.DataContext is AttachmentSelectionItem attachment)
            {
                attachment.IsSelected = checkBox.IsChecked == true;
            }
        }

        /// <summary>
        /// Switches between a collapsed and a 220-pixel folder column based on FolderPanel's
        /// current visibility, which F6 cycling also reads. The toggle button moves between columns
        /// so it stays reachable in both states.
        /// </summary>
        private void ToggleFolderPanel_Click(object sender, RoutedEventArgs e)
        {
            if (FolderPanel.Visibility == Visibility.Visible)
            {
                FolderPanel.Visibility = Visibility.Collapsed;
                FolderSplitter.Visibility = Visibility.Collapsed;
                // MinWidth must drop to 0 as well, or the 220 minimum would keep the column open
                // despite a zero Width.
                FolderColumn.MinWidth = 0;
                FolderColumn.Width = new GridLength(0);
                MessageColumn.Width = new GridLength(1, GridUnitType.Star);

                // The button moves to column 2 with a negative left margin so it sits on the edge
                // of the message area while the folder column has no width.
                Grid.SetColumn(ToggleFolderPanelButton, 2);
                ToggleFolderPanelButton.HorizontalAlignment = HorizontalAlignment.Left;
                ToggleFolderPanelButton.Margin = new Thickness(-15.5, 0, 0, 16);
                ToggleFolderPanelGlyph.Text = "\uE76C";
                ToggleFolderPanelButton.ToolTip = "Show folder panel";
            }
            else
            {
                // Restores a fixed 220-pixel column with a matching minimum and returns the
                // message column to 5 star units.
                FolderColumn.Width = new GridLength(220);
                FolderColumn.MinWidth = 220;
                MessageColumn.Width = new GridLength(5, GridUnitType.Star);
                FolderPanel.Visibility = Visibility.Visible;
                FolderSplitter.Visibility = Visibility.Visible;

                Grid.SetColumn(ToggleFolderPanelButton, 0);
                ToggleFolderPanelButton.HorizontalAlignment = HorizontalAlignment.Right;
                ToggleFolderPanelButton.Margin = new Thickness(0, 0, -17, 16);
                ToggleFolderPanelGlyph.Text = "\uE76B";
                ToggleFolderPanelButton.ToolTip = "Hide folder panel";
            }
        }

        /// <summary>
        /// Keys from inside a ListBox are left alone so the list keeps its own arrow-key
        /// navigation. The sender may be a ScrollViewer or an element containing one. Keys not
        /// listed below return without setting Handled, so they pass through.
        /// </summary>
        private void ScrollableContent_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (FindVisualParent<ListBox>(e.OriginalSource as DependencyObject) != null)
            {
                return;
            }

            var scrollViewer = sender as ScrollViewer ?? FindVisualChild<ScrollViewer>(sender as DependencyObject);
            if (scrollViewer == null)
            {
                return;
            }

            switch (e.Key)
            {
                case Key.Up:
                    scrollViewer.LineUp();
                    break;
                case Key.Down:
                    scrollViewer.LineDown();
                    break;
                case Key.Left:
                    scrollViewer.LineLeft();
                    break;
                case Key.Right:
                    scrollViewer.LineRight();
                    break;
                case Key.Prior:
                    scrollViewer.PageUp();
                    break;
                case Key.Next:
                    scrollViewer.PageDown();
                    break;
                case Key.Home:
                    scrollViewer.ScrollToTop();
                    break;
                case Key.End:
                    scrollViewer.ScrollToBottom();
                    break;
                default:
                    return;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Tries the visual parent first, then the logical or content parent. Elements with no
        /// visual parent, such as content inside a FlowDocument, get their logical or content
        /// parent instead. Any exception yields null, which ends an upward walk.
        /// </summary>
        private static DependencyObject GetSafeParent(DependencyObject element)
        {
            if (element == null) return null;
            try
            {
                if (element is Visual || element is System.Windows.Media.Media3D.Visual3D)
                {
                    var v = VisualTreeHelper.GetParent(element);
                    if (v != null) return v;
                }
                if (element is FrameworkContentElement fce && fce.Parent != null) return fce.Parent;
                if (element is ContentElement ce)
                {
                    var cp = ContentOperations.GetParent(ce);
                    if (cp != null) return cp;
                }
                if (element is FrameworkElement fe && fe.Parent != null) return fe.Parent;
                return LogicalTreeHelper.GetParent(element);
            }
            catch { return null; }
        }

        /// <summary>
        /// Depth-first pre-order search that returns the start element itself when it matches.
        /// VisualTreeHelper accepts only Visual or Visual3D, so other elements return null. An
        /// exception while enumerating ends the search with null.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }

            if (parent is T matchingParent)
            {
                return matchingParent;
            }

            if (!(parent is Visual) && !(parent is System.Windows.Media.Media3D.Visual3D))
            {
                return null;
            }

            try
            {
                var childCount = VisualTreeHelper.GetChildrenCount(parent);
                for (var index = 0; index < childCount; index++)
                {
                    var child = VisualTreeHelper.GetChild(parent, index);
                    var match = FindVisualChild<T>(child);
                    if (match != null)
                    {
                        return match;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Includes the start element itself, and climbs through GetSafeParent, so the walk crosses
        /// logical and content parents as well as visual ones.
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T matchingParent)
                {
                    return matchingParent;
                }

                child = GetSafeParent(child);
            }

            return null;
        }
    }
}
