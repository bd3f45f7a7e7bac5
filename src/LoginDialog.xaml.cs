/*
 * Asks for a user name, prefilled with the one passed in; UserName is set only when OK is pressed.
 */
using System.Windows;

namespace SeamUploader
{
   public partial class LoginDialog
   {
      public string UserName { get; private set; }

      public LoginDialog(string userName)
      {
         InitializeComponent();
         UserNameLabel.Content = Properties.Resources.UserName;
         UserNameBox.Text = userName;
      }

      private void OkButton_Click(object sender, RoutedEventArgs e)
      {
         UserName = UserNameBox.Text;
         // Setting DialogResult closes the dialog and makes ShowDialog return true.
         DialogResult = true;
      }
   }
}
