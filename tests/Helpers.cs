using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using Xunit;

// The tests share the farm file, the environment and standard error.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Farm
{
    /// <summary>A fresh copy of the sample farm, which SPFARM then names.</summary>
    public static string Fresh()
    {
        string path = Path.Combine(Path.GetTempPath(), "farm-" + Guid.NewGuid().ToString("N") + ".xml");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "farm.xml"), path);
        Environment.SetEnvironmentVariable("SPFARM", path);
        return path;
    }

    public static XmlDocument Load(string path)
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(path);
        return doc;
    }

    /// <summary>The receivers of one list as "Type Version" strings.</summary>
    public static string[] Receivers(string path, string listTitle)
    {
        return Load(path).SelectNodes("//List[@Title='" + listTitle + "']/Receiver").Cast<XmlElement>()
            .Select(r => r.GetAttribute("Type") + " " + r.GetAttribute("Assembly").Split(',')[1].Trim()).ToArray();
    }
}

static class Exe
{
    /// <summary>Runs a program of the build under Mono, as its users do.</summary>
    public static int Run(string exe, string arguments, out string output, params string[] environment)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + arguments);
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        for (int i = 0; i < environment.Length; i += 2)
        {
            start.EnvironmentVariables[environment[i]] = environment[i + 1];
        }
        using (Process process = Process.Start(start))
        {
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}

/// <summary>What native code writes to standard error while an action runs.</summary>
static class Stderr
{
    [DllImport("libc")] static extern int dup(int fd);
    [DllImport("libc")] static extern int dup2(int fd, int fd2);
    [DllImport("libc")] static extern int open(string path, int flags, int mode);
    [DllImport("libc")] static extern int close(int fd);

    public static string Capture(Action action)
    {
        string path = Path.GetTempFileName();
        int saved = dup(2), file = open(path, 0x241, 420);
        dup2(file, 2);
        close(file);
        try
        {
            action();
        }
        finally
        {
            dup2(saved, 2);
            close(saved);
        }
        return File.ReadAllText(path);
    }
}
