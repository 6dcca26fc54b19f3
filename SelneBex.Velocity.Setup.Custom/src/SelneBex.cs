using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using GaltaTra.Utils;
using PluginCommon;
using Gurock.SmartInspect;

namespace SelneBex.Velocity.Setup.Custom
{
    #region ---Amibroker setup main section ---
    [RunInstaller(true)]
    public class SelneBex : Installer
    {
        private System.ComponentModel.IContainer components;
        private IniFile winros = new IniFile(@"C:\Windows\Winros.ini");
        private IniFile winsig = new IniFile(@"C:\Windows\WinSig.ini");
        private IniFile reader = new IniFile(@"C:\Windows\reader.ini");

        public SelneBex()
            : base()
        {
            InitializeComponent();

            // A failed log setup does not stop the installer.
            if (SiLogHelper.TryInitializeLog("Velocity Installer", null, 4228, true))
            {
                SiAuto.Main.LogMessage("Log initialized");
            }            
        }//public SelneBex()

        /// <summary>
        /// Writes the feed's settings files and registry entry, then copies plug-ins into each
        /// program it finds. Every failure is caught, logged and shown but never rethrown, so this
        /// step cannot make the installation roll back.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            // The base installer runs first, and the steps below run only if it returns.
            base.Install(stateSaver);

            try
            {
                // startpath and DataManagerPath both get this folder with a trailing backslash, so
                // C:\Setup is written as C:\Setup\.
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                winros.IniWriteValue("winros", "InternetConnection", "1");
                winros.IniWriteValue("winros", "startpath", path + "\\");
                winros.IniWriteValue("winros", "ProductCode", "Signal");
                winros.IniWriteValue("winros", "LocalServer", "1");
                winros.IniWriteValue("winros", "InternetUserName", "Local");
                winros.IniWriteValue("winros", "InternetPassword", "Local");
                winros.IniWriteValue("winros", "InternetAddress", "127.0.0.1");
                winros.IniWriteValue("winros", "freeze", "1");
                winros.IniWriteValue("winros", "Regional", "0");
                winros.IniWriteValue("TickApp", "Start", "0");
                winros.IniWriteValue("TickApp", "Days", "1");
                winros.IniWriteValue("TickApp", "Visible", "0");
                winros.IniWriteValue("NewsApp", "Days", "5");
                winros.IniWriteValue("NewsApp", "Visible", "0");
                winros.IniWriteValue("NewsApp", "Start", "1");
                reader.IniWriteValue("NewsApp", "Days", "5");
                reader.IniWriteValue("NewsApp", "Visible", "0");
                reader.IniWriteValue("LAYOUTFRAME", "HostIPAddress", "cm1.esignal.com");
                winsig.IniWriteValue("WsApp", "DailyHost", "127.0.0.1");
                winsig.IniWriteValue("WsApp", "TicHost", "127.0.0.1");
                winsig.IniWriteValue("WsApp", "IntlTicHost", "127.0.0.1");

                FixRegistry(path);

                string ab32path = string.Empty;
                string ab64path = string.Empty;
                string ab32format;
                string ab64format;

                // found can be true while both paths are empty, when the registry key exists but
                // has no DataDir. The length checks below then skip that build.
                if (IsAbInstalled(out ab32path, out ab64path))
                {
                    //
                    // instal 32 bit amibroker
                    //

                    if (ab32path.Length > 0)
                    {
                        // Both folders are built from the original DataDir. The formats path must
                        // therefore be made before ab32path is replaced by the plug-ins path.
                        ab32format = MakeFormatsPath(ab32path);
                        ab32path = MakePluginsPath(ab32path);

                        if (ab32path.Length > 0)
                        {
                            // The prompt only waits for OK and does not check that the process has
                            // exited. The same process name is checked for both builds.
                            if (Process.GetProcessesByName("Broker").Length > 0)
                            {
                                MessageBox.Show("Please close Amibroker !\r\nClick OK, after Amibroker is closed.");
                            }

                            // Old files are removed first. File.Delete does not throw for a file
                            // that is absent, so on a fresh install only real failures, such as a
                            // locked file or no access, are logged.
                            DeletePlugIn(ab32path, "SelneBex.Velocity.Ab.Plugin.dll");
                            DeletePlugIn(ab32format, "selnebexeod.format");
                            DeletePlugIn(ab32format, "selnebexintraday.format");

                            // Each copy reports its own failure, so one missing file does not stop
                            // the others.
                            if (!CopyPlugIn(path + @"\AmiBroker Plugins\x86", ab32path, "SelneBex.Velocity.Ab.Plugin.dll"))
                            {
                                MessageBox.Show("AmiBroker plug-in installation not done, automatically! Please copy the plug-in manually into AmiBroker or contact SelneBex Support!");
                            }

                            if (!CopyPlugIn(path + @"\AB_LDB_format files", ab32format, "selnebexeod.format"))
                            {
                                MessageBox.Show("AmiBroker EOD format installation not done, automatically! Please copy the plug-in manually into AmiBroker or contact SelneBex Support!");
                            }

                            if (!CopyPlugIn(path + @"\AB_LDB_format files", ab32format, "selnebexintraday.format"))
                            {
                                MessageBox.Show("AmiBroker Intraday format installation not done, automatically! Please copy the plug-in manually into AmiBroker or contact SelneBex Support!");
                            }
                        }
                    }

                    //
                    // install 64 bit amibroker
                    //
                    if (ab64path.Length > 0)
                    {
                        ab64format = MakeFormatsPath(ab64path);
                        ab64path = MakePluginsPath(ab64path);

                        if (ab64path.Length > 0)
                        {
                            if (Process.GetProcessesByName("Broker").Length > 0)
                            {
                                MessageBox.Show("Please close Amibroker !\r\nAfter closing Amibroker, Click OK.");
                            }

                            DeletePlugIn(ab64path, "SelneBex.Velocity.Ab.Plugin.dll");
                            DeletePlugIn(ab64format, "selnebexeod.format");
                            DeletePlugIn(ab64format, "selnebexintraday.format");

                            if (!CopyPlugIn(path + @"\AmiBroker Plugins\x64", ab64path, "SelneBex.Velocity.Ab.Plugin.dll"))
                            {
                                MessageBox.Show("AmiBroker64 plug-in installation not done, automatically! Please copy the plug-in manually into AmiBroker64 or contact SelneBex Support!");
                            }

                            if (!CopyPlugIn(path + @"\AB_LDB_format files", ab64format, "selnebexeod.format"))
                            {
                                MessageBox.Show("AmiBroker EOD format installation not done, automatically! Please copy the plug-in manually into AmiBroker or contact SelneBex Support!");
                            }

                            if (!CopyPlugIn(path + @"\AB_LDB_format files", ab64format, "selnebexintraday.format"))
                            {
                                MessageBox.Show("AmiBroker Intraday format installation not done, automatically! Please copy the plug-in manually into AmiBroker or contact SelneBex Support!");
                            }
                        }
                    }
                }
                else
                {
                    new AbPathSelectDlg().ShowDialog();
                }

                string ntpath;

                if (IsNtInstalled(out ntpath))    //install NT plugin
                {
                    // When set, this variable points at the OneDrive root, so Documents is
                    // appended below. When it is unset, documents is already the Documents folder,
                    // the path below does not exist, and the existence check rebuilds it without
                    // the extra Documents level.
                    string documents = Environment.GetEnvironmentVariable("OneDrive");
                    
                    if (string.IsNullOrEmpty(documents))
                    {
                        SiAuto.Main.LogMessage("OneDrive documents has not been found");
                        documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    }

                    // A trailing backslash is trimmed so the join below does not produce a double
                    // separator.
                    if (documents.EndsWith(@"\"))
                    {
                        documents = documents.Substring(0, documents.Length - 1);
                    }
                    
                    string ntdocpath = documents + @"\Documents\NinjaTrader 8\bin\Custom";

                    if (!new DirectoryInfo(ntdocpath).Exists)
                    {
                        SiAuto.Main.LogMessage("OneDrive NT has not been found {0}", ntdocpath);
                        documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        ntdocpath = documents + @"\NinjaTrader 8\bin\Custom";
                    }

                    if (Process.GetProcessesByName("NinjaTrader").Length > 0)
                    {
                        MessageBox.Show("Please close NinjaTrader 8 !\r\nAfter closing NinjaTrader 8, Click OK.");
                    }

                    DeletePlugIn(ntdocpath, "SelneBex.Velocity.NinjaTrader.dll");
                    DeletePlugIn(ntdocpath, "SelneBex.Velocity.NinjaTrader.Unmanaged.dll");

                    if (!CopyPlugIn(path + @"\NinjaTrader 8 Plugin", ntdocpath, "SelneBex.Velocity.NinjaTrader.dll"))
                    {
                        MessageBox.Show("NinjaTrader 8 plug-in installation not done, automatically! Please import the plug-ins manually into NinjaTrader 8 or contact SelneBex Support!");
                    }
                }//install NT plugin

            }
            catch (Exception ex)
            {
                SiAuto.Main.LogException(ex);
                MessageBox.Show(ex.ToString());
            }
        }//public override void Install(IDictionary stateSaver)

        /// <summary>
        /// Deletes one file. A failure is logged and otherwise ignored, so callers go on to the
        /// copy.
        /// </summary>
        public void DeletePlugIn(string destination_plugin_dir, string plugin_name)
        {
            try
            {
                File.Delete(destination_plugin_dir + @"\" + plugin_name);
            }
            catch (System.Exception ex)
            {
                SiAuto.Main.LogError("Delete {0} from {1} error!", plugin_name, destination_plugin_dir);
                SiAuto.Main.LogException(ex);
            }
        }

        /// <summary>
        /// Copies one file, overwriting any existing one. Returns true only when the copy
        /// succeeded. A missing source, a missing target folder or a locked target gives false and
        /// a log entry.
        /// </summary>
        public bool CopyPlugIn(string source_plugin_dir, string destination_plugin_dir, string plugin_name)
        {
            bool ret = false;

            try
            {
                File.Copy(source_plugin_dir + @"\" + plugin_name,
                          destination_plugin_dir + @"\" + plugin_name, true);

                ret = true;
            }
            catch (System.Exception ex)
            {
                SiAuto.Main.LogError("Copy {0} from {1} to {2} error!", plugin_name, source_plugin_dir, destination_plugin_dir);
                SiAuto.Main.LogException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Replaces the last path segment with Plugins: C:\Program Files\X\Data gives C:\Program
        /// Files\X\Plugins. A path with no backslash gives an empty string, which Install treats as
        /// nothing to install. A trailing backslash makes the last segment empty, so C:\X\Data\
        /// gives C:\X\Data\Plugins.
        /// </summary>
        public string MakePluginsPath(string path)
        {
            string outpath = string.Empty;

            if (path.Length > 0)
            {
                string[] split = path.Split(new string[] { @"\" }, StringSplitOptions.None);

                if (split.Length > 1)
                {
                    for (int ii = 0; ii < (split.Length - 1); ii++)
                    {
                        outpath += split[ii] + @"\";
                    }

                    outpath += "Plugins";
                }
            }

            return outpath;
        }



        /// <summary>
        /// Same rule as MakePluginsPath, ending in Formats: C:\Program Files\X\Data gives
        /// C:\Program Files\X\Formats.
        /// </summary>
        public string MakeFormatsPath(string path)
        {
            string outpath = string.Empty;

            if (path.Length > 0)
            {
                string[] split = path.Split(new string[] { @"\" }, StringSplitOptions.None);

                if (split.Length > 1)
                {
                    for (int ii = 0; ii < (split.Length - 1); ii++)
                    {
                        outpath += split[ii] + @"\";
                    }

                    outpath += "Formats";
                }
            }

            return outpath;
        }

        /// <summary>
        /// On 64-bit Windows both registry views are read, because a 32-bit and a 64-bit build each
        /// register in their own view. Returns true if either key exists. An error opening the keys
        /// is shown to the user and gives false.
        /// </summary>
        public bool IsAbInstalled(out string ab32path, out string ab64path)
        {
            bool found = false;
            ab32path = string.Empty;
            ab64path = string.Empty;

            try
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    SiAuto.Main.LogMessage("64-bit Windows");

                    RegistryKey rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

                    RegistryKey key64 = rootKey.OpenSubKey(@"Software\TJP\Broker\Defaults", RegistryKeyPermissionCheck.ReadSubTree);

                    if (key64 != null)
                    {
                        try
                        {
                            // A missing or non-string value gives an empty path rather than null,
                            // and the Length checks in Install rely on that.
                            ab64path = key64.GetValue("DataDir") as string ?? string.Empty;
                        }
                        catch (System.Exception ex)
                        {
                            SiAuto.Main.LogException(ex);
                        }
                    }

                    RegistryKey key32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"Software\TJP\Broker\Defaults", RegistryKeyPermissionCheck.ReadSubTree);

                    if (key32 != null)
                    {
                        try
                        {
                            ab32path = key32.GetValue("DataDir") as string ?? string.Empty;
                        }
                        catch (System.Exception ex)
                        {
                            SiAuto.Main.LogException(ex);
                        }
                    }

                    SiAuto.Main.LogMessage(@"Software\TJP {0} in 64-bit branch", key64 != null ? "found" : "not found");
                    SiAuto.Main.LogMessage(@"Software\TJP {0} in 32-bit branch", key32 != null ? "found" : "not found");
                    key64?.Close();
                    key32?.Close();

                    if (key64 != null || key32 != null)
                    {
                        found = true;
                    }
                }
                else
                {
                    SiAuto.Main.LogMessage("32-bit Windows");
                    RegistryKey rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry32 : RegistryView.Registry64);
                    RegistryKey key32 = rootKey.OpenSubKey(@"Software\TJP\Broker\Defaults", RegistryKeyPermissionCheck.ReadSubTree);
                    if (key32 != null)
                    {
                        try
                        {
                            ab32path = key32.GetValue("DataDir") as string ?? string.Empty;
                        }
                        catch (System.Exception ex)
                        {
                            SiAuto.Main.LogException(ex);
                        }
                    }

                    SiAuto.Main.LogMessage(@"Software\TJP {0} in 32-bit branch", key32 != null ? "found" : "not found");

                    if (key32 != null)
                    {
                        found = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            return found;
        }//public bool IsAbInstalled(out string ab32path, out string ab64path)

        /// <summary>
        /// Reads only the 32-bit registry view. ntpath is null rather than empty when the key
        /// exists without a string InstallDir.
        /// </summary>
        public bool IsNtInstalled(out string ntpath)
        {
            bool found = false;
            ntpath = string.Empty;

            try
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    SiAuto.Main.LogMessage("64-bit Windows");
                    RegistryKey rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    RegistryKey key32 = rootKey.OpenSubKey(@"Software\NinjaTrader, LLC\NinjaTrader 8", RegistryKeyPermissionCheck.ReadSubTree);

                    if (key32 != null)
                    {
                        try
                        {
                            ntpath = key32.GetValue("InstallDir") as string;
                        }
                        catch (System.Exception ex)
                        {
                            SiAuto.Main.LogException(ex);
                        }
                    }

                    SiAuto.Main.LogMessage(@"Software\NinjaTrader, LLC\NinjaTrader 8 {0} in 32-bit branch of 64-bit Windows", key32 != null ? "found" : "not found");
                    key32?.Close();

                    if (key32 != null)
                    {
                        found = true;
                    }
                }
                else
                {
                    SiAuto.Main.LogMessage("32-bit Windows");
                    RegistryKey rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    RegistryKey key32 = rootKey.OpenSubKey(@"Software\NinjaTrader, LLC\NinjaTrader 8", RegistryKeyPermissionCheck.ReadSubTree);

                    if (key32 != null)
                    {
                        try
                        {
                            ntpath = key32.GetValue("InstallDir") as string;
                        }
                        catch (System.Exception ex)
                        {
                            SiAuto.Main.LogException(ex);
                        }
                    }

                    SiAuto.Main.LogMessage(@"Software\NinjaTrader, LLC\NinjaTrader 8 {0} in 32-bit branch", key32 != null ? "found" : "not found");

                    if (key32 != null)
                    {
                        found = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            return found;
        }//public bool IsNtInstalled(out string ntpath)

        /// <summary>
        /// Sets DataManagerPath only on 64-bit Windows and only in the 64-bit registry view; on
        /// 32-bit Windows nothing is written. The key is created if absent, and any error, such as
        /// no write access to the machine hive, is logged and Install goes on.
        /// </summary>
        private void FixRegistry(string path)
        {
            try
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    RegistryKey rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

                    RegistryKey software = rootKey.OpenSubKey(@"Software", RegistryKeyPermissionCheck.ReadWriteSubTree);

                    if (software != null)
                    {
                        RegistryKey esignal = software.OpenSubKey(@"Interactive Data\eSignal", true);

                        if (esignal == null)
                        {
                            esignal = software.CreateSubKey(@"Interactive Data\eSignal");
                        }

                        if (esignal != null)
                        {
                            esignal.SetValue("DataManagerPath", path + "\\", RegistryValueKind.String);
                            esignal.Close();
                        }
                        software.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                SiAuto.Main.LogException(ex);
            }
        }

        private void FixAdvancedget()
        {
            string dir = "";
            try
            {
                RegistryKey rootKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                RegistryKey software = rootKey.OpenSubKey(@"Software", RegistryKeyPermissionCheck.ReadSubTree);
                if (software != null)
                {
                    RegistryKey advGet = software.OpenSubKey(@"AdvancedGET", false);
                    if (advGet != null)
                    {
                        if (advGet.SubKeyCount > 0)
                        {
                            string[] socket_list = advGet.GetSubKeyNames();
                            for (int ii = 0; ii < advGet.SubKeyCount; ii++)
                            {
                                RegistryKey socketKey = advGet.OpenSubKey(socket_list[ii], false);
                                if (socketKey != null)
                                {
                                    RegistryKey k = socketKey;
                                    bool found = false;
                                    while (!found && k != null && k.SubKeyCount > 0)
                                    {
                                        string[] sk = k.GetSubKeyNames();
                                        for (int i = 0; i < k.SubKeyCount && i < 1; i++)
                                        {
                                            if (sk[i].ToUpper() == "ADVANCEDGET.EXE")
                                            {
                                                found = true;
                                            }
                                            else
                                            {
                                                dir += sk[i];
                                                dir += @"\";
                                                k = k.OpenSubKey(sk[i], false);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (dir.Length > 0)
                    {
                        File.Move(dir + @"\winros.exe", dir + @"\winros.exe1");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only the base uninstall runs. The settings files, registry value and copied plug-ins are
        /// left in place.
        /// </summary>
        public override void Uninstall( IDictionary savedState )
        {
            base.Uninstall( savedState );
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }//public class SelneBex : Installer
    #endregion//Amibroker setup main section

}//namespace SelneBex.Velocity.Setup.Custom
