/*
 * Defines how a proxy passes progress reports to its caller: the proxy exposes a caller GUID, a
 * handler and the response length, and each report carries that GUID, the bytes processed, the
 * total and whether the request or the response is under way.
 */
using System;

namespace SelraNia.Common.SoapExtension
{
   // Implemented by a caller's proxy (a SoapHttpClientProtocol) that wants ABProgressExtension's reports.
   public interface IProgressNotifier
   {
      string CallerGuid { get; set; }
      ProgressNotifierDelegate ProgressHandler { get; set; }
      /// <summary>
      /// Read-only here; EchoProxy fills it from each response.
      /// </summary>
      long ContentLength { get; }
   }

   public delegate void ProgressNotifierDelegate (object sender, ProgressNotifierEventArgs e);

   public enum ProgressStatus
   {
      Request,
      Response
   }

   public class ProgressNotifierEventArgs : EventArgs
   {
      public ProgressNotifierEventArgs (string callerGuid, long processedSize, long totalSize, ProgressStatus status)
      {
         CallerGuid = callerGuid;
         ProcessedSize = processedSize;
         TotalSize = totalSize;
         Status = status;
      }

      public string CallerGuid { get; private set; }
      public long ProcessedSize { get; private set; }
      public long TotalSize { get; private set; }
      public ProgressStatus Status { get; private set; }
   }
}
