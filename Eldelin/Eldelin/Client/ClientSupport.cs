/*
 * Builds a zip support package in the application's Temp folder, and registers two push commands
 * that upload either that package or the iTunes XML file to a URL given in the command. Other code
 * adds extra text sections and extra files through delegates registered with the two Add methods.
 * These are held in static lists and are only invoked when DumpSupportPackage runs. The upload
 * commands run on a thread-pool thread: they announce the file to the server through
 * RemoteSupportUploader.Start, build the zip, stream it with Finish and delete the local copy.
 * Init must run before a package is built so that zip entry names are written as UTF-8.
 */
using System;
using Zalsabex.Exceptions;
using Zalsabex.Moo;
using Base;
using Base.IO;
using System.IO;
using System.Text;
using System.Reflection;
using System.Collections.Generic;
using System.Threading;
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Zip;
using Eldelin.JSONExtensions;

namespace Eldelin.Client
{
    public static class ClientSupport
    {
        /// <summary>
        /// Registers a source of extra text sections for system_info.txt; each tuple becomes a
        /// section with Item1 as its heading and Item2 as its body. The delegate is called again on
        /// every dump, in registration order, so registering the same delegate twice yields its
        /// sections twice. A null delegate throws ArgumentNullException.
        /// </summary>
        public static void AddClientInfoDelegate(Func<IEnumerable<Tuple<string /*desc*/, string /*msg*/>>> getclientinfo)
        {
            if (getclientinfo == null)
                throw new ArgumentNullException();

            _getclientinfo.Add(getclientinfo);
        }

        /// <summary>
        /// Registers a source of extra files; each tuple is stored in the zip as Item1/Item2 with
        /// Item3 as its bytes, after both name parts go through CleanPath. A null delegate throws
        /// ArgumentNullException, and delegates are called on every dump in registration order.
        /// </summary>
        public static void AddClientFilesDelegate(Func<IEnumerable<Tuple<string /*upload directory*/, string /*filename*/, byte[] /*content*/>>> getclientfile)
        {
            if (getclientfile == null)
                throw new ArgumentNullException();

            _getclientfiles.Add(getclientfile);
        }

        /// <summary>
        /// Writes the package to Temp/Logs-&lt;guid&gt;.zip under the local application data
        /// directory and returns that path; the caller owns the file and must delete it. Sections
        /// go in this order: system info, system_profiler output, logs, RAAT logs, delegate files,
        /// settings, registry, RAAT settings. An exception inside that sequence stops it and
        /// records ERROR_GETTING_FILES.txt, so the sections after the failing one are missing but
        /// the zip is still returned. Only failures outside it, such as opening the output file,
        /// delete the partial zip and rethrow. Passing false for pullraatserver leaves out both
        /// RAAT sections.
        /// </summary>
        public static string DumpSupportPackage(bool pullraatserver = true)
        {
            var root = Utils.GetLocalApplicationDataDirectory();
            // The RAATServer folder is taken as a sibling of the application data directory, that
            // is, a child of its parent folder.
            var RaatPath = Path.Combine(Path.GetDirectoryName(root), "RAATServer");

            // Creating Temp first lets File.OpenWrite below succeed on a first run, when the
            // folder does not exist yet.
            LongPathDirectory.CreateDirectory(Path.Combine(root, "Temp"));

            // A new GUID for each call keeps concurrent dumps from writing to the same file.
            string zipfile = Path.Combine(Path.Combine(root, "Temp"), "Logs-" + Guid.NewGuid().ToString() + ".zip");

            try
            {
                using (FileStream fso = File.OpenWrite(zipfile))
                using (ZipOutputStream szos = new ZipOutputStream(fso))
                {
                    try
                    {
                        var sysinfo = ExceptionUtils.SysInfoToString();
                        var addinfo = _GetAdditionalSystemInfo();

                        foreach (var f in _getclientinfo)
                        {
                            foreach (var m in f())
                            {
                                // Each appended section is a newline, the heading, a dashed rule
                                // line, the body, then a blank line.
                                sysinfo += "\n" + m.Item1 + "\n--------------------------------------------------------------------------------------\n" + m.Item2 + "\n\n";
                            }
                        }

                        // addinfo is null only when _GetAdditionalSystemInfo itself failed; in
                        // that case the command output is simply left out.
                        if (addinfo != null) sysinfo += "\n" + addinfo;

                        byte[] sibuf = Encoding.UTF8.GetBytes(sysinfo);
                        ZipEntry ze = new ZipEntry("system_info.txt");
                        szos.PutNextEntry(ze);
                        szos.Write(sibuf, 0, sibuf.Length);

                        try
                        {
                            string output;
                            // This step has its own catch, so a failing or absent system_profiler
                            // is only logged and the remaining sections are still collected.
                            Utils.RunProcess("system_profiler", "-xml -detailLevel full", out output);

                            var spbuf = Encoding.UTF8.GetBytes(output);
                            ze = new ZipEntry("macosx_system_profile.spx");
                            szos.PutNextEntry(ze);
                            szos.Write(spbuf, 0, spbuf.Length);
                        }
                        catch (Exception e)
                        {
                            Log.WriteError("[clientsupport] " + e);
                        }

                        string logpath = Path.Combine(root, "Logs");

                        if (Directory.Exists(logpath))
                            foreach (var f in Directory.GetFiles(logpath))
                            {
                                // Files whose name begins with '_' are left out.
                                if (!Path.GetFileName(f).StartsWith('_'))
                                {
                                    ze = new ZipEntry("ZalsabexLogs/" + Path.GetFileName(f));
                                    szos.PutNextEntry(ze);
                                    // FileShare.ReadWrite | FileShare.Delete lets a log be copied
                                    // while a writer still holds it open, or while another process
                                    // deletes it.
                                    using (var s = File.Open(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                                        s.CopyTo(szos);
                                }
                            }

                        if (pullraatserver)
                        {
                            string raatlogpath = Path.Combine(RaatPath, "Logs");

                            if (Directory.Exists(raatlogpath))
                                foreach (var f in Directory.GetFiles(raatlogpath))
                                {
                                    // The same '_' filter as for the application logs.
                                    if (!Path.GetFileName(f).StartsWith('_'))
                                    {
                                        ze = new ZipEntry("RAATServerLogs/" + Path.GetFileName(f));
                                        szos.PutNextEntry(ze);
                                        using (var s = File.Open(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                                            s.CopyTo(szos);
                                    }
                                }
                        }

                        foreach (var f in _getclientfiles)
                        {
                            foreach (var m in f())
                            {
                                var to = ZalsabexPushCommonHelpers.CleanPath(m.Item1);
                                var fnm = ZalsabexPushCommonHelpers.CleanPath(m.Item2);
                                // The entry name is the cleaned directory, a '/', then the cleaned
                                // file name, so each delegate file lands in its named folder
                                // inside the zip.
                                ze = new ZipEntry(to + '/' + fnm);
                                szos.PutNextEntry(ze);
                                // Item3 is written whole, so zero-length content yields an empty
                                // entry.
                                szos.Write(m.Item3, 0, m.Item3.Length);
                            }
                        }

                        string settingsPath = Path.Combine(root, "Settings");

                        if (Directory.Exists(settingsPath))
                            foreach (var f in Directory.GetFiles(settingsPath))
                            {
                                // Settings files are copied without the '_' filter that log files
                                // use.
                                ze = new ZipEntry("ZalsabexSettings/" + Path.GetFileName(f));
                                szos.PutNextEntry(ze);
                                using (var s = File.Open(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                                    s.CopyTo(szos);
                            }

                        string registryPath = Path.Combine(root, "Database", "Registry");

                        if (Directory.Exists(registryPath))
                        {
                            // Registry is walked recursively, unlike the other folders, which
                            // contribute only their top-level files.
                            foreach (var f in Utils.IterateFilesRecursively(registryPath))
                            {
                                // Keeps the subfolder layout under Registry; for example
                                // Registry\a\b.db becomes ZalsabexRegistry/a/b.db.
                                ze = new ZipEntry("ZalsabexRegistry/" + f.Substring(registryPath.Length + 1).Replace("\\", "/"));
                                szos.PutNextEntry(ze);
                                using (var s = File.Open(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                                    s.CopyTo(szos);
                            }
                        }

                        if (pullraatserver)
                        {
                            string raatsettingsPath = Path.Combine(RaatPath, "Settings");

                            if (Directory.Exists(raatsettingsPath))
                                foreach (var f in Directory.GetFiles(raatsettingsPath))
                                {
                                    // As with the application settings, no '_' filter applies
                                    // here.
                                    ze = new ZipEntry("RAATServerSettings/" + Path.GetFileName(f));
                                    szos.PutNextEntry(ze);
                                    using (var s = File.Open(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                                        s.CopyTo(szos);
                                }
                        }
                    }
                    catch (Exception e)
                    {
                        // The error text stands in for every section after the failing step. It is
                        // written on the same stream, so the archive is still closed properly and
                        // stays readable.
                        ZipEntry ze = new ZipEntry("ERROR_GETTING_FILES.txt");
                        szos.PutNextEntry(ze);
                        byte[] sibuf = Encoding.UTF8.GetBytes(e.ToString());
                        szos.Write(sibuf, 0, sibuf.Length);
                    }
                }

                // The return comes after the using blocks, so disposing the ZipOutputStream has
                // written the archive's central directory and closed the file before the path is
                // handed out.
                return zipfile;
            }
            catch
            {
                // A failure during cleanup is ignored, so the caller sees the original exception.
                try { File.Delete(zipfile); }
                catch {}
                throw;
            }
        }
		
        /// <summary>
        /// Call once before any package is built. pullraatserver is captured by the logs command
        /// and passed to every dump it makes.
        /// </summary>
        public static void Init(bool pullraatserver)
        {
            // Makes SharpZipLib encode entry names as UTF-8, so log and settings file names
            // outside ASCII keep their characters in the zip.
            ZipStrings.CodePage = System.Text.Encoding.UTF8.CodePage;
            
            // The registered action returns at once and does its work on a thread-pool thread. The
            // JSON input supplies 'url'; 'description' is not read here.
            PushCommands.Instance.Register("zalsabex", "upload_logs_and_settings2", 
                                           "Upload logs to Zalsabex account.\n            In: {\n                'url'         : string,  // url to send file to\n                'description' : string?\n            }", 
                (j => {
                    ThreadPool.QueueUserWorkItem(async (x) => {
                        try
                        {
                            // The upload name is Logs-<UploadId>-<time>.zip. The round-trip time
                            // pattern yyyy-MM-ddTHH:mm:ss.fffffffZ loses its dashes and colons and
                            // becomes yyyyMMddTHHmmss.fffffffZ.
                            var up = new RemoteSupportUploader(
                                         String.Format("Logs-{0}-{1}.zip", 
                                                       DeviceMap.Instance.UploadId, 
                                                       DateTime.UtcNow.ToString("o").Replace("-","").Replace(":","")),
                                         j.GetString("url"));
                            
                            // The server is told the file name before the package is built. If
                            // Start throws, no package is made and nothing is left to delete.
                            await up.Start();
    
                            var zipfile = ClientSupport.DumpSupportPackage(pullraatserver);
    
                            // The finally deletes the local zip whether or not Finish succeeded;
                            // Finish itself logs upload errors and swallows them.
                            try
                            {
                                using (var fs = File.OpenRead(zipfile))
                                    await up.Finish(fs);
                            }
                            finally { File.Delete(zipfile); }
                        }
                        catch(Exception e)
                        {
                            // Every failure ends in this log entry only; the caller of the push
                            // command gets no error back.
                            Log.WriteError("[clientsupport] " + e);
                        }
                    });
                }));

            PushCommands.Instance.Register("zalsabex", "upload_itunesxml2",
                                           "Upload iTunesXML to Zalsabex account.\n            In: {\n                'url'         : string  // url to send file to\n                'description' : string?\n            }",
                (j => {
                    var Directory = Utils.GetLocalApplicationDataDirectory();
                    // The zip path is fixed in the command handler, before the work is queued, so
                    // the finally below knows which file to remove.
                    string zipfile = Path.Combine(Path.Combine(Directory, "Temp"), "itunesxml-" + Guid.NewGuid().ToString() + ".zip");

                    ThreadPool.QueueUserWorkItem(async (x) => {
                        try
                        {
                            var up = new RemoteSupportUploader(
                                         String.Format("iTunesXML-{0}-{1}.zip", 
                                                       DeviceMap.Instance.UploadId, 
                                                       DateTime.UtcNow.ToString("o").Replace("-","").Replace(":","")),
                                         j.GetString("url"));

                            // As with the logs command, the server receives init before the code
                            // knows whether an iTunes XML file exists; if none is found, the
                            // upload is never finished.
                            await up.Start();

                            string path = ITunes.GetITunesXmlPath();

                            // Returning here still runs the finally, which finds no zip and
                            // deletes nothing.
                            if (path == null)
                            {
                                Log.WriteWarning("[clientsupport] No iTunesXml found");
                                return;
                            }

                            if (!File.Exists(path))
                            {
                                Log.WriteWarning("[clientsupport] Missing iTunesXml at {0}", path);
                                return;
                            }

                            using (FileStream fso = File.OpenWrite(zipfile))
                            using (FileStream fsi = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            using (ZipOutputStream szos = new ZipOutputStream(fso))
                            {
                                // The archive holds a single entry named after the XML file,
                                // without its directory.
                                ZipEntry ze = new ZipEntry(Path.GetFileName(path));
                                szos.PutNextEntry(ze);
                                fsi.CopyTo(szos);
                            }

                            // The file is reopened for reading only after the using block above
                            // has closed and completed the archive.
                            using (FileStream fs = File.OpenRead(zipfile))
                                await up.Finish(fs);
                        }
                        catch(Exception e)
                        {
                            Log.WriteError("[clientsupport] " + e);
                            return;
                        }
                        finally
                        {
                            // The Exists check covers the early returns, where no zip was created.
                            if (File.Exists(zipfile))
                                File.Delete(zipfile);
                        }
                    });
                }));
        }

        /// <summary>
        /// Runs one external command and appends a text block to sb. The block is a "Ran" header or
        /// a "Failed to run ... exit code N" header, then stdout and stderr under dashed markers
        /// when they are not blank, then an empty line. Exceptions from starting the process are
        /// written into sb instead of thrown, so one missing command does not stop the others.
        /// </summary>
        private static void run(StringBuilder sb, string cmd, string args)
        {
            try
            {
                string strOut, strErr;

                var code = Utils.RunProcess(cmd, args, out strOut, out strErr);
                if (code != 0)
                {
                    sb.AppendLine(String.Format("Failed to run '{0} {1}': exit code {2}", cmd, args, code));

                    if (!String.IsNullOrWhiteSpace(strOut))
                    {
                        sb.AppendLine("--stdout------------------------------------------------------------------------------");
                        sb.AppendLine(strOut);
                    }

                    if (!String.IsNullOrWhiteSpace(strErr))
                    {
                        sb.AppendLine("--stderr------------------------------------------------------------------------------");
                        sb.AppendLine(strErr);
                    }
                }
                else
                {
                    sb.AppendLine(String.Format("Ran '{0} {1}'", cmd, args));

                    if (!String.IsNullOrWhiteSpace(strOut))
                    {
                        sb.AppendLine("--stdout------------------------------------------------------------------------------");
                        sb.AppendLine(strOut);
                    }

                    if (!String.IsNullOrWhiteSpace(strErr))
                    {
                        sb.AppendLine("--stderr------------------------------------------------------------------------------");
                        sb.AppendLine(strErr);
                    }
                }
            }
            catch (Exception e)
            {
                sb.AppendLine(String.Format("Failed to run '{0} {1}': {2}", cmd, args, e));
            }

            sb.AppendLine("");
        }

        /// <summary>
        /// Collects uptime, disk usage, mounts, interfaces, sockets and routes, in that fixed
        /// order. Because run handles its own errors, the null return happens only if building the
        /// text itself fails.
        /// </summary>
        private static string _GetAdditionalSystemInfo()
        {
            try
            {
                StringBuilder ret = new StringBuilder();

                run(ret, "uptime", null);
                run(ret, "df", "-h");
                run(ret, "mount", null);
                run(ret, "ifconfig", "-a");
                run(ret, "netstat", "-na");
                run(ret, "netstat", "-nr");
                
                return ret.ToString();
            }
            catch (Exception e)
            {
                Log.WriteError("[clientsupport] " + e);
                return null;
            }
        }

        static List<Func<IEnumerable<Tuple<string, string>>>> _getclientinfo = new List<Func<IEnumerable<Tuple<string, string>>>>();
        static List<Func<IEnumerable<Tuple<string, string, byte[]>>>> _getclientfiles = new List<Func<IEnumerable<Tuple<string, string, byte[]>>>>();
    }
}
