using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ZalriDor.CustomInstallLib.Tests
{
    /// <summary>
    /// Runs the real host, Mono's installutil, on the built DLL with the stand-ins of stubs/, and
    /// ends each window it shows as a user would. The cases run one after another.
    /// </summary>
    public class CustomInstallerTests
    {
        #region Constants

        const string _cf20 = "\"2.0.7045.00\"=dword:00000001\n";
        const string _cf35 = "\"3.5.7283.00\"=dword:00000001\n";
        const string _cfKey = "[HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\.NETCompactFramework]\n";
        const string _manager = "--class CEAppMgr";
        const string _appIni = "VoiceTwister.ini: VoiceTwister";
        const string _cfIni = "CFv35.ini: CFv35";

        #endregion

        [Fact]
        public void DeviceWithCF20OnlyGetsBothIniFilesAndSetupWaits()
        {
            var (output, focused, waited) = Install("REGEDIT4\n\n" + _cfKey + _cf20, true, _manager);

            Assert.Contains(_appIni, output);
            Assert.Contains(_cfIni, output);
            Assert.True(focused, "the manager's window had no input focus");
            Assert.True(waited, "setup did not wait for the manager");
            Assert.True(output.IndexOf("M: OnCommitting") > output.IndexOf(_cfIni), output);
        }

        [Fact]
        public void DeviceWithCF35GetsOnlyTheApplicationIni()
        {
            string output = Install("REGEDIT4\n\n" + _cfKey + _cf20 + _cf35, true, _manager).Output;

            Assert.Contains(_appIni, output);
            Assert.DoesNotContain(_cfIni, output);
        }

        [Fact]
        public void NoDeviceGetsBothIniFiles()
        {
            string output = Install(null, true, _manager).Output;

            Assert.Contains(_appIni, output);
            Assert.Contains(_cfIni, output);
        }

        [Fact]
        public void MissingManagerIsReportedAndNothingStarts()
        {
            string output = Install("REGEDIT4\n\n" + _cfKey + _cf20, false, "--name \"Device Installer missing\"").Output;

            Assert.DoesNotContain(_appIni, output);
            Assert.Contains("M: OnCommitting", output);
        }

        [Fact]
        public void DeviceWithoutCFKeyReportsOpenFailureThenGetsBothIniFiles()
        {
            string output = Install("REGEDIT4\n\n[HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft]\n" + _cf20, true,
                "--name \"RAPI: open failed\"", _manager).Output;

            Assert.Contains(_appIni, output);
            Assert.Contains(_cfIni, output);
        }

        #region Helper

        /// <summary>
        /// Runs installutil with its own registry, where the stand-in manager is registered when
        /// <paramref name="registered"/> is set, and with <paramref name="device"/> as the connected
        /// device's registry (none when null). Each of <paramref name="windows"/>, xdotool search
        /// arguments, is waited for in turn and ended with the Return key. Returns what installutil
        /// printed, whether the last window had the input focus before it was ended, and whether
        /// installutil still waited for it a second later.
        /// </summary>
        private static (string Output, bool Focused, bool Waited) Install(string device, bool registered, params string[] windows)
        {
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
            string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string deviceFile = Path.Combine(temp, "device.reg");
            Directory.CreateDirectory(temp);
            if (device != null)
            {
                File.WriteAllText(deviceFile, device);
            }

            Func<string, string, Process> start = (file, arguments) =>
            {
                var info = new ProcessStartInfo(file, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = root
                };
                info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(temp, "registry");
                info.EnvironmentVariables["RAPI_DEVICE"] = deviceFile;
                info.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(root, "stubs");
                return Process.Start(info);
            };
            Func<string, string> xdotool = arguments =>
            {
                Process process = start("timeout", "30 xdotool " + arguments);
                string text = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return text;
            };

            if (registered)
            {
                Process make = start("make", "-C stubs register");
                make.WaitForExit();
                Assert.Equal(0, make.ExitCode);
            }
            Process installUtil = start("mono", "/usr/lib/mono/4.5/installutil.exe src/bin/Debug/net48/CustomInstallLib.dll");
            var output = installUtil.StandardOutput.ReadToEndAsync();
            var errors = installUtil.StandardError.ReadToEndAsync();
            bool focused = false, waited = false;
            foreach (string window in windows)
            {
                string id = xdotool("search --sync " + window).Split('\n')[0];
                focused = false;
                for (int i = 0; i < 50 && !focused; i++)
                {
                    focused = xdotool("getwindowfocus") == id;
                    Thread.Sleep(100);
                }
                Thread.Sleep(1000);
                waited = !installUtil.HasExited;
                xdotool("key --window " + id + " Return");
            }
            if (!installUtil.WaitForExit(60000))
            {
                installUtil.Kill();
            }
            // A manager that is still running holds installutil's output open.
            start("pkill", "-x CEAppMgr").WaitForExit();
            string all = output.Result + errors.Result;
            Directory.Delete(temp, true);

            Assert.DoesNotContain("Can not create installer", all);
            return (all, focused, waited);
        }

        #endregion
    }
}
