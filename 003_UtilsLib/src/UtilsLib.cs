/*
 * Expands "[$name params]" macros in strings through a registry of named string functions, and
 * provides a static logger, file and trace log sinks, and helpers for key=value configuration
 * strings and hex conversion. GlobalString fills its registry by reflection and resolves each
 * macro against an optional caller dictionary first, then the registry. Log is set up from Config
 * settings in its static constructor and sends each formatted line to two provider lists, each
 * gated by its own flag mask. StringUtils.ConfigParams keeps values under trimmed, lower-cased
 * keys and separately remembers insertion order so it can write itself back as "k=v;k2=v2".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using System.Text;
using System.Threading;
using System.Xml;

namespace UtilsLib
{
//----------------------------------
public class GlobalString
{
  /// <summary>
  /// Signature every macro function must have: it receives the parsed macro parameters in order and
  /// returns the text inserted in place of the macro.
  /// </summary>
  public delegate string StringFunction(IList<string> par);
  /// <summary>
  /// Registry of macro functions keyed by macro name; lookups in Format compare names with the
  /// default, case-sensitive string comparer.
  /// </summary>
  static Dictionary<string,StringFunction>  Functions = new Dictionary<string,StringFunction>();
  /// <summary>
  /// Methods whose name ends with this suffix are registered under the name with the suffix
  /// removed.
  /// </summary>
  const string StringFunctionSuffix = "_StringFunction";

  /// <summary>
  /// Registers each static method of the type whose name ends in the suffix, replacing any earlier
  /// entry of the same name; a matching method with the wrong signature makes CreateDelegate throw,
  /// which is logged and that method skipped.
  /// </summary>
  public static void AddStringFunctions(Type type)
  {
    lock(Functions)
    {
      foreach(MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
      {
        if(m.Name.EndsWith(StringFunctionSuffix))
        {
          try
          {
            // For example "Env_StringFunction" is stored under "Env".
            Functions[ m.Name.Substring(0, m.Name.Length-StringFunctionSuffix.Length) ] = (StringFunction)Delegate.CreateDelegate(typeof(StringFunction), m);
          }
          catch(Exception ex)
          {
            Log.Write(ex);
          }
        }
      }
    }
  }
  /// <summary>
  /// Registers one static method under an explicit macro name, replacing any existing entry; a
  /// signature mismatch throws to the caller.
  /// </summary>
  public static void AddStringFunction(Type target_type, string method_name, string string_function_name)
  {
    Functions[string_function_name] = (StringFunction)Delegate.CreateDelegate(typeof(StringFunction), target_type, method_name);
  }
  public static void AddStringFunction(Object target_object, string method_name, string string_function_name)
  {
    Functions[string_function_name] = (StringFunction)Delegate.CreateDelegate(typeof(StringFunction), target_object, method_name);
  }

  /// <summary>
  /// Create delegate for function with signature "string MethodName(IList<string> par)".
  /// </summary>
  /// <param name="target">Object on which the delegate should be defined.</param>
  /// <param name="method_name">Name of the method on which the delegate should be defined.</param>
  /// <returns>Delegate for object target</returns>
  public static Delegate CreateStringFunctionDelegate(Object target, string method_name)
  {
    // The delegate is only returned, not added to the registry; it can be passed to Format through
    // local_par to act as a macro function.
    return Delegate.CreateDelegate(typeof(StringFunction), target, method_name);
  }
  /// <summary>
  /// Create delegate for function with signature "string MethodName(IList<string> par)".
  /// </summary>
  /// <param name="target_type">Static class on which the delegate should be defined.</param>
  /// <param name="method_name">Name of the method on which the delegate should be defined.</param>
  /// <returns>Delegate for target type</returns>
  public static Delegate CreateStringFunctionDelegate(Type target_type, string method_name)
  {
    return Delegate.CreateDelegate(typeof(StringFunction), target_type, method_name);
  }

  /// <summary>
  /// Registers this class's own functions (Arg, Set, Env, ExePath, ExeDir, ExeFile, AppName,
  /// AppDocuments, AppData, LocalAppData, EnvDir, Config, File) before any Format call can use
  /// them.
  /// </summary>
  static GlobalString()
  {
    AddStringFunctions(typeof(GlobalString));
  }

  /// <summary>
  /// Returns the index of the '[' of the next "[$" opener at or after start_index, or -1; the loop
  /// stops one short of the end because an opener needs two characters.
  /// </summary>
  static int GetOpenBrace(string str, int start_index)
  {
    bool backl=false;

    if(str==null) return -1;

    for(int i=start_index; i<str.Length-1; i++)
    {
      if(backl)
      {
        if(str[i]=='$') return i-1;
        backl=false;
      }
      else
      {
        // A '[' followed by anything other than '$' resets the pair, so the escaped "[[$" is not
        // an opener.
        if(str[i]=='[') backl=true;
      }
    }

    return -1;
  }

  /// <summary>
  /// Returns the index of the first single ']' at or after start_index, treating "]]" as an escaped
  /// bracket and stepping over both characters, or -1 if none.
  /// </summary>
  static int GetCloseBrace(string str, int start_index)
  {
    if(str==null) return -1;

    for(int i=start_index; i<str.Length; i++)
    {
      if(str[i]==']')
      {
        if(i+1 < str.Length)
        {
          if(str[i+1]==']') i++;
          else return i;
        }
        else
        {
          return i;
        }
      }
    }

    return -1;
  }

  /// <summary>
  /// Copies str[start..end) to builder while collapsing each "[[" to one '[', so escaped brackets
  /// in plain text come out single.
  /// </summary>
  static void AppendUnEscape(StringBuilder builder, string str, int start, int end)
  {
    for(int i=start;i<end;i++)
    {
      char ch = str[i];
      builder.Append(ch);
      if(ch=='[' && i+1<end && str[i+1]=='[') i++;
    }
  }


  /// <summary>
  /// Walks the text opener by opener, copying literal text between macros unescaped and replacing
  /// each macro with a local value or a function result. For "Dir=[$ExeDir logs]" the ExeDir
  /// function gets the parameter list {"logs"} and its result replaces the macro. Text after the
  /// parameters that starts with '[' is a .NET format spec applied to the result.
  /// </summary>
  public static string Format(string value, IDictionary<string,object> local_par=null)
  {
    if(value==null)
      return null;


    int i = GetOpenBrace(value, 0);
    int last_end = 0;

    // No macros: only the "[[" escape needs undoing.
    if(i<0) return value.Replace("[[", "[");

    StringBuilder builder = new StringBuilder(value.Length + 16);

    List<string> par_list = new List<string>();
    do
    {
      if(i > last_end)
        AppendUnEscape(builder, value, last_end, i);

      // Search starts at i+2 to skip the "[$" itself.
      last_end = GetCloseBrace(value, i+2);

      // An unclosed macro runs to the end of the string.
      if(last_end < 0) last_end = value.Length;

      // proces macro
      int start = i+2;
      while(start < last_end && char.IsWhiteSpace(value[start])) start++;

      // A macro whose name does not start with a letter produces no output.
      if(start < last_end && char.IsLetter(value[start]))
      {
        int end = start;
        while(end < last_end && char.IsLetterOrDigit(value[end])) end++;

        string name = value.Substring(start, end-start);

        object par = null;
        object local_value;
        StringFunction function = null;

        // A caller-supplied entry wins over a registered function of the same name; it is used as
        // a function when it is a StringFunction, otherwise as a plain value.
        if(local_par!=null && local_par.TryGetValue(name, out local_value))
        {
          function = local_value as StringFunction;
          if(function==null) par = local_value;
        }

        // For a value the rest of the macro after its name, if any, is a format spec: with n=5,
        // "[$n:D3]" becomes "{0:D3}" and yields "005", and "[$n,4]" right-aligns it to width 4.
        if(par!=null)
        {
          start = end;
          while(start < last_end && char.IsWhiteSpace(value[start])) start++;
          if(start<last_end)
          {
            // TrimStart('[') lets the spec be written as "[$n [:D3]" as well, the leading '['
            // being dropped.
            string s = "{0" + value.Substring(start, last_end - start).TrimStart('[')+"}";
            builder.AppendFormat(s, par);
          }
          else
          {
            builder.Append(par.ToString());
          }
        }
          else if(function != null || Functions.TryGetValue(name, out function))
          {
            // Parameters are parsed into the shared par_list, cleared for each macro, so a
            // function may change the list it receives without affecting later macros.
            StringBuilder sb=null;
            par_list.Clear();
            start = end;
            while(start < last_end)
            {
              // A '[' ends the parameter list and begins the optional format spec, e.g. "[$Arg 1
              // [,10]" passes {"1"} and pads the result to width 10.
              if(value[start]=='[') break;
              // skip whitespace
              while(start < last_end && char.IsWhiteSpace(value[start])) start++;

              if(start < last_end)
              {
                // single quotes parameter
                if(value[start]=='\'')
                {
                  // Quoted parameter: '' inside quotes stands for one quote, and parsing stops
                  // after the closing quote or at the macro end if none.
                  if(sb!=null) sb.Clear(); 
                  else sb = new StringBuilder();
                  for(start++;start < last_end;start++)
                  {
                    if(value[start]=='\'')
                    {
                      if(start+1 < last_end && value[start+1]=='\'')
                      {
                        start++;
                        sb.Append('\'');
                        continue;
                      }
                      else
                      {
                        start++;
                        break;
                      }
                    }
                    else sb.Append(value[start]);
                  }

                  // "]]" inside a parameter is the escape for a literal ']', since GetCloseBrace
                  // did not end the macro there.
                  par_list.Add(sb.ToString().Replace("]]", "]"));
                }
                else
                {
                  // unquoted parameter
                  end = start;

                  while(end < last_end && (!char.IsWhiteSpace(value[end]) && value[end] != '[')) end++;

                  if(end > start)
                  {
                    par_list.Add(value.Substring(start, end-start).Replace("]]", "]"));
                  }
                  start = end;
                }
              }
            }

            // The function's return value is used as is; a function that returns null (Set for an
            // unset variable) appends nothing through the Append branch.
            string s = function(par_list);
            if(start < last_end)
            {
              // Same format-spec handling as for local values, applied to the function result.
              string format = "{0" + value.Substring(start, last_end - start).TrimStart('[')+"}";
              builder.AppendFormat(format, s);
            }
            else
            {
              builder.Append(s);
            }          
          }
      }

      // Moves past the closing ']'; for an unclosed macro last_end becomes value.Length+1, so no
      // further opener is found and nothing trailing is appended.
      last_end++;
      i = GetOpenBrace(value, last_end);
    } while(i>=0);

    if(last_end < value.Length)
      AppendUnEscape(builder, value, last_end, value.Length);

    return builder.ToString();
  }

  /// <summary>
  /// With a numeric parameter returns that command-line argument, where index 0 is the program
  /// itself; otherwise treats the parameter as an option name and returns the argument after it.
  /// Out of range or unmatched yields an empty string.
  /// </summary>
  static string Arg_StringFunction(IList<string> par)
  {
    string result = string.Empty;
    string[] args = Environment.GetCommandLineArgs();
    if(par.Count>=1) // index
    {
      int index;
      if(Int32.TryParse(par[0], out index))
      {
        if(index >= 0 && index < args.Length)
          result = args[index];
      }
      else
      {
        // /opt value
        index = 1;
        // Scans every pair from index 1 with a case-insensitive match and does not stop at the
        // first hit, so for "/o a /o b" the result for "/o" is "b".
        while(index+1 < args.Length)
        {
          if(String.Equals(args[index], par[0], StringComparison.OrdinalIgnoreCase))
            result = args[index+1];
          index++;
        }
      }
    }
    return result;
  }

  /// <summary>
  /// Returns the named environment variable, which is null when it is not set.
  /// </summary>
  static string Set_StringFunction(IList<string> par)
  {
    if(par.Count==0) return "";
    return Environment.GetEnvironmentVariable(par[0]);
  }

  /// <summary>
  /// One parameter: expands %VAR% references in it. Several: the first is a separator placed
  /// between the expanded others, so ";" "%A%" "%B%" gives "a;b" when A=a and B=b.
  /// </summary>
  static string Env_StringFunction(IList<string> par)
  {
    if(par.Count==1) return Environment.ExpandEnvironmentVariables(par[0]);
    else if(par.Count>1) 
    {
      StringBuilder sb = new StringBuilder();
      for(int i=1;i<par.Count;i++)
      {
        if(i>1) sb.Append(par[0]);
        sb.Append(Environment.ExpandEnvironmentVariables(par[i]));
      }
      return sb.ToString();
    }
    else return string.Empty;
  }

  /// <summary>
  /// Full path of the entry assembly; ExePath, ExeDir, ExeFile and AppName all derive from
  /// Assembly.GetEntryAssembly().
  /// </summary>
  public static string ExePath
  {
    get { return System.Reflection.Assembly.GetEntryAssembly().Location; }
  }
  /// <summary>
  /// With a parameter the extension is replaced, so "config" turns "app.exe" into "app.config".
  /// </summary>
  static string ExePath_StringFunction(IList<string> par) { if(par.Count==0) return ExePath; else return System.IO.Path.ChangeExtension(ExePath, par[0]); }

  public static string ExeDir
  {
    get { return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location); }
  }
  /// <summary>
  /// Appends each part after a backslash with environment variables expanded, e.g. root "C:\A" and
  /// parts {"x", "%USERNAME%"} give "C:\A\x\&lt;user&gt;"; no parts returns root unchanged.
  /// </summary>
  static string AppendPath(string root, IList<string> parts)
  {
    if(parts.Count==0) return root;
    System.Text.StringBuilder sb = new StringBuilder(root);
    foreach(string s in parts)
      sb.Append('\\').Append(Environment.ExpandEnvironmentVariables(s));
    return sb.ToString();
  }
  static string ExeDir_StringFunction(IList<string> par) { return AppendPath(ExeDir, par); }

  public static string ExeFile
  {
    get { return System.IO.Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().Location); }
  }
  public static string AppName
  {
    get { return System.Reflection.Assembly.GetEntryAssembly().GetName().Name; }
  }
  static string ExeFile_StringFunction(IList<string> par) { if(par.Count==0) return ExeFile; else return System.IO.Path.ChangeExtension(ExeFile, par[0]); }
  static string AppName_StringFunction(IList<string> par) { return AppName; }
  public static string AppDocuments
  {
    // Folder named after the entry assembly inside the user's Personal (documents) folder.
    get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), AppName); }
  }
  static string AppDocuments_StringFunction(IList<string> par) { return AppendPath(AppDocuments, par); }

  public static string AppData
  {
    get { return System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); }
  }
  static string AppData_StringFunction(IList<string> par) { return AppendPath(AppData, par); }

  public static string LocalAppData
  {
    get { return System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
  }
  static string LocalAppData_StringFunction(IList<string> par) { return AppendPath(LocalAppData, par); }

  /// <summary>
  /// The first parameter names an Environment.SpecialFolder member, the rest are appended as path
  /// parts; an unknown name yields an empty string.
  /// </summary>
  static string EnvDir_StringFunction(IList<string> par)
  {
    string result = string.Empty;
    Environment.SpecialFolder sp;
    if(par.Count>0 && Enum.TryParse<Environment.SpecialFolder>(par[0], out sp))
    {
      result = Environment.GetFolderPath(sp);
      if(par.Count>1)
      {
        // Removes the folder name from the list itself before appending the remaining parts.
        par.RemoveAt(0);
        result = AppendPath(result, par);
      }
    }
    return result;
  }

  /// <summary>
  /// Looks up a configuration setting by name, with an empty string as the default.
  /// </summary>
  static string Config_StringFunction(IList<string> par) { if(par.Count>=1) { return Config.Setting(par[0], string.Empty); } return string.Empty; }

  /// <summary>
  /// Returns the whole text of a file, or an empty string when the name cannot be built, the file
  /// does not exist or reading fails (the error is logged).
  /// </summary>
  static string File_StringFunction(IList<string> par)
  {
    string filename   = string.Empty;
    string content    = string.Empty;
    if(par.Count==1) // absolute file name
    {
      filename = par[0];
    }
    else if(par.Count>1)
    {
      // "ExeDir" or a SpecialFolder name as the first of several parameters selects the base
      // folder; any other first parameter leaves filename empty.
      if(par[0]=="ExeDir")
      {
        par.RemoveAt(0);
        filename = AppendPath(ExeDir, par);
      }
      else
      {
        Environment.SpecialFolder sp;
        if(Enum.TryParse<Environment.SpecialFolder>(par[0], out sp))
        {
          par.RemoveAt(0);
          filename = AppendPath(Environment.GetFolderPath(sp), par);
        }
      }
    }

    try
    {
      if( (!string.IsNullOrEmpty(filename)) && System.IO.File.Exists(filename) )
      {
        content = System.IO.File.ReadAllText(filename);
      }
    }
    catch(Exception e)
    {
      Log.Write(e);
    }

    return content;
  }
}

//---------------------------------------------
public static class Log
{
  // ========================================================
  #region Fields and Properties
  static readonly Object  Lock;
  public static LogType   LogMode;
  public static List<LogInterface> LogProvider;

  public static LogType   SpecialLogMode;
  public static List<LogInterface> SpecialLogProvider;

  public static bool      LogShortStackTrace;

  const int LOCK_TIMEOUT = 1000;
  #endregion

  #region Constructor and destructor
  /// <summary>
  /// Starts with both masks at Level_None so nothing is written while setup runs, then adds the
  /// provider chosen by the "Log.To" setting: a file next to the executable or at "Log.File" for
  /// "file", trace output for "trace" (the default), and no provider for any other value.
  /// </summary>
  static Log()
  {
    LogMode                           = LogType.Level_None;  // Do not log until setup
    Lock                              = new Object();
    LogProvider                       = new List<LogInterface>();
    SpecialLogMode                    = LogType.Level_None;  // Do not log until setup
    SpecialLogProvider                = new List<LogInterface>();

    LogShortStackTrace                = true;

    string dest = Config.Setting("Log.To", "trace");

    switch(dest)
    {
    case "file":
      {
        string path = System.IO.Path.Combine(GlobalString.ExeDir, "Log.txt");
        path = System.IO.Path.GetFullPath(Config.Setting("Log.File", path));
        LogProvider.Add(new LogToFile(path));
        break;
      }

    case "trace":
      {
        LogProvider.Add(new LogToTrace());
        break;
      }
    }

    // Level_Normal is the default mask, which the "Log.Mode" setting below may replace.
    LogMode = LogType.Level_Normal;
    if(Config.Setting("Log.Exceptions", false))
    {
      ExceptionUtils.Exceptions_StartLog();
    }

    Config.Setting("Log.Mode", true, ref LogMode);
  }
  #endregion

  #region Utils
  /// <summary>
  /// Prefix for the most important flag set in type, checked in this order, so Fatal|Error gives
  /// "F:"; types with none of these flags get no prefix.
  /// </summary>
  static string type_text(LogType type)
  {
    if((type & LogType.Assert) != 0)                 return "AS:";
    if((type & LogType.Fatal) != 0)                  return "F:";
    if((type & LogType.Exception) != 0)              return "EX:";
    if((type & LogType.CommunicationError) != 0)     return "E:"; 
    if((type & LogType.CommunicationSend) != 0)      return "S:"; 
    if((type & LogType.CommunicationReceive) != 0)   return "R:"; 
    if((type & LogType.Error) != 0)                  return "ER:";
    if((type & LogType.File) != 0)                   return "FL:";
    return "";
  }
  /// <summary>
  /// string.Format runs only when arguments are given, so a message containing braces but no
  /// arguments is written literally.
  /// </summary>
  static string log_text(LogType type, string text, params object[] par)
  {
    if(par.Length > 0) text = string.Format(text, par);
    // Lines look like "24-01-31 13:05:07.123 ER:text".
    return DateTime.Now.ToString("yy-MM-dd HH:mm:ss.fff ") + type_text(type) + text;
  }
  static string log_text(LogType type, string text)
  {
    return DateTime.Now.ToString("yy-MM-dd HH:mm:ss.fff ") + type_text(type) + text;
  }
  #endregion

  #region Write
  [Conditional("DEBUG")]
  public static void DebugWrite(LogType type, string text, params object[] par)
  {
    Write(type, text, par);
  }

  [Conditional("DEBUG")]
  public static void DebugWrite(LogType type, string text)
  {
    Write(type, text);
  }

  /// <summary>
  /// True when the type shares a bit with either mask; callers can use it to skip building costly
  /// messages.
  /// </summary>
  public static bool IsLogging(LogType type)
  {
    bool result = false;
    if((type & LogMode) !=0 && LogProvider != null) 
    {
      result = true;
    }
    else
    {
      if((type & SpecialLogMode) != 0 && SpecialLogProvider != null) 
      {
        result = true;
      }
    }

    return result;
  }

  /// <summary>
  /// Formats the line at most once and hands the same text to every provider of each channel whose
  /// mask matches.
  /// </summary>
  public static void Write(LogType type, string text, params object[] par)
  {
    // If the lock is not obtained within LOCK_TIMEOUT milliseconds the message is dropped without
    // notice.
    if(Monitor.TryEnter(Lock, LOCK_TIMEOUT))
    {
      try
      {
        string line = null;
        if((type & LogMode) !=0 && LogProvider != null) 
        {
          line = log_text(type, text, par);
          foreach(LogInterface p in LogProvider)
            p.Write(type, line);
        }

        if((type & SpecialLogMode) != 0 && SpecialLogProvider != null) 
        {
          if(line==null) line = log_text(type, text, par);
          foreach(LogInterface p in SpecialLogProvider)
            p.Write(type, line);
        }
      }
      catch // Log nic nemá do exception
      {} 
      finally
      { 
        Monitor.Exit(Lock); 
      } 
    }  
  }  

  /// <summary>
  /// Same routing as the overload above but without a catch, so an exception thrown by a provider
  /// reaches the caller after the lock is released.
  /// </summary>
  public static void Write(LogType type, string text)
  {
    if(Monitor.TryEnter(Lock, LOCK_TIMEOUT))
    { 
      try
      {
        string line = null;
        if((type & LogMode) !=0 && LogProvider != null) 
        {
          line = log_text(type, text);
          foreach(LogInterface p in LogProvider)
            p.Write(type, line);
        }

        if((type & SpecialLogMode) != 0 && SpecialLogProvider != null) 
        {
          if(line==null) line = log_text(type, text);
          foreach(LogInterface p in SpecialLogProvider)
            p.Write(type, line);
          return;
        }
      }
      finally
      { 
        Monitor.Exit(Lock); 
      } 
    }  
  }  
  #endregion

  #region Flush
  /// <summary>
  /// Flushes and then, in Close, closes the providers of both channels under the same timed lock,
  /// doing nothing if the lock is not obtained in time.
  /// </summary>
  public static void Flush()
  {
    if(Monitor.TryEnter(Lock, LOCK_TIMEOUT))
    { 
      try
      {
        foreach(LogInterface p in LogProvider)
          p.Flush();
        foreach(LogInterface p in SpecialLogProvider)
          p.Flush();
      }
      finally
      { 
        Monitor.Exit(Lock); 
      } 
    }  
  }  
  #endregion

  #region Close
  public static void Close()
  {
    if(Monitor.TryEnter(Lock, LOCK_TIMEOUT))
    { 
      try
      {
        foreach(LogInterface p in LogProvider)
          p.Close();
        foreach(LogInterface p in SpecialLogProvider)
          p.Close();
      }
      finally
      { 
        Monitor.Exit(Lock); 
      } 
    }  
  }  
  #endregion

  #region Write exception
  [Conditional("DEBUG")]
  public static void DebugWrite(Exception ex)
  {
    Write(ex);
  }

  public static void Write(Exception ex)
  {
    Write(string.Empty, ex);
  }

  /// <summary>
  /// Writes only when either mask includes Exception; the entry holds info_text, the message of
  /// each exception in the InnerException chain on its own line, then the stack traces.
  /// </summary>
  public static void Write(string info_text, Exception ex)
  {
    try
    {
      if(((LogMode | SpecialLogMode) & LogType.Exception) != 0)
      {
        StringBuilder sb = new StringBuilder(info_text);

        for(Exception e=ex; e!=null; e=e.InnerException)
          sb.Append(e.Message).Append("\r\n");

        // Joins the current call stack, which includes these logging frames, with the exception's
        // own trace.
        string st = Environment.StackTrace + "\r\n" + ex.StackTrace;
        int last=0;
        int skip=0;
        if(LogShortStackTrace)
        {
          while(last<st.Length)
          {
            int pos = st.IndexOf("\r\n", last);
            if(pos<0) break;
            // With LogShortStackTrace only lines whose last character is a digit are kept, i.e.
            // frames that carry a source line number; the text after the last line break is
            // appended in either case.
            if(Char.IsDigit(st[pos-1]))  // keep only lines that end with a line number
            {
              sb.Append(st, last, pos+2-last);
            }
            last=pos+2;
          }
        }
        if(skip==0)
        {
          sb.Append(st.Substring(last));
        }
        Write(LogType.Exception, sb.ToString());
      }
    }

    // Do not throw exception from log
    catch {} 
  }  
  #endregion

  #region Conditional write
  [Conditional("DEBUG")]
  public static void DebugWriteIf(bool condition, LogType type, string message, params object[] par)
  {
    if(condition)
      Write(type, message, par);
  }
  [Conditional("DEBUG")]
  public static void DebugWriteIf(bool condition, LogType type, string message)
  {
    if(condition)
      Write(type, message);
  }
  public static void IfWrite(bool condition, LogType type, string message, params object[] par)
  {
    if(condition)
      Write(type, message, par);
  }
  public static void IfWrite(bool condition, LogType type, string message)
  {
    if(condition)
      Write(type, message);
  }
  #endregion

  #region Assert
  [Conditional("DEBUG")]
  public static void DebugAssert(bool condition, string message)
  {
    if(!condition && ((LogMode | SpecialLogMode) & LogType.Assert) != 0) 
    {
    }
  }

  [Conditional("DEBUG")]
  public static void Assert(bool condition, string message)
  {
    // Only compiled into DEBUG builds; when the assertion fails and Assert logging is on it logs
    // the message as Fatal and then raises a Trace assertion failure.
    if(!condition && ((LogMode | SpecialLogMode) & LogType.Assert) != 0) 
    {
      // Log & show assertion
      Write(LogType.Fatal, message);
      Trace.Assert(condition, message);
    }
  }

  /// <summary>
  /// Logs the exception with its stack and raises a Trace assertion failure with its message,
  /// provided the combined masks include the Assert flag.
  /// </summary>
  public static void DebugAssert(Exception ex)
  {
    if(ex != null && ((LogMode | SpecialLogMode) & LogType.Assert) == LogType.Assert)
    {
      // Log & show assertion
      Write(ex);
      Trace.Assert(false, ex.Message);
    }
  }
  public static void Assert(Exception ex)
  {
    if(ex != null && ((LogMode | SpecialLogMode) & LogType.Assert) == LogType.Assert)
    {
      // Log & show assertion
      Write(ex);
      Trace.Assert(false, ex.Message);
    }
  }
  #endregion
}

//------------------------------------------
public class LogToFile : LogInterface
{
  /// <summary>
  /// Path of the log file.
  /// </summary>
  public string Name;
  /// <summary>
  /// Hour count from Environment.TickCount at the last size check; starting at 0, no check happens
  /// while TickCount is still in its first hour.
  /// </summary>
  public long   LastTest;
  /// <summary>
  /// Set while a write is in progress; lock(this) lets the same thread re-enter, so this flag makes
  /// a nested write on that thread return without writing.
  /// </summary>
  public bool   LockWrite;
  /// <summary>
  /// Size in bytes above which the log is rotated, read from "Log.File.MaxSize" with 100000000 as
  /// default.
  /// </summary>
  public long   MaxFileSize = Config.Setting("Log.File.MaxSize", 100000000);

  public LogToFile(string path = null)
  {
    if(path != null)
    {
      Name = path;
    }
    else
    {
      // Without a path the log goes to Log.txt in the folder of the process's main module.
      Name = Path.Combine(System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "Log.txt");
    }
  }

  /// <summary>
  /// Close and Flush have nothing to do, since each Write opens, appends to and closes the file.
  /// </summary>
  public void Close()
  {
  }
  public void Flush()
  {
  }
  public void Write(LogType type, string text)
  {
    lock(this)
    {
      if(!LockWrite)
      {
        try
        {
          LockWrite = true;

          // 3600000 ms per hour, so the size check runs when the hour value changes, not on every
          // write.
          int hour = Environment.TickCount / (60*60*1000);
          if(hour != LastTest)
          {
            LastTest = hour;
            if(File.Exists(Name) && (new FileInfo(Name)).Length > MaxFileSize)
            {
              // Rotation keeps one backup: "C:\logs\Log.txt" becomes "C:\logs\Log.bak", replacing
              // an older backup.
              string backup = System.IO.Path.Combine(Path.GetDirectoryName(Name), Path.GetFileNameWithoutExtension(Name)) + ".bak";
              try
              {
                if(File.Exists(backup))
                {
                  File.Delete(backup);
                }
                File.Move(Name, backup);
              }
              catch
              {
                // If the rename fails the oversized log is deleted instead, so the next append
                // starts a new file.
                try { File.Delete(Name); }
                catch {}
              }
            }
          }

          // Each line ends in CRLF; any failure here is swallowed so logging never throws to the
          // caller.
          File.AppendAllText(Name, text + "\r\n");
        } 
        catch(Exception) 
        {
        }
        finally
        {
          LockWrite = false;
        } 
      }
    }
  }
}

//---------------------------------------
public class LogToTrace : LogInterface
{
  public void Close ()
  {
    Trace.Close();
  }
  public void Flush() 
  {
    Trace.Flush();
  }
  public void Write(LogType type, string text)
  {
    // Goes to whatever listeners are registered with System.Diagnostics.Trace; the type is not
    // included, as the prefix is already in the text.
    Trace.WriteLine(text);
  }
}

//-------------------------------------------------
public static class StringUtils
{
  /// <summary>
  /// Message format for the ArgumentException DecodeConfigString throws; {0} receives the whole
  /// input string.
  /// </summary>
  static string strErrConfText = "Chybný konfigurační text {0}";

  /// <summary>
  /// Dictionary whose stored keys are trimmed and lower-cased, so "Port", " port " and "PORT" are
  /// one entry. Its members hide rather than override the Dictionary ones, so normalization and
  /// ordering apply only when calls go through a ConfigParams reference.
  /// </summary>
  [DebuggerDisplay("{ToString()}")]
  public class ConfigParams : Dictionary<string, string>
  {
    /// <summary>
    /// Keys in insertion order with their original spelling, used by the index-based accessors and
    /// by ToString.
    /// </summary>
    List<string> LinearList = new List<string>();

    static public ConfigParams Create(string cfg_str)
    {
      return DecodeConfigString(cfg_str);
    }

    /// <summary>
    /// Reads attributes and then child elements' inner text; a later name that matches an earlier
    /// one, ignoring case, overwrites its value.
    /// </summary>
    static public ConfigParams Create(XmlNode node, bool use_attributes=true, bool use_elements=true)
    {
      ConfigParams par = new ConfigParams();

      if(use_attributes)
        foreach(XmlAttribute attr in node.Attributes)
          par.Add(attr.Name, attr.Value);

      if(use_elements)
      {
        for(XmlNode n=node.FirstChild; n!=null; n=n.NextSibling)
          try
          {
            if(n is XmlElement)
              par.Add(n.Name, n.InnerText);
          }
          catch
          {}
      }

      return par;
    }

    /// <summary>
    /// Normalizes a key: " Port " becomes "port".
    /// </summary>
    string GetKey(string key)
    {
      return key.Trim().ToLower();
    }

    /// <summary>
    /// Removes order entries whose normalized key matches.
    /// </summary>
    void LinearList_Remove(string key)
    {
      key = GetKey(key);

      for(int i=0; i<LinearList.Count; i++)
      {
        if(GetKey(LinearList[i]) == key)
        {
          LinearList.RemoveAt(i);
        }
      }
    }


    public new bool ContainsKey(string key)
    {
      return base.ContainsKey(GetKey(key));
    }

    /// <summary>
    /// A new key with a null, empty or whitespace value is stored as "1", so a bare name reads as
    /// true in GetBool; an existing key gets the value unchanged and keeps its position.
    /// </summary>
    public new void Add(string key, string value)
    {
      string stored_key = GetKey(key);

      if(base.ContainsKey(stored_key))
      {
        base[stored_key] = value;
      }
      else
      {
         base.Add(stored_key, string.IsNullOrWhiteSpace(value) ? "1" : value);
        LinearList.Add(key);
      }
    }

    /// <summary>
    /// Applies the same "1" rule as Add; index must be a valid position in the order list.
    /// </summary>
    public void Insert(int index, string key, string value)
    {
      string stored_key = GetKey(key);

      if(base.ContainsKey(stored_key))
      {
        base[stored_key] = string.IsNullOrWhiteSpace(value) ? "1" : value;
        LinearList_Remove(key);
      }
      else
      {
        base.Add(stored_key, string.IsNullOrWhiteSpace(value) ? "1" : value);
      }
      // Moves an existing key to index with its new value, or inserts a new one there.
      LinearList.Insert(index, key);
    }

    public new void Remove(string key)
    {
      string stored_key = GetKey(key);

      if(base.ContainsKey(stored_key))
      {
        LinearList_Remove(key);
        base.Remove(stored_key);
      }

    }

    /// <summary>
    /// Reading a missing key throws KeyNotFoundException; setting stores the value as given,
    /// without the "1" substitution, and appends new keys to the order.
    /// </summary>
    public new string this[string key]
    {
      get
      {
        return base[GetKey(key)]; 
      }
      set
      {
        string stored_key = GetKey(key);

        if(!base.ContainsKey(stored_key))
          LinearList.Add(key);

        base[stored_key]=value;
      }
    }

    /// <summary>
    /// Position-based access in insertion order; an index outside the order list throws.
    /// </summary>
    public string this[int index]
    {
      get
      {
        return base[GetKey(LinearList[index])]; 
      }
      set
      {
        base[GetKey(LinearList[index])]=value;
      }
    }

    public string KeyAtIndex(int index)
    {
      return LinearList[index]; 
    }

    /// <summary>
    /// Accepts "true"/"false" in any letter case, or an integer where only values above zero are
    /// true: "2" gives true, "0" and "-1" give false, "yes" fails and returns false.
    /// </summary>
    public bool GetBool(string param, out bool result)
    {
      result = false;
      if(ContainsKey(param))
      {
        int number;
        string value = this[param];
        if(bool.TryParse(value, out result))
          return true;
        if(int.TryParse(value, out number))
        {
          result = number > 0;
          return true;
        }
      }
      return false;
    }
    /// <summary>
    /// The ref overloads leave result untouched when the key is missing or does not parse, so the
    /// caller's initial value serves as the default.
    /// </summary>
    public bool Get(string param, ref bool result)
    {
      bool value;
      if(GetBool(param, out value))
      {
        result = value;
        return true;
      }
      return false;
    }

    public bool GetInt(string param, out int result)
    {
      result = 0;
      return ContainsKey(param) && int.TryParse(this[param], out result);
    }
    public bool Get(string param, ref int result)
    {
      int value;
      if(GetInt(param, out value))
      {
        result = value;
        return true;
      }
      return false;
    }

    public bool GetDouble(string param, out double result)
    {
      result = 0;
      // Parses with the invariant culture, so "1.5" is read the same on every machine setting,
      // unlike GetInt which uses the current culture.
      return ContainsKey(param) && double.TryParse(this[param], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out result);
    }
    public bool Get(string param, ref double result)
    {
      double value;
      if(GetDouble(param, out value))
      {
        result = value;
        return true;
      }
      return false;
    }

    public bool GetString(string param, out string result)
    {
      result = string.Empty;
      if(ContainsKey(param))
      {
        result = this[param];
        return true;
      }
      return false;
    }
    public bool Get(string param, ref string result)
    {
      if(ContainsKey(param))
      {
        result = this[param];
        return true;
      }
      return false;
    }

    public bool GetLowerTrimString(string param, out string result)
    {
      result = string.Empty;
      if(ContainsKey(param))
      {
        result = this[param].Trim().ToLower();
        return true;
      }
      return false;
    }


    /// <summary>
    /// Returns true only if the key was missing or held a different value.
    /// </summary>
    public bool SetString(string param, string value)
    {
      bool result = false;
      if( !ContainsKey(param) || this[param] != value)
      {
        this[param] = value;
        result = true;
      }

      return result;
    }

    /// <summary>
    /// Compares as numbers, so a stored "007" and value 7 count as equal and nothing changes; a
    /// stored non-number is replaced.
    /// </summary>
    public bool SetInt(string param, int value)
    {
      bool result = false;
      int old_val;
      if( !ContainsKey(param) || !int.TryParse(this[param], out old_val) || old_val != value)
      {
        this[param] = value.ToString();
        result = true;
      }

      return result;
    }

    /// <summary>
    /// Writes entries in insertion order with the original key spelling, e.g.
    /// "Port=5;Name=\"a;b\"".
    /// </summary>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder();

      bool first = true;
      foreach(string k in LinearList)
      {
        string value;
        if(TryGetValue(GetKey(k), out value))
        {
          if(first) first = false;
          else sb.Append(';');

          // Quotes a value holding '"' or ';' so it round-trips through DecodeConfigString.
          if(value.IndexOfAny(new char[] { '"', ';' }) >= 0)
            sb.AppendFormat("{0}=\"{1}\"", k, value.Replace("\"", "\"\""));
          else
            sb.AppendFormat("{0}={1}", k, value);
        }
      }
      return sb.ToString();
    }

    /// <summary>
    /// Iterates the dictionary, so names are the lower-case stored keys and the order follows the
    /// dictionary rather than the insertion order.
    /// </summary>
    public void SaveToXmlNode(XmlNode node, bool use_attributes = true)
    {
      if(use_attributes)
      {
        foreach(KeyValuePair<string, string> kv in this)
        {
          XmlAttribute attr = node.OwnerDocument.CreateAttribute(kv.Key);
          attr.Value = kv.Value;
          node.Attributes.Append(attr);
        }
      }
      else
      {
        foreach(KeyValuePair<string, string> kv in this)
        {
          XmlElement el = node.OwnerDocument.CreateElement(kv.Key);
          el.InnerText = kv.Value;
          node.AppendChild(el);
        }
      }
    }
  }

  /// <summary>
  /// Parses "name[=value]" entries separated by ';'. For "Port=5; Verbose ;Name=\"a;b\"" it yields
  /// port=5, verbose=1 (a bare name gets an empty value, stored as "1") and name=a;b. An empty name
  /// or a character other than '=' or ';' after a name throws ArgumentException.
  /// </summary>
  public static ConfigParams DecodeConfigString(string value)
  {
    StringBuilder sb = new StringBuilder();

    ConfigParams par = new ConfigParams();
    int i=0;

    while(i<value.Length)
    {
      #region ReadName
      while(i<value.Length && char.IsWhiteSpace(value[i])) i++;
      sb.Clear();
      // A name runs up to the next '=' or ';' and is then trimmed.
      while(i<value.Length && "=;".IndexOf(value[i]) < 0)
        sb.Append(value[i++]);

      string name = sb.ToString().Trim();
      if(string.IsNullOrEmpty(name))    throw new ArgumentException(string.Format(strErrConfText, value));

      #endregion ReadName

      while(i<value.Length && char.IsWhiteSpace(value[i])) i++;
      if(i >= value.Length)
      {
        par.Add(name, string.Empty);
        break;
      }

      switch(value[i])
      {
      case '=':
        #region Parameter:
        {
          i++;
          sb.Clear();
          while(i<value.Length && char.IsWhiteSpace(value[i])) i++;
          if(i >= value.Length)
          {
            par.Add(name, string.Empty);
            break;
          }
          // Quoted value: "" stands for one quote and ';' is allowed inside.
          if(value[i]=='\"')
          {
            i++;
            while(i<value.Length)
            {
              if(value[i]=='\"')
              {
                i++;
                if(i<value.Length && value[i]=='\"')
                {
                  sb.Append('\"');
                  i++;
                  continue;
                }
                else
                {
                  // Steps over the character after the closing quote, the expected ';', so the
                  // separator should follow the quote directly.
                  i++;
                  break;
                }
              }
              else
              {
                sb.Append(value[i++]);
              }
            }

            par.Add(name, sb.ToString());
          }
          else
          {
            // Unquoted value runs to the next ';', which is then skipped, and is trimmed.
            while(i<value.Length && value[i]!=';')
            {
              sb.Append(value[i++]);
            }
            i++;

            par.Add(name, sb.ToString().Trim());
          }
        }
        break;
        #endregion Parameter
      case ';':
        par.Add(name, string.Empty);
        i++;
        break;
      default:
        throw new ArgumentException(string.Format(strErrConfText, value));
      }
    }

    return par;
  }

  /// <summary>
  /// Upper-case two-digit hex per byte, at most max_size bytes; a delimiter other than '\0' follows
  /// every byte, the last included, so {1,2} with ':' gives "01:02:".
  /// </summary>
  public static string ToHexString(byte[] ba, char delimiter='\0', int max_size = Int32.MaxValue)
  {
    if(ba==null) return "(null)";

    StringBuilder sb = new StringBuilder(ba.Length * 2);

    max_size = Math.Min(ba.Length, max_size);

    if(delimiter == '\0')
    {
      for(int i=0; i<max_size; i++)
      {
        sb.AppendFormat("{0:X2}", ba[i]);
      }
    }
    else
    {
      for(int i=0; i<max_size; i++)
      {
        sb.AppendFormat("{0:X2}{1}", ba[i], delimiter);
      }
    }
    return sb.ToString();
  }
  public static string ToHexadecimalString(this byte[] ba, char delimiter = '\0', int max_size = Int32.MaxValue)
  {
    return ToHexString(ba, delimiter, max_size);
  }

  /// <summary>
  /// Reads two characters per byte in either letter case, "0aFF" giving {0x0A, 0xFF}; the input
  /// must have even length, since a lone last character makes Substring throw.
  /// </summary>
  public static byte[] ByteArrayFromHexString(string hex)
  {
    int   len    = hex.Length;
    byte[] ret    = new byte[len / 2];
    for (int i = 0; i < len; i += 2)
    {
      ret [i / 2] = Convert.ToByte(hex.Substring(i , 2), 16);
    }
    return ret;
  }

  /// <summary>
  /// Applies old/new pairs in order, each on the result of the earlier ones, so ("abc", "a","b",
  /// "b","c") gives "ccc"; an unpaired last entry is ignored.
  /// </summary>
  public static string ReplaceMultiple(string text, params string[] replace)
  {
    var result = new StringBuilder(text);

    for(int i=0; i+1 < replace.Length; i+=2)
      result.Replace(replace[i], replace[i+1]);

    return result.ToString();
  }
}

} // UtilsLib
