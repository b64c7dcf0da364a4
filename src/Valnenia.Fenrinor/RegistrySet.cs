/*
 * Registers FENRINOR.exe for .pdf files under HKEY_CURRENT_USER and checks the current state.
 * Apply writes a ProgId with its open command and icon, then points .pdf and its Open With list at
 * that ProgId. It also publishes Capabilities through RegisteredApplications so Windows can list
 * the app among its default apps. IsDefault reads only the UserChoice key, which Apply never
 * writes, so IsDefault can stay false after a successful Apply until the user confirms the choice.
 */
using System.Security.Principal;
using Microsoft.Win32;

namespace Valnenia.Fenrinor;

/// <summary>FENRINOR as the handler of .pdf files for the current user.</summary>
public static class RegistrySet
{
    const string ProgId = "Valnenia.FENRINOR";

    /// <summary>Whether this process runs with administrator rights (elevated) or as the system.</summary>
    public static bool IsSystemProcess()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Under UAC, an administrator's unelevated token is not in the Administrators role. This
        // returns true only after elevation or for the system account.
        return identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Whether the user's chosen handler of .pdf files is FENRINOR.</summary>
    public static bool IsDefault()
    {
        using var choice = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts\\.pdf\\UserChoice");
        // A missing UserChoice key gives null through ?. and compares unequal, so it reads as
        // false. Case is ignored.
        return string.Equals(choice?.GetValue("ProgId") as string, ProgId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Writes the per-user registration of FENRINOR.exe for .pdf files; false when it could not.</summary>
    public static bool Apply()
    {
        try
        {
            string exe = Environment.ProcessPath ?? "";
            if (string.IsNullOrWhiteSpace(exe)) return false;
            // The path is quoted so that spaces survive, and %1 is replaced by the opened file's
            // path. With C:\Apps\FENRINOR.exe the value reads "C:\Apps\FENRINOR.exe" "%1".
            string command = "\"" + exe + "\" \"%1\"";
            string icon = "\"" + exe + "\",0";
            using (RegistryKey? key = Registry.CurrentUser.CreateSubKey("Software\\Classes\\" + ProgId))
                key?.SetValue("", "FENRINOR");
            using (RegistryKey? key = Registry.CurrentUser.CreateSubKey("Software\\Classes\\" + ProgId + "\\shell\\open\\command"))
                key?.SetValue("", command);
            using (RegistryKey? key = Registry.CurrentUser.CreateSubKey("Software\\Classes\\" + ProgId + "\\DefaultIcon"))
                key?.SetValue("", icon);
            using (RegistryKey? key = Registry.CurrentUser.CreateSubKey("Software\\Classes\\.pdf"))
                key?.SetValue("", ProgId);
            using (RegistryKey? key = Registry.CurrentUser.CreateSubKey("Software\\Classes\\.pdf\\OpenWithProgids"))
                key?.SetValue(ProgId, new byte[0], RegistryValueKind.None);
            using (RegistryKey? key = Registry.CurrentUser.CreateSubKey("Software\\Classes\\Applications\\FENRINOR.exe\\shell\\open\\command"))
                key?.SetValue("", command);
            using (RegistryKey? key = Registry.CurrentUser.CreateSubKey("Software\\Valnenia\\FENRINOR\\Capabilities"))
            {
                key?.SetValue("ApplicationName", "FENRINOR");
                key?.SetValue("ApplicationDescription", Strings.Get("Tagline"));
            }
            using (RegistryKey? key = Registry.CurrentUser.CreateSubKey("Software\\Valnenia\\FENRINOR\\Capabilities\\FileAssociations"))
                key?.SetValue(".pdf", ProgId);
            using (RegistryKey? key = Registry.CurrentUser.CreateSubKey("Software\\RegisteredApplications"))
                key?.SetValue("FENRINOR", "Software\\Valnenia\\FENRINOR\\Capabilities");
            // Reached when no write threw. A CreateSubKey that returned null is skipped by ?. and
            // still counts as success.
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
