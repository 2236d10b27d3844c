using System.Configuration.Install;
using System.ComponentModel;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections;
using System.Diagnostics;
using Microsoft.Win32;
using System;

namespace ZalriDor.CustomInstallLib
{
    [RunInstaller(true)]
    public class CustomInstaller : Installer
    {
        #region Constants

        const string _ceAppMgrRegistryPath = @"software\Microsoft\Windows\CurrentVersion\App Paths\CEAppMgr.exe";

        #endregion

        #region Inner types and interfaces

        /// <summary>
        /// These mirror the Win32 SW_* show commands. ShowMaximized and Maximize share the value 3.
        /// </summary>
        private enum WindowShowStyle : uint
        {
            /// <summary>Hides the window and activates another window.</summary>
            /// <remarks>See SW_HIDE</remarks>
            Hide = 0,
            /// <summary>Activates and displays a window. If the window is minimized or 
            /// maximized, the system restores it to its original size and position.
            /// An application should specify this flag when displaying the window 
            /// for the first time.</summary>
            /// <remarks>See SW_SHOWNORMAL</remarks>
            ShowNormal = 1,
            /// <summary>Activates the window and displays it as a minimized window.</summary>
            /// <remarks>See SW_SHOWMINIMIZED</remarks>
            ShowMinimized = 2,
            /// <summary>Activates the window and displays it as a maximized window.</summary>
            /// <remarks>See SW_SHOWMAXIMIZED</remarks>
            ShowMaximized = 3,
            /// <summary>Maximizes the specified window.</summary>
            /// <remarks>See SW_MAXIMIZE</remarks>
            Maximize = 3,
            /// <summary>Displays a window in its most recent size and position. This value 
            /// is similar to <see cref="ShowNormal"/>, except the 
            /// window is not activated.</summary>
            /// <remarks>See SW_SHOWNOACTIVATE</remarks>
            ShowNormalNoActivate = 4,
            /// <summary>Activates the window and displays it in its current size and position.</summary>
            /// <remarks>See SW_SHOW</remarks>
            Show = 5,
            /// <summary>Minimizes the specified window and activates the next top-level 
            /// window in the Z order.</summary>
            /// <remarks>See SW_MINIMIZE</remarks>
            Minimize = 6,
            /// <summary>Displays the window as a minimized window. This value is similar to
            /// <see cref="ShowMinimized"/>, except the
            /// window is not activated.</summary>
            /// <remarks>See SW_SHOWMINNOACTIVE</remarks>
            ShowMinNoActivate = 7,
            /// <summary>Displays the window in its current size and position. This value is 
            /// similar to <see cref="Show"/>, except the 
            /// window is not activated.</summary>
            /// <remarks>See SW_SHOWNA</remarks>
            ShowNoActivate = 8,
            /// <summary>Activates and displays the window. If the window is minimized or 
            /// maximized, the system restores it to its original size and position. 
            /// An application should specify this flag when restoring a minimized window.</summary>
            /// <remarks>See SW_RESTORE</remarks>
            Restore = 9,
            /// <summary>Sets the show state based on the SW_* value specified in the 
            /// STARTUPINFO structure passed to the CreateProcess function by the program 
            /// that started the application.</summary>
            /// <remarks>See SW_SHOWDEFAULT</remarks>
            ShowDefault = 10,
            /// <summary>Windows 2000/XP: Minimizes a window, even if the thread
            /// that owns the window is hung. This flag should only be used when
            /// minimizing windows from a different thread.</summary>
            /// <remarks>See SW_FORCEMINIMIZE</remarks>
            ForceMinimized = 11
        }

        #endregion

        #region DLL methods

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, uint nCmdShow);
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        static extern bool BringWindowToTop(IntPtr hWnd);
        #endregion

        private IContainer components;

        public CustomInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// After the desktop install, runs the device application manager with the app's ini file.
        /// The runtime's ini file is added when no runtime 3.5 or newer is found. If the manager is
        /// not registered, nothing is launched and only the base step runs.
        /// </summary>
        protected override void OnAfterInstall(IDictionary savedState)
        {
            string appManager = CEAppMgrExe;

            if (appManager != null)
            {
                // Each ini file is passed as its own quoted argument because install folders may
                // contain spaces. The manager's path is the file name itself and needs no quotes.
                string quotedIniFile = "\"" + GetIniFile("VoiceTwister.ini") + "\"";
                // IsCFInstalled also returns false when no device connection can be made, so in
                // that case the runtime ini is always added.
                if (!IsCFInstalled())
                {
                    quotedIniFile += " \"" + GetIniFile("CFv35.ini") + "\"";
                }
                Process pr = Process.Start(appManager, quotedIniFile);
                if (pr != null)
                {
                    // Waits for the manager to create its window before looking it up by class
                    // name, so that it can be brought in front of the setup dialog.
                    Thread.Sleep(2000);
                    IntPtr winHandle = FindWindow("CEAppMgr", null);
                    ShowWindow(winHandle, (uint) WindowShowStyle.Show);
                    SetForegroundWindow(winHandle);
                    BringWindowToTop(winHandle);
                    // Blocks the installer until the manager exits, so setup does not finish while
                    // the device install is still running.
                    pr.WaitForExit();
                    pr.Dispose();
                }
            }
            base.OnAfterInstall(savedState);
        }

        /// <summary>
        /// Returns the default value of the App Paths entry for CEAppMgr.exe. It is null when the
        /// entry is missing or reading it throws, and in both cases a message box is shown first.
        /// </summary>
        private string CEAppMgrExe
        {
            get
            {
                RegistryKey key = null;
                string appMgrPath = null;
                try
                {
                    key = Registry.LocalMachine.OpenSubKey(_ceAppMgrRegistryPath);
                    if (key != null)
                    {
                        appMgrPath = (string)key.GetValue("");
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("You might need to update to Microsoft Windows Mobile Device Center 6.1", "Device Installer missing");
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
                finally
                {
                    // The key is closed in finally so that it is released even when reading the
                    // value throws.
                    if (key != null)
                    {
                        key.Close();
                    }
                }

                return appMgrPath;
            }
        }

        private string GetIniFile(string iniFile)
        {
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            return Path.Combine(path, iniFile);
        }

        /// <summary>
        /// Each value name is split on '.', so "3.5.7283.0" gives major 3 and minor 5. That counts
        /// as installed and ends the search.
        /// </summary>
        private bool IsCFInstalled()
        {
            bool fRes = false;

            RapiWrapper rapi = new RapiWrapper();

            if (rapi.Init())
            {
                var cfVersList = rapi.GetCFVersions();
                if (cfVersList.Count > 0)
                {
                    int cfVersNumber;
                    foreach (var cv in cfVersList)
                    {
                        string[] vers = cv.Split(new char[] { '.' });

                        if (int.TryParse(vers[0], out cfVersNumber))
                        {
                            if (cfVersNumber >= 3)
                            {
                                if (int.TryParse(vers[1], out cfVersNumber))
                                {
                                    fRes = cfVersNumber >= 5;
                                    if (fRes)
                                        break;
                                }
                            }
                        }
                    }
                }

                // Uninit is called only when Init succeeded, which matches the guard inside
                // Uninit.
                rapi.Uninit();
            }

            return fRes;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
