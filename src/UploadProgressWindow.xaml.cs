/*
 * Binds the window to the given MainViewModel; Cancel calls CancelUpload on that same instance,
 * taken back from DataContext.
 */
using System.Windows;
using SeamUploader.ViewModel;

namespace SeamUploader
{
   public partial class UploadProgressWindow
   {
      public UploadProgressWindow(MainViewModel viewModel)
      {
         InitializeComponent();
         DataContext = viewModel;
      }

      private void CancelButton_Click(object sender, RoutedEventArgs e)
      {
         ((MainViewModel)DataContext).CancelUpload();
      }
   }
}
