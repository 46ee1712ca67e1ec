using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Songbox.Tests
{
    public class ServiceTests : IDisposable
    {
        private readonly string iRoot;

        public ServiceTests()
        {
            iRoot = Path.Combine(Path.GetTempPath(), "ServiceTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(iRoot);
        }

        public void Dispose()
        {
            Directory.Delete(iRoot, true);
        }

        [Fact]
        public void WatchdogStartsRestartsAndStopsTheProgram()
        {
            // The service with its config and native stand-in, and in place of Songbox.exe a script that notes its
            // pid, ends at once the first time and stays up afterwards.
            string output = Path.GetDirectoryName(typeof(ServiceTests).Assembly.Location);
            foreach (string name in new[] { "SongboxService.exe", "SongboxService.exe.config", "libWindowsHost.so", "Stubs.dll" })
            {
                File.Copy(Path.Combine(output, name), Path.Combine(iRoot, name));
            }
            string runs = Path.Combine(iRoot, "runs");
            string program = Path.Combine(iRoot, "Songbox.exe");
            File.WriteAllText(program, "#!/bin/sh\necho $$ >> " + runs + "\n[ $(wc -l < " + runs + ") -gt 1 ] && exec sleep 60\n");
            Process.Start("chmod", "+x " + program).WaitForExit();

            Type type = Assembly.LoadFrom(Path.Combine(iRoot, "SongboxService.exe")).GetType("peldevio.co.uk.Service");
            object service = Activator.CreateInstance(type);
            type.GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new object[] { new string[0] });
            string[] pids = new string[0];
            for (int i = 0; i < 100 && pids.Length < 2; i++)
            {
                Thread.Sleep(100);
                pids = File.Exists(runs) ? File.ReadAllLines(runs) : pids;
            }
            // The update signal stops the program; no update feed is set, so there is no update and it is started again.
            ((EventWaitHandle)type.GetField("iUpdateSignal", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service)).Set();
            for (int i = 0; i < 150 && pids.Length == 2; i++)
            {
                Thread.Sleep(100);
                pids = File.ReadAllLines(runs);
            }
            type.GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null);

            Assert.Equal(3, pids.Length);
            Assert.False(Directory.Exists("/proc/" + pids[1]));
            Assert.False(Directory.Exists("/proc/" + pids[2]));
        }
    }
}
