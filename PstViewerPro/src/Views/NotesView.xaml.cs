/*
 * Notes view code-behind that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace PstViewer.Views;

public partial class NotesView : UserControl
{
	public NotesView()
	{
		InitializeComponent();
	}
}
