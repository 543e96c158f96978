/*
 * Tests StringUtils.DecodeConfigString and the ConfigParams it returns. Names match without case
 * and are trimmed, and values may be quoted with doubled quotes inside. A bare name is a flag.
 * ToString writes text that parses back to the same set. The hex helpers are checked at the end.
 */
using System;
using UtilsLib;
using Xunit;

namespace Tests.UtilsLib
{
  public class ConfigStringTests
  {
    [Fact]
    public void DecodeConfigStringReadsNamesValuesQuotesAndFlags()
    {
      // The quoted value keeps its semicolon and turns each doubled quote into one. "flag" has no
      // value at all.
      var p = StringUtils.DecodeConfigString(" Name = value ;q=\"say \"\"hi\"\"; bye\";flag; n=12");
      Assert.Equal(4, p.Count);
      Assert.Equal("value", p["NAME"]);
      Assert.Equal("say \"hi\"; bye", p["q"]);
      // Keys keep the case they were first written in, and their order.
      Assert.Equal("Name", p.KeyAtIndex(0));
      bool flag;
      Assert.True(p.GetBool("flag", out flag) && flag);
      int n = 0;
      Assert.True(p.Get("n", ref n));
      Assert.Equal(12, n);
      Assert.False(p.Get("absent", ref n));
    }

    [Fact]
    public void EmptyNameThrows()
    {
      // The empty entry between the two semicolons is an empty name.
      Assert.Throws<ArgumentException>(() => StringUtils.DecodeConfigString("a=1;;b"));
    }

    [Fact]
    public void SetInsertRemoveAndToStringRoundTrip()
    {
      var p = StringUtils.DecodeConfigString("a=1;b=2");
      p.Insert(0, "c", "3");
      // Inserting a name already present moves it to index 2, and null keeps its value "1", as
      // p[1] shows once c is removed.
      p.Insert(2, "a", null);
      Assert.True(p.SetInt("b", 5));
      // SetInt reports whether the value changed; the second call finds 5 already there.
      Assert.False(p.SetInt("b", 5));
      p["semi"] = "x;y";
      p["lead"] = "\"quoted\" start";
      p["mid"] = "a \"b\"";
      p.Remove("C");
      Assert.Equal("b", p.KeyAtIndex(0));
      Assert.Equal("1", p[1]);

      // Semicolons, leading quotes and inner quotes in values survive ToString and parsing, so the
      // writer has to quote them.
      var p2 = StringUtils.DecodeConfigString(p.ToString());
      Assert.Equal(p.ToString(), p2.ToString());
      Assert.Equal("x;y", p2["semi"]);
      Assert.Equal("\"quoted\" start", p2["lead"]);
      Assert.Equal("a \"b\"", p2["mid"]);
      Assert.Equal(5, p2.Count);
    }

    [Fact]
    public void RemovingAKeyWrittenWithSpacesDropsItFromTheOrder()
    {
      var p = new StringUtils.ConfigParams();
      p.Add(" Key ", "1");
      p.Add("b", "2");
      p.Remove("key");
      p["KEY"] = "3";
      Assert.Equal("b", p.KeyAtIndex(0));
      Assert.Equal("b=2;KEY=3", p.ToString());
    }

    [Fact]
    public void HexHelpers()
    {
      byte[] b = { 0x01, 0xAB, 0x7F };
      Assert.Equal("01AB7F", StringUtils.ToHexString(b));
      // The second argument limits how many bytes are shown, each followed by the separator.
      Assert.Equal("01 AB ", b.ToHexadecimalString(' ', 2));
      Assert.Equal("(null)", StringUtils.ToHexString(null));
      Assert.Equal(b, StringUtils.ByteArrayFromHexString("01ab7F"));
    }
  }
}
