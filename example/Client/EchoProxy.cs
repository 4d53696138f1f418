/*
 * Client proxy for the Echo web method that also carries the caller GUID, progress handler and
 * last response length that a progress extension can read through IProgressNotifier.
 */
using System.Net;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using SelraNia.Common.SoapExtension;

namespace SelraNia.Web.Extensions.Example
{
   // Proxy for example/Server/Echo.asmx that takes ABProgressExtension's reports.
   [WebServiceBinding (Name = "EchoServiceSoap", Namespace = EchoProxy.ServiceNamespace)]
   public class EchoProxy : SoapHttpClientProtocol, IProgressNotifier
   {
      public const string ServiceNamespace = "http://selrania.example/syrenix";

      public EchoProxy (string url)
      {
         Url = url;
      }

      public string CallerGuid { get; set; }
      public ProgressNotifierDelegate ProgressHandler { get; set; }
      public long ContentLength { get; private set; }

      protected override WebResponse GetWebResponse (WebRequest request)
      {
         WebResponse response = base.GetWebResponse (request);
         // Recorded on every response, so ContentLength holds the size of the latest reply;
         // HttpWebResponse gives -1 when the header is absent.
         ContentLength = response.ContentLength;
         return response;
      }

      [SoapDocumentMethod (ServiceNamespace + "/Echo", RequestNamespace = ServiceNamespace,
         ResponseNamespace = ServiceNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
      public string Echo (string text)
      {
         // Invoke returns the wrapped results in order, so element 0 is the web method's string
         // return value.
         return (string)Invoke ("Echo", new object[] { text })[0];
      }
   }
}
