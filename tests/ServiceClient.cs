/*
 * Test helpers that start a local copy of the repository web service through a bash script and
 * call it as a SOAP 1.1 client. Service runs the start script with ports 18080 and 19000, polls
 * until the endpoint answers, and runs the script's stop command on Dispose. ServiceClient builds
 * each request body from name/value argument pairs and shares one cookie container across all its
 * calls. When a file is sent or received, it travels as a gzip-compressed DIME record that follows
 * the envelope's record. Any SOAP fault in a response is thrown as a SoapFault.
 */
namespace SybeTor.Tests
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.IO;
  using System.IO.Compression;
  using System.Linq;
  using System.Net;
  using System.Security.Cryptography;
  using System.Text;
  using System.Xml.Linq;

  /// <summary>
  /// Starts Repository.asmx with SybeTor.BridgeServer/start on ports of its own, and stops it.
  /// </summary>
  public class Service : IDisposable
  {
    public const string Url = "http://127.0.0.1:18080/Repository.asmx";
    /// <summary>
    /// Root walks up from the base directory to the first folder holding SybeTor.BridgeServer, and
    /// the script is that folder's SybeTor.BridgeServer/start.
    /// </summary>
    static readonly string start = Path.Combine(Root(AppDomain.CurrentDomain.BaseDirectory), "SybeTor.BridgeServer", "start");

    public Service()
    {
      Run(start + " 18080 19000");
      // Polls every half second. Once two minutes have passed, the exception filter is false and
      // the WebException leaves the constructor.
      for (DateTime until = DateTime.Now.AddMinutes(2); ; )
      {
        try
        {
          using (WebRequest.Create(Url).GetResponse()) return;
        }
        catch (WebException) when (DateTime.Now < until)
        {
          System.Threading.Thread.Sleep(500);
        }
      }
    }

    public void Dispose() { Run(start + " stop 18080"); }

    static void Run(string command)
    {
      // Blocks until bash exits. The command string becomes bash's arguments, so the script path
      // runs with the words after it.
      using (Process process = Process.Start(new ProcessStartInfo("bash", command) { UseShellExecute = false }))
        process.WaitForExit();
    }

    static string Root(string folder)
    {
      // The trailing slash is trimmed so GetDirectoryName moves up one level rather than only
      // dropping the slash.
      return Directory.Exists(Path.Combine(folder, "SybeTor.BridgeServer")) ? folder : Root(Path.GetDirectoryName(folder.TrimEnd('/')));
    }
  }

  public class SoapFault : Exception
  {
    public SoapFault(string message) : base(message) { }
  }

  /// <summary>
  /// A remote client of the service: SOAP 1.1 over HTTP, its own cookies, and files as
  /// gzip-compressed DIME attachments.
  /// </summary>
  public class ServiceClient
  {
    public static readonly XNamespace Ns = "http://www.sourcebridge.example/SCCBridge";
    static readonly XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
    readonly CookieContainer cookies = new CookieContainer();

    /// <summary>The file attached to the last response, or null.</summary>
    public byte[] Received;

    public long LogIn(string credentials = "tester;secret;")
    {
      RSACryptoServiceProvider key = new RSACryptoServiceProvider();
      key.FromXmlString(Text("GetPublicKey"));
      // Encrypt with false uses PKCS#1 v1.5 padding rather than OAEP. The base64 ciphertext goes
      // as Credentials, and the text result is parsed as a long.
      return long.Parse(Text("Login", "Credentials", Convert.ToBase64String(key.Encrypt(Encoding.UTF8.GetBytes(credentials), false))));
    }

    public string Text(string method, params object[] args) { return Send(method, null, args); }

    public string Send(string method, byte[] file, params object[] args)
    {
      // Login yields LoginResult. The string cast gives null if that element is absent.
      return (string)Call(method, file, args).Element(Ns + (method + "Result"));
    }

    /// <summary>OpenList or OpenHistory, then Fetch of all that it holds.</summary>
    public List<XElement> Fetch(string open, params object[] args)
    {
      // The text result of the open call becomes the records argument of Fetch, and every SCCItem
      // below the response is returned.
      return Call("Fetch", null, "records", Text(open, args)).Descendants(Ns + "SCCItem").ToList();
    }

    public XElement Call(string method, byte[] file, params object[] args)
    {
      XElement body = new XElement(Ns + method);
      // Arguments alternate name and value, so ("Credentials", x) adds
      // <Credentials>x</Credentials> in Ns. An odd count throws on args[i + 1].
      for (int i = 0; i < args.Length; i += 2) body.Add(new XElement(Ns + (string)args[i], args[i + 1]));
      byte[] message = Encoding.UTF8.GetBytes(new XElement(soap + "Envelope", new XElement(soap + "Body", body)).ToString());

      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Service.Url);
      request.Method = "POST";
      request.CookieContainer = cookies;
      request.Headers["SOAPAction"] = "\"" + Ns.NamespaceName + "/" + method + "\"";
      request.ContentType = file == null ? "text/xml; charset=utf-8" : "application/dime";
      if (file != null)
      {
        MemoryStream dime = new MemoryStream();
        // Flag 4 marks the envelope's record as the message's first and flag 2 marks the
        // attachment's record as its last. The envelope is typed by URI (format 2) and the file by
        // media type (format 1).
        Record(dime, 4, 2, soap.NamespaceName, message);
        Record(dime, 2, 1, "application/x-gzip-compressed", Gzip(file, CompressionMode.Compress));
        message = dime.ToArray();
      }
      using (Stream stream = request.GetRequestStream()) stream.Write(message, 0, message.Length);

      WebResponse response;
      try
      {
        response = request.GetResponse();
      }
      catch (WebException e) when (e.Response != null)
      {
        // A response with an HTTP error status is read like any other, so a fault in its body
        // still reaches the check below.
        response = e.Response;
      }
      MemoryStream answer = new MemoryStream();
      using (response) response.GetResponseStream().CopyTo(answer);
      message = answer.ToArray();
      // Reset on every call, so it only ever holds the last response's file.
      Received = null;
      if (response.Headers["Content-Type"].StartsWith("application/dime"))
      {
        List<byte[]> records = Records(message);
        message = records[0];
        Received = Gzip(records[1], CompressionMode.Decompress);
      }

      XDocument document = XDocument.Parse(Encoding.UTF8.GetString(message));
      XElement fault = document.Descendants(soap + "Fault").FirstOrDefault();
      // faultstring is read without a namespace.
      if (fault != null) throw new SoapFault((string)fault.Element("faultstring"));
      // Single throws unless exactly one such element exists.
      return document.Descendants(Ns + (method + "Response")).Single();
    }

    static byte[] Gzip(byte[] data, CompressionMode mode)
    {
      MemoryStream result = new MemoryStream();
      // When compressing, the stream writes into result and must be disposed, writing its
      // remaining output, before ToArray. When decompressing, it reads a new stream over data and
      // copies into result.
      using (GZipStream gzip = new GZipStream(mode == CompressionMode.Compress ? result : new MemoryStream(data), mode))
      {
        if (mode == CompressionMode.Compress) gzip.Write(data, 0, data.Length);
        else gzip.CopyTo(result);
      }
      return result.ToArray();
    }

    // A DIME record, version 1: flags 4 for the first, 2 for the last; format 1 media type, 2 URI.
    static void Record(Stream dime, int flags, int format, string type, byte[] data)
    {
      byte[] typeBytes = Encoding.ASCII.GetBytes(type);
      // Byte 0 holds version 1 (8) ORed with the flags. The format sits in byte 1's high nibble.
      // Bytes 2 to 5 hold zero options and ID lengths, and byte 7 holds the type length, so only
      // its low byte is kept. Bytes 8 to 11 hold the big-endian data length.
      dime.Write(new byte[] { (byte)(8 | flags), (byte)(format << 4), 0, 0, 0, 0, 0, (byte)typeBytes.Length,
        (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length }, 0, 12);
      dime.Write(typeBytes, 0, typeBytes.Length);
      // -n & 3 is the padding to a multiple of four: the 41-byte envelope URI gets 3 bytes,
      // reaching 44.
      dime.Write(new byte[3], 0, -typeBytes.Length & 3);
      dime.Write(data, 0, data.Length);
      dime.Write(new byte[3], 0, -data.Length & 3);
    }

    static List<byte[]> Records(byte[] dime)
    {
      List<byte[]> records = new List<byte[]>();
      for (int at = 0; at < dime.Length; )
      {
        int length = dime[at + 8] << 24 | dime[at + 9] << 16 | dime[at + 10] << 8 | dime[at + 11];
        // Skips the header, then the options, ID and type, each rounded up to four by (n + 3) &
        // ~3. A type length of 41 becomes 44.
        at += 12 + (((dime[at + 2] << 8 | dime[at + 3]) + 3) & ~3) + (((dime[at + 4] << 8 | dime[at + 5]) + 3) & ~3)
          + (((dime[at + 6] << 8 | dime[at + 7]) + 3) & ~3);
        records.Add(dime.Skip(at).Take(length).ToArray());
        // Moves past the data and its padding to the next record.
        at += (length + 3) & ~3;
      }
      return records;
    }
  }
}
