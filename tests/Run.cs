using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;

namespace Tests
{
    /// <summary>
    /// Starts the built programs under mono with MONO_IOMAP=all, and the stand-ins of stubs/, each
    /// with its own temp folder.
    /// </summary>
    static class Run
    {
        // tests/bin/<configuration>/net10.0/
        static readonly string strConfiguration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        static readonly string strRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));

        public static string TempFolder()
        {
            string strFolder = Path.Combine(Path.GetTempPath(), "rtm-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strFolder);
            return strFolder;
        }

        /// <summary>Runs PingServer.exe or WlanFile.exe and returns the lines of the status file.</summary>
        public static string[] Mono(string strProgram, string strStatusFile, IDictionary<string, string> environment, params string[] args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add(Path.Combine(strRoot, strProgram, "bin", strConfiguration, "net48", strProgram + ".exe"));
            foreach (string arg in args)
                startInfo.ArgumentList.Add(arg);
            startInfo.Environment["MONO_IOMAP"] = "all";
            foreach (KeyValuePair<string, string> pair in environment ?? new Dictionary<string, string>())
                startInfo.Environment[pair.Key] = pair.Value;
            using (Process process = Process.Start(startInfo))
            {
                process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
            return File.Exists(strStatusFile) ? File.ReadAllLines(strStatusFile) : new string[0];
        }

        /// <summary>Starts the stand-in on a free port and returns it; the port is in its first line.</summary>
        public static Process Stub(out int port, params string[] args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            startInfo.ArgumentList.Add(Path.Combine(strRoot, "stubs", "Server", "bin", strConfiguration, "net10.0", "Stubs.dll"));
            startInfo.ArgumentList.Add(args[0]);
            startInfo.ArgumentList.Add("0");
            for (int i = 1; i < args.Length; i++)
                startInfo.ArgumentList.Add(args[i]);
            Process process = Process.Start(startInfo);
            port = Convert.ToInt32(process.StandardOutput.ReadLine().Replace("listening on ", ""));
            return process;
        }

        /// <summary>
        /// Sets a string value in Mono's registry below strRegistryFolder (MONO_REGISTRY_PATH for
        /// HKLM, $HOME/.mono/registry for HKCU), as Mono keeps it: a folder a key, values.xml in it.
        /// </summary>
        public static void SetRegistryValue(string strRegistryFolder, string strKey, string strName, string strValue)
        {
            string strFolder = Path.Combine(strRegistryFolder, strKey.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(strFolder);
            File.WriteAllText(Path.Combine(strFolder, "values.xml"), "<values>\n<value name=\"" + strName + "\" type=\"string\">" + SecurityElement.Escape(strValue) + "</value>\n</values>\n");
        }
    }
}
