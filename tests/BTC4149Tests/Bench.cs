/*
 * Runs the built btc4149 executable against simulator processes, one per instrument, each on a
 * port path inside a fresh temporary folder. The constructor creates the folder and starts the
 * simulators. Run passes their paths to btc4149 through PTD_SERIAL_PORTS and uses the folder as
 * the working directory, so relative file names in the tests land there. Each simulator's output
 * is gathered in the background for Log, and Dispose kills every simulator before it deletes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace BTC4149Tests
{
    /// <summary>
    /// A temporary folder with instrument stand-ins in it, against which the built btc4149 runs as a user runs it.
    /// </summary>
    internal sealed class Bench : IDisposable
    {
        /// <summary>
        /// Five levels up from the test output folder,
        /// tests/BTC4149Tests/bin/&lt;configuration&gt;/net10.0, is the repository root.
        /// </summary>
        private static readonly string RepositoryRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

        // bin/<configuration>/net10.0, the same for every project
        private static readonly string BuildOutput = Path.GetRelativePath(Path.Combine(RepositoryRoot, "tests", "BTC4149Tests"), AppContext.BaseDirectory);

        public static readonly string Btc4149Path = Path.Combine(RepositoryRoot, "BTC4149CommandLineUtility", BuildOutput, "btc4149");

        private static readonly string SimulatorPath = Path.Combine(RepositoryRoot, "stubs", "Btc4149Simulator", BuildOutput, "Btc4149Simulator");

        /// <summary>
        /// One entry per running simulator, in start order. Stop and Log take an index into this
        /// list, and Stop shifts the later entries down by one.
        /// </summary>
        private readonly List<(string Serial, Process Process, StringBuilder Log)> _standIns = new List<(string, Process, StringBuilder)>();

        /// <summary>
        /// A field initialiser runs before the constructor body, so the folder exists when the
        /// first simulator starts in it.
        /// </summary>
        public string Folder { get; } = Directory.CreateTempSubdirectory("btc4149-").FullName;

        public Bench(int instrumentCount = 1)
        {
            // Serials count from 1: instrumentCount 2 starts 4149-0001 and then 4149-0002, and
            // instrumentCount 0 starts none.
            for (int number = 1; number <= instrumentCount; number++)
            {
                Start("4149-000" + number);
            }
        }

        public string PortList
        {
            // Each simulator's port is Folder/serial. With none running, a path that nothing
            // listens on is passed instead of an empty list.
            get { return _standIns.Count > 0 ? string.Join(",", _standIns.Select(standIn => Path.Combine(Folder, standIn.Serial))) : Path.Combine(Folder, "none"); }
        }

        public void Start(string serial)
        {
            ProcessStartInfo start = new ProcessStartInfo(SimulatorPath) { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(Folder, serial));
            start.ArgumentList.Add("--serial");
            start.ArgumentList.Add(serial);
            Process process = Process.Start(start);
            StringBuilder log = CollectOutput(process);
            _standIns.Add((serial, process, log));
            // Blocks, up to WaitUntil's 30 seconds, until the simulator prints a line containing "
            // is on ", so a following Run finds the port ready.
            WaitUntil(() => Text(log).Contains(" is on "));
        }

        public void Stop(int index)
        {
            // Kill(true) also ends child processes. The wait makes sure the old process has gone
            // before a Start on the same serial reuses its path.
            _standIns[index].Process.Kill(true);
            _standIns[index].Process.WaitForExit();
            _standIns.RemoveAt(index);
        }

        /// <summary>
        /// What stand-in number index printed: a line a request.
        /// </summary>
        public string Log(int index)
        {
            return Text(_standIns[index].Log);
        }

        public (string Output, int ExitCode) Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo(Btc4149Path) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Folder };
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment["PTD_SERIAL_PORTS"] = PortList;
            using Process process = Process.Start(start);
            // The text is all of standard output followed by all of standard error, not the two
            // interleaved in time order.
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            // A btc4149 run that lasts longer than 60 seconds fails the test.
            Assert.True(process.WaitForExit(60000), "btc4149 did not finish");
            return (output, process.ExitCode);
        }

        /// <summary>
        /// Runs btc4149 and returns what it printed, once it ended with exit code 0.
        /// </summary>
        public string Output(params string[] args)
        {
            (string output, int exitCode) = Run(args);
            Assert.True(exitCode == 0, "exit code " + exitCode + ": " + output);
            return output;
        }

        public static StringBuilder CollectOutput(Process process)
        {
            StringBuilder output = new StringBuilder();
            // Lines arrive on another thread, so every access to the builder locks it, and Text
            // takes the same lock.
            process.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            process.BeginOutputReadLine();
            return output;
        }

        public static string Text(StringBuilder output)
        {
            lock (output)
            {
                return output.ToString();
            }
        }

        public static void WaitUntil(Func<bool> condition)
        {
            Stopwatch waited = Stopwatch.StartNew();
            // Polls every 50 ms and fails the test once 30 seconds have passed without the
            // condition holding.
            while (!condition())
            {
                Assert.True(waited.ElapsedMilliseconds < 30000, "timed out");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // Stop removes the entry it ends, so stopping index 0 again and again empties the
            // list.
            while (_standIns.Count > 0)
            {
                Stop(0);
            }
            // The folder is deleted recursively after the simulators are gone, which also removes
            // the files the tests wrote there.
            Directory.Delete(Folder, true);
        }
    }
}
