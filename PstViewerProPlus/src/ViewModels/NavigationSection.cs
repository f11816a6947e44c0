namespace PstViewer.ViewModels
{
    /// <summary>MainViewModel.SelectedSectionIndex values; MainWindow's tabs follow this order.</summary>
    public enum NavigationSection
    {
        Cases = 0,
        Explorer = 1,
        Search = 2
    }
}
