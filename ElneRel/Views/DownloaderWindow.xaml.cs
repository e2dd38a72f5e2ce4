using System.ComponentModel;
using System.Windows;
using ElneRel.ViewModel;

namespace ElneRel.Views
{
    /// <summary>
    /// The main window; its view model is the locator's DownloaderWindowViewModel.
    /// </summary>
    public partial class DownloaderWindow : Window
    {
        public DownloaderWindow()
        {
            InitializeComponent();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            ((DownloaderWindowViewModel)DataContext).OnCloseCommand.Execute(e);
        }
    }
}
