/*
 * Code-behind for a page whose mouse-down handler clears keyboard focus when a click lands outside
 * interactive controls. A layout handler keeps the toolbar grid's columns matched to its visible
 * children, one star-sized column per child with a fixed weight and minimum width. Ancestor lookup
 * climbs the same mixed visual and logical parent chain as the preview view, stopping on null or
 * on an exception.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Primitives = System.Windows.Controls.Primitives;

namespace PstViewer.Views
{
    public partial class SplitPageView : UserControl
    {
        public SplitPageView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// PreviewMouseDown tunnels, so this runs before the clicked element. Clicks on or inside
        /// the listed control types keep their normal focus behaviour. Any other click, such as on
        /// empty page area, clears focus so a focused text box loses it.
        /// </summary>
        private void SplitPageView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var source = e.OriginalSource as DependencyObject;

            // Allow focus into interactive page surfaces.
            if (FindAncestor<ComboBox>(source) != null
                || FindAncestor<ComboBoxItem>(source) != null
                || FindAncestor<Primitives.ScrollBar>(source) != null
                || FindAncestor<Primitives.Track>(source) != null
                || FindAncestor<Primitives.Thumb>(source) != null
                || FindAncestor<DatePicker>(source) != null
                || FindAncestor<TextBox>(source) != null
                || FindAncestor<FlowDocumentScrollViewer>(source) != null
                || FindAncestor<DataGrid>(source) != null
                || FindAncestor<Button>(source) != null)
            {
                return;
            }

            // The event is not marked handled, so the clicked element can still take focus itself
            // afterwards.
            Keyboard.ClearFocus();
        }

        /// <summary>
        /// LayoutUpdated fires after layout passes, so every write below is guarded by a
        /// comparison; unconditional writes would invalidate layout and keep re-triggering this
        /// handler.
        /// </summary>
        private void SplitPageView_LayoutUpdated(object sender, EventArgs e)
        {
            // Waits until the toolbar has been measured with a positive width.
            if (SplitToolbar == null || SplitToolbar.ActualWidth <= 0)
            {
                return;
            }

            // Only Visible children get columns; Collapsed and Hidden ones are skipped.
            var visibleItems = SplitToolbar.Children
                .OfType<FrameworkElement>()
                .Where(item => item.Visibility == Visibility.Visible)
                .ToList();

            if (visibleItems.Count == 0)
            {
                return;
            }

            // Columns are rebuilt only when the visible count changes; otherwise the loop below
            // adjusts them in place.
            if (SplitToolbar.ColumnDefinitions.Count != visibleItems.Count)
            {
                SplitToolbar.ColumnDefinitions.Clear();
                for (var i = 0; i < visibleItems.Count; i++)
                {
                    // The first column weighs 1.25 and the second 0.8, middle ones 1.0, and the
                    // last always 2.5 with a 260 minimum (others 105). With four visible items the
                    // weights are 1.25, 0.8, 1.0 and 2.5, totalling 5.55 stars, so on a 700-pixel
                    // toolbar the last gets about 315. With a single item it is the last, so it
                    // gets 2.5 and 260.
                    var weight = i == visibleItems.Count - 1
                        ? 2.5
                        : i switch
                        {
                            1 => 0.8,
                            0 => 1.25,
                            _ => 1.0
                        };

                    SplitToolbar.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(weight, GridUnitType.Star),
                        MinWidth = i == visibleItems.Count - 1 ? 260 : 105
                    });
                }
            }

            for (var i = 0; i < visibleItems.Count; i++)
            {
                var item = visibleItems[i];
                var weight = i == visibleItems.Count - 1
                    ? 2.5
                    : i switch
                    {
                        1 => 0.8,
                        0 => 1.25,
                        _ => 1.0
                    };

                var minWidth = i == visibleItems.Count - 1 ? 260 : 105;
                var columnDefinition = SplitToolbar.ColumnDefinitions[i];

                // The 0.01 tolerance avoids rewriting equal values, which would trigger another
                // layout pass.
                if (columnDefinition.Width.GridUnitType != GridUnitType.Star || Math.Abs(columnDefinition.Width.Value - weight) > 0.01)
                {
                    columnDefinition.Width = new GridLength(weight, GridUnitType.Star);
                }

                if (Math.Abs(columnDefinition.MinWidth - minWidth) > 0.01)
                {
                    columnDefinition.MinWidth = minWidth;
                }

                // NaN means Auto, so clearing an explicit Width lets the item fill its assigned
                // column.
                if (!double.IsNaN(item.Width))
                {
                    item.Width = double.NaN;
                }

                Grid.SetColumn(item, i);
            }
        }

        /// <summary>
        /// Tries the visual parent, then content and logical parents, returning null on any
        /// exception so the ancestor walk stops instead of throwing.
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
        /// Includes the start element itself and stops at the first match or when no parent is
        /// found.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            while (element != null)
            {
                if (element is T typedElement)
                {
                    return typedElement;
                }

                element = GetSafeParent(element);
            }

            return null;
        }
    }
}
