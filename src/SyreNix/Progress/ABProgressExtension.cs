using System;
using System.IO;
using System.Web.Services;
using System.Web.Services.Protocols;
using SelraNia.Common.SoapExtension;

namespace SelraNia.Web.Extensions.Progress
{
   #region ProgressSoapExtension
   /// <summary>
   /// Client-side progress reporting. ProcessMessage is replaced without calling the base, so this
   /// extension never compresses or decompresses. Its byte Copy also serves any base handler that
   /// calls Copy.
   /// </summary>
   public class ABProgressExtension : ABSoapExtension
   {
      #region Web_Service_methods
      public override Object GetInitializer(Type serviceType)
      {
         return null;
      }

      // Attribute methods
      public override Object GetInitializer(LogicalMethodInfo methodInfo,
                                        SoapExtensionAttribute attribute)
      {
         return null;
      }

      // SOAP extension methods
      public override void Initialize(Object initializer)
      {
         // initializer not used
      }
      #endregion

      #region Process_messages
      /// <summary>
      /// Runs at AfterSerialize. The serializer left m_newStream at its end, so it is rewound
      /// before being sent to the wire stream.
      /// </summary>
      private void ProcessRequestMessage (SoapMessage soapMessage)
      {
         ProgressInitialization (soapMessage as SoapClientMessage);
         m_status = ProgressStatus.Request;

         // We reset the position of the new Stream 
         // we previously created in ChainStream 
         // and copy the client SOAP message to the 
         // newStream. 
         m_newStream.Position = 0;
         Copy (m_newStream, m_oldStream);         
      }

      private void ProcessResponseMessage (SoapMessage soapMessage)
      {
         ProgressInitialization (soapMessage as SoapClientMessage);
         m_status = ProgressStatus.Response;
         // We copy the old Stream containing the SOAP response 
         // to the new Stream. Because we are dealing with a client, 
         // we do not have to reset the position of the newStream.
         try
         {
            Copy (m_oldStream, m_newStream);
         }
         finally
         {
            // Done in finally so the deserializer starts at the beginning even when the copy
            // throws partway.
            m_newStream.Position = 0;
         }
      }
      #endregion

      #region  Report_progress
      /// <summary>
      /// Byte copy, unlike the base text copy, so no line terminator is added.
      /// </summary>
      protected override void Copy (Stream from, Stream to)
      {
         // progress creation
         int processedSize = 0;
         byte[] buffer = new byte [bufferSize];

         // Write the contents of the source stream to the
         // destination stream.
         while (true)
         {
            int numBytes = from.Read (buffer, 0, bufferSize);

            // all data is coppied. Cannot no longer count.
            if (numBytes == 0)
               break;

            to.Write (buffer, 0, numBytes);
            processedSize += numBytes;

            // send progress to UI
            if (m_reportProgress)
            {
               // After the first full buffer, reports are skipped until a fifth of m_totalSize is
               // reached, then sent for every chunk. E.g. bufferSize 8192 and total 100000: 8192
               // and 16384 are skipped, and 24576 onward are reported. With m_totalSize -1, -1 / 5
               // is 0, so every chunk is reported.
               if (processedSize >= bufferSize && processedSize < m_totalSize / 5)
                  continue;
               ReportProgress (processedSize);
            }
         }
      }

      /// <summary>
      /// Nothing happens unless the proxy implements IProgressNotifier. m_reportProgress then stays
      /// false and Copy only copies.
      /// </summary>
      private void ProgressInitialization (SoapClientMessage clientMessage)
      {
         if (clientMessage.Client is IProgressNotifier)
         {
            IProgressNotifier proxyNotifier = clientMessage.Client as IProgressNotifier;

            m_reportProgress = true;
            GetContentLength (clientMessage, proxyNotifier);
            EnsureCallerDetailsInitialized (proxyNotifier);
         }
      }

      /// <summary>
      /// Takes the caller GUID and handler from the proxy once per extension instance, then clears
      /// them on the proxy. The proxy must set them again before its next call. They are read
      /// before being cleared.
      /// </summary>
      private void EnsureCallerDetailsInitialized (IProgressNotifier proxy)
      {
         if (String.IsNullOrEmpty (m_callerGuid))
         {
            m_callerGuid = proxy.CallerGuid;
            m_progressHandler = proxy.ProgressHandler;
            proxy.CallerGuid = String.Empty;
            proxy.ProgressHandler = null;            
         }
      }

      /// <summary>
      /// -1 marks an unknown total for every stage except AfterSerialize and BeforeDeserialize.
      /// </summary>
      private void GetContentLength (SoapClientMessage clientMessage,
                                       IProgressNotifier proxy)
      {
         // When we get this message stage, the proxy's 
         // ContentLength property will be populated with the 
         // value of the old stream. 
         if (clientMessage.Stage == SoapMessageStage.BeforeDeserialize)
         {
            m_totalSize = proxy.ContentLength;
         }
         else
         {
            if (clientMessage.Stage == SoapMessageStage.AfterSerialize)
            {
               m_totalSize = clientMessage.Stream.Length;
            }
            else
            {
               m_totalSize = -1;
            }
         }
      }

      private void ReportProgress (int processedSize)
      {
         // Without a handler no report is sent, but the copy still runs.
         if (m_progressHandler != null)
         {
            ProgressNotifierEventArgs e = new ProgressNotifierEventArgs (
               m_callerGuid, processedSize, m_totalSize, m_status);
            m_progressHandler (this, e);
         }
      }

      #endregion

      public override System.IO.Stream ChainStream (System.IO.Stream stream)
      {
         return base.ChainStream (stream);
      }

      public override void ProcessMessage (SoapMessage message)
      {
         switch (message.Stage)
         {
            case SoapMessageStage.AfterSerialize:
               ProcessRequestMessage (message);
               break;
            case SoapMessageStage.BeforeDeserialize:
               ProcessResponseMessage (message);
               break;
            case SoapMessageStage.BeforeSerialize:
            case SoapMessageStage.AfterDeserialize:
               break;
            default:
               ABSoapExtension.log.Debug ("Undefined progressSoapExtension's message stage.");
               break;
         }
      }

      ~ABProgressExtension ()
      {
         m_callerGuid = null;
         m_progressHandler = null;
      }

      string debugMessageHeading = "Progress extension: ";
      #region member_variables
      string m_callerGuid;
      int m_processedSize;
      long m_totalSize;
      bool m_reportProgress;
      ProgressStatus m_status;
      ProgressNotifierDelegate m_progressHandler;
      #endregion
   }
   #endregion


}
