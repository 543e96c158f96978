/*
 * Starts the application. The constructor initializes the shared libraries and logging, then
 * merges the string dictionaries for the current culture through SetLanguageDictionary, and only
 * then creates and shows the main window. OnExit shuts the libraries down before the base exit
 * handling runs.
 */
using System;
using System.Windows;
using UtilsLib;
using WpfLib;
using Lib = WpfLib.Lib;

namespace MelroFen
{
    /// <summary>
    /// Aplikace
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Vraci lokalizovany text
        /// </summary>
        /// <param name="key">klic textu</param>
        public static string LStr(string key)
        {
            return Lib.LStr(key);
        }

        /// <summary>
        /// Zkopiruje pozici a velikost okna
        /// </summary>
        public static void CopyWindowPos(Window src, Window dst)
        {
            dst.Top = src.Top;
            dst.Left = src.Left;
            dst.Width = src.Width;
            dst.Height = src.Height;
            dst.WindowState = src.WindowState;
        }

        /// <summary>
        /// Nastavi slovnik textu podle jazyka
        /// </summary>
        public static ResourceDictionary SetLanguageDictionary(ResourceDictionary dict, string Culture)
        {
            string cs_dict = "Properties/StringResources.xaml";
            string en_dict = "Properties/StringResourcesEN.xaml";
            string selected = null;

            Lib.SetLanguageDictionary(dict, Culture);

            // Exact culture names are matched first, and other cultures fall back to their
            // two-letter prefix. So "en-GB" selects the English file, while "de-DE" leaves
            // selected null.
            switch (Culture)
            {
                case "en-US":
                    selected = en_dict;
                    break;
                case "cs-CZ":
                    selected = cs_dict;
                    break;
                default:
                    if (Culture != null && Culture.Length >= 2)
                    {
                        switch (Culture.Substring(0, 2))
                        {
                            case "en":
                                selected = en_dict;
                                break;
                            case "cs":
                                selected = cs_dict;
                                break;
                        }
                    }
                    break;
            }

            // The Czech strings are merged first as the base set, and the selected language is
            // merged after them so its entries override. For "de-DE" only the Czech file is
            // merged, and for "cs-CZ" it is merged once, not twice.
            if (selected != cs_dict)
                Lib.MergeDictionary(dict, cs_dict, UriKind.Relative);

            if (selected != null)
                Lib.MergeDictionary(dict, selected, UriKind.Relative);

            return dict;
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        public App()
        {
            AppLib.AppLib.Init();
            Log.LogMode = LogType.Level_All;

            string culture = Lib.GetCulture(null);
            SetLanguageDictionary(Application.Current.Resources, culture);

            LStr("Id indexu karty");

            // The window is built after the dictionaries are merged because its constructor takes
            // Application.Current.Resources, which must already hold the localized strings.
            new MainWindow().Show();
        }

        /// <summary>
        /// Konec aplikace: knihovny se ukonci v opacnem poradi nez v Init
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            AppLib.AppLib.Exit();
            base.OnExit(e);
        }
    }
}
