using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ZalriDor.CustomInstallLib
{
    #region RapiWrapper

    /// <summary>
    /// Wraps the RAPI connection to a handheld device. Call Init first, and call Uninit or Dispose
    /// when finished.
    /// </summary>
    internal class RapiWrapper
    {
        #region Enums

        /// <summary>
        /// These values are the predefined root-key handles that the CeReg* calls take as their
        /// first argument.
        /// </summary>
        public enum RegistryHive : uint
        {
            HKEY_CLASSES_ROOT = 0x80000000,
            HKEY_CURRENT_USER = 0x80000001,
            HKEY_LOCAL_MACHINE = 0x80000002
        }

        public enum RegistryValueType
        {
            REG_DWORD = 4,
            REG_SZ = 1,
            REG_MULTI_SZ = 7
        }

        private const short ERROR_NO_MORE_FILES = 18;

        private const uint WAIT_OBJECT_0 = 0;

        /// <summary>
        /// How long Init waits, in milliseconds, for the connection to a device to be made.
        /// </summary>
        private const uint _initTimeout = 5000;

        #endregion

        #region Struct definitions

        // From rapi2.h

        [StructLayout(LayoutKind.Explicit)]
        private struct RAPIINIT
        {
            /// <summary>
            /// Explicit offsets 0, 4 and 8 assume 4-byte pointers, so this layout matches only a
            /// 32-bit process.
            /// </summary>
            [FieldOffset(0)]
            public int cbsize;

            [FieldOffset(4)]
            public IntPtr heRapiInit;

            [FieldOffset(8)]
            public uint hrRapiInit;
        }

        #endregion

        #region DLL methods

        // From rapi.h
        [DllImport("rapi.dll")]
        private static extern void CeRapiInitEx(ref RAPIINIT pRapiInit);

        [DllImport("rapi.dll")]
        private static extern int CeRapiUninit();

        /// <summary>
        /// This function assumes that no useful error value will be returned in Windows CE
        /// </summary>
        /// <param name="hObject"></param>
        /// <returns></returns>
        [DllImport("rapi.dll")]
        private static extern int CeCloseHandle(IntPtr hObject);

        // Registry functions
        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        private static extern uint CeRegOpenKeyEx(uint HKEY, string lpSubKey,
                int ulOptions, int samDesired, out uint phkResult);

        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        private static extern int CeRegCloseKey(uint hkey);

        [DllImport("rapi.dll")]
        private static extern uint CeRegEnumValue(uint hKey, int dwIndex, [MarshalAs(UnmanagedType.LPWStr)] string lpszValueName,
            ref int lpcbValueName, int lpReserved, ref int lpType,
            byte[] lpData, ref int lpcbData);

        /// <summary>
        /// The three CeRegQueryValueEx overloads bind to the same export. They differ only in how
        /// the data buffer is marshalled: as an address, a string or a DWORD.
        /// </summary>
        [DllImport("rapi.dll", EntryPoint = "CeRegQueryValueEx", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint CeRegQueryValueEx(uint hKey, string lpValueName, int lpReserved,
            ref int lpType, int pValue, ref int lpchData);

        [DllImport("rapi.dll", EntryPoint = "CeRegQueryValueEx", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint CeRegQueryValueEx(uint hKey, string lpValueName, int lpReserved,
            ref int lpType,
            System.Text.StringBuilder pValue, ref int lpchData);

        [DllImport("rapi.dll", EntryPoint = "CeRegQueryValueEx", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint CeRegQueryValueEx(uint hKey, string lpValueName, int lpReserved,
            ref int lpType, ref uint pValue, ref int lpchData);

        // From winbase.h
        [DllImport("kernel32.dll")]
        private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        #endregion

        #region Members

        private bool _initialized;

        #endregion

        #region Loader/Unloader

        /// <summary>
        /// This function creates the synchronization channels and performs RAPI initialization. 
        /// </summary>
        /// <returns></returns>
        public bool Init()
        {
            RAPIINIT init = new RAPIINIT();
            // RAPI checks cbsize against its own struct size, so it must be set before the call.
            init.cbsize = Marshal.SizeOf(init);
            CeRapiInitEx(ref init);	// perform RAPI initialization.
            // hrRapiInit is set only when heRapiInit is signalled, so success needs that signal in
            // time and then hrRapiInit being zero. Any other result leaves the wrapper
            // uninitialised, so Uninit does nothing.
            _initialized = (WAIT_OBJECT_0 == WaitForSingleObject(init.heRapiInit, _initTimeout)) && (0 == init.hrRapiInit);
            return _initialized;
        }

        /// <summary>
        /// This function terminates and cleans up an existing RAPI connection. 
        /// </summary>
        /// <returns></returns>
        public void Uninit()
        {
            // CeRapiUninit runs only after a successful Init. Clearing the flag makes repeated
            // Uninit or Dispose calls no-ops.
            if (_initialized) // if RAPI started.
            {
                CeRapiUninit();// terminates and cleans up an existing RAPI connection
                _initialized = false;
            }
        }

        public void Dispose()
        {
            Uninit();
        }

        #endregion

        #region Custom methods

        /// <summary>
        /// Returns one entry per value name under the compact framework key. On a device without
        /// that key the list is empty and the error code is shown.
        /// </summary>
        public List<string> GetCFVersions()
        {
            //Find all .NETCompactFramework versions listed under the device registry key
            //We use RAPI_ functions to look on Windows CE
            List<string> ret = new List<string>();
            uint key;
            uint res = CeRegOpenKeyEx((uint)RegistryHive.HKEY_LOCAL_MACHINE,
                @"SOFTWARE\Microsoft\.NETCompactFramework", 0, 0, out key);
            if (0 == res)
            {
                //Each value name is an installed CF version
                int index = 0;
                int nameLength = 32;
                string name = new string('\0', nameLength);
                int type = 0;
                byte[] data = new byte[256];
                int dataLength = data.Length;
                // Enumeration stops on the first non-zero result, such as the end of the values,
                // and that result is not reported.
                while (0 == res)
                {
                    // Each call overwrites both lengths with the sizes actually used, so they are
                    // reset to full buffer size before every call.
                    nameLength = name.Length;
                    dataLength = data.Length;
                    res = CeRegEnumValue(key, index++, name, ref nameLength, 0, ref type, data, ref dataLength);
                    if (0 == res)
                    {
                        ret.Add(name.Substring(0, nameLength));
                    }
                }

                // The key is closed only on the path where it was opened.
                CeRegCloseKey(key);
            }
            else // Failed to open registry handle
            {
                System.Windows.Forms.MessageBox.Show(res.ToString(), "RAPI: open failed");
            }

            return ret;
        }

        #endregion
    }

    #endregion
}
