/*
 * Builds one CpuInfo per physical processor from /proc/cpuinfo, where each blank-line-separated
 * block describes one logical processor. Each block is split into trimmed name/value pairs. The
 * first block seen for a physical id creates the entry, and every block with that id adds one to
 * its logical-processor count. The maximum clock speed is read from /sys for the processor number
 * of that first block only.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Eldelin
{
    /// <summary>
    /// One physical processor of this machine, as /proc/cpuinfo and /sys report it. A value the
    /// machine does not report stays null.
    /// </summary>
    public class CpuInfo
    {
        public string Description;
        public int? MaxClockSpeed;
        public bool? Is64Bit;
        public int? NumberOfCores;
        public int? NumberOfLogicalProcessors;

        /// <summary>
        /// The blocks of /proc/cpuinfo are logical processors; they are grouped by their
        /// "physical id", all in one group where that field is missing.
        /// </summary>
        public static List<CpuInfo> GetCpuInfos()
        {
            var cpus = new List<CpuInfo>();
            var byPhysicalId = new Dictionary<string, CpuInfo>();
            var text = File.ReadAllText("/proc/cpuinfo");
            // RemoveEmptyEntries drops the empty piece that a trailing blank line would leave.
            foreach (var block in text.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = _ReadFields(block);
                // Blocks without a processor field are neither grouped nor counted.
                if (!fields.ContainsKey("processor"))
                {
                    continue;
                }
                var physicalId = _Field(fields, "physical id") ?? "";
                CpuInfo cpu;
                // The list keeps the order in which each physical id first appears.
                if (!byPhysicalId.TryGetValue(physicalId, out cpu))
                {
                    cpu = new CpuInfo
                    {
                        Description = _Field(fields, "model name"),
                        MaxClockSpeed = _ReadMaxClockSpeed(fields["processor"]),
                        Is64Bit = Environment.Is64BitOperatingSystem,
                        NumberOfCores = _ParseInt(_Field(fields, "cpu cores")),
                        NumberOfLogicalProcessors = 0,
                    };
                    byPhysicalId[physicalId] = cpu;
                    cpus.Add(cpu);
                }
                // The count starts at 0 and goes up for every block, the first included, so two
                // blocks with physical id 0 give 2.
                cpu.NumberOfLogicalProcessors++;
            }
            return cpus;
        }

        private static Dictionary<string, string> _ReadFields(string block)
        {
            var fields = new Dictionary<string, string>();
            foreach (var line in block.Split('\n'))
            {
                var colon = line.IndexOf(':');
                // colon > 0 skips lines with no colon or a leading one, which would give an empty
                // name, and a later duplicate name overwrites the earlier one.
                if (colon > 0)
                {
                    fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }
            return fields;
        }

        private static string _Field(Dictionary<string, string> fields, string name)
        {
            string value;
            return fields.TryGetValue(name, out value) ? value : null;
        }

        private static int? _ParseInt(string text)
        {
            int value;
            // TryParse also returns false on null, so a missing field gives null instead of an
            // exception.
            return int.TryParse(text, out value) ? value : (int?)null;
        }

        /// <summary>
        /// cpuinfo_max_freq is in kHz.
        /// </summary>
        private static int? _ReadMaxClockSpeed(string processor)
        {
            var path = "/sys/devices/system/cpu/cpu" + processor + "/cpufreq/cpuinfo_max_freq";
            if (!File.Exists(path))
            {
                return null;
            }
            // The division is on int?, so an unparsable file stays null, and 3600000 kHz becomes
            // 3600 with any remainder dropped.
            return _ParseInt(File.ReadAllText(path).Trim()) / 1000;
        }
    }
}
