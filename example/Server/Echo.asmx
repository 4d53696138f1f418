<%@ WebService Language="C#" Class="EchoService" %>

using System.Web.Services;

[WebService(Namespace = "http://selrania.example/syrenix")]
public class EchoService : WebService
{
   [WebMethod]
   public string Echo (string text)
   {
      return text;
   }
}
