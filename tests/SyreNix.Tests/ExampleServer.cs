/*
 * Shared xUnit fixture that starts the example server once for the whole collection through a bash
 * script and stops it on disposal. Tests use it to read the server and wire logs and to run the
 * example client under mono, getting its printed output back as a string.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SelraNia.Web.Extensions.Tests
{
   // Starts example/start-server for the tests of the "example server" collection, and stops it after them.
   public class ExampleServer : IDisposable
   {
      /// <summary>
      /// Five levels above the test binaries' folder; every other path here is built from this
      /// root.
      /// </summary>
      public static readonly string Root = Path.GetFullPath (Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
      public static readonly string Run = Path.Combine (Root, "example/run");
      public readonly string Url = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable ("SYRENIX_PORT") ?? "8080") + "/Echo.asmx";

      public ExampleServer ()
      {
         Process server = Start ("bash", "example/start-server", Root, null);
         // Blocks until the script exits, and a nonzero exit code fails the fixture, so no test in
         // the collection runs against a server that did not start.
         server.WaitForExit ();
         Assert.True (server.ExitCode == 0, "the example server did not start");
      }

      public void Dispose ()
      {
         Start ("bash", "example/start-server stop", Root, null).WaitForExit ();
      }

      public string ServerLog ()
      {
         return File.ReadAllText (Path.Combine (Run, "server.log"));
      }

      public string[] WireLog ()
      {
         return File.ReadAllLines (Path.Combine (Run, "wire.log"));
      }

      // Runs example/Client as the README does, from workingDirectory, and gives what it printed.
      public string RunClient (string workingDirectory, string registryPath, params string[] texts)
      {
         string exe = Path.Combine (Root, "example/Client/bin/Debug/net48/SyreNixClient.exe");
         // Texts are joined with spaces and left unquoted, so a text holding a space reaches the
         // client as several arguments.
         string arguments = "\"" + exe + "\" " + Url + " " + string.Join (" ", texts);
         Process client = Start ("mono", arguments, workingDirectory, registryPath);
         // Output is read to the end before waiting, since a full redirected pipe would otherwise
         // block the child and WaitForExit would never return.
         string output = client.StandardOutput.ReadToEnd ();
         client.WaitForExit ();
         return output;
      }

      private static Process Start (string program, string arguments, string workingDirectory, string registryPath)
      {
         ProcessStartInfo info = new ProcessStartInfo (program, arguments);
         info.WorkingDirectory = workingDirectory;
         info.UseShellExecute = false;
         info.RedirectStandardOutput = program == "mono";
         if (registryPath != null)
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryPath;
         return Process.Start (info);
      }
   }

   [CollectionDefinition ("example server")]
   public class ExampleServerCollection : ICollectionFixture<ExampleServer>
   {
   }
}
