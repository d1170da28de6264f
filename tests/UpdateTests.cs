/*
 * Runs Update.exe under Mono against a scratch folder for each test and checks its console output,
 * the files it leaves and the registry values it writes. The registry is redirected to a temp
 * folder, and Stubs.dll, copied next to the program, keeps directory entries and services in that
 * registry, so the tests set up and read accounts, group members and service paths with plain
 * registry calls. Each test builds its inputs, calls Run or RunWhole, then asserts. The
 * constructor gives every test an empty registry and fresh folders, and Dispose kills the
 * processes that the test or the update started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace Update.Tests
{
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// Shared by every instance, unlike dir, which is new for each test.
        /// </summary>
        static readonly string RegistryPath = Path.Combine(Path.GetTempPath(), "update-tests-registry");
        readonly string dir = Path.Combine(Path.GetTempPath(), "update-tests-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> started = new List<Process>();
        string Install => Path.Combine(dir, "install");
        string Updates => Path.Combine(dir, "fastosapi");
        string ServicePid => Path.Combine(dir, "service.pid");

        static UpdateTests()
        {
            // Set once, before any test reads the registry, so this process and each Update.exe it
            // starts, which inherits the environment, use the same registry folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryPath);
        }

        public UpdateTests()
        {
            // Values written by an earlier test would otherwise be seen by the next one; for
            // example, a leftover Path value would hide a missing Path.dat.
            if (Directory.Exists(RegistryPath))
                Directory.Delete(RegistryPath, true);
            Directory.CreateDirectory(Install);
            Directory.CreateDirectory(Updates);
            // Run starts Update.exe with dir as its working directory, so the program and the stub
            // assembly must both sit there.
            foreach (string file in new[] { "Update.exe", "Stubs.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(dir, file));
        }

        public void Dispose()
        {
            // The service is started by Update.exe, not by Start, so it is not in started; its
            // script writes its own pid to service.pid, and exec keeps that pid for sleep.
            if (File.Exists(ServicePid))
                started.Add(Process.GetProcessById(int.Parse(File.ReadAllText(ServicePid))));
            foreach (Process p in started.Where(p => !p.HasExited))
            {
                p.Kill();
                p.WaitForExit();
            }
            Directory.Delete(dir, true);
        }

        static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        static void SetValue(string key, string name, object value)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
                k.SetValue(name, value);
        }

        static object GetValue(string key, string name)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                return k?.GetValue(name);
        }

        void WritePathDat(string installPath) => Write(Path.Combine(dir, "drive", "Program Files", "FastOSAPI", "Path.dat"), installPath);

        Process Start(string program, string arguments)
        {
            // Any process started here is killed in Dispose if it is still running.
            started.Add(Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }));
            return started.Last();
        }

        string Run()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "Update.exe")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // MONO_IOMAP=all lets Mono map Windows-style paths, such as backslashes and differing
            // case, onto the Linux file system.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            // Points SystemDrive at dir/drive, which is where WritePathDat puts Program
            // Files/FastOSAPI/Path.dat.
            info.EnvironmentVariables["SystemDrive"] = Path.Combine(dir, "drive");
            using (Process p = Process.Start(info))
            {
                // With input closed, the closing prompt to press a key cannot wait for a
                // keystroke.
                p.StandardInput.Close();
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        // A whole run ends by starting the service, whose program comes with the update.
        string RunWhole()
        {
            // The script goes in the update folder while the service path points at the install
            // folder, so the service starts only if the update copied it. It writes its pid, then
            // execs sleep with every stream sent to /dev/null, so the service does not hold Run's
            // output pipe open for 60 seconds.
            Write(Path.Combine(Updates, "service.sh"), "#!/bin/sh\necho $$ > '" + ServicePid + "'\nexec sleep 60 </dev/null >/dev/null 2>&1\n");
            // Made executable so the stub ServiceController can run it directly through its #!
            // line.
            Start("chmod", "+x " + Path.Combine(Updates, "service.sh")).WaitForExit();
            SetValue(@"SYSTEM\CurrentControlSet\Services\FastOSAPIService", "ImagePath", Path.Combine(Install, "service.sh"));
            return Run();
        }

        [Fact]
        public void UpdatesTheFilesInTheInstallFolderFromPathDat()
        {
            WritePathDat(Install);
            // Covers a new file, a file in a new subfolder, an overwritten file and a file found
            // only in the install folder, which must be left as it is.
            Write(Path.Combine(Updates, "new.txt"), "new");
            Write(Path.Combine(Updates, "bin", "sub.txt"), "sub");
            Write(Path.Combine(Updates, "old.txt"), "newer");
            Write(Path.Combine(Install, "old.txt"), "older");
            Write(Path.Combine(Install, "kept.txt"), "kept");

            RunWhole();
            Assert.Equal("new", File.ReadAllText(Path.Combine(Install, "new.txt")));
            Assert.Equal("sub", File.ReadAllText(Path.Combine(Install, "bin", "sub.txt")));
            Assert.Equal("newer", File.ReadAllText(Path.Combine(Install, "old.txt")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(Install, "kept.txt")));
        }

        [Fact]
        public void ReadsTheInstallPathFromTheRegistryWithoutPathDat()
        {
            // With no Path.dat written, the install path must come from this value.
            SetValue(@"SOFTWARE\FastOSAPI", "Path", Install);
            Write(Path.Combine(Updates, "new.txt"), "new");

            RunWhole();
            Assert.Equal("new", File.ReadAllText(Path.Combine(Install, "new.txt")));
        }

        [Fact]
        public void StopsWhenACheckOrTheCopyFails()
        {
            // Each Run meets one failing check, and the next step removes that failure so the
            // following check is reached: no update folder, then no install path, then a path that
            // does not exist, then a copy that fails.
            Directory.Delete(Updates);
            Assert.Contains("找不到FastOSAPI更新目录", Run());

            Directory.CreateDirectory(Updates);
            Assert.Contains("获取FastOSAPI安装目录失败", Run());

            WritePathDat(Path.Combine(dir, "missing"));
            Assert.Contains("不存在", Run());

            WritePathDat(Install);
            Write(Path.Combine(Updates, "bin", "sub.txt"), "sub");
            // A file named bin where the update has a bin folder makes copying sub.txt fail, and
            // the completion message must then be absent.
            Write(Path.Combine(Install, "bin"), "a file where the update has a folder");
            string output = Run();
            Assert.Contains("文件更新失败", output);
            Assert.DoesNotContain("文件更新完成", output);
        }

        [Fact]
        public void StopsTheProductsProcessesFirst()
        {
            WritePathDat(Install);
            // Copies of /bin/sleep under these names give processes named like the product's,
            // which the update must stop; the ordinary sleep started next must survive.
            Process[] product = new[] { "fastosapiservice", "fastosapi" }.Select(name =>
            {
                string program = Path.Combine(dir, "processes", name);
                Directory.CreateDirectory(Path.GetDirectoryName(program));
                File.Copy("/bin/sleep", program);
                return Start(program, "60");
            }).ToArray();
            Process unrelated = Start("sleep", "60");

            string output = RunWhole();
            foreach (Process p in product)
                Assert.True(p.WaitForExit(5000));
            Assert.False(unrelated.HasExited);
            Assert.Contains("正在停止fastosapiservice", output);
            // The trailing newline matches only the line for fastosapi, because the line for
            // fastosapiservice starts with the same text.
            Assert.Contains("正在停止fastosapi\n", output);
        }

        [Fact]
        public void UpdatesTheVncAccountOfEachMachine()
        {
            WritePathDat(Install);
            // Each folder under data/cvm stands for a machine; vmg_old already has an account, and
            // x_remove_y must get none.
            foreach (string folder in new[] { "new1", "new2", "old", "x_remove_y" })
                Directory.CreateDirectory(Path.Combine(Install, "data", "cvm", folder));
            SetValue(@"SAM\User\vmg_old", "Password", "old password");
            string machine = "WinNT://" + Environment.MachineName + "/";
            SetValue(@"SAM\group\Guests", "Members", new[] { machine + "someone" });

            RunWhole();
            // Expected password: "@", then the MD5 of the UTF-8 folder name between two fixed
            // strings as 32 uppercase hex digits, then a fixed suffix.
            Func<string, string> password = folder => "@" + string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(
                "VNC_SALT_PREFIX_PLACEHOLDER" + folder + "VNC_SALT_SUFFIX_PLACEHOLDER")).Select(b => b.ToString("X2"))) + "VNC_PWD_SUFFIX_PLACEHOLDER";
            // Sorted before comparing: the existing member stays, the two new accounts are added,
            // and vmg_old is not added.
            Assert.Equal(new[] { machine + "someone", machine + "vmg_new1", machine + "vmg_new2" }, ((string[])GetValue(@"SAM\group\Guests", "Members")).OrderBy(m => m));
            foreach (string folder in new[] { "new1", "new2" })
            {
                string user = @"SAM\User\vmg_" + folder;
                Assert.Equal("vmg_" + folder, GetValue(user, "FullName"));
                Assert.Equal("FastOSAPI云主机VNC远程连接独立帐户", GetValue(user, "Description"));
                Assert.Equal(66049, GetValue(user, "UserFlags"));
                Assert.Equal(password(folder), GetValue(user, "Password"));
            }
            // The existing account has its password set to the same derived value as the new ones.
            Assert.Equal(password("old"), GetValue(@"SAM\User\vmg_old", "Password"));
            // No account is written for x_remove_y.
            Assert.Null(GetValue(@"SAM\User\vmg_x_remove_y", "Password"));
        }

        [Fact]
        public void StartsTheServiceAfterTheUpdate()
        {
            // An install with no data\cvm folder yet.
            WritePathDat(Install);

            // The run must reach its final message even when there is no data/cvm folder.
            Assert.EndsWith("完成本次更新，感谢您的使用，按任意键退出...\n", RunWhole());
            // Because of exec in service.sh, the pid that the shell recorded belongs to sleep, so
            // this name shows the service started from the copied script.
            Assert.Equal("sleep", Process.GetProcessById(int.Parse(File.ReadAllText(ServicePid))).ProcessName);
        }
    }
}
