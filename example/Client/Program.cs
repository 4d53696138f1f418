/*
 * Sends each text after the URL argument to Echo, prints progress reports and whether each reply
 * matched, and exits with the number of mismatches; two texts that both come back equal give exit
 * code 0.
 */
using System;
using SelraNia.Common.SoapExtension;

namespace SelraNia.Web.Extensions.Example
{
   // Usage: SyreNixClient.exe URL TEXT [TEXT ...]: sends each text to Echo and tells whether it came back equal.
   public class Program
   {
      public static int Main (string[] args)
      {
         EchoProxy proxy = new EchoProxy (args[0]);
         int different = 0;
         for (int i = 1; i < args.Length; i++)
         {
            // Both are set before every call because the tests expect the progress extension to
            // clear them once a call ends.
            proxy.CallerGuid = Guid.NewGuid ().ToString ();
            proxy.ProgressHandler = PrintProgress;
            string answer = proxy.Echo (args[i]);
            bool equal = answer == args[i];
            Console.WriteLine ("{0} chars sent: {1}", args[i].Length, equal ? "equal" : "different");
            if (!equal)
               different++;
         }
         return different;
      }

      private static void PrintProgress (object sender, ProgressNotifierEventArgs e)
      {
         Console.WriteLine ("progress {0} {1} {2}/{3}", e.CallerGuid, e.Status, e.ProcessedSize, e.TotalSize);
      }
   }
}
