/*
 * Tests edge rules against the shared example server: a bad compressed request must be logged
 * without stopping the server, the progress extension must report to a notifier proxy and then
 * clear its caller details while leaving a plain proxy working, and the client must find its
 * settings either in its working folder or through a registry InstallDir value.
 */
using System;
using System.IO;
using System.Net;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using SelraNia.Web.Extensions.Example;
using Xunit;

namespace SelraNia.Web.Extensions.Tests
{
   [Collection ("example server")]
   public class RuleTests
   {
      private readonly ExampleServer server;

      public RuleTests (ExampleServer server)
      {
         this.server = server;
      }

      [Fact]
      public void RequestWithGzipHeaderThatDoesNotUnzipIsLoggedAndTheServerGoesOn ()
      {
         WebClient web = new WebClient ();
         web.Headers["Content-Type"] = "text/xml; charset=utf-8";
         web.Headers["SOAPAction"] = "\"" + EchoProxy.ServiceNamespace + "/Echo\"";
         // The raw body is posted with SOAP headers but without a proxy; the server answering with
         // an error status makes UploadData throw.
         Assert.Throws<WebException> (() => web.UploadData (server.Url, new byte[] { 0x1F, 0x8B, 1, 2, 3, 4, 5, 6, 7, 8, 9 }));

         Assert.Contains ("ABSoapExtension.Decompress failed.", server.ServerLog ());
         Assert.Equal ("still serving", new EchoProxy (server.Url).Echo ("still serving"));
      }

      // This test assembly's App.config registers ABProgressExtension for the proxies below.
      [Fact]
      public void ProgressExtensionTakesTheCallerDetailsOffANotifierAndLeavesOtherProxiesAlone ()
      {
         int reports = 0;
         EchoProxy notifier = new EchoProxy (server.Url);
         notifier.CallerGuid = Guid.NewGuid ().ToString ();
         notifier.ProgressHandler = (sender, e) => reports++;
         Assert.Equal ("notifier", notifier.Echo ("notifier"));
         // At least one report per phase, request and response, gives the lower bound of 2.
         Assert.True (reports >= 2, "the handler got " + reports + " reports");
         // After the call the test expects the GUID to be reset to an empty string and the handler
         // removed, so each call needs them set again.
         Assert.Equal (String.Empty, notifier.CallerGuid);
         Assert.Null (notifier.ProgressHandler);

         Assert.Equal ("plain", new PlainEchoProxy (server.Url).Echo ("plain"));
      }

      [Fact]
      public void ClientConfigPathIsABSettingsXmlOrTheOneUnderTheRegistrysInstallDir ()
      {
         // A unique temporary folder keeps runs apart; the finally block deletes it with all its
         // contents even when an assertion fails.
         string folder = Path.Combine (Path.GetTempPath (), Guid.NewGuid ().ToString ());
         string registry = Path.Combine (folder, "registry");
         Directory.CreateDirectory (folder);
         try
         {
            // No ABSettings.xml in the working folder and no key: log4net is not set up, so nothing is logged.
            Assert.DoesNotContain ("ABSoapExtension - loading", server.RunClient (folder, registry, "x"));

            // Mono keeps HKLM\SOFTWARE\SelraNia\SelraNia under MONO_REGISTRY_PATH in this form.
            string key = Path.Combine (registry, "LocalMachine/software/selrania/selrania");
            Directory.CreateDirectory (key);
            File.WriteAllText (Path.Combine (key, "values.xml"),
               "<values><value name=\"InstallDir\" type=\"string\">" + folder + "</value></values>");
            File.Copy (Path.Combine (ExampleServer.Root, "example/Client/ABSettings.xml"), Path.Combine (folder, "ABSettings.xml"));
            Directory.CreateDirectory (Path.Combine (folder, "elsewhere"));
            // Run from a subfolder with no ABSettings.xml, so a loading line here shows the
            // settings were reached through the InstallDir value.
            Assert.Contains ("ABSoapExtension - loading", server.RunClient (Path.Combine (folder, "elsewhere"), registry, "x"));
         }
         finally
         {
            Directory.Delete (folder, true);
         }
      }

      /// <summary>
      /// Same binding and Echo method as EchoProxy but without IProgressNotifier, for checking a
      /// proxy that the extension has no caller details to take from.
      /// </summary>
      [WebServiceBinding (Name = "EchoServiceSoap", Namespace = EchoProxy.ServiceNamespace)]
      public class PlainEchoProxy : SoapHttpClientProtocol
      {
         public PlainEchoProxy (string url)
         {
            Url = url;
         }

         [SoapDocumentMethod (EchoProxy.ServiceNamespace + "/Echo", RequestNamespace = EchoProxy.ServiceNamespace,
            ResponseNamespace = EchoProxy.ServiceNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
         public string Echo (string text)
         {
            return (string)Invoke ("Echo", new object[] { text })[0];
         }
      }
   }
}
