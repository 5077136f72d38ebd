/*
 * Reads the Windows build from the registry into a StudioWindowsCompatibility record that can
 * judge the minimum build and describe itself, and separately reads the policy switch that turns
 * Studio off. Both readers catch security, access and I/O errors, so a caller gets an unknown
 * version or an enabled Studio instead of an exception. Only Read fills a record; one made with
 * new stays Known false.
 */
using Microsoft.Win32;
using System;
using System.Security;

namespace BRIROREL.Distribution
{
    internal sealed class StudioWindowsCompatibility
    {
        internal string DisplayVersion;
        internal int Build;
        internal int Revision;
        internal bool Known;

        internal bool MeetsMinimum
        {
            get
            {
                // Newer builds pass on any revision, while 26100 and 26200 need revision 9278 or
                // later: 26100.9278 passes, 26200.9000 fails, 22631 of any revision fails, and an
                // unknown version always fails.
                return Known && (Build > 26200 || ((Build == 26100 || Build == 26200) && Revision >= 9278));
            }
        }

        internal string Description
        {
            get
            {
                if (!Known) return "Windows version could not be determined";
                // Builds 22000 and up are named Windows 11, so build 19045 with revision 5000
                // reads "Windows 10 ... (OS build 19045.5000)".
                string family = Build >= 22000 ? "11" : "10";
                return "Windows " + family + " " + DisplayVersion + " (OS build " + Build + "." + Revision + ")";
            }
        }

        internal static StudioWindowsCompatibility Read()
        {
            var result = new StudioWindowsCompatibility();
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key == null) return result;
                    result.DisplayVersion = Convert.ToString(key.GetValue("DisplayVersion"));
                    // Known needs both numbers to parse; Build can hold a parsed value even when
                    // the revision fails and Known is false.
                    result.Known = int.TryParse(Convert.ToString(key.GetValue("CurrentBuildNumber")), out result.Build) &&
                        int.TryParse(Convert.ToString(key.GetValue("UBR")), out result.Revision);
                }
            }
            catch (SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.IO.IOException) { }
            return result;
        }
    }

    /// <summary>
    /// The administrator's switch for Studio on this PC: the policy value DisableStudio under
    /// SOFTWARE\Policies\ModMachine, machine-wide or for the current user. A value of 1 in either
    /// turns Studio off; a missing or unreadable policy leaves it on.
    /// </summary>
    internal static class StudioAccess
    {
        internal static bool Check()
        {
            foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                try
                {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                    using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Policies\ModMachine"))
                    {
                        // The value is compared as text, so a stored number 1 or the string "1"
                        // both disable Studio, while values such as 2 or 0 do not.
                        if (key != null && Convert.ToString(key.GetValue("DisableStudio")) == "1") return false;
                    }
                }
                catch (SecurityException) { }
                catch (UnauthorizedAccessException) { }
                catch (System.IO.IOException) { }
            }
            return true;
        }
    }
}
