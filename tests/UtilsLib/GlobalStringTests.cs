/*
 * Tests GlobalString.Format, which expands [$Name args] items in text. An item calls a built-in
 * function (environment, config, file, argument, set variable) or a value or StringFunction from
 * the caller's dictionary. Format also takes width specs and escapes; an unknown or unfinished
 * item gives nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UtilsLib;
using Xunit;

namespace Tests.UtilsLib
{
  public class GlobalStringTests
  {
    static readonly Dictionary<string, object> Local = new Dictionary<string, object> { { "n", 7 } };

    static GlobalStringTests()
    {
      // Set in the static constructor so the variable exists before any test formats text.
      Environment.SetEnvironmentVariable("UTILS_TEST_VAR", "ab");
    }

    [Fact]
    public void FormatCallsTheBuiltInFunctions()
    {
      string file = Path.GetTempFileName();
      try
      {
        File.WriteAllText(file, "content");
        // A StringFunction in the dictionary gets the item's arguments; 'a b' arrives as one
        // quoted argument.
        var local = new Dictionary<string, object> { { "n", 7 }, { "Twice", (GlobalString.StringFunction)(p => p[0] + p[0]) } };
        string text = "<[$Set UTILS_TEST_VAR]|[$Env - %UTILS_TEST_VAR% x]|[$Config Test.Text]|[$File '" + file
          + "']|[$Arg 0]|[$n :D3]|[$Twice 'a b']|[$EnvDir Bad x]>";
        // The [$EnvDir Bad x] item expands to empty text.
        Assert.Equal("<ab|ab-x|hello|content|" + Environment.GetCommandLineArgs()[0] + "|007|a ba b|>", GlobalString.Format(text, local));
      }
      finally
      {
        File.Delete(file);
      }
    }

    [Theory]
    [InlineData("[$Set UTILS_TEST_VAR[,4]|", "  ab|")]
    [InlineData("[$Set 'UTILS_TEST_VAR'[,-4]|", "ab  |")]
    [InlineData("[$n [,3]|[$n]", "  7|7")]
    [InlineData("[[$n]", "[$n]")]
    [InlineData("a[[b[$n]c", "a[b7c")]
    [InlineData("x[$  ", "x")]
    [InlineData("[$Unknown y]z[$ 1]", "z")]
    [InlineData("[$Env a]]b]", "a]b")]
    public void FormatRules(string text, string expected)
    {
      // [,n] right-aligns to n characters and [,-n] left-aligns. [[ writes a literal [, and ]]
      // inside an argument gives ]. Unknown or unfinished items vanish.
      Assert.Equal(expected, GlobalString.Format(text, Local));
    }
  }
}
