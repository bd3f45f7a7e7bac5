using System.Collections.Generic;
using JalnebexCommon.Model;

namespace SeamUploader
{
   public partial class UploadReportDialog
   {
      /// <summary>
      /// Lists each file name with its status; binding the dictionary makes each item a key-value
      /// pair.
      /// </summary>
      public UploadReportDialog(Dictionary<string, UploadStatus> report)
      {
         InitializeComponent();
         ReportList.ItemsSource = report;
      }
   }
}
