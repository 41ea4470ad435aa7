/*
 * Wraps a document and turns it into an XML body whose root is File. The static GetItemBody copies
 * a document version's name, size and base64 content into a File object and serializes it through
 * XmlUtils; the instance overload calls it with the wrapped document and logs the result.
 */
namespace Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers
{
  using System;
  using Base;
  using ExchangeMigratorDefs.Interfaces;
  using ExchangeMigratorDefs.Utils;
  using ZaltavexUtils.Log;
  using System.Xml.Serialization;

  public class DocumentWrapper : ItemWrapper
  {
    private readonly IDocument m_document;

    public DocumentWrapper(IDocument document)
      : base(document, "DocumentWrapper")
    {
      m_document = document;
    }

    /// <summary>
    /// Only name, size and content are filled; the other string elements stay empty and sensitivity
    /// stays 0.
    /// </summary>
    public static string GetItemBody(IDownloadedDocumentVersion documentVersion)
    {
      File document = new File
      {
        Name = documentVersion.FileName,
        Size = documentVersion.ContentSize,
        Content = new Body()
      };
      document.Content.Base64 = documentVersion.Base64EncodedContent;

      return document.Serialize();
    }

    public override string GetItemBody()
    {
      string body = GetItemBody(m_document);
      // Only the debug log is cut to its first 10240 characters plus "..."; the returned body is
      // always complete.
      bool shortened = body.Length > 10240;
      m_log.WriteLog(LogLevel.Debug, "Document EAS: " + (shortened ? body.Substring(0, 10240) + "..." : body));
      return body;
    }

    /// <summary>
    /// Serializes as the base64 text with an enc attribute that defaults to "base64".
    /// </summary>
    public class Body
    {
      [XmlText]
      public string Base64 { get; set; }

      [XmlAttribute(AttributeName = "enc")]
      public string Enc { get; set; } = "base64";
    }

    /// <summary>
    /// The XmlElement names set the lowercase element names written inside the File root.
    /// </summary>
    [XmlRoot(ElementName = "File")]
    public class File
    {
      [XmlElement(ElementName = "name")]
      public string Name { get; set; }

      [XmlElement(ElementName = "created")]
      public string Created { get; set; } = string.Empty;

      [XmlElement(ElementName = "modified")]
      public string Modified { get; set; } = string.Empty;

      [XmlElement(ElementName = "description")]
      public string Description { get; set; } = string.Empty;

      [XmlElement(ElementName = "categories")]
      public string Categories { get; set; } = string.Empty;

      [XmlElement(ElementName = "contenttype")]
      public string ContentType { get; set; } = string.Empty;

      [XmlElement(ElementName = "body")]
      public Body Content { get; set; }

      [XmlElement(ElementName = "sensitivity")]
      public int Sensitivity { get; set; }

      [XmlElement(ElementName = "size")]
      public UInt64 Size { get; set; }

      public string Serialize()
      {
        return XmlUtils.Serialize(this, "Document");
      }
    }
  }
}
