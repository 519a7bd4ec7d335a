using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TordaLin.Win32.Tests
{
    public class ProgramTests
    {
        private Process start(params String[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TordaLin.Win32.dll"));
            foreach (String arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            return Process.Start(info);
        }

        private String run(params String[] args)
        {
            Process program = start(args);
            String output = program.StandardOutput.ReadToEnd();
            Assert.True(program.WaitForExit(30000));
            return output;
        }

        [Fact]
        public void FewerThanFourArgumentsListsTheCommands()
        {
            Assert.Equal("Please issue one of the following commands: StartNewSession, AddEvent\n", run("secret", "1.0"));
        }

        [Fact]
        public void UnknownCommandPrintsTheFormat()
        {
            Assert.StartsWith("Format: <secret> <version> <platform> <command>.", run("secret", "1.0", "pc", "Jump"));
        }
    }
}
