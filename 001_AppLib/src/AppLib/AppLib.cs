/*
 * Starts the utility and WPF libraries in that order, stops them in reverse, and on start loads
 * the Communication.Log setting into Communication's log set and address.
 */
using System;
using System.Collections.Generic;

namespace AppLib
{
  public class AppLib
  {

	public static void Init()
	{
		UtilsLib.Lib.Init();
		WpfLib.Lib.Init();

		string s = UtilsLib.Config.Setting("Communication.Log", (string)null);
		if (s != null)
		{
			// Entries split on spaces, commas, semicolons, tabs and line breaks; one like "#12"
			// also sets the address to 12, the last parseable one wins, otherwise -1 stays.
			string[] ars = s.Split(new char[] {' ',',',';','\t','\r','\n'},StringSplitOptions.RemoveEmptyEntries);
			Lib.Comm.Communication.CommunicationLog = new SortedSet<string>(ars);
			Lib.Comm.Communication.CommunicationLog_Address = -1;
			foreach (var ss in ars)
				if (ss.StartsWith("#"))
				{
					int x;
					if (int.TryParse(ss.Substring(1),out x))
						Lib.Comm.Communication.CommunicationLog_Address = x;
				}
		}
	}



	public static void Exit()
	{
		WpfLib.Lib.Exit();
		UtilsLib.Lib.Exit();
	}


	static volatile bool cs = false;


  }
}
