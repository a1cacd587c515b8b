/*
 * Performs two desktop integration steps for the installed application. It creates a desktop
 * shortcut through the Windows Script Host COM library. It also writes per-user registry entries
 * that register an RMExe URL protocol pointing at the executable in the application folder. The
 * protocol keys go under the current user's Classes key, and a second set goes under Wow6432Node
 * when that key exists. A browser-emulation value is also set in the local machine hive.
 */
using System;
using System.IO;
using IWshRuntimeLibrary;
using File = System.IO.File;
using Microsoft.Win32;

namespace GARMEREL.Update
{
    class Win32
    {
        public static void CreateShortcut()
        {
            var aliasName = UpdateEnv.GetAliasName();
            // With no alias there is no shortcut. Otherwise the alias reaches the executable as an
            // ALIASFILTER= argument.
            if (String.IsNullOrEmpty(aliasName))
            {
                return;
            }

            // The shortcut name is fixed, so every call rewrites the same desktop file.
            var shortcutname = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "RM.lnk");
            WshShell shell = new WshShell();
            IWshShortcut shortcut = shell.CreateShortcut(shortcutname) as IWshShortcut;

            shortcut.TargetPath = Path.Combine(UpdateEnv.ApplicationPath, "RM.exe");
            shortcut.Arguments = "ALIASFILTER=" + aliasName;
            shortcut.WorkingDirectory = UpdateEnv.ApplicationPath;
            shortcut.Save();
        }

        public static void CreateCustomURL(string applicationPath)
        {
            // Recria a URL customizável (necessária para todo update em que o RM.exe mudar).
            string path = Path.Combine(applicationPath, "RM.exe");
            try
            {
                RegistryKey key = Registry.CurrentUser;
                // Each key is opened writable first and created only when absent, so either path
                // ends with a writable handle.
                RegistryKey rmExe = key.OpenSubKey("SOFTWARE\\Classes\\RMExe", true);
                if (rmExe == null)
                {
                    rmExe = key.CreateSubKey("SOFTWARE\\Classes\\RMExe");
                }
                // The empty URL Protocol value is what marks the key as a URL scheme for the
                // shell, and the default value gives its display name.
                rmExe.SetValue("", "URL:RMExe Protocol");
                rmExe.SetValue("URL Protocol", "");

                rmExe = key.OpenSubKey("SOFTWARE\\Classes\\RMExe\\DefaultIcon", true);
                if (rmExe == null)
                {
                    rmExe = key.CreateSubKey("SOFTWARE\\Classes\\RMExe\\DefaultIcon");
                }
                rmExe.SetValue("", path);

                rmExe = key.OpenSubKey("SOFTWARE\\Classes\\RMExe\\shell\\open\\command", true);
                if (rmExe == null)
                {
                    rmExe = key.CreateSubKey("SOFTWARE\\Classes\\RMExe\\shell\\open\\command");
                }
                // The command quotes both the executable path and %1, which the shell replaces
                // with the full URL being opened.
                rmExe.SetValue("", "\"" + path + "\" \"%1\"");

                // The key is opened without write access, because only its existence decides
                // whether the second set of keys is written.
                if (key.OpenSubKey("SOFTWARE\\Wow6432Node\\Classes") != null)
                {
                    // Se for 64-bit, criar também as chaves de WOW64.
                    rmExe = key.OpenSubKey("SOFTWARE\\Wow6432Node\\Classes\\RMExe", true);
                    if (rmExe == null)
                    {
                        rmExe = key.CreateSubKey("SOFTWARE\\Wow6432Node\\Classes\\RMExe");
                    }
                    rmExe.SetValue("", "URL: Protocol handled by CustomURL");
                    rmExe.SetValue("URL Protocol", "");
                    rmExe.SetValue("CustomUrlApplication", path);

                    rmExe = key.OpenSubKey("SOFTWARE\\Wow6432Node\\Classes\\RMExe\\DefaultIcon", true);
                    if (rmExe == null)
                    {
                        rmExe = key.CreateSubKey("SOFTWARE\\Wow6432Node\\Classes\\RMExe\\DefaultIcon");
                    }
                    rmExe.SetValue("", path);

                    rmExe = key.OpenSubKey("SOFTWARE\\Wow6432Node\\Classes\\RMExe\\shell\\open\\command", true);
                    if (rmExe == null)
                    {
                        rmExe = key.CreateSubKey("SOFTWARE\\Wow6432Node\\Classes\\RMExe\\shell\\open\\command");
                    }
                    // Under this branch the open command runs CustomURL.exe with the URL, and the
                    // application path lives in the CustomUrlApplication value.
                    rmExe.SetValue("", "CustomURL.exe \"%1\"");
                }

                // Emulação do IE na versão 11 para o RM.exe.
                RegistryKey emulationKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Internet Explorer\\MAIN\\FeatureControl\\FEATURE_BROWSER_EMULATION\\", true);
                emulationKey.SetValue("RM.exe", 11000, RegistryValueKind.DWord);
            }
            catch
            {
            }
        }
    }
}
