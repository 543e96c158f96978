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
      Assert.Contains("Gate ř", store.ObjectToString(new Card { Name = "Gate ř" }));

      Card back = (Card)store.ArrayToObject(xml);
      Assert.Equal(7, back.Id);
      Assert.Equal("Gate ř", back.Name);
      Assert.Equal(new[] { 3, 1 }, back.Slots);
      Assert.True(store.NoError());
    }

    [Fact]
    public void UnknownElementsAndAttributesAreReported()
    {
      XmlStore store = new XmlStore(typeof(Card), Ns);
      string xml = "<?xml version=\"1.0\"?><Card xmlns=\"" + Ns + "\" Id=\"3\" Colour=\"red\">" +
                   "<Name>A</Name><Owner>B</Owner></Card>";

      Card back = (Card)store.ArrayToObject(Encoding.UTF8.GetBytes(xml));
      Assert.Equal(3, back.Id);
      Assert.Equal("A", back.Name);
      Assert.False(store.NoError());
      Assert.Equal("Colour", Assert.Single(store.UknAttr).Attr.Name);
      Assert.Equal("Owner", Assert.Single(store.UknElement).Element.Name);
    }
  }
}
