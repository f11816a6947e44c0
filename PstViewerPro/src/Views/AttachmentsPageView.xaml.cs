/*
 * Attachment list page whose checkboxes write straight to AttachmentSelectionItem.IsSelected,
 * either for one row or for every row in AttachmentsGrid at once.
 */
using System.Windows;
using System.Windows.Controls;
using PstViewer.Models;

namespace PstViewer.Views;

public partial class AttachmentsPageView : UserControl
{
	public AttachmentsPageView()
	{
		InitializeComponent();
	}

	private void AttachmentSelection_Click(object sender, RoutedEventArgs e)
	{
		if (sender is not CheckBox checkBox)
		{
			return;
		}
		if (checkBox.DataContext is AttachmentSelectionItem item)
		{
			// An indeterminate checkbox, whose IsChecked is null, counts as unchecked.
			item.IsSelected = checkBox.IsChecked ?? false;
		}
	}

	private void SelectAllAttachments_Click(object sender, RoutedEventArgs e)
	{
		if (sender is not CheckBox checkBox)
		{
			return;
		}
		var isChecked = checkBox.IsChecked ?? false;
		// Applies the header state to each item of the grid; items that are not
		// AttachmentSelectionItem are skipped.
		foreach (var item in AttachmentsGrid.Items)
		{
			if (item is AttachmentSelectionItem attachment)
			{
				attachment.IsSelected = isChecked;
			}
		}
	}
}
