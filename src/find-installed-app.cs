/*
 * Searches the Windows Uninstall registry keys for an installed application whose display name,
 * and optionally publisher, match, and prints the full path of its executable. Main decodes the
 * accepted names and publishers from base64-encoded JSON arguments. It walks the current-user then
 * local-machine hives, in 64-bit then 32-bit views, and passes each entry's values to Inspect.
 * Inspect filters by name and publisher, then tries DisplayIcon, InstallLocation and finally the
 * folder of an Uninstall*.exe, each checked through Candidate. The first hit is printed as "OK:"
 * plus the base64 path.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

public static class InstalledApp
{
    public static string Candidate(string value, string exe, bool directory)
    {
        if (String.IsNullOrWhiteSpace(value)) return null;
        // A DisplayIcon such as "C:\App\app.exe",0 loses its trailing icon index and quotes,
        // giving C:\App\app.exe; directory values get exe appended instead.
        string path = directory ? Path.Combine(value.Trim('"'), exe) : Regex.Replace(value.Trim(), @",\s*-?\d+\s*$", "").Trim('"');
        // Only drive-letter absolute paths whose file name equals exe, ignoring case, pass, so
        // relative or UNC paths return null.
        if (!Regex.IsMatch(path, @"^[A-Za-z]:\\") || !String.Equals(Path.GetFileName(path), exe, StringComparison.OrdinalIgnoreCase)) return null;
        if (!File.Exists(path)) return null;
        return Path.GetFullPath(path);
    }

    public static string Inspect(string exe, string[] names, string[] publishers, string displayName, string publisher, string icon, string location, string uninstall)
    {
        bool nameMatch = false;
        foreach (string name in names)
        {
            // A version suffix may follow the name, so "Foo 1.2.3-beta" matches name "Foo", while
            // "Foo Helper" does not.
            if (Regex.IsMatch(displayName ?? "", "^" + Regex.Escape(name) + @"(?:\s+\d+(?:\.\d+)*(?:[-\w.]*)?)?$", RegexOptions.IgnoreCase))
            {
                nameMatch = true;
            }
        }
        if (!nameMatch)
        {
            return null;
        }
        // An empty publishers array turns the publisher check off.
        if (publishers.Length > 0 && !Array.Exists(publishers, (p) => String.Equals(p, publisher, StringComparison.OrdinalIgnoreCase))) return null;
        string found = Candidate(icon, exe, false) ?? Candidate(location, exe, true);
        if (found != null) return found;
        var match = Regex.Match(uninstall ?? "", "^\\s*\"([^\"]+\\.exe)\"(?:\\s|$)", RegexOptions.IgnoreCase);
        if (!match.Success) match = Regex.Match(uninstall ?? "", "^\\s*([A-Za-z]:\\\\[^\\r\\n]*?\\.exe)(?:\\s|$)", RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        var uninst = match.Groups[1].Value;
        // Only an uninstaller whose name starts with Uninstall is taken to sit beside the
        // application's executable.
        if (!Path.GetFileName(uninst).StartsWith("Uninstall", StringComparison.OrdinalIgnoreCase)) return null;
        return Candidate(Path.GetDirectoryName(uninst), exe, true);
    }

    public static int Main(string[] args)
    {
        try
        {
        // Exit code 2 means a wrong argument count or an exe name that is not a bare file name.
        if (args.Length != 3 || !Regex.IsMatch(args[0], @"^[A-Za-z0-9][A-Za-z0-9 ._-]*\.exe$")) return 2;
        var serializer = new JavaScriptSerializer();
        string[] names = serializer.Deserialize<string[]>(Encoding.UTF8.GetString(Convert.FromBase64String(args[1])));
        string[] publishers = serializer.Deserialize<string[]>(Encoding.UTF8.GetString(Convert.FromBase64String(args[2])));
        bool denied = false;
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var root = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                if (root == null) continue;
                foreach (var subKeyName in root.GetSubKeyNames())
                {
                    try
                    {
                        using (var item = root.OpenSubKey(subKeyName))
                        {
                        if (item == null) continue;
                        Func<string, string> readValue = (name) => Convert.ToString(item.GetValue(name, ""));
                        string app = Inspect(args[0], names, publishers, readValue("DisplayName"), readValue("Publisher"), readValue("DisplayIcon"), readValue("InstallLocation"), readValue("UninstallString"));
                        if (app != null)
                        {
                            Console.Write("OK:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(app)));
                            return 0;
                        }
                        }
                    }
                    catch (System.Security.SecurityException) { denied = true; }
                    catch (UnauthorizedAccessException) { denied = true; }
                    catch (ArgumentException) { }
                }
                }
            }
            catch (System.Security.SecurityException) { denied = true; }
            catch (UnauthorizedAccessException) { denied = true; }
        }
        // Denied access is reported only after every hive and view has been searched without a
        // match.
        if (denied)
        {
            Console.Write("ERROR:REGISTRY_ACCESS");
            return 3;
        }
        Console.Write("MISSING");
        return 0;
        }
        catch
        {
            Console.Write("ERROR:LOOKUP");
            return 4;
        }
    }
}
