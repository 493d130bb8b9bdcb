/*
 * Builds plain-text diagnostic reports. ExceptionToString renders one exception as labelled
 * fields. It renders any inner exception first, by recursion, so the innermost exception appears
 * at the top. It then adds a stack trace assembled by _EnhancedStackTrace, _StackFrameToString and
 * _CleanTypeName. SysInfoToString renders the local time, identifiers, runtime and assembly
 * details, and then blocks for each CPU, GPU and screen entry. Most fields are read inside their
 * own try block, so a failing property writes an error text instead of ending the report.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Text;
using Base;

namespace Zalsabex.Exceptions
{
    /// <summary>
    /// A utility class for making exception strings
    /// </summary>
    public static class ExceptionUtils
    {
        /// <summary>
        /// Cached result of GetParentAssembly: null until the first call resolves it, and only
        /// assigned while still null.
        /// </summary>
        private static Assembly _objParentAssembly;

        /// <summary>
        /// Converts an exception to a readable string with indenting and different sections.
        /// </summary>
        /// <param name="type">Type of exception, shows up in the string. (Generic, ui, Thread, etc.)</param>
        /// <param name="objException">The exception object to convert to a string</param>
        /// <param name="prefix">Prefix to put before the exception string</param>
        public static string ExceptionToString(string type, Exception objException, string prefix = null)
        {
            var sb = new StringBuilder();

            // Stays null unless a loaded Broo.Runtime assembly defines a script exception type
            // that this exception is an instance of. While it is null, the script section below is
            // not written.
            string brooScriptStackTrace = null;

            // Everything is reached through reflection. Any failure here, such as the type or the
            // method not being found, is swallowed, and the report continues without the script
            // section.
            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm.GetName().Name == "Broo.Runtime")
                    {
                        Type brooScriptException = asm.GetType("Broo.BrooScriptException");

                        // The scan stops at the first assembly named Broo.Runtime whether or not
                        // the exception matches, so only one such assembly is ever consulted.
                        if (!brooScriptException.IsAssignableFrom(objException.GetType()))
                        {
                            break;
                        }

                        // Called as an instance method on the exception with no arguments, and the
                        // result is cast to string.
                        brooScriptStackTrace = (string)brooScriptException.GetMethod("GetBrooScriptStackTrace").Invoke(objException, new object[0]);

                        break;
                    }
                }
            }
            catch { }

            if (brooScriptStackTrace != null)
            {
                sb.Append("--[ BROOSCRIPT EXCEPTION ]-------------------------------------------\n");
                sb.Append("\n");
                sb.Append(brooScriptStackTrace);
                sb.Append("\n");
            }

            // Inner exceptions are rendered first. For a chain A containing B containing C, the
            // output is C labelled Inner, then B and then A, both labelled Outer. Recursive calls
            // pass no prefix.
            if (objException.InnerException != null)
            {
                sb.Append("--[ INNER EXCEPTION ]------------------------------------------------\n");
                sb.Append(ExceptionToString("Inner ", objException.InnerException));
                sb.Append("\n");
                sb.Append("--[ OUTER EXCEPTION ]------------------------------------------------\n");
                // Once an inner section has been written, this level's fields are labelled Outer,
                // overriding the type the caller passed.
                type = "Outer ";
            }

            // Each field line is indented three spaces and labelled with the type, for example "
            // Inner Exception Source:", with padding that lines the values up in one column.
            sb.Append("   " + type + "Exception Source:      ");
            try
            {
                sb.Append(objException.Source);
            }
            catch (Exception exp)
            {
                sb.Append("COULD NOT GET SOURCE: " + exp.Message);
            }

            sb.Append("\n");

            sb.Append("   " + type + "Exception Type:        ");
            try
            {
                sb.Append(objException.GetType().FullName);
            }
            catch (Exception exp)
            {
                sb.Append("COULD NOT GET TYPE: " + exp.Message);
            }

            sb.Append("\n");

            sb.Append("   " + type + "Exception Target Site: ");
            try
            {
                // The declaring type is optional: if reading it fails, only the method name
                // follows. A null TargetSite still fails on the name and falls to the outer catch.
                try
                {
                    sb.Append(objException.TargetSite.DeclaringType.Name);
                    sb.Append(".");
                }
                catch { }
                sb.Append(objException.TargetSite.Name);
            }
            catch (Exception exp)
            {
                sb.Append("COULD NOT GET TARGETSITE: " + exp.Message);
            }

            sb.Append("\n");

            sb.Append("   " + type + "Exception Message:     ");
            try
            {
                // The caller's prefix appears only in the message field, as "prefix: message".
                if (prefix != null)
                {
                    sb.Append(prefix + ": ");
                }
                sb.Append(objException.Message);
            }
            catch (Exception exp)
            {
                sb.Append("COULD NOT GET MESSAGE: " + exp.Message);
            }

            sb.Append("\n");

            sb.Append("   " + type + "Exception Data:        ");
            // Each Data entry is written on its own indented line after the label, showing its key
            // and quoted value. With no entries, the field reads none on the label's own line.
            bool foundData = false;
            foreach (System.Collections.DictionaryEntry entry in objException.Data)
            {
                sb.Append(string.Format("\n      data[{0}] = '{1}'", entry.Key, entry.Value));
                foundData = true;
            }
            if (!foundData)
            {
                sb.Append("none\n");
            }
            else
            {
                sb.Append("\n");
            }

            try
            {
                // Passing true asks the StackTrace for file and line information where it is
                // available. On failure, the full exception text is written, not just its message.
                sb.Append(_EnhancedStackTrace(type, new StackTrace(objException, true)));
            }
            catch (Exception exp)
            {
                sb.Append("COULD NOT GET STACKTRACE: " + exp.ToString());
            }

            return sb.ToString();
        }

        public static string SysInfoToString()
        {
            var sb = new StringBuilder();

            var now = DateTimeOffset.Now;
            // Formats the UTC offset as signed hours and minutes. An offset of minus five and a
            // half hours gives -05:30: Hours is -5 and keeps its sign through the +00;-00 format,
            // while Minutes is -30 and is made positive. A zero offset gives +00:00.
            string offset = string.Format("{0}:{1}", now.Offset.Hours.ToString("+00;-00"), Math.Abs(now.Offset.Minutes).ToString("00"));
            sb.Append("Local Time:            ");
            // Written month first, then day and four-digit year, each zero-padded, followed by the
            // 24-hour time and the offset.
            sb.AppendFormat("{0:00}/{1:00}/{2:0000} {3:00}:{4:00}:{5:00} {6}\n", now.Month, now.Day, now.Year, now.Hour, now.Minute, now.Second, offset);

            sb.Append("Device Serial Number:  ");
            sb.AppendLine(Eldelin.Debug.SerialNumber);
            // The user id line is left out entirely when the id is null, while the other identity
            // lines are always written.
            if (Eldelin.Debug.UserId != null)
            {
                sb.Append("User Id:               ");
                sb.AppendLine(Eldelin.Debug.UserId);
            }
            sb.Append("Zalsabex Version:       ");
            sb.AppendLine(Eldelin.Debug.Version);
            sb.AppendFormat("OS Version:            {0}\n", Utils.OSVersion);
            sb.Append("Mono Version:          ");
            sb.AppendLine(_GetMonoVersion());

            sb.Append("\n");

            sb.Append("Application Domain:    ");
            try
            {
                sb.AppendLine(AppDomain.CurrentDomain.FriendlyName);
            }
            catch (Exception exp)
            {
                sb.AppendLine(exp.Message);
            }

            sb.Append("Assembly Codebase:     ");
            try
            {
                // CodeBase of whichever assembly GetParentAssembly resolves. Any exception writes
                // its message in place of the value.
                sb.AppendLine(GetParentAssembly().CodeBase);
            }
            catch (Exception exp)
            {
                sb.AppendLine(exp.Message);
            }

            sb.Append("Assembly Full Name:    ");
            try
            {
                sb.AppendLine(GetParentAssembly().FullName);
            }
            catch (Exception exp)
            {
                sb.AppendLine(exp.Message);
            }

            // The index counts every returned entry, including entries that print nothing, so the
            // numbers match enumeration position and can have gaps in the output. Each entry
            // starts with a blank line.
            var cpuNumber = 0;
            foreach (var cpu in Eldelin.CpuInfo.GetCpuInfos())
            {
                sb.Append("\n");

                // The description line is written when any of the three values is present. A null
                // Description then leaves just the label followed by the other parts.
                if (cpu.Description != null || cpu.MaxClockSpeed != null || cpu.Is64Bit != null)
                {
                    sb.AppendFormat("CPU{0} Description:      ", cpuNumber);

                    sb.Append(cpu.Description);
                    sb.Append(" ");

                    if (cpu.MaxClockSpeed != null)
                    {
                        sb.AppendFormat("{0} MHz ", cpu.MaxClockSpeed);
                    }

                    if (cpu.Is64Bit != null)
                    {
                        // Is64Bit is nullable, and Value is read only after the null check.
                        sb.AppendFormat("({0})", cpu.Is64Bit.Value ? "64-bit" : "32-bit");
                    }

                    sb.Append("\n");
                }

                if (cpu.NumberOfCores != null || cpu.NumberOfLogicalProcessors != null)
                {
                    sb.AppendFormat("CPU{0} Num Cores:        ", cpuNumber);
                    if (cpu.NumberOfCores != null)
                    {
                        sb.Append("Physical: " + cpu.NumberOfCores.Value + " ");
                    }

                    if (cpu.NumberOfLogicalProcessors != null)
                    {
                        sb.Append("Logical: " + cpu.NumberOfLogicalProcessors.Value);
                    }

                    sb.Append("\n");
                }

                cpuNumber++;
            }

            int gpuNumber = 0;
            foreach (var gpu in Eldelin.GpuInfo.GetGpuInfos())
            {
                sb.Append("\n");

                if (gpu.Description != null || gpu.AdapterRam != null)
                {
                    sb.AppendFormat("GPU{0} Description:      ", gpuNumber);
                    sb.Append(gpu.Description);
                    sb.Append(" ");

                    if (gpu.AdapterRam != null)
                    {
                        // AdapterRam is written as it is, followed by MB; no unit conversion
                        // happens here.
                        sb.AppendFormat("{0} MB", gpu.AdapterRam);
                    }

                    sb.Append("\n");
                }

                if (gpu.VideoMode != null)
                {
                    sb.AppendFormat("GPU{0} Video Mode:       ", gpuNumber);
                    sb.AppendLine(gpu.VideoMode);
                }

                if (gpu.DriverVersion != null)
                {
                    sb.AppendFormat("GPU{0} Driver Version:   ", gpuNumber);
                    sb.AppendLine(gpu.DriverVersion);
                }

                gpuNumber++;
            }

            int screenNumber = 0;
            foreach (var screen in Eldelin.ScreenInfo.GetScreenInfos())
            {
                sb.Append("\n");
                // Each screen always gets exactly two lines. A primary screen is tagged (primary),
                // and any other screen gets a trailing space instead.
                sb.AppendFormat("SCREEN{0} Name:          {1} {2}\n", screenNumber, screen.Name, screen.IsPrimary ? "(primary)" : "");
                sb.AppendFormat("SCREEN{0} Bounds:        {1},{2} {3}x{4}\n", screenNumber, screen.X, screen.Y, screen.Width, screen.Height);
                screenNumber++;
            }

            return sb.ToString();
        }

        #region Utility Methods

        /// <summary>
        /// Resolves lazily on the first call: the entry assembly when one exists, otherwise the
        /// assembly of the method that called GetParentAssembly. The first caller's result is kept
        /// for every later call.
        /// </summary>
        internal static Assembly GetParentAssembly()
        {
            if (_objParentAssembly == null)
            {
                if (Assembly.GetEntryAssembly() == null)
                {
                    _objParentAssembly = Assembly.GetCallingAssembly();
                }
                else
                {
                    _objParentAssembly = Assembly.GetEntryAssembly();
                }
            }

            return _objParentAssembly;
        }

        /// <summary>
        /// Writes a header labelled with the type, then one entry per frame in the order GetFrames
        /// returns them. If GetFrames returns null, only the header is written.
        /// </summary>
        private static string _EnhancedStackTrace(string type, StackTrace objStackTrace)
        {
            var sb = new StringBuilder();
            sb.Append("\n   --[ " + type + "Stack Trace ]------------\n");

            var stackFrames = objStackTrace.GetFrames();

            if (stackFrames != null)
            {
                for (var i = 0; i < stackFrames.Length; i++)
                {
                    sb.Append(_StackFrameToString(stackFrames[i]));
                }
            }

            return sb.ToString();
        }

        private static string _StackFrameToString(StackFrame sf)
        {
            var sb = new StringBuilder();

            int intParam;

            // Build method name
            MethodBase mb = sf.GetMethod();
            // A frame without method information prints UNKNOWN but still gets a location line
            // below.
            if (mb == null)
            {
                sb.Append("   UNKNOWN\n");
            }
            else
            {
                sb.Append("   ");

                if (mb.DeclaringType != null)
                {
                    sb.Append(_CleanTypeName(mb.DeclaringType));
                    sb.Append(".");
                }

                sb.Append(mb.Name);

                // Build method parameters
                ParameterInfo[] objParameters = sf.GetMethod().GetParameters();
                sb.Append("(");
                intParam = 0;
                // Each parameter is shown as its type's short name and its own name, separated by
                // commas after the first, for example (String type, Exception objException).
                foreach (ParameterInfo objParameter in objParameters)
                {
                    intParam += 1;
                    if (intParam > 1)
                    {
                        sb.Append(", ");
                    }
                    sb.Append(objParameter.ParameterType.Name);
                    sb.Append(" ");
                    sb.Append(objParameter.Name);
                }
                sb.Append(")");

                sb.Append("\n");
            }

            // Add method source location
            sb.Append("       ");

            // Without source file information, the location falls back to the file name of the
            // assembly code base, plus the IL and native offsets. An offset of -1 means
            // unavailable and is left out.
            if (sf.GetFileName() == null || sf.GetFileName().Length == 0)
            {
                try
                {
                    sb.Append(Path.GetFileName(sf.GetMethod().Module.Assembly.CodeBase));
                }
                catch { }

                // il code
                if (sf.GetILOffset() != -1)
                {
                    sb.Append(string.Format(", IL {0}", sf.GetILOffset()));
                }

                if (sf.GetNativeOffset() != -1)
                {
                    sb.Append(string.Format(", N {0}", sf.GetNativeOffset()));
                }
            }
            else
            {
                // Path.GetFileName strips directories from the source path; if that throws, the
                // name is simply left out and line, column and offsets still follow.
                try
                {
                    sb.Append(Path.GetFileName(sf.GetFileName()));
                }
                catch { }

                // Line/col
                sb.Append(string.Format(", line {0}", sf.GetFileLineNumber()));
                sb.Append(string.Format(", col {0}", sf.GetFileColumnNumber()));

                // il code
                if (sf.GetILOffset() != -1)
                {
                    sb.Append(string.Format(", IL {0}", sf.GetILOffset()));
                }

                if (sf.GetNativeOffset() != -1)
                {
                    sb.Append(string.Format(", N {0}", sf.GetNativeOffset()));
                }
            }

            sb.Append("\n");

            return sb.ToString();
        }

        /// <summary>
        /// Nested types are joined to their declaring type with a slash, and top-level types get
        /// their namespace. For example, a class Inner nested in N.Outer gives N.Outer/Inner.
        /// </summary>
        private static string _CleanTypeName(Type t)
        {
            if (t == null)
            {
                return "<null>";
            }
            else if (t.DeclaringType != null)
            {
                return _CleanTypeName(t.DeclaringType) + "/" + t.Name;
            }
            else if (t.Namespace != null)
            {
                return t.Namespace + "." + t.Name;
            }
            else
            {
                return t.Name;
            }
        }

        /// <summary>
        /// Looks up Mono.Runtime by reflection. Where that type or its method is absent, unknown is
        /// returned. GetDisplayName is static and non-public, so explicit binding flags are needed
        /// to find it.
        /// </summary>
        private static string _GetMonoVersion()
        {
            var monoRuntime = Type.GetType("Mono.Runtime");
            if (monoRuntime != null)
            {
                var getDisplayName = monoRuntime.GetMethod("GetDisplayName", BindingFlags.Static | BindingFlags.NonPublic);
                if (getDisplayName != null)
                {
                    return getDisplayName.Invoke(null, null).ToString();
                }
            }
            return "unknown";
        }
        #endregion
    }

    /// <summary>
    /// Exception type that carries only a message.
    /// </summary>
    public class CriticalTraceException : Exception
    {
        public CriticalTraceException(string message)
            : base(message)
        {
        }
    }
}
