/*
 * Offers a newer program version. Install opens the installer's download address and sets
 * UpdateState to Exit, while Continue sets Continue; both buttons close the dialog with a true
 * result.
 */
using System.Diagnostics;
using System.Windows;
using JalnebexCommon.Model;
using SeamUploader.ViewModel;

namespace SeamUploader
{
   public enum UpdateState
   {
      Continue,
      Exit
   }

   public partial class ProgramUpdateDialog
   {
      private readonly string _filename;

      /// <summary>
      /// Stays Continue if the dialog closes without a button, since Continue is the enum's zero
      /// value.
      /// </summary>
      public UpdateState UpdateState { get; private set; }

      public ProgramUpdateDialog(string version, string filename)
      {
         InitializeComponent();
         _filename = filename;
         MessageText.Text = $"Seam Uploader version {version} is available.";
      }

      private void InstallButton_Click(object sender, RoutedEventArgs e)
      {
         // Opens the installer that lies beside the pointer with the system's handler.
         Process.Start($"https://{UrlInfo.GetBaseInstallerUrl(MainViewModel.Environment)}/installers/UPL/current/{_filename}");
         UpdateState = UpdateState.Exit;
         DialogResult = true;
      }

      private void ContinueButton_Click(object sender, RoutedEventArgs e)
      {
         UpdateState = UpdateState.Continue;
         DialogResult = true;
      }
   }
}
