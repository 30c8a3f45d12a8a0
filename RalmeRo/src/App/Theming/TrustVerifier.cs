/*
 * Asks Windows WinVerifyTrust whether a file carries a valid Authenticode signature, using the
 * GenericVerifyV2 action GUID read from ResourceKeys. IsFileTrusted copies the path and a
 * WinTrustFileInfo into unmanaged memory and points a WinTrustData at that block. It treats a zero
 * return as trusted. Both unmanaged blocks are freed in the finally block, whether the call
 * returns or throws.
 */
using System.Runtime.InteropServices;
using ResourceKeys = Resources2.ResourceKeys;

namespace App.Theming
{
    // Проверка Authenticode-подписи файла через WinVerifyTrust.
    internal static partial class TrustVerifier
    {
        public static bool IsFileTrusted(string path)
        {
            var fileInfo = new WinTrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                pcwszFilePath = Marshal.StringToCoTaskMemUni(path)
            };
            var fileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            try
            {
                // fDeleteOld is false because the block was just allocated and holds no earlier
                // structure to free.
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                var data = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                    dwUIChoice = 2,
                    fdwRevocationChecks = 0,
                    dwUnionChoice = 1,
                    pFile = fileInfoPtr,
                    dwStateAction = 0,
                    dwProvFlags = 128
                };
                // The static readonly GUID is copied to a local because C# does not allow such a
                // field to be passed by ref to the import.
                var action = GenericVerifyV2;
                return WinVerifyTrust(-1, ref action, ref data) == 0;
            }
            finally
            {
                Marshal.FreeCoTaskMem(fileInfoPtr);
                Marshal.FreeCoTaskMem(fileInfo.pcwszFilePath);
            }
        }

        [LibraryImport("wintrust.dll")]
        private static partial int WinVerifyTrust(nint hwnd, ref Guid actionId, ref WinTrustData data);

        private static readonly Guid GenericVerifyV2 = new Guid(ResourceKeys.mW());

        /// <summary>
        /// Field order and types mirror the native structures, because the marshaller lays them out
        /// sequentially and cbStruct reports the marshalled size to the API.
        /// </summary>
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public nint pcwszFilePath;
            public nint hFile;
            public nint pgKnownSubject;
        }

        private struct WinTrustData
        {
            public uint cbStruct;
            public nint pPolicyCallbackData;
            public nint pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public nint pFile;
            public uint dwStateAction;
            public nint hWVTStateData;
            public nint pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public nint pSignatureSettings;
        }
    }
}
