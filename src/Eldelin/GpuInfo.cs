/*
 * Lists the graphics cards under /sys/class/drm, one GpuInfo per cardN directory in name order, by
 * reading sysfs text files. Each card's device/uevent KEY=VALUE lines give the driver and PCI id
 * for the description, and the driver name also locates a module version file. VRAM comes from
 * mem_info_vram_total, and the video mode from the first connected connector. A missing file
 * leaves its field null, since _ReadLines then returns no lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Eldelin
{
    /// <summary>
    /// One graphics card of this machine, as /sys/class/drm reports it. A value the machine does
    /// not report stays null.
    /// </summary>
    public class GpuInfo
    {
        public string Description;

        /// <summary>
        /// In MB.
        /// </summary>
        public long? AdapterRam;
        public string DriverVersion;
        public string VideoMode;

        public static List<GpuInfo> GetGpuInfos()
        {
            var gpus = new List<GpuInfo>();
            const string drm = "/sys/class/drm";
            if (!Directory.Exists(drm))
            {
                return gpus;
            }
            // The pattern keeps only the card directories themselves and leaves out their
            // dash-named connectors, and the string ordering puts card10 before card2.
            foreach (var card in Directory.GetDirectories(drm).Where(d => Regex.IsMatch(Path.GetFileName(d), @"^card\d+$")).OrderBy(d => d))
            {
                var uevent = new Dictionary<string, string>();
                foreach (var line in _ReadLines(Path.Combine(card, "device/uevent")))
                {
                    var equals = line.IndexOf('=');
                    if (equals > 0)
                    {
                        uevent[line.Substring(0, equals)] = line.Substring(equals + 1);
                    }
                }
                string driver, pciId;
                uevent.TryGetValue("DRIVER", out driver);
                uevent.TryGetValue("PCI_ID", out pciId);

                var gpu = new GpuInfo();
                if (driver != null || pciId != null)
                {
                    // A null string concatenates as empty, and Trim removes the leftover space
                    // when only one value is known.
                    gpu.Description = (driver + " " + pciId).Trim();
                }
                long vramBytes;
                // FirstOrDefault gives null for a missing file, and TryParse then fails, leaving
                // AdapterRam null.
                if (long.TryParse(_ReadLines(Path.Combine(card, "device/mem_info_vram_total")).FirstOrDefault(), out vramBytes))
                {
                    // Integer division truncates, so 8589934592 bytes gives 8192.
                    gpu.AdapterRam = vramBytes / (1024 * 1024);
                }
                if (driver != null)
                {
                    gpu.DriverVersion = _ReadLines("/sys/module/" + driver + "/version").FirstOrDefault();
                }
                // Only the first connected connector in name order counts, and its video mode is
                // the first line of its modes file.
                foreach (var connector in Directory.GetDirectories(card, Path.GetFileName(card) + "-*").OrderBy(d => d))
                {
                    if (_ReadLines(Path.Combine(connector, "status")).FirstOrDefault() == "connected")
                    {
                        gpu.VideoMode = _ReadLines(Path.Combine(connector, "modes")).FirstOrDefault();
                        break;
                    }
                }
                gpus.Add(gpu);
            }
            return gpus;
        }

        /// <summary>
        /// The lines of a file, none where it is missing.
        /// </summary>
        private static string[] _ReadLines(string path)
        {
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }
    }
}
