/*
 * Builds the control from its XAML alone; it has no logic of its own.
 */
namespace SeamUploader
{
   public partial class InitialControl
   {
      public InitialControl()
      {
         InitializeComponent();
      }
   }
}
