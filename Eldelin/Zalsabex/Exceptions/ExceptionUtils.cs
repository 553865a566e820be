/*
 * Builds plain-text diagnostic reports. ExceptionToString formats an exception's source, type,
 * target site, message, data and per-frame stack trace, writing the inner exception first. It also
 * adds a Broo script stack when the exception comes from that runtime. SysInfoToString lists local
 * time, device and version details, assembly details, and CPU, GPU and screen information. Most
 * fields are read inside their own try, so a property that throws writes an error text in its
 * place and the rest of the report still builds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Base;
using OSXUtils;
using Eldelin;

namespace Zalsabex.Exceptions
{
    public static class ExceptionUtils
    {
        /// <summary>
        /// Cache for GetParentAssembly, set on the first call and reused afterwards.
        /// </summary>
        private static Assembly _objParentAssembly;

        /// <summary>
        /// The type argument labels each field line, such as "Inner " or "Outer ". When prefix is
        /// given, it is placed before the message.
        /// </summary>
        public static string ExceptionToString(string type, Exception objException, string prefix = null)
        {
            var sbException = new StringBuilder();

            string broocallstack = null;
            try
            {
                // Try to find Broo exceptions without a static reference to Broo
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a.GetName().Name == "Broo.Runtime")
                    {
                        var brooscriptException = a.GetType("Broo.BrooScriptException");
                        // Stops at the first assembly with that name. The script stack is
                        // requested only when the exception is that script exception type or
                        // derives from it.
                        if (!brooscriptException.IsAssignableFrom(objException.GetType()))
                        {
                            break;
                        }
                        broocallstack = (string)brooscriptException.GetMethod("GetBrooScriptStackTrace").Invoke(objException, new object[0]);
                        break;
                    }
                }
            }
            catch { }

            if (broocallstack != null)
            {
                sbException.Append("--[ BROOSCRIPT EXCEPTION ]-------------------------------------------\n");
                sbException.Append("\n");
                sbException.Append(broocallstack);
                sbException.Append("\n");
            }

            // The recursion writes inner exceptions first. For A wrapping B wrapping C, the output
            // shows C labelled Inner, then B labelled Outer inside A's inner section, and A
            // labelled Outer last.
            if (objException.InnerException != null)
            {
                sbException.Append("--[ INNER EXCEPTION ]------------------------------------------------\n");
                sbException.Append(ExceptionToString("Inner ", objException.InnerException));
                sbException.Append("\n");
                sbException.Append("--[ OUTER EXCEPTION ]------------------------------------------------\n");
                // Relabels this exception's own fields once an inner section has been written
                // above them.
                type = "Outer ";
            }


            sbException.Append("   " + type + "Exception Source:      ");
            try
            {
                sbException.Append(objException.Source);
            }
            catch (Exception e)
            {
                sbException.Append("COULD NOT GET SOURCE: " + e.Message);
            }
            sbException.Append("\n");

            sbException.Append("   " + type + "Exception Type:        ");
            try
            {
                sbException.Append(objException.GetType().FullName);
            }
            catch (Exception e)
            {
                sbException.Append("COULD NOT GET TYPE: " + e.Message);
            }
            sbException.Append("\n");

            sbException.Append("   " + type + "Exception Target Site: ");
            try
            {
                // The type name is added only when DeclaringType can be read. If TargetSite is
                // null, as for an exception that was created but never thrown, the outer catch
                // writes the error text instead.
                try
                {
                    sbException.Append(objException.TargetSite.DeclaringType.Name);
                    sbException.Append(".");
                }
                catch { }
                sbException.Append(objException.TargetSite.Name);
            }
            catch (Exception e)
            {
                sbException.Append("COULD NOT GET TARGETSITE: " + e.Message);
            }
            sbException.Append("\n");

            sbException.Append("   " + type + "Exception Message:     ");
            try
            {
                if (prefix != null)
                    sbException.Append(prefix + ": ");
                sbException.Append(objException.Message);
            }
            catch (Exception e)
            {
                sbException.Append("COULD NOT GET MESSAGE: " + e.Message);
            }
            sbException.Append("\n");

            sbException.Append("   " + type + "Exception Data:        ");
            var hasData = false;
            // Writes each entry on its own line as data[key] = 'value'; with no entries the line
            // reads "none". This loop has no try of its own.
            foreach (var key in objException.Data.Keys)
            {
                sbException.AppendFormat("\n      data[{0}] = '{1}'", key, objException.Data[key]);
                hasData = true;
            }
            if (!hasData)
                sbException.Append("none\n");
            else
                sbException.Append("\n");


            try
            {
                // Passing true requests file and line information, which _StackFrameToString uses
                // when symbols are available.
                sbException.Append(_EnhancedStackTrace(type,
                                                       new StackTrace(objException, true)));
            }
            catch (Exception e)
            {
                sbException.Append("COULD NOT GET STACKTRACE: " + e.ToString() );
            }


            return sbException.ToString();

        }

        public static string SysInfoToString()
        {
            var sb = new StringBuilder();

            var now = DateTimeOffset.Now;
            // Formats the UTC offset as signed hours, a colon and minutes. For example, an offset
            // of +5:30 gives "+05:30" and -8:00 gives "-08:00".
            var tz = String.Format("{0}:{1}", now.Offset.Hours.ToString("+00;-00"),
                          Math.Abs(now.Offset.Minutes).ToString("00"));
            sb.Append("Local Time:            ");
            // Writes the month first, then the day, a four-digit year, 24-hour time and the
            // offset.
            sb.AppendFormat("{0:00}/{1:00}/{2:0000} {3:00}:{4:00}:{5:00} {6}\n",
                      now.Month, now.Day, now.Year, now.Hour, now.Minute, now.Second, tz);

            sb.Append("Device Serial Number:  ");
            sb.AppendLine(Eldelin.Debug.SerialNumber);
            if (Eldelin.Debug.UserId != null)
            {
                sb.Append("User Id:               ");
                sb.AppendLine(Eldelin.Debug.UserId);
            }
            sb.Append("Zalsabex Version:       ");
            sb.AppendLine(Eldelin.Debug.Version);
            sb.AppendFormat("OS Version:            {0}\n", Utils.OSVersion);
            sb.Append("Hardware Version:      ");
            sb.AppendLine(HardwareInfo.GetSysctlString("hw.model"));
            sb.Append("Mono Version:          ");
            sb.AppendLine(_GetMonoVersion());

            sb.Append("\n");
            sb.Append("Application Domain:    ");
            try
            {
                sb.AppendLine(AppDomain.CurrentDomain.FriendlyName);
            }
            catch (Exception e)
            {
                sb.AppendLine(e.Message);
            }

            sb.Append("Assembly Codebase:     ");
            try
            {
                sb.AppendLine(GetParentAssembly().CodeBase);
            }
            catch (Exception e)
            {
                sb.AppendLine(e.Message);
            }

            sb.Append("Assembly Full Name:    ");
            try
            {
                sb.AppendLine(GetParentAssembly().FullName);
            }
            catch (Exception e)
            {
                sb.AppendLine(e.Message);
            }
            // n numbers each device section. It advances for every CPU even when no line is
            // written, so indices match the order GetCpuInfos returns.
            int n = 0;

            foreach (var cpu in CpuInfo.GetCpuInfos())
            {
                sb.Append("\n");
                // Each line appears only when one of its values is known. A null Description still
                // adds a trailing space.
                if (cpu.Description != null || cpu.MaxClockSpeed != null || cpu.Is64Bit != null)
                {
                    sb.AppendFormat("CPU{0} Description:      ", n);
                    sb.Append(cpu.Description + " ");
                    if (cpu.MaxClockSpeed != null)
                    {
                        sb.AppendFormat("{0} MHz ", cpu.MaxClockSpeed);
                    }
                    if (cpu.Is64Bit != null)
                    {
                        sb.AppendFormat("({0})", cpu.Is64Bit.Value ? "64-bit" : "32-bit");
                    }
                    sb.Append("\n");
                }
                if (cpu.NumberOfCores != null || cpu.NumberOfLogicalProcessors != null)
                {
                    sb.AppendFormat("CPU{0} Num Cores:        ", n);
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
                n++;
            }

            // The counter restarts for GPUs, and again for screens below.
            n = 0;

            foreach (var gpu in GpuInfo.GetGpuInfos())
            {
                sb.Append("\n");
                if (gpu.Description != null || gpu.AdapterRam != null)
                {
                    sb.AppendFormat("GPU{0} Description:      ", n);
                    sb.Append(gpu.Description + " ");
                    if (gpu.AdapterRam != null)
                    {
                        sb.AppendFormat("{0} MB", gpu.AdapterRam);
                    }
                    sb.Append("\n");
                }
                if (gpu.VideoMode != null)
                {
                    sb.AppendFormat("GPU{0} Video Mode:       ", n);
                    sb.AppendLine(gpu.VideoMode);
                }
                if (gpu.DriverVersion != null)
                {
                    sb.AppendFormat("GPU{0} Driver Version:   ", n);
                    sb.AppendLine(gpu.DriverVersion);
                }
                n++;
            }

            n = 0;

            foreach (var screen in ScreenInfo.GetScreenInfos())
            {
                sb.Append("\n");
                // The primary screen gets "(primary)" after its name.
                sb.AppendFormat("SCREEN{0} Name:          {1} {2}\n", n, screen.Name, screen.IsPrimary ? "(primary)" : "");
                sb.AppendFormat("SCREEN{0} Bounds:        {1},{2} {3}x{4}\n", n, screen.X, screen.Y, screen.Width, screen.Height);
                n++;
            }

            return sb.ToString();
        }

        /// <summary>
        ///   Returns the entry assembly, otherwise if it doesnt exist then the calling assembly.  Calling assembly
        ///   will most likely be broo, that is why we are interested in the entry assembly
        /// </summary>
        internal static Assembly GetParentAssembly()
        {
            // The choice is made once and cached in _objParentAssembly for all later calls.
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
        ///   Returns an accurate, and easy to read stacktrace
        /// </summary>
        private static string _EnhancedStackTrace(String type, StackTrace objStackTrace)
        {
            var sbStackTrace = new StringBuilder();
            // Writes a section header, then the frames in the order StackTrace gives them,
            // starting with the frame where the exception was thrown.
            sbStackTrace.Append("\n   --[ " + type + "Stack Trace ]------------\n");

            var objStackFrames = objStackTrace.GetFrames();
            // GetFrames can return null when the trace has no frames, for example for an exception
            // never thrown; then only the header is written.
            if (objStackFrames != null)
                for (var i = 0; i < objStackFrames.Length; i++)
                {
                    sbStackTrace.Append(_StackFrameToString(objStackFrames[i]));
                }

            return sbStackTrace.ToString();
        }

        /// <summary>
        ///   Returns a accurate, and easy to read stackframe
        /// </summary>
        private static string _StackFrameToString(StackFrame sf)
        {
            var sbStackFrame = new StringBuilder();

            int iParameterCount = 0;

            // Get method and parameter information
            var mi = sf.GetMethod();
            if (mi == null)
            {
                sbStackFrame.Append("   UNKNOWN\n");
            }
            else
            {
                sbStackFrame.Append("   ");

                //Just in case the class name is null, ignore it
                if (mi.DeclaringType != null)
                {
                    sbStackFrame.Append(_CleanTypeName(mi.DeclaringType));
                    sbStackFrame.Append(".");
                }
                sbStackFrame.Append(mi.Name);

                // Build parameter list.
                var objParameters = sf.GetMethod().GetParameters();
                sbStackFrame.Append("(");
                iParameterCount = 0;
                foreach (var objParameter in objParameters)
                {
                    iParameterCount++;
                    // A separator goes before the second and later parameters only, so a single
                    // parameter gives "(String path)".
                    if (iParameterCount > 1)
                        sbStackFrame.Append(", ");
                    sbStackFrame.Append(objParameter.ParameterType.Name);
                    sbStackFrame.Append(" ");
                    sbStackFrame.Append(objParameter.Name);
                }
                sbStackFrame.Append(")");

                sbStackFrame.Append("\n");
            }

            sbStackFrame.Append("       ");

            // Get filename and line number
            if (sf.GetFileName() == null || sf.GetFileName().Length == 0)
            {
                // No PDB
                try
                {
                    // Without a symbol file name, the location falls back to the assembly's file
                    // name taken from its CodeBase; a failure there simply leaves it out.
                    sbStackFrame.Append(Path.GetFileName(sf.GetMethod().Module.Assembly.CodeBase));
                }
                catch { }
                // Offsets are added only when the runtime knows them; OFFSET_UNKNOWN marks a
                // missing one.
                if (sf.GetILOffset() != StackFrame.OFFSET_UNKNOWN)
                {
                    sbStackFrame.Append(string.Format(", IL {0}", sf.GetILOffset()));
                }

                if (sf.GetNativeOffset() != StackFrame.OFFSET_UNKNOWN)
                {
                    sbStackFrame.Append(string.Format(", N {0}", sf.GetNativeOffset()));
                }

            }
            else
            {
                // Has PDB, use filename and line number
                try
                {
                    sbStackFrame.Append(Path.GetFileName(sf.GetFileName()));
                }
                catch { }

                sbStackFrame.Append(string.Format(", line {0}", sf.GetFileLineNumber()));
                sbStackFrame.Append(string.Format(", col {0}", sf.GetFileColumnNumber()));

                //Explicit write IL and native offsets so we get full offset info for gdb and perfill debugging
                //Note that this information is pointless without running otool and parsing the symbol tables too 
                if (sf.GetILOffset() != StackFrame.OFFSET_UNKNOWN)
                {
                    sbStackFrame.Append(string.Format(", IL {0}", sf.GetILOffset()));
                }
                if (sf.GetNativeOffset() != StackFrame.OFFSET_UNKNOWN)
                {
                    sbStackFrame.Append(string.Format(", N {0}", sf.GetNativeOffset()));
                }
            }

            sbStackFrame.Append("\n");

            return sbStackFrame.ToString();
        }

        /// <summary>
        ///   Returns a 'clean' type name, includes nesting names for nested types
        /// </summary>
        private static string _CleanTypeName(Type t)
        {
            // A nested type is written as its chain of containing types joined with "/", and only
            // the outermost type gets the namespace. For example, Inner nested in Outer in
            // namespace A.B gives "A.B.Outer/Inner".
            if (t == null)
                return "<null>";

            // Convert nested type to Containing/Nested name
            if (t.DeclaringType != null)
            {
                return _CleanTypeName(t.DeclaringType) + "/" + t.Name;
            }
            if (t.Namespace != null)
            {
                return t.Namespace + "." + t.Name;
            }
            return t.Name;
        }

        private static string _GetMonoVersion()
        {
            // Mono.Runtime exists only on the Mono runtime. Elsewhere the lookup gives null and
            // the result is "unknown".
            var monotype = Type.GetType("Mono.Runtime");

            if (monotype != null)
            {
                // GetDisplayName is looked up as a static non-public method and invoked with no
                // arguments. If it is absent, the result is also "unknown".
                var displayName = monotype.GetMethod("GetDisplayName", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                if (displayName != null)
                    return displayName.Invoke(null, null).ToString();
            }

            return "unknown";
        }
    }
}
