/*
 * Gzip-compresses large outgoing client SOAP requests and inflates gzip-framed incoming server
 * requests, putting an in-memory buffer in place of the transport stream. ChainStream keeps the
 * transport stream in m_oldStream and hands the serializer a MemoryStream in m_newStream.
 * ProcessMessage then routes each stage to a client or server hook. After serialization the buffer
 * is rewound and copied or compressed into the transport stream; before deserialization the
 * transport stream is copied or decompressed into the buffer, which is then rewound for the
 * deserializer. The size threshold and copy buffer size are read once in the static constructor
 * and shared by all instances.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Web;
using System.Web.Services.Protocols;

using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Config;

namespace SelraNia.Web.Extensions
{
   public class ABSoapExtension : SoapExtension
   {

      /// <summary>
      /// Runs once per type; any failure while creating the logger or configuring log4net is
      /// swallowed, so log may stay null, which is why each use of log is null-checked.
      /// </summary>
      static ABSoapExtension()
      {
         try
         {
            log = log4net.LogManager.GetLogger(typeof(ABSoapExtension));
            string configPath = ConfigurationReader.GetClientConfigPath();
            // Outside a web request, a client config file found through the registry configures
            // log4net if it exists; otherwise the application's own configuration is used.
            if (!ConfigurationReader.IsWebApplication && File.Exists(configPath))
            {
               XmlConfigurator.Configure(new FileInfo(configPath));
            }
            else
            {
               XmlConfigurator.Configure();
            }
         }
         catch (Exception)
         { }

         // Both values are byte counts; with no app settings, client requests over 1048576 bytes
         // are compressed and stream copies move 8192 bytes per read.
         streamSize = ConfigurationReader.GetAppSetting(AppSettingsKeys.MaxUncompressedStreamSize, 1048576); // default 1MB
         bufferSize = ConfigurationReader.GetAppSetting(AppSettingsKeys.StreamOperationBufferSize, 8192); // default 8kB
         if (log != null)
         {
            log.InfoFormat("ABSoapExtension - loading: streamSize = {0}, bufferSize = {1}.", streamSize, bufferSize);
         }
      }

      /// <summary>
      /// Client request bodies strictly longer than this many bytes are compressed in
      /// OnClientAfterSerialize.
      /// </summary>
      protected static readonly int streamSize;
      /// <summary>
      /// Chunk size used by the read and write loops in Compress and Decompress.
      /// </summary>
      protected static readonly int bufferSize;

      protected static ILog log;



      // The SoapExtension member variables
      private readonly Byte[] gzipHeader = new Byte[] { 0x1F, 0x8B };
      protected Stream           m_oldStream;    // Holds the Stream before SoapExtension modifications
      protected Stream           m_newStream;    // Holds the Stream after SoapExtension modifications

      /// <summary>
      /// Peeks at the first bytes of stream and compares them with gzipHeader, then restores the
      /// original position so a later copy or decompression starts where it would have; the stream
      /// must support getting and setting Position.
      /// </summary>
      private bool IsCompressed (Stream stream)
      {
         if (stream == null)
            throw new ArgumentException ("Argument cannot be null.", "stream");

         // Record starting position
         long posBeforeReading = stream.Position;

         // Read the bytes at the start of the Stream
         Byte[] headerBytes = new Byte[gzipHeader.Length];
         // A short read, such as a one-byte body giving count 1, is treated as not compressed.
         int count = stream.Read (headerBytes, 0, headerBytes.Length);

         // Restore position
         stream.Position = posBeforeReading;

         // Return false if we didn't get the correct number of bytes
         if (count != headerBytes.Length)
            return false;

         // If the number of bytes read isn't as expected, return false
         for (int i = 0; i < headerBytes.Length; i++ )
         {
            if (headerBytes[i] != gzipHeader[i])
               return false;
         }

         // We're a match
         return true;
      }

      private void Compress ()
      {
         DateTime time = DateTime.Now;

         // Compress the contents of m_newStream and write it to m_oldStream
         GZipStream gzipStream = new GZipStream (m_oldStream, CompressionMode.Compress, true);
         Byte [] buffer = new Byte [bufferSize];
         int bytesRead = bufferSize;
         // The serializer left the buffer positioned at its end, so it is rewound first; the loop
         // ends when Read returns 0.
         m_newStream.Seek (0, SeekOrigin.Begin);
         do
         {
            bytesRead = m_newStream.Read (buffer, 0, bufferSize);
            if (bytesRead > 0)
               gzipStream.Write (buffer, 0, bytesRead);
         }
         while (bytesRead > 0);
         // Closing the GZipStream writes the final compressed block and footer; because leaveOpen
         // was true, m_oldStream itself stays open for the transport.
         gzipStream.Flush ();

         // Must Close the gzipStream
         gzipStream.Close ();
         if (log != null)
         {
            log.DebugFormat("ABSoapExtension - compression: {0}.", DateTime.Now - time);
         }

      }

      /// <summary>
      /// Inflates m_oldStream into m_newStream until the gzip stream returns 0 bytes;
      /// ProcessMessage rewinds m_newStream afterwards.
      /// </summary>
      private void Decompress ()
      {
         DateTime time = DateTime.Now;

         // Uncompress the contents of m_oldStream and write it to m_newStream
         GZipStream gzipStream = new GZipStream (m_oldStream, CompressionMode.Decompress, true);
         Byte [] buffer = new Byte [bufferSize];
         int bytesRead = bufferSize;
         do
         {
            bytesRead = gzipStream.Read (buffer, 0, bufferSize);
            if (bytesRead > 0)
               m_newStream.Write (buffer, 0, bytesRead);
         }
         while (bytesRead > 0);
         m_newStream.Flush ();

         // Must Close the gzipStream
         gzipStream.Close ();
         if (log != null)
         {
            log.DebugFormat("ABSoapExtension - decompression: {0}.", DateTime.Now - time);
         }
      }

      /// <summary>
      /// Reads the whole source as text from its current position and writes it out followed by a
      /// line break, holding the full content in memory; subclasses may override how streams are
      /// copied.
      /// </summary>
      protected virtual void Copy (Stream from, Stream to)
      {
         TextReader reader = new StreamReader (from);
         TextWriter writer = new StreamWriter (to);
         writer.WriteLine (reader.ReadToEnd ());
         writer.Flush ();
      }

      /// <summary>
      /// No per-service or per-method state is kept, so both GetInitializer overloads return null
      /// and Initialize ignores its argument.
      /// </summary>
      public override void Initialize (Object initializer)
      {
      }


      public override Object GetInitializer (Type serviceType)
      {
         return null;
      }


      public override Object GetInitializer (LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
      {
         return null;
      }

      // Stream manipulation is performed within this public class member
      // in SOAP envelope serialization/deserialization stages.
      public override void ProcessMessage (SoapMessage message)
      {
         // Each stage is passed to the server hook or the client hook depending on the message
         // type; any other stage value raises NotSupportedException.
         switch (message.Stage)
         {
            case SoapMessageStage.BeforeSerialize:
               if (message is SoapServerMessage)
                  OnServerBeforeSerialize (message as SoapServerMessage);
               else if (message is SoapClientMessage)
                  OnClientBeforeSerialize (message as SoapClientMessage);
               break;
            case SoapMessageStage.AfterSerialize:
               // Rewinds the buffer the serializer just filled so the hook copies it from the
               // start.
               m_newStream.Position = 0;
               if (message is SoapServerMessage)
                  OnServerAfterSerialize (message as SoapServerMessage);
               else if (message is SoapClientMessage)
                  OnClientAfterSerialize (message as SoapClientMessage);
               break;
            case SoapMessageStage.BeforeDeserialize:
               if(message is SoapServerMessage)
                  OnServerBeforeDeserialize (message as SoapServerMessage);
               else if (message is SoapClientMessage)
                  OnClientBeforeDeserialize (message as SoapClientMessage);
               // After the hook fills the buffer, rewinding lets the deserializer read it from the
               // beginning.
               m_newStream.Position = 0;
               break;
            case SoapMessageStage.AfterDeserialize:
               // Rewound so AfterDeserialize hooks in subclasses can read the buffer from its
               // start.
               m_newStream.Position = 0;
               if (message is SoapServerMessage)
                  OnServerAfterDeserialize (message as SoapServerMessage);
               else if (message is SoapClientMessage)
                  OnClientAfterDeserialize (message as SoapClientMessage);
               break;
            default:
               throw new NotSupportedException (message.Stage.ToString ());
         }
      }


      /// <summary>
      /// The returned MemoryStream is what the serializer writes to and the deserializer reads
      /// from; the transport stream is reached only through m_oldStream in the hooks.
      /// </summary>
      public override Stream ChainStream (Stream stream)
      {
         // Save the old Stream for reading later
         m_oldStream = stream;

         // Create new "working" Stream
         m_newStream = new MemoryStream ();

         // Return the new "working" Stream to the next public class in the chain
         return m_newStream;
      }


      public virtual void OnClientBeforeSerialize (SoapClientMessage message)
      {
      }


      /// <summary>
      /// The comparison is strict, so with the default threshold a body of exactly 1048576 bytes
      /// goes out uncompressed.
      /// </summary>
      public virtual void OnClientAfterSerialize (SoapClientMessage message)
      {
         // Copy contents of new stream to old stream
         if (message.Stream.Length > streamSize)
         {
            try
            {
               Compress ();
            }
            catch (Exception e)
            {
               // Compression errors are logged, and a plain copy of the buffer is attempted
               // instead.
               if (log != null)
               {
                  log.Error("ABSoapExtension.Compress failed.", e);
               }
               Copy (m_newStream, m_oldStream);
            }

         }
         else
         {
            Copy (m_newStream, m_oldStream);
         }
      }

      /// <summary>
      /// Client responses are copied as text; no decompression is attempted on this side.
      /// </summary>
      public virtual void OnClientBeforeDeserialize (SoapClientMessage message)
      {
         // Copy contents of old stream to new stream
         Copy (m_oldStream, m_newStream);
      }

      public virtual void OnClientAfterDeserialize (SoapClientMessage message)
      {
      }

      // Server

      public virtual void OnServerBeforeSerialize (SoapServerMessage message)
      {
      }


      /// <summary>
      /// Server responses are copied unchanged regardless of their size.
      /// </summary>
      public virtual void OnServerAfterSerialize (SoapServerMessage message)
      {
         // Copy contents of new stream to old stream
         Copy (m_newStream, m_oldStream);
      }

      /// <summary>
      /// Only requests whose leading bytes match gzipHeader are inflated; anything else is copied
      /// as text.
      /// </summary>
      public virtual void OnServerBeforeDeserialize (SoapServerMessage message)
      {
         // Copy contents of old stream to new stream
         if (IsCompressed (m_oldStream))
         {
            try
            {
               Decompress ();
            }
            catch (Exception e)
            {
               // Decompression errors are logged, and a plain copy of the transport stream is
               // attempted instead.
               if (log != null)
               {
                  log.Error("ABSoapExtension.Decompress failed.", e);
               }

               Copy (m_oldStream, m_newStream);
            }
         }
         else
         {
            Copy (m_oldStream, m_newStream);
         }
      }

      public virtual void OnServerAfterDeserialize (SoapServerMessage message)
      {
      }
   }   

}
