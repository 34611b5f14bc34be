/*
 * Runs a program as a child process and collects its standard output and error, line by line, into
 * one shared list that tests read and search. Server waits for a program's ready line, WaitFor
 * polls the output until text appears, Finish presses Enter and returns the exit code, and Dispose
 * kills whatever is still running. Test parallelization is turned off for the whole assembly, so
 * only one test's programs run at a time. Root is found by walking up from the test binaries to
 * the folder holding BackEnd.slnx.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>One of the project's programs (or a server it needs) running as a user starts it.</summary>
    sealed class RunningProgram : IDisposable
    {
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        readonly Process process;
        readonly List<string> lines = new List<string>();

        RunningProgram(string fileName, string arguments, string workingDirectory, string home)
        {
            ProcessStartInfo start = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingDirectory,
            };
            // HOME is overridden only when given, so the program keeps its user settings under
            // that folder.
            if (home != null)
                start.EnvironmentVariables["HOME"] = home;
            process = new Process { StartInfo = start };
            // Both streams are written from reader threads, hence the lock; a null line marks the
            // end of a stream.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>Starts a program of the build (its path from the repository root) under Mono.</summary>
        public static RunningProgram Mono(string exe, string home = null)
        {
            string path = Path.Combine(Root, exe);
            return new RunningProgram("mono", path, Path.GetDirectoryName(path), home);
        }

        /// <summary>Starts a server and waits until it says that it runs.</summary>
        public static RunningProgram Server(string exe)
        {
            RunningProgram server = Mono(exe);
            server.WaitFor("press Enter to stop");
            return server;
        }

        public static RunningProgram MailServer()
        {
            RunningProgram server = new RunningProgram("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:2525", Root, null);
            Thread.Sleep(1500);
            return server;
        }

        public string Output
        {
            // Lines are joined with "\n", so a test can match text spanning several lines.
            get { lock (lines) return string.Join("\n", lines); }
        }

        /// <summary>Waits until the output holds text count times; fails with the output if it does not.</summary>
        public void WaitFor(string text, int count = 1, int seconds = 40)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (Occurrences(text) < count)
            {
                // Once the deadline passes this assertion fails and reports the whole output.
                Assert.True(DateTime.Now < end, "Waited for '" + text + "' in:\n" + Output);
                Thread.Sleep(100);
            }
        }

        public int Occurrences(string text)
        {
            string output = Output;
            int count = 0;
            // Searching resumes one character after each hit, so overlapping hits count: "aa" in
            // "aaa" gives 2.
            for (int at = output.IndexOf(text, StringComparison.Ordinal); at >= 0; at = output.IndexOf(text, at + 1, StringComparison.Ordinal))
                count++;
            return count;
        }

        /// <summary>Presses Enter and waits for the program to end.</summary>
        public int Finish()
        {
            process.StandardInput.WriteLine();
            // The timed wait bounds the test at 40 seconds; the untimed wait that follows also
            // waits for the asynchronous output handlers to finish, so Output is complete.
            Assert.True(process.WaitForExit(40000), "Still running:\n" + Output);
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }

        static string FindRoot(string folder)
        {
            while (!File.Exists(Path.Combine(folder, "BackEnd.slnx")))
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }
    }
}
