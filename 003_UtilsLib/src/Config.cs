using System;
using System.Configuration;
using System.Globalization;

namespace UtilsLib
{
  /// <summary>
  /// The program's settings from the appSettings section of its .config file, keyed by dotted
  /// names such as "Log.File.MaxSize". It must not log through Log: Log reads it while it starts.
  /// </summary>
  public static class Config
  {
    static string Get(string name)
    {
      try { return ConfigurationManager.AppSettings[name]; }
      catch(ConfigurationException) { return null; }
    }

    public static string Setting(string name, string def)
    {
      return Get(name) ?? def;
    }

    public static bool Setting(string name, bool def)
    {
      bool result = def;
      Setting(name, ref result);
      return result;
    }

    public static long Setting(string name, long def)
    {
      long result;
      string s = Get(name);
      return s != null && long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : def;
    }

    /// <summary>Sets value from the setting ("true"/"false" or a number, greater than zero is true); leaves it when absent or unreadable.</summary>
    public static bool Setting(string name, ref bool value)
    {
      string s = Get(name);
      if(s == null) return false;
      bool b; int n;
      if(bool.TryParse(s.Trim(), out b)) { value = b; return true; }
      if(int.TryParse(s.Trim(), out n)) { value = n > 0; return true; }
      return false;
    }

    /// <summary>Sets an enum from its names ("A, B" for flags) or a number; leaves it when absent or unreadable.</summary>
    public static bool Setting<T>(string name, bool ignore_case, ref T value) where T : struct
    {
      string s = Get(name);
      T result;
      if(s == null || !Enum.TryParse(s.Trim(), ignore_case, out result)) return false;
      value = result;
      return true;
    }
  }
}
