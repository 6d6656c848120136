// A stand-in for WSE 2.0 (Microsoft.Web.Services2), which no registry serves. It holds only the
// members that Repository.asmx.cs uses: a SOAP extension that reads a request's DIME attachments
// and sends a response's attachments as a DIME message (version 1).
namespace Microsoft.Web.Services2
{
  using System;
  using System.IO;
  using System.Web;
  using System.Web.Services.Protocols;
  using Microsoft.Web.Services2.Attachments;
  using Microsoft.Web.Services2.Dime;

  public class SoapContext
  {
    readonly AttachmentCollection attachments = new AttachmentCollection();
    readonly Security security = new Security();

    public AttachmentCollection Attachments { get { return attachments; } }
    public Security Security { get { return security; } }

    internal static SoapContext OfRequest(string key, bool create)
    {
      SoapContext context = (SoapContext)HttpContext.Current.Items[key];
      if (context == null && create)
      {
        context = new SoapContext();
        HttpContext.Current.Items[key] = context;
      }
      return context;
    }
  }

  public class Security
  {
    readonly Timestamp timestamp = new Timestamp();

    public Timestamp Timestamp { get { return timestamp; } }
  }

  public class Timestamp
  {
    /// <summary>
    /// This stub only stores the value and nothing reads it, while WSE uses it to set when the
    /// timestamp it adds to a message expires.
    /// </summary>
    public int TtlInSeconds { get; set; }
  }

  /// <summary>
  /// The attachments of the current HTTP request; null when it came without DIME.
  /// </summary>
  public sealed class RequestSoapContext
  {
    internal const string Key = "Microsoft.Web.Services2.RequestSoapContext";

    /// <summary>
    /// Unlike WSE, which gives a context for every SOAP request it handles, this stub gives one
    /// only when the request came as DIME.
    /// </summary>
    public static SoapContext Current { get { return SoapContext.OfRequest(Key, false); } }
  }

  /// <summary>
  /// The attachments to send with the response to the current HTTP request.
  /// </summary>
  public sealed class ResponseSoapContext
  {
    public static SoapContext Current { get { return SoapContext.OfRequest("Microsoft.Web.Services2.ResponseSoapContext", true); } }
  }

  public class WebServicesExtension : SoapExtension
  {
    const string EnvelopeType = "http://schemas.xmlsoap.org/soap/envelope/";
    Stream wire;
    MemoryStream message;

    public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute) { return null; }
    public override object GetInitializer(Type serviceType) { return null; }
    public override void Initialize(object initializer) { }

    public override Stream ChainStream(Stream stream)
    {
      wire = stream;
      message = new MemoryStream();
      return message;
    }

    /// <summary>
    /// Only DIME is handled here: unlike WSE's extension, this one reads and writes no WS-Security
    /// header.
    /// </summary>
    public override void ProcessMessage(SoapMessage soapMessage)
    {
      if (soapMessage.Stage == SoapMessageStage.BeforeDeserialize)
      {
        if (soapMessage.ContentType.StartsWith(DimeMessage.ContentType))
        {
          AttachmentCollection records = DimeMessage.Read(wire);
          SoapContext request = SoapContext.OfRequest(RequestSoapContext.Key, true);
          records[0].Stream.CopyTo(message);
          for (int i = 1; i < records.Count; i++) request.Attachments.Add(records[i]);
          soapMessage.ContentType = "text/xml; charset=utf-8";
        }
        else
        {
          wire.CopyTo(message);
        }
        message.Position = 0;
      }
      else if (soapMessage.Stage == SoapMessageStage.AfterSerialize)
      {
        AttachmentCollection attachments = ResponseSoapContext.Current.Attachments;
        message.Position = 0;
        if (attachments.Count == 0)
        {
          message.CopyTo(wire);
          return;
        }
        AttachmentCollection records = new AttachmentCollection();
        records.Add(new DimeAttachment(EnvelopeType, TypeFormat.AbsoluteUri, message));
        for (int i = 0; i < attachments.Count; i++) records.Add(attachments[i]);
        HttpContext.Current.Response.ContentType = DimeMessage.ContentType;
        DimeMessage.Write(wire, records);
      }
    }
  }
}

namespace Microsoft.Web.Services2.Attachments
{
  using System.Collections;
  using Microsoft.Web.Services2.Dime;

  public class AttachmentCollection
  {
    readonly ArrayList items = new ArrayList();

    public DimeAttachment this[int index] { get { return (DimeAttachment)items[index]; } }
    public int Count { get { return items.Count; } }
    public void Add(DimeAttachment attachment) { items.Add(attachment); }
    public void Clear() { items.Clear(); }
  }
}

namespace Microsoft.Web.Services2.Dime
{
  using System;
  using System.IO;
  using System.Text;
  using Microsoft.Web.Services2.Attachments;

  /// <summary>
  /// The TYPE_T of a DIME record.
  /// </summary>
  public enum TypeFormat
  {
    MediaType = 1,
    AbsoluteUri = 2
  }

  public class DimeFormatException : Exception
  {
    public DimeFormatException(string message) : base(message) { }
  }

  public class DimeAttachment
  {
    public DimeAttachment(string type, TypeFormat typeFormat, Stream stream)
    {
      Type = type;
      TypeFormat = typeFormat;
      Stream = stream;
    }

    public string Type { get; private set; }
    public TypeFormat TypeFormat { get; private set; }
    public Stream Stream { get; private set; }
  }

  /// <summary>
  /// Reads and writes DIME version 1 records: a 12-byte header (version, MB, ME and CF flags,
  /// TYPE_T, then the big-endian lengths of options, id, type and data), then the options, id,
  /// type and data, each padded with zero bytes to a multiple of 4.
  /// </summary>
  static class DimeMessage
  {
    public const string ContentType = "application/dime";
    const int Version = 1 << 3, First = 4, Last = 2, Chunked = 1;

    public static AttachmentCollection Read(Stream input)
    {
      AttachmentCollection records = new AttachmentCollection();
      MemoryStream data = null;
      string type = null;
      TypeFormat format = 0;
      byte[] header = new byte[12];

      while ((header[0] & Last) == 0 && ReadFully(input, header))
      {
        if ((header[0] & 0xF8) != Version)
          throw new DimeFormatException("Not a DIME version 1 record");
        ReadPadded(input, header[2] << 8 | header[3]);
        ReadPadded(input, header[4] << 8 | header[5]);
        byte[] typeBytes = ReadPadded(input, header[6] << 8 | header[7]);
        byte[] bytes = ReadPadded(input, header[8] << 24 | header[9] << 16 | header[10] << 8 | header[11]);

        if (data == null)
        {
          data = new MemoryStream();
          type = Encoding.ASCII.GetString(typeBytes);
          format = (TypeFormat)(header[1] >> 4);
        }
        data.Write(bytes, 0, bytes.Length);
        if ((header[0] & Chunked) == 0)
        {
          data.Position = 0;
          records.Add(new DimeAttachment(type, format, data));
          data = null;
        }
      }
      if (records.Count == 0 || data != null)
        throw new DimeFormatException("The DIME message ends early");
      return records;
    }

    public static void Write(Stream output, AttachmentCollection records)
    {
      for (int i = 0; i < records.Count; i++)
      {
        DimeAttachment record = records[i];
        byte[] type = Encoding.ASCII.GetBytes(record.Type);
        MemoryStream data = new MemoryStream();
        record.Stream.Position = 0;
        record.Stream.CopyTo(data);
        int length = (int)data.Length;

        byte[] header = {
          (byte)(Version | (i == 0 ? First : 0) | (i == records.Count - 1 ? Last : 0)),
          (byte)((int)record.TypeFormat << 4), 0, 0, 0, 0,
          (byte)(type.Length >> 8), (byte)type.Length,
          (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length };
        output.Write(header, 0, header.Length);
        WritePadded(output, type, type.Length);
        WritePadded(output, data.GetBuffer(), length);
      }
    }

    static bool ReadFully(Stream input, byte[] buffer)
    {
      int done = 0, got;
      while (done < buffer.Length && (got = input.Read(buffer, done, buffer.Length - done)) > 0) done += got;
      if (done > 0 && done < buffer.Length)
        throw new DimeFormatException("The DIME message ends early");
      return done > 0;
    }

    static byte[] ReadPadded(Stream input, int length)
    {
      byte[] padded = new byte[(length + 3) & ~3];
      if (padded.Length > 0 && !ReadFully(input, padded))
        throw new DimeFormatException("The DIME message ends early");
      Array.Resize(ref padded, length);
      return padded;
    }

    static void WritePadded(Stream output, byte[] bytes, int length)
    {
      output.Write(bytes, 0, length);
      output.Write(new byte[3], 0, (4 - length % 4) % 4);
    }
  }
}
