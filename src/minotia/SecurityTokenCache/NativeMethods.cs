/*
 * Declares the Win32 credential-manager and credential-UI functions from advapi32.dll and
 * credui.dll, together with the structs they exchange. The structs are laid out sequentially with
 * Unicode strings to match the native definitions. Functions that hand back native memory return
 * it in a CredentialInfoSafeHandle, which frees it with CredFree. Because SetLastError is set, a
 * false result can be explained afterwards through Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MinoTia.Security.Authentication
{
    static class NativeMethods
    {
        /// <summary>
        /// These are Win32 error codes, which the prompt functions return directly as their result.
        /// </summary>
        public enum CredUIReturnCodes
        {
            NoError = 0,
            ErrorCancelled = 1223,
            ErrorInsufficientBuffer = 122,
            ErrorInvalidAccountName = 1315,
            ErrorInvalidFlags = 1004,
            ErrorInvalidParameter = 87,
            ErrorNoSuchLogonSession = 1312,
            ErrorNotFound = 1168
        }

        public enum CredMarshalType
        {
            CertCredential = 1,
            UsernameTargetCredential = 2
        }

        // CREDUI_INFO
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CredUIInfo
        {
            public int cbSize;
            public IntPtr hwndParent;
            public string messageText;
            public string captionText;
            public IntPtr banner;

            public CredUIInfo(string message, string caption)
            {
                // cbSize must hold the marshaled size of this struct. That size differs between
                // 32- and 64-bit processes because of the pointer fields.
                cbSize = Marshal.SizeOf(typeof(CredUIInfo));
                hwndParent = IntPtr.Zero;
                messageText = message;
                captionText = caption;
                banner = IntPtr.Zero;
            }
        }

        // CREDENTIALW
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct Credential
        {
            public int flags;
            public CredentialType type;
            public string targetName;
            public string comment;
            public long lastWritten; // FILETIME
            public int credentialBlobSize;
            public IntPtr credentialBlob;
            public int persist;
            public int attributeCount;
            public IntPtr attributes;
            public string targetAlias;
            public string userName;

            public Credential(string target, string userName, string password, CredentialType type)
            {
                flags = 0;
                this.type = type;
                targetName = target;
                comment = null;
                lastWritten = 0;
                // The blob is the password in UTF-16 without a terminator, so its size is two
                // bytes per char: "secret" gives 12.
                credentialBlobSize = password.Length * 2;
                // The blob is unmanaged memory from StringToHGlobalUni, so whoever builds this
                // struct owns it and releases it with Marshal.FreeHGlobal.
                credentialBlob = Marshal.StringToHGlobalUni(password);
                persist = 2; // CRED_PERSIST_LOCAL_MACHINE
                attributeCount = 0;
                attributes = IntPtr.Zero;
                targetAlias = null;
                this.userName = userName;
            }
        }

        // CERT_CREDENTIAL_INFO
        [StructLayout(LayoutKind.Sequential)]
        public struct CertCredentialInfo
        {
            public int cbSize;
            /// <summary>
            /// Twenty bytes is the length of a SHA-1 certificate hash, and ByValArray places the
            /// array inline in the struct.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] rgbHashOfCert;
        }

        /// <summary>
        /// uiInfo is an IntPtr, so a CredUIInfo must be marshaled into unmanaged memory before the
        /// call. userName and password are buffers that the function fills, with capacities given
        /// by maxUserName and maxPassword.
        /// </summary>
        [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern CredUIReturnCodes CredUIPromptForCredentials(IntPtr uiInfo, string target, IntPtr reserved, int authError, StringBuilder userName, int maxUserName, StringBuilder password, int maxPassword, ref bool save, CredUIFlags flags);

        [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern CredUIReturnCodes CredUICmdLinePromptForCredentials(string target, IntPtr reserved, int authError, StringBuilder userName, int maxUserName, StringBuilder password, int maxPassword, ref bool save, CredUIFlags flags);

        /// <summary>
        /// On success the credential arrives in a handle that the marshaler creates, and disposing
        /// that handle frees the native CREDENTIALW.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredRead(string target, CredentialType type, DefaultCredentialFlags flags, out CredentialInfoSafeHandle credential);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredWrite(IntPtr credential, int flags);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredDelete(string target, CredentialType type, int flags);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredUnmarshalCredential(string marshaled, ref CredMarshalType type, out CredentialInfoSafeHandle credential);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern void CredFree(IntPtr buffer);
    }
}
