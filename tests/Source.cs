/*
 * Run blocks the calling test until the tester's own thread ends, so the returned tester's
 * registers, RAM and stack are final.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Assembler;
using Assembler.Controller;
using Assembler.Interfaces;
using Xunit;

namespace Assembler.Tests
{
    /// <summary>
    /// Writes a source file and joins the controllers as MainWindow does: ReadFile for loading,
    /// Start on the read codelist for testing, every error collected in one list.
    /// </summary>
    internal static class Source
    {
        internal static string Write(string text)
        {
            // A fresh GUID name gives each call its own file; the files are not deleted.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, text);
            return path;
        }

        internal static MyAssembler Read(string text, List<string> errors)
        {
            MyAssembler assembler = new MyAssembler();
            assembler.error += errors.Add;
            // Errors come from four objects, the assembler, ar, ar.code and ar.code.num, so each
            // is subscribed before ReadFile.
            assembler.ar.error += errors.Add;
            assembler.ar.code.error += errors.Add;
            assembler.ar.code.num.error += errors.Add;
            assembler.ReadFile(Write(text));
            return assembler;
        }

        internal static AssemblyTester Run(string text, List<string> errors, Config config = null, bool debug = false, IIO io = null)
        {
            MyAssembler assembler = Read(text, errors);
            AssemblyTester tester = new AssemblyTester();
            tester.error += errors.Add;
            tester.LoadIO(io);
            tester.Debug = debug;
            tester.TestSpeed = 10;
            var done = new System.Threading.ManualResetEventSlim();
            // Start runs the program on TestThread, so its end is signalled through Tick; the test
            // fails after 10 seconds without it, and the join lets the thread finish first.
            tester.Tick += end => { if (end) done.Set(); };
            tester.Start(assembler.ar.code.codelist, config ?? new Config());
            Assert.True(done.Wait(10000), "the emulation did not end");
            tester.TestThread.Join();
            return tester;
        }
    }
}
