/*
 * Installs application-wide keyboard and focus behaviour for WPF date pickers and single-line text
 * boxes by registering class handlers once, so every instance gets it without markup. In date
 * pickers, Enter and Tab commit the typed text through a lenient parser and move focus, losing
 * focus also commits, and the inner text box's selection is cleared after focus arrives so typing
 * doesn't replace the whole date. In other text boxes, Enter pushes the binding and invokes the
 * window's default button, and the box named PreviewSearchBox hands focus to the grid named
 * MessagesGrid.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;

namespace PstViewer.Services
{
    public static class NavigationFocusHelper
    {
        private static bool _initialized;

        public static void Initialize()
        {
            // Class handlers apply per type and can't be removed, so a second registration would
            // run every handler twice; the flag makes Initialize run its body once.
            if (_initialized) return;
            _initialized = true;

            // 1. Any DatePicker
            EventManager.RegisterClassHandler(typeof(DatePicker), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnDatePickerLoaded));
            // Preview events tunnel from the picker down to its inner text box, so this handler
            // runs first; once it marks Enter or Tab handled, the text box handler below is
            // skipped for that key because neither registration asks for handled events.
            EventManager.RegisterClassHandler(typeof(DatePicker), UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnDatePickerPreviewKeyDown));
            EventManager.RegisterClassHandler(typeof(DatePicker), UIElement.LostFocusEvent, new RoutedEventHandler(OnDatePickerLostFocus));

            // 2. DatePickerTextBox
            EventManager.RegisterClassHandler(typeof(DatePickerTextBox), UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnDatePickerTextBoxPreviewKeyDown));
            EventManager.RegisterClassHandler(typeof(DatePickerTextBox), UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnDatePickerTextBoxGotKeyboardFocus));
            EventManager.RegisterClassHandler(typeof(DatePickerTextBox), UIElement.GotFocusEvent, new RoutedEventHandler(OnDatePickerTextBoxGotFocus));
            EventManager.RegisterClassHandler(typeof(DatePickerTextBox), UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnDatePickerTextBoxPreviewMouseLeftButtonDown));
            EventManager.RegisterClassHandler(typeof(DatePickerTextBox), UIElement.LostFocusEvent, new RoutedEventHandler(OnDatePickerTextBoxLostFocus));

            // 3. Global TextBox (single-line)
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnTextBoxPreviewKeyDown));
        }

        private static void OnDatePickerLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is DatePicker dp)
            {
                // Removing before adding keeps a single subscription when Loaded fires again, as
                // it does each time the picker re-enters the tree.
                dp.DateValidationError -= OnDatePickerDateValidationError;
                dp.DateValidationError += OnDatePickerDateValidationError;
            }
        }

        private static void OnDatePickerDateValidationError(object sender, DatePickerDateValidationErrorEventArgs e)
        {
            // Suppress exceptions thrown during manual text typing of partial/incomplete date keystrokes (e.g. "05/10")
            e.ThrowException = false;
        }

        private static void OnDatePickerTextBoxGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is DatePickerTextBox dpBox)
            {
                // Deferred at Background priority so it runs after the focus change and the
                // handling that follows it have finished, which could otherwise undo a selection
                // change made here.
                dpBox.Dispatcher.BeginInvoke(new Action(() =>
                {
                    dpBox.SelectionLength = 0;
                    // A caret left at 0 with text present moves to the end, e.g. text '5/10/2024'
                    // puts the caret at 9; a caret the user already placed elsewhere stays.
                    if (dpBox.CaretIndex == 0 && dpBox.Text != null && dpBox.Text.Length > 0)
                    {
                        dpBox.CaretIndex = dpBox.Text.Length;
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private static void OnDatePickerTextBoxGotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is DatePickerTextBox dpBox)
            {
                dpBox.Dispatcher.BeginInvoke(new Action(() =>
                {
                    dpBox.SelectionLength = 0;
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private static void OnDatePickerTextBoxPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a click that brings focus into the box is intercepted; once it has focus,
            // clicks fall through to normal caret placement.
            if (sender is DatePickerTextBox dpBox && !dpBox.IsKeyboardFocusWithin)
            {
                dpBox.Focus();
                dpBox.Dispatcher.BeginInvoke(new Action(() =>
                {
                    dpBox.SelectionLength = 0;
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private static void OnDatePickerPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is DatePicker dp)
            {
                HandleDatePickerKey(dp, null, e);
            }
        }

        private static void OnDatePickerTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is DatePickerTextBox dpBox)
            {
                // The text box sits inside the picker's template, so its picker is found by
                // walking up; a box outside any picker gives null and only its own focus move is
                // done.
                var parent = FindVisualParent<DatePicker>(dpBox);
                HandleDatePickerKey(parent, dpBox, e);
            }
        }

        private static void HandleDatePickerKey(DatePicker dp, DatePickerTextBox dpBox, KeyEventArgs e)
        {
            if (dp == null && dpBox == null) return;

            if (e.Key == Key.Return)
            {
                if (dp != null)
                {
                    // The commit runs before focus moves, so SelectedDate holds the typed value by
                    // the time focus reaches the next control.
                    CommitManualDateEntry(dp, dpBox);
                    if (dp.IsDropDownOpen) dp.IsDropDownOpen = false;
                    dp.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                }
                else if (dpBox != null)
                {
                    dpBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                }
                // Marking the key handled keeps it from reaching the inner text box and the
                // default keyboard navigation, so focus moves only once.
                e.Handled = true;
            }
            else if (e.Key == Key.Tab)
            {
                if (dp != null)
                {
                    CommitManualDateEntry(dp, dpBox);
                    if (dp.IsDropDownOpen) dp.IsDropDownOpen = false;
                    // Shift+Tab goes back and plain Tab goes forward; Keyboard.Modifiers is read
                    // when the key is handled, not when it was pressed.
                    var direction = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift
                        ? FocusNavigationDirection.Previous
                        : FocusNavigationDirection.Next;
                    dp.MoveFocus(new TraversalRequest(direction));
                }
                else if (dpBox != null)
                {
                    var direction = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift
                        ? FocusNavigationDirection.Previous
                        : FocusNavigationDirection.Next;
                    dpBox.MoveFocus(new TraversalRequest(direction));
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && dp != null && dp.IsDropDownOpen)
            {
                dp.IsDropDownOpen = false;
                e.Handled = true;
            }
        }

        private static void OnDatePickerLostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is DatePicker dp)
            {
                CommitManualDateEntry(dp, null);
            }
        }

        private static void OnDatePickerTextBoxLostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is DatePickerTextBox dpBox)
            {
                // Both the picker and its text box commit on LostFocus; the second commit
                // re-parses the already formatted text and sets the same date.
                var parent = FindVisualParent<DatePicker>(dpBox);
                if (parent != null)
                {
                    CommitManualDateEntry(parent, dpBox);
                }
            }
        }

        public static void CommitManualDateEntry(DatePicker dp, DatePickerTextBox dpBox = null)
        {
            if (dp == null) return;
            // With no text box found, the picker's own Text is read instead.
            if (dpBox == null) dpBox = FindVisualChild<DatePickerTextBox>(dp);

            string raw = dpBox?.Text?.Trim() ?? dp.Text?.Trim();
            // Empty or blank text clears the date, so erasing the box and leaving it removes the
            // value.
            if (string.IsNullOrWhiteSpace(raw))
            {
                dp.SelectedDate = null;
                if (dpBox != null) dpBox.Text = string.Empty;
                return;
            }

            if (TryParseFlexibleDate(raw, out DateTime parsed))
            {
                dp.SelectedDate = parsed;
                if (dpBox != null)
                {
                    // The parsed date is written back in the current culture's short form, e.g.
                    // '2024-10-05' shows as 10/5/2024 under en-US, with the caret at its end.
                    dpBox.Text = parsed.ToShortDateString();
                    dpBox.SelectionLength = 0;
                    dpBox.CaretIndex = dpBox.Text.Length;
                }
            }
            else
            {
                // Text that can't be parsed is replaced by the last valid date; with no earlier
                // date the typed text is left as it is.
                if (dp.SelectedDate.HasValue && dpBox != null)
                {
                    dpBox.Text = dp.SelectedDate.Value.ToShortDateString();
                    dpBox.SelectionLength = 0;
                }
            }
        }

        public static bool TryParseFlexibleDate(string text, out DateTime result)
        {
            result = default(DateTime);
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();

            // The fixed list covers year-first, day-first and month-first forms with slash, dash
            // and dot separators, month names, an eight-digit compact form and month-year forms;
            // month-year input gets day 1, so '2024-10' gives 1 October 2024, and an exact match
            // tries the formats in this order.
            string[] formats = new[]
            {
                "yyyy-MM-dd", "yyyy/MM/dd", "yyyy.MM.dd",
                "d/M/yyyy", "dd/MM/yyyy", "d/M/yy", "dd/MM/yy",
                "M/d/yyyy", "MM/dd/yyyy", "M/d/yy", "MM/dd/yy",
                "d-M-yyyy", "dd-MM-yyyy", "d-M-yy", "dd-MM-yy",
                "d.M.yyyy", "dd.MM.yyyy", "d.M.yy", "dd.MM.yy",
                "d MMM yyyy", "dd MMM yyyy", "d MMMM yyyy", "dd MMMM yyyy",
                "MMM d, yyyy", "MMMM d, yyyy", "MMM d yyyy",
                "yyyyMMdd",
                "yyyy-MM", "MM/yyyy", "MM-yyyy"
            };

            // The user's culture is asked first, so its own order of day and month decides an
            // ambiguous date such as 5/10/2024; the fixed formats take what it can't read.
            if (DateTime.TryParse(text, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out result))
                return true;

            // Under the current culture a '/' in a format stands for that culture's date separator
            // and MMM matches its month names; the invariant pass after it takes a literal '/' and
            // English month names.
            if (DateTime.TryParseExact(text, formats, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out result))
                return true;

            if (DateTime.TryParseExact(text, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out result))
                return true;

            // A last general parse under invariant rules catches forms the fixed list lacks.
            if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out result))
                return true;

            // The keywords are checked only after every parser has failed, so they apply only to
            // text none of them read.
            if (string.Equals(text, "today", StringComparison.OrdinalIgnoreCase))
            {
                result = DateTime.Today;
                return true;
            }

            if (string.Equals(text, "yesterday", StringComparison.OrdinalIgnoreCase))
            {
                result = DateTime.Today.AddDays(-1);
                return true;
            }

            // A bare four-digit year that no parser read maps to 1 January, e.g. '2023' gives
            // 2023-01-01; the bounds keep other four-digit numbers out.
            if (text.Length == 4 && int.TryParse(text, out int year) && year >= 1970 && year <= 2099)
            {
                result = new DateTime(year, 1, 1);
                return true;
            }

            return false;
        }

        private static void OnTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Date boxes are handled above and multi-line boxes keep Enter as a newline, so only
            // other single-line boxes go on.
            if (!(sender is TextBox tb)) return;
            if (tb is DatePickerTextBox) return;
            if (tb.AcceptsReturn) return;

            // The search box is matched by name ignoring case, and every key it doesn't use
            // returns here without reaching the default-button handling below.
            if (string.Equals(tb.Name, "PreviewSearchBox", StringComparison.OrdinalIgnoreCase))
            {
                if (e.Key == Key.Return)
                {
                    // Pushing the binding first gives the view model the current text even when
                    // the binding would only update on focus loss.
                    tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                    // The grid is looked up from the window root each time; with no window the
                    // lookup gives null and focus just moves on.
                    var grid = FindVisualChildByName<DataGrid>(Window.GetWindow(tb), "MessagesGrid");
                    if (grid != null)
                    {
                        grid.Focus();
                        // The first row is selected only when nothing is, so an existing selection
                        // is kept and arrow keys have a row to start from.
                        if (grid.Items.Count > 0 && grid.SelectedItem == null)
                            grid.SelectedIndex = 0;
                    }
                    else
                    {
                        tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    }
                    e.Handled = true;
                }
                else if (e.Key == Key.Down)
                {
                    var grid = FindVisualChildByName<DataGrid>(Window.GetWindow(tb), "MessagesGrid");
                    if (grid != null)
                    {
                        grid.Focus();
                        if (grid.Items.Count > 0 && grid.SelectedItem == null)
                            grid.SelectedIndex = 0;
                        // Down stays unhandled when no grid is found, so the box's own handling of
                        // the key goes on.
                        e.Handled = true;
                    }
                }
                else if (e.Key == Key.Escape)
                {
                    // The text is cleared and the empty value pushed only when there was text;
                    // focus always returns to the grid.
                    if (!string.IsNullOrEmpty(tb.Text))
                    {
                        tb.Text = string.Empty;
                        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                    }
                    var grid = FindVisualChildByName<DataGrid>(Window.GetWindow(tb), "MessagesGrid");
                    grid?.Focus();
                    e.Handled = true;
                }
                return;
            }

            if (e.Key == Key.Return)
            {
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

                var window = Window.GetWindow(tb);
                // The first IsDefault button in depth-first visual order is used; a disabled one
                // makes Enter move focus instead.
                var defaultBtn = FindDefaultButton(window);

                if (defaultBtn != null && defaultBtn.IsEnabled)
                {
                    // Invoked as a click is, so the button's Command runs as well as its Click handlers.
                    (new System.Windows.Automation.Peers.ButtonAutomationPeer(defaultBtn).GetPattern(System.Windows.Automation.Peers.PatternInterface.Invoke) as System.Windows.Automation.Provider.IInvokeProvider)?.Invoke();
                    e.Handled = true;
                }
                else
                {
                    tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Finds a parent across visual, 3D and content elements: the visual parent first, then the
        /// logical or content parent, so elements inside templates and inside documents both reach
        /// an ancestor. Any exception ends the search with null.
        /// </summary>
        public static DependencyObject GetSafeParent(DependencyObject element)
        {
            if (element == null) return null;
            try
            {
                if (element is Visual || element is System.Windows.Media.Media3D.Visual3D)
                {
                    var p = VisualTreeHelper.GetParent(element);
                    // A visual with no visual parent falls through to its logical parent instead
                    // of stopping there.
                    if (p != null) return p;
                }
                if (element is FrameworkContentElement fce && fce.Parent != null)
                    return fce.Parent;
                if (element is ContentElement ce)
                {
                    var p = System.Windows.ContentOperations.GetParent(ce);
                    if (p != null) return p;
                }
                if (element is FrameworkElement fe && fe.Parent != null)
                    return fe.Parent;

                return LogicalTreeHelper.GetParent(element);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Each step goes through GetSafeParent, so logical links are crossed as well as visual
        /// ones; the starting element itself is returned if it is a T.
        /// </summary>
        public static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject curr = child;
            while (curr != null)
            {
                if (curr is T t) return t;
                curr = GetSafeParent(curr);
            }
            return null;
        }

        /// <summary>
        /// Depth-first and pre-order: each child is tested before its own subtree, so the first
        /// match in tree order wins; a parent that is neither Visual nor Visual3D ends that branch,
        /// and any exception gives null.
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null || (!(parent is Visual) && !(parent is System.Windows.Media.Media3D.Visual3D))) return null;
            try
            {
                int count = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);
                    if (child is T t) return t;

                    var descendant = FindVisualChild<T>(child);
                    if (descendant != null) return descendant;
                }
            }
            catch {}
            return null;
        }

        public static T FindVisualChildByName<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            if (parent == null || (!(parent is Visual) && !(parent is System.Windows.Media.Media3D.Visual3D))) return null;
            try
            {
                int count = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);
                    // Names are compared ignoring case, and only FrameworkElement-derived types
                    // carry a Name to compare.
                    if (child is T t && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
                        return t;

                    var descendant = FindVisualChildByName<T>(child, name);
                    if (descendant != null) return descendant;
                }
            }
            catch {}
            return null;
        }

        private static Button FindDefaultButton(DependencyObject parent)
        {
            if (parent == null || (!(parent is Visual) && !(parent is System.Windows.Media.Media3D.Visual3D))) return null;
            try
            {
                int count = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);
                    if (child is Button btn && btn.IsDefault) return btn;

                    var deep = FindDefaultButton(child);
                    if (deep != null) return deep;
                }
            }
            catch {}
            return null;
        }
    }
}
