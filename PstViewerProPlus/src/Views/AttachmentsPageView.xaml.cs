/*
 * Code-behind that copies checkbox clicks into AttachmentSelectionItem.IsSelected, for one row or,
 * from the select-all box, for every row in AttachmentsGrid.
 */
using System.Windows;
using PstViewer.Models;

namespace PstViewer.Views
{
    public partial class AttachmentsPageView
    {
        public AttachmentsPageView()
        {
            InitializeComponent();
        }

        private void AttachmentSelection_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.CheckBox checkBox && checkBox.DataContext is AttachmentSelectionItem item)
            {
                // An indeterminate (null) checkbox counts as unselected, as does false.
                item.IsSelected = checkBox.IsChecked == true;
            }
        }

        private void SelectAllAttachments_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.CheckBox checkBox)
            {
                return;
            }

            var isSelected = checkBox.IsChecked == true;
            foreach (var item in AttachmentsGrid.Items)
            {
                if (item is AttachmentSelectionItem selectionItem)
                {
                    selectionItem.IsSelected = isSelected;
                }
            }
        }
    }
}
