/*
 * Checks XmlStore and XmlValidator with small files and documents. XmlStore is built for the Card
 * type and a namespace. It serialises a Card to bytes or text and back, reports attributes and
 * elements that Card does not define, and loads a file that another stream holds open for reading.
 * XmlValidator is checked against a schema that imports a second schema from the same directory.
 */
using System.IO;
using System.Text;
using System.Xml.Serialization;
using AppLib.Lib.IO;
using Xunit;

namespace Tests.AppLib
{
  public class XmlStoreTests
  {
    public class Card
    {
      /// <summary>
      /// Id is written as an attribute, so "Colour" can be tested as an unknown attribute next to
      /// it.
      /// </summary>
      [XmlAttribute]
      public int Id;
      public string Name;
      public int[] Slots;
    }

    const string Ns = "urn:test-card";

    [Fact]
    public void ObjectGoesToXmlAndBack()
    {
      XmlStore store = new XmlStore(typeof(Card), Ns);
      byte[] xml = store.ObjectToArray(new Card { Id = 7, Name = "Gate ř", Slots = new[] { 3, 1 } });
      // A non-ASCII character must come through unchanged in both the byte and the string form.
      Assert.Contains("Gate ř", store.ObjectToString(new Card { Name = "Gate ř" }));

      Card back = (Card)store.ArrayToObject(xml);
      Assert.Equal(7, back.Id);
      Assert.Equal("Gate ř", back.Name);
      Assert.Equal(new[] { 3, 1 }, back.Slots);
      // A clean round trip leaves no unknown attributes or elements recorded.
      Assert.True(store.NoError());
    }

    [Fact]
    public void UnknownElementsAndAttributesAreReported()
    {
      XmlStore store = new XmlStore(typeof(Card), Ns);
      string xml = "<?xml version=\"1.0\"?><Card xmlns=\"" + Ns + "\" Id=\"3\" Colour=\"red\">" +
                   "<Name>A</Name><Owner>B</Owner></Card>";

      // Unknown content does not stop reading: Id and Name are still filled in, and the extras are
      // recorded.
      Card back = (Card)store.ArrayToObject(Encoding.UTF8.GetBytes(xml));
      Assert.Equal(3, back.Id);
      Assert.Equal("A", back.Name);
      Assert.False(store.NoError());
      Assert.Equal("Colour", Assert.Single(store.UknAttr).Attr.Name);
      Assert.Equal("Owner", Assert.Single(store.UknElement).Element.Name);
    }
    [Fact]
    public void FilesOpenedForReadingElsewhereAreLoaded()
    {
      string path = Path.GetTempFileName();
      XmlStore store = new XmlStore(typeof(Card), Ns);
      File.WriteAllBytes(path, store.ObjectToArray(new Card { Id = 5 }));
      // The file stays open with read sharing while Load runs, so Load must open it in a way that
      // shares reading.
      using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        Assert.Equal(5, ((Card)store.Load(path)).Id);
      File.Delete(path);
    }

    [Fact]
    public void ValidatorUsesImportedSchemas()
    {
      string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      Directory.CreateDirectory(dir);
      const string xs = "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' elementFormDefault='qualified' ";
      File.WriteAllText(Path.Combine(dir, "part.xsd"), xs + "targetNamespace='urn:part'>" +
        "<xs:element name='Level' type='xs:int'/></xs:schema>");
      string main = Path.Combine(dir, "main.xsd");
      // main.xsd pulls in Level through xs:import with a relative schemaLocation, which has to
      // resolve against main.xsd's directory.
      File.WriteAllText(main, xs + "xmlns:p='urn:part' targetNamespace='urn:main'>" +
        "<xs:import namespace='urn:part' schemaLocation='part.xsd'/><xs:element name='Box'><xs:complexType>" +
        "<xs:sequence><xs:element ref='p:Level'/></xs:sequence></xs:complexType></xs:element></xs:schema>");
      string xml = Path.Combine(dir, "box.xml");
      File.WriteAllText(xml, "<Box xmlns='urn:main'><Level xmlns='urn:part'>3</Level></Box>");

      using (new FileStream(xml, FileMode.Open, FileAccess.Read, FileShare.Read))
        Assert.True(new XmlValidator(xml, main, "urn:main").Valid);
      // The first document gives Level a non-integer value. The second puts Level in urn:main
      // instead of urn:part, so neither matches the schema.
      foreach (string bad in new[] { "<Box xmlns='urn:main'><Level xmlns='urn:part'>x</Level></Box>",
                                     "<Box xmlns='urn:main'><Level/></Box>" })
        Assert.False(new XmlValidator(Encoding.UTF8.GetBytes(bad), main, "urn:main").Valid);
      Directory.Delete(dir, true);
    }
  }
}
