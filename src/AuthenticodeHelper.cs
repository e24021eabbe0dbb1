/*
 * Finds a SignTool.exe near the running process and runs it once for each file, to
 * Authenticode-sign that file with a certificate file, an optional password and an optional
 * timestamp server. Files are signed one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Belveza.Security;

public class AuthenticodeHelper
{
    /// <summary>
    /// Searches three folders in order: the current directory, this assembly's folder, then the
    /// entry assembly's folder. Returns the first full path where SignTool.exe exists, or null if
    /// no folder has it.
    /// </summary>
    static string getSignToolExe()
    {
        string exeName = "SignTool.exe";
        List<string> folders = new List<string>();
        string ret = null;

        folders.Add(Environment.CurrentDirectory);
        folders.Add(Path.GetDirectoryName(typeof(AuthenticodeHelper).Assembly.Location));
        folders.Add(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));

        foreach (var folder in folders)
        {
            var filename = Path.Combine(folder, exeName);
            if (File.Exists(filename))
            {
                ret = filename;
                break;
            }
        }

        return ret;
    }

    public void SignFiles(string[] files, string certFileName, string certPwd = null, string timeStampServer = null)
    {
        List<SignResult> signResults = new List<SignResult>();
        string signTool = getSignToolExe();

        if (string.IsNullOrEmpty(signTool))
            throw new ArgumentException("Cannot find SignTool.exe");

        foreach (var file in files)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = signTool;
            // Arguments go through ArgumentList, so each value is quoted separately and a path
            // with spaces stays one argument. For example: sign /f cert.pfx /p pw /t url file.exe.
            var arguments = new List<string> { "sign", "/f", certFileName };
            if (!string.IsNullOrEmpty(certPwd)) arguments.AddRange(new[] { "/p", certPwd });
            if (!string.IsNullOrEmpty(timeStampServer)) arguments.AddRange(new[] { "/t", timeStampServer });
            arguments.Add(file);
            arguments.ForEach(psi.ArgumentList.Add);

            psi.UseShellExecute = false;
            using (var process = Process.Start(psi))
            {
                // Waiting here makes the signing sequential. The exit code is never read, so a
                // failed signing does not stop the loop.
                process.WaitForExit();
            }

        }
    }
}
