/*
 * Stand-in for the launcher's setup, ApexFlowLauncher_<x.y.z>_Setup.exe, which the download server
 * serves and which is not part of these sources. Copied as that name into the stand-in server's
 * launcher/ folder, it is what the launcher downloads and ApexFlowUpdater runs. Like a setup it
 * writes the launcher's files that it carries (see Setup.csproj) into the install folder, found
 * as LauncherUpdate.Handoff finds it: the InstallLocation of the uninstall entry
 * ApexExplorerLauncher, else LocalAppData/Programs/ApexFlowLauncher. Each run adds a line to
 * ApexFlowSetup.log beside the setup.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

internal static class Setup
{
    private static int Main()
    {
        string install;
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ApexExplorerLauncher"))
            install = key == null ? null : key.GetValue("InstallLocation") as string;
        if (string.IsNullOrWhiteSpace(install))
            install = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ApexFlowLauncher");
        Directory.CreateDirectory(install);
        Assembly self = Assembly.GetExecutingAssembly();
        foreach (string name in self.GetManifestResourceNames())
            using (Stream file = self.GetManifestResourceStream(name))
            using (FileStream output = File.Create(Path.Combine(install, name)))
                file.CopyTo(output);
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ApexFlowSetup.log"),
            DateTime.UtcNow.ToString("o") + " installed into " + install + Environment.NewLine);
        return 0;
    }
}
