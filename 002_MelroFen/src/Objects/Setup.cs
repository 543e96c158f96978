/*
 * Keeps the application's settings in a per-user registry key and exposes them through one lazily
 * created shared instance. The constructor reads the data file path and the default bit count
 * once, while Password and Reader are read from the registry on each access. Every setter writes
 * through to the registry immediately. The password goes through ReaderData's encrypt and decrypt
 * helpers, so only the encrypted form is stored.
 */
using System.Reflection;
using System.IO;
using Microsoft.Win32;
using UtilsLib;

namespace MelroFen.Objects
{
    /// <summary>
    /// Application configuration.
    /// </summary>

    class Setup
    {
        public static string DefaultDataDirectory = "Data";
        public static string DefaultFile = "Reader.ppgr";
        /// <summary>
        /// This is a relative path. The constructor combines it with the entry assembly's directory
        /// to form the default FileName.
        /// </summary>
        public static string DefaultFilePath = DefaultDataDirectory + "\\" + DefaultFile;

        #region Registry methods

        private readonly string ROOT_KEY = @"Software\Lordelin\GarvibexReader";

        /// <summary>
        /// Registry key where strore application configuration.
        /// </summary>
        private RegistryKey Root
        {
            get
            {
                // Opens the key writable and creates it on first use. Each read returns a new
                // handle, which the caller must dispose.
                RegistryKey key = Registry.CurrentUser.OpenSubKey(ROOT_KEY, true);
                if (key == null)
                    key = Registry.CurrentUser.CreateSubKey(ROOT_KEY,
                        RegistryKeyPermissionCheck.ReadWriteSubTree);
                return key;
            }
        }


        /// <summary>
        /// Write value to the registry.
        /// </summary>
        /// <param name="name">Key name</param>
        /// <param name="value">value</param>

        private void WriteKey(string name, string value)
        {
            // A null value is stored as an empty string, so the registry value always exists after
            // a write.
            using (RegistryKey key = Root)
                key.SetValue(name, value ?? "");
        }

        #endregion

        #region Variables

        /// <summary>
        /// Configuration is singleton
        /// </summary>

        static private Setup Instance = null;

        private string FileName_ = null;
        private int DefaultBits_ = 32;
        private string Password_ = null;
        private string Reader_ = null;

        #endregion

        #region Private constructor

        /// <summary>
        /// Load configuration.
        /// </summary>

        private Setup()
        {
            var reg = Root;
            //data directory in application diretory
            string default_file = Path.Combine(
                    Path.GetDirectoryName(Assembly.GetEntryAssembly().Location),
                    DefaultFilePath);

            FileName_ = reg.GetValue("FileName", default_file).ToString();
            int i;
            // A stored value that is not an integer leaves the default of 32.
            if (int.TryParse(reg.GetValue("DefaultBits", "32").ToString(),
                out i))
                DefaultBits_ = i;
            reg.Dispose();
        }
        #endregion

        #region Properties

        public string FileName
        {
            get { return FileName_; }
            set { FileName_ = value; WriteKey("FileName", value); }
        }

        public int DefaultBits
        {
            // The stored value is returned through Sat with limits 16 and 128, while the setter
            // stores and writes the raw value.
            get { return UtilsLib.Lib.Sat(DefaultBits_, 16, 128); }
            set { DefaultBits_ = value; WriteKey("DefaultBits", value.ToString()); }
        }

        public string Password
        {
            // A missing or empty value decrypts to null. A stored value that throws while parsing
            // also gives null rather than an exception.
            get { using (RegistryKey key = Root) return ReaderData.DecryptPassword(key.GetValue("Password", string.Empty).ToString()); }
            set { WriteKey("Password", ReaderData.EncryptPassword(value)); }
        }

        public string Reader 
        {
            get { using (RegistryKey key = Root) return key.GetValue("Reader", string.Empty).ToString(); }
            set { WriteKey("Reader", value); }
        }

        public string FileCaption
        {
            get { return Path.GetFileNameWithoutExtension(FileName); }
        }

        #endregion

        /// <summary>
        /// Get default application configuration.
        /// </summary>

        public static Setup Default
        {
            get
            {
                // The instance is created on first access and reused after that, so the registry
                // is read by the constructor only once.
                if (Instance == null)
                    Instance = new Setup();
                return Instance;
            }
        }

    }
}
