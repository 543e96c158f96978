using System;

namespace UtilsLib
{
  public static class Lib
  {
    /// <summary>Starts the library before the others that use it.</summary>
    public static void Init()
    {
      // The first use of Log runs its static constructor, which starts the log from the settings.
      Log.IsLogging(LogType.Normal);
    }

    /// <summary>Ends the library after the others: the log is flushed and closed.</summary>
    public static void Exit()
    {
      Log.Flush();
      Log.Close();
    }

    public static int Sat(int value, int min, int max)
    {
      return value < min ? min : (value > max ? max : value);
    }

    public static double Sat(double value, double min, double max)
    {
      return value < min ? min : (value > max ? max : value);
    }

    public static T[] SubArray<T>(this T[] a, int index, int length)
    {
      T[] result = new T[length];
      Array.Copy(a, index, result, 0, length);
      return result;
    }

    public static T[] SubArray<T>(this T[] a, int index)
    {
      return SubArray(a, index, a.Length - index);
    }

    /// <summary>a with b appended; a may be null.</summary>
    public static string[] Join(string[] a, string b)
    {
      if(a == null) return new string[] { b };
      string[] result = new string[a.Length + 1];
      a.CopyTo(result, 0);
      result[a.Length] = b;
      return result;
    }
  }
}
