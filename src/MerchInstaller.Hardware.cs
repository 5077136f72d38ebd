/*
 * Gathers a summary of this PC through WMI queries and returns it as an anonymous object whose
 * property names are RPC parameter names (p_cpu, p_ram and so on). Each query is wrapped on its
 * own, so a WMI error or denied access leaves that field at its default instead of failing the
 * whole collection. HardwareReport only forwards to MachineHardware.Collect.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace BRIROREL.Distribution {
    internal static class MachineHardware {
        /// <summary>
        /// Trims, then cuts to at most limit characters: a 200-character CPU name keeps its first
        /// 160.
        /// </summary>
        private static string Text(object value, int limit) {
            string text = Convert.ToString(value).Trim();
            return text.Length <= limit ? text : text.Substring(0, limit);
        }
        private static void Query(string query, Action<ManagementObject> read) {
            // Waits for full results, up to eight seconds, and disposes each result right after
            // read has used it.
            var options = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(8), ReturnImmediately = false };
            using (var searcher = new ManagementObjectSearcher(@"root\CIMV2", query, options))
            using (var results = searcher.Get()) foreach (ManagementObject result in results) using (result) read(result);
        }
        public static object Collect() {
            string cpu = "Unknown", os = "Windows";
            string architecture = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            // PROCESSOR_ARCHITEW6432 names the native architecture when a 32-bit process runs on
            // 64-bit Windows, so such a process on ARM64 still reports arm64.
            string nativeArchitecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ?? Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            if (string.Equals(nativeArchitecture, "ARM64", StringComparison.OrdinalIgnoreCase)) architecture = "arm64";
            int? ram = null;
            var gpus = new List<object>();
            try { Query("SELECT Name FROM Win32_Processor", result => { cpu = Text(result["Name"], 160); }); } catch (ManagementException) { } catch (UnauthorizedAccessException) { }
            // Bytes become MiB by integer division: 17,179,869,184 gives 16384. ram stays null
            // when the query fails.
            try { Query("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem", result => { ram = (int)(Convert.ToUInt64(result["TotalPhysicalMemory"]) / 1048576UL); }); } catch (ManagementException) { } catch (UnauthorizedAccessException) { }
            try { Query("SELECT Caption,Version FROM Win32_OperatingSystem", result => { os = Text(result["Caption"] + " " + result["Version"], 160); }); } catch (ManagementException) { } catch (UnauthorizedAccessException) { }
            // Only the first eight video controllers are kept.
            try { Query("SELECT Name,DriverVersion FROM Win32_VideoController", result => { if (gpus.Count < 8) gpus.Add(new { model = Text(result["Name"], 160), driver = Text(result["DriverVersion"], 80) }); }); } catch (ManagementException) { } catch (UnauthorizedAccessException) { }
            return new { p_cpu = string.IsNullOrEmpty(cpu) ? "Unknown" : cpu, p_cores = Environment.ProcessorCount, p_ram = ram, p_os = os, p_arch = architecture, p_gpus = gpus };
        }
    }
    /// <summary>
    /// The PC report the Account page shares: MachineHardware's collection.
    /// </summary>
    internal static class HardwareReport {
        public static object Collect() { return MachineHardware.Collect(); }
    }
}
