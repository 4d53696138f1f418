/*
 * Runs the example client once against the collection's shared server and checks that run's wire
 * lengths, printed output and server log. The ClientRun fixture snapshots the wire log length
 * first, so only request lines added by this run are counted, and every test reads the same stored
 * results.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SelraNia.Web.Extensions.Tests
{
   // One run of example/Client, as the README runs it, sending a short text and one far over its
   // MaxUncompressedStreamSize (4096) to the example server; each test reads one job off that run.
   public class ClientRun
   {
      /// <summary>
      /// Ten characters repeated 2400 times gives 24000 characters, far past the 4096 limit.
      /// </summary>
      public static readonly string LongText = string.Concat (Enumerable.Repeat ("long-text-", 2400));
      public readonly string Output;
      public readonly int[] RequestLengths;
      public readonly string ServerLog;

      public ClientRun (ExampleServer server)
      {
         int before = server.WireLog ().Length;
         Output = server.RunClient (Path.Combine (ExampleServer.Root, "example/Client"), null, "short", LongText);
         // Each matching wire log line is taken to hold the path and then the body length;
         // splitting on spaces and parsing field 1 gives one length per request, in send order.
         RequestLengths = server.WireLog ().Skip (before).Where (line => line.StartsWith ("/Echo.asmx "))
            .Select (line => int.Parse (line.Split (' ')[1])).ToArray ();
         ServerLog = server.ServerLog ();
      }
   }

   [Collection ("example server")]
   public class JobTests : IClassFixture<ClientRun>
   {
      private readonly ClientRun run;

      public JobTests (ClientRun run)
      {
         this.run = run;
      }

      [Fact]
      public void ClientGzipsOnlyTheRequestOverMaxUncompressedStreamSize ()
      {
         Assert.Equal (2, run.RequestLengths.Length);
         Assert.True (run.RequestLengths[0] > 300, "the short request should go plain: " + run.RequestLengths[0]);
         // For the long text the bound is 24000 / 10 = 2400 bytes, which a plain 24000-character
         // body cannot meet.
         Assert.True (run.RequestLengths[1] < ClientRun.LongText.Length / 10, "the long request was not gzipped: " + run.RequestLengths[1]);
         // Exactly one compression log line shows that the short request was left alone.
         Assert.Single (Regex.Matches (run.Output, "ABSoapExtension - compression: "));
      }

      [Fact]
      public void ServerUnzipsTheGzippedRequest ()
      {
         Assert.Single (Regex.Matches (run.ServerLog, "ABSoapExtension - decompression: "));
      }

      [Fact]
      public void ResponsesComeBackAsTheWebMethodReturnedThem ()
      {
         Assert.Contains ("5 chars sent: equal", run.Output);
         Assert.Contains (ClientRun.LongText.Length + " chars sent: equal", run.Output);
      }

      [Fact]
      public void ProxyHandlerGetsRequestAndResponseProgressWithItsCallerGuid ()
      {
         // Distinct collapses repeated reports of one phase, leaving one entry per GUID and
         // status.
         string[] events = Regex.Matches (run.Output, @"progress ([0-9a-f-]{36}) (Request|Response) (\d+)/(\d+)").Cast<Match> ()
            .Select (m => m.Groups[1].Value + " " + m.Groups[2].Value).Distinct ().ToArray ();
         string[] guids = events.Select (e => e.Split (' ')[0]).Distinct ().ToArray ();
         // Two texts were sent with a fresh GUID each, so two distinct GUIDs are expected.
         Assert.Equal (2, guids.Length);
         foreach (string guid in guids)
         {
            Assert.Contains (guid + " Request", events);
            Assert.Contains (guid + " Response", events);
         }
      }

      [Fact]
      public void SettingsComeFromAppSettingsWithDefaultsAndLog4netFromEachSidesConfig ()
      {
         // The client's App.config sets MaxUncompressedStreamSize only; its log lines come through ABSettings.xml.
         Assert.Contains ("ABSoapExtension - loading: streamSize = 4096, bufferSize = 8192.", run.Output);
         // The web.config sets neither; its log lines come through the web.config's log4net section.
         Assert.Contains ("ABSoapExtension - loading: streamSize = 1048576, bufferSize = 8192.", run.ServerLog);
      }
   }
}
