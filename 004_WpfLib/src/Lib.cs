using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using UtilsLib;

namespace WpfLib
{
    public static class Lib
    {
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x00080000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Starts the library, after UtilsLib has started, so the log is open.
        /// </summary>
        public static void Init()
        {
            Log.Write(LogType.Verbose, "WpfLib start");
        }

        /// <summary>
        /// Ends the library, before UtilsLib closes the log.
        /// </summary>
        public static void Exit()
        {
            Log.Write(LogType.Verbose, "WpfLib exit");
        }

        /// <summary>
        /// The localised text for key from the application's resources, or key itself when there
        /// is no such text or no WPF application. A worker thread asks the application's
        /// dispatcher, and gets the key when the UI thread does not answer within a second.
        /// </summary>
        public static string LStr(this string key)
        {
            try
            {
                return find_string(key) ?? key;
            }
            catch (Exception)
            {
                return key;
            }
        }

        private static string find_string(string key)
        {
            Application app = Application.Current;
            if (app == null)
                return null;
            Dispatcher dispatcher = app.Dispatcher;
            if (dispatcher.CheckAccess())
                return app.TryFindResource(key) as string;
            if (dispatcher.HasShutdownStarted)
                return null;
            return dispatcher.Invoke(() => app.TryFindResource(key) as string, DispatcherPriority.Send, CancellationToken.None, TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// Sets the thread's UI culture and merges WpfLib's texts for it into dict. The keys are
        /// the Czech texts, so only English has a dictionary. The application merges its own
        /// dictionaries after this, so its texts win.
        /// </summary>
        public static void SetLanguageDictionary(ResourceDictionary dict, string culture)
        {
            if (!string.IsNullOrEmpty(culture))
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            if (culture != null && culture.StartsWith("en"))
                MergeDictionary(dict, "/WpfLib;component/src/Properties/StringResourcesEN.xaml", UriKind.Relative);
        }

        /// <summary>
        /// Adds the dictionary at source to dict's merged dictionaries. A relative source is taken
        /// from the application's assembly, e.g. "Properties/StringResources.xaml".
        /// </summary>
        public static void MergeDictionary(ResourceDictionary dict, string source, UriKind kind)
        {
            ResourceDictionary merged = new ResourceDictionary();
            merged.Source = new Uri(source, kind);
            dict.MergedDictionaries.Add(merged);
        }

        /// <summary>
        /// culture, or the current UI culture's name (e.g. "cs-CZ") when it is null or empty.
        /// </summary>
        public static string GetCulture(string culture)
        {
            if (!string.IsNullOrEmpty(culture))
                return culture;
            return Thread.CurrentThread.CurrentUICulture.Name;
        }

        /// <summary>
        /// The entry assembly's AssemblyTitle, or its name when it has no title.
        /// </summary>
        public static string AppTitle()
        {
            Assembly asm = Assembly.GetEntryAssembly();
            if (asm == null)
                return string.Empty;
            AssemblyTitleAttribute title = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(asm, typeof(AssemblyTitleAttribute));
            if (title != null && !string.IsNullOrEmpty(title.Title))
                return title.Title;
            return asm.GetName().Name;
        }

        /// <summary>
        /// Gives a library window the application's resources (texts, brushes), so it looks them up
        /// like the application's own windows.
        /// </summary>
        public static void SetResources(Window w)
        {
            Application app = Application.Current;
            if (app == null || w.Resources == app.Resources)
                return;
            if (!w.Resources.MergedDictionaries.Contains(app.Resources))
                w.Resources.MergedDictionaries.Add(app.Resources);
        }

        /// <summary>
        /// Removes the system menu, and with it the close box, from the window's title bar. The
        /// window must have its handle, so this is called from Loaded.
        /// </summary>
        public static void Window_RemoveSysmenu(Window w)
        {
            IntPtr hwnd = new WindowInteropHelper(w).Handle;
            if (hwnd == IntPtr.Zero)
                return;
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
        }

        /// <summary>
        /// The first descendant of parent, searched depth first, of type T named name, or null.
        /// Where the visual tree is not built yet (before Loaded), the logical tree is searched.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent, string name) where T : DependencyObject
        {
            if (parent == null)
                return null;
            int count = (parent is Visual) ? VisualTreeHelper.GetChildrenCount(parent) : 0;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    T found = match<T>(VisualTreeHelper.GetChild(parent, i), name);
                    if (found != null)
                        return found;
                }
                return null;
            }
            foreach (object child in LogicalTreeHelper.GetChildren(parent))
            {
                T found = match<T>(child as DependencyObject, name);
                if (found != null)
                    return found;
            }
            return null;
        }

        private static T match<T>(DependencyObject child, string name) where T : DependencyObject
        {
            if (child == null)
                return null;
            T typed = child as T;
            FrameworkElement fe = child as FrameworkElement;
            if (typed != null && fe != null && fe.Name == name)
                return typed;
            return FindChild<T>(child, name);
        }
    }
}
