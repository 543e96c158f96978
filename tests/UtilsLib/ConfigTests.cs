/*
 * Reads settings through Config.Setting from the test assembly's own config file, whose Test.*
 * keys the asserts depend on. An absent or unreadable value falls back to the default passed in.
 * The ref overloads leave the variable alone in that case and report whether a value was taken.
 * Enum settings are read from names, flag lists or numbers, with case sensitivity chosen by the
 * caller.
 */
using UtilsLib;
using Xunit;

namespace Tests.UtilsLib
{
  public class ConfigTests
  {
    [Fact]
    public void SettingsComeFromTheTestAssemblysConfigFile()
    {
      Assert.Equal("hello", Config.Setting("Test.Text", "def"));
      Assert.Null(Config.Setting("Test.Absent", (string)null));
      Assert.True(Config.Setting("Test.Bool", false));
      Assert.True(Config.Setting("Test.Absent", true));
      Assert.Equal(12345678901L, Config.Setting("Test.Long", 5L));
      Assert.Equal(5L, Config.Setting("Test.Bad", 5L));
    }

    [Theory]
    [InlineData("Test.Number", false, true, true)]
    [InlineData("Test.Bad", false, false, false)]
    public void RefBoolIsLeftWhenAbsentOrUnreadable(string name, bool start, bool found, bool expected)
    {
      bool v = start;
      // Test.Number is read as a true bool. Test.Bad yields no value, so v keeps false.
      Assert.Equal(found, Config.Setting(name, ref v));
      Assert.Equal(expected, v);
    }

    [Theory]
    [InlineData("Test.Mode", true, LogType.Verbose | LogType.File)]
    [InlineData("Test.Mode", false, LogType.Normal)]
    [InlineData("Test.ModeNumber", false, LogType.Normal | LogType.Verbose)]
    [InlineData("Test.Absent", true, LogType.Normal)]
    public void EnumParsesNamesFlagListsAndNumbers(string name, bool ignore_case, LogType expected)
    {
      LogType mode = LogType.Normal;
      // When case must match, Test.Mode's value isn't taken and mode stays Normal. Test.ModeNumber
      // is parsed as a number holding the flags.
      Config.Setting(name, ignore_case, ref mode);
      Assert.Equal(expected, mode);
    }
  }
}
