/*
 * Gives managed access to the Windows Credential Management functions declared in NativeMethods.
 * It can prompt for a user name and password in a dialog or on the console, read, write and delete
 * stored credentials by target name, and turn a marshaled certificate credential string into the
 * matching X.509 certificate. Native return codes are turned into exceptions carrying fixed
 * messages. Failed native calls in Read, Write and Delete print the last Win32 error to the
 * console. Every public method has the same entry and exit tracing wrapped around it.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Runtime.InteropServices;
using MinoTia.Tracing;
using System.Reflection;

namespace MinoTia.Security.Authentication
{
    /// <summary>
    /// Passed as-is to CredRead by Read.
    /// </summary>
    [Flags]
    enum DefaultCredentialFlags : uint
    {
        NoDefault = 0x00000000,
        NoImplicitDefault = 0x00000001
    }

    /// <summary>
    /// Passed unchanged to both prompt functions, so combinations of these bits reach the native
    /// call directly.
    /// </summary>
    [Flags]
    enum CredUIFlags : uint
    {
        None = 0x00000000,
        IncorrectPassword = 0x00000001,
        DoNotPersist = 0x00000002,
        RequestAdministrator = 0x00000004,
        ExcludeCertificates = 0x00000008,
        RequireCertificate = 0x00000010,
        ShowSaveCheckBox = 0x00000040,
        AlwaysShowUI = 0x00000080,
        RequireSmartcard = 0x00000100,
        PasswordOnlyOk = 0x00000200,
        ValidateUsername = 0x00000400,
        CompleteUsername = 0x00000800,
        Persist = 0x00001000,
        ServerCredential = 0x00004000,
        ExpectConfirmation = 0x00020000,
        GenericCredentials = 0x00040000,
        UsernameTargetCredentials = 0x00080000,
        KeepUsername = 0x00100000
    }

    /// <summary>
    /// Selects the kind of stored credential for Read, Write and Delete.
    /// </summary>
    enum CredentialType
    {
        Generic = 0x00000001,
        DomainPassword = 0x00000002,
        DomainCertificate = 0x00000003,
        DomainVisiblePassword = 0x00000004,
    }

    enum CredManUIType
    {
        None = 0,
        CommandLine = 1,
        WindowsDialog = 2
    }

    static class CredUI
    {
        /// <summary>
        /// Shows the system credential dialog for the target and returns the entered name and
        /// password. The type argument does not take part in the call.
        /// </summary>
        public static NetworkCredential PromptDialog(string target, CredentialType type, CredUIFlags flags)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            }
            try
            {
                // Each buffer's capacity is passed as its maximum length, so the dialog accepts at
                // most 512 characters for each field.
                StringBuilder userName = new StringBuilder(512);
                StringBuilder password = new StringBuilder(512);
                // Passed by reference, so the native call can report the state of the save check
                // box back into this local.
                bool saveChk = true;

                NativeMethods.CredUIInfo info = new NativeMethods.CredUIInfo("Please enter password", "Hello there!");
                // Passing IntPtr.Zero for the parent window and the UI info shows the dialog with
                // no owner window and the system's default text.
                switch (NativeMethods.CredUIPromptForCredentials(
                    IntPtr.Zero,
                    target,
                    IntPtr.Zero,
                    0,
                    userName,
                    userName.Capacity,
                    password,
                    password.Capacity,
                    ref saveChk, flags))
                {
                    // Each known error code becomes a plain Exception with a fixed message.
                    // Callers can tell the cases apart only by the message text, which is what
                    // GetTokenCore does with "Cancelled".
                    case NativeMethods.CredUIReturnCodes.ErrorCancelled:
                        throw new Exception("Cancelled");
                    case NativeMethods.CredUIReturnCodes.ErrorInsufficientBuffer:
                        throw new Exception("Insufficient Buffer");
                    case NativeMethods.CredUIReturnCodes.ErrorInvalidAccountName:
                        throw new Exception("Invalid Account Name");
                    case NativeMethods.CredUIReturnCodes.ErrorInvalidFlags:
                        throw new Exception("Invalid Flags");
                    case NativeMethods.CredUIReturnCodes.ErrorInvalidParameter:
                        throw new Exception("Invalid Parameter");
                    case NativeMethods.CredUIReturnCodes.ErrorNoSuchLogonSession:
                        throw new Exception("No Such Logon Session");
                    case NativeMethods.CredUIReturnCodes.ErrorNotFound:
                        throw new Exception("Not Found");
                    // Only success yields a credential. Any code not listed here falls to the
                    // default case and throws "Unknown exception".
                    case NativeMethods.CredUIReturnCodes.NoError:
                        return new NetworkCredential(userName.ToString(), password.ToString());
                    default:
                        throw new Exception("Unknown exception");
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        /// <summary>
        /// Works like PromptDialog but prompts on the console, and it maps the same return codes to
        /// the same exception messages.
        /// </summary>
        public static NetworkCredential PromptConsole(string target, CredentialType type, CredUIFlags flags)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            }
            try
            {
                // The console prompt allows user names of up to 256 characters and passwords of up
                // to 8192 characters.
                StringBuilder username = new StringBuilder(256);
                StringBuilder password = new StringBuilder(8192);
                bool saveChk = true;

                NativeMethods.CredUIInfo info = new NativeMethods.CredUIInfo("Please enter password", "Hello there!");
                switch (NativeMethods.CredUICmdLinePromptForCredentials(
                    target,
                    IntPtr.Zero,
                    0,
                    username,
                    username.Capacity,
                    password,
                    password.Capacity,
                    ref saveChk, flags))
                {
                    case NativeMethods.CredUIReturnCodes.ErrorCancelled:
                        throw new Exception("Cancelled");
                    case NativeMethods.CredUIReturnCodes.ErrorInsufficientBuffer:
                        throw new Exception("Insufficient Buffer");
                    case NativeMethods.CredUIReturnCodes.ErrorInvalidAccountName:
                        throw new Exception("Invalid Account Name");
                    case NativeMethods.CredUIReturnCodes.ErrorInvalidFlags:
                        throw new Exception("Invalid Flags");
                    case NativeMethods.CredUIReturnCodes.ErrorInvalidParameter:
                        throw new Exception("Invalid Parameter");
                    case NativeMethods.CredUIReturnCodes.ErrorNoSuchLogonSession:
                        throw new Exception("No Such Logon Session");
                    case NativeMethods.CredUIReturnCodes.ErrorNotFound:
                        throw new Exception("Not Found");
                    case NativeMethods.CredUIReturnCodes.NoError:
                        return new NetworkCredential(username.ToString(), password.ToString());
                    default:
                        throw new Exception("Unknown exception");
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        /// <summary>
        /// Looks up a stored credential by target and type and returns its user name and password.
        /// It returns null when the lookup fails.
        /// </summary>
        public static NetworkCredential Read(string target, CredentialType type, DefaultCredentialFlags flags)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            }
            try
            {
                NativeMethods.Credential credential;
                string username;
                string decrPassword;

                CredentialInfoSafeHandle credPtr;
                if (NativeMethods.CredRead(target, type, flags, out credPtr))
                {
                    // The handle is disposed once the fields are copied out, so the native buffer
                    // is not used after this block.
                    using (credPtr)
                    {
                        credential = credPtr.MarshalToCredential();
                        // A stored credential with no user name comes back with an empty string
                        // rather than null.
                        username = credential.userName ?? String.Empty;
                        // The blob size is in bytes and the password is read as UTF-16 text, so
                        // halving it gives the character count. For example, a 16-byte blob yields
                        // an 8-character password, and a size of 0 gives an empty string without
                        // reading the pointer.
                        decrPassword =
                            (credential.credentialBlobSize > 0) ?
                             Marshal.PtrToStringUni(credential.credentialBlob, credential.credentialBlobSize / 2) :
                             String.Empty;
                        return new NetworkCredential(username, decrPassword);
                    }
                }
                // A failed read is reported only on the console, and the method returns null
                // instead of throwing.
                Console.WriteLine(Marshal.GetLastWin32Error());
                return null;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        /// <summary>
        /// Stores the credential under the target name. It throws a bare Exception if the native
        /// write fails.
        /// </summary>
        public static void Write(string target, NetworkCredential cred, CredentialType type)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            }
            try
            {
                NativeMethods.Credential nativeCredential = new NativeMethods.Credential(target, cred.UserName, cred.Password, type);

                // The native call takes a pointer, so the struct is copied into unmanaged memory
                // of exactly its marshaled size.
                int size = Marshal.SizeOf(nativeCredential);
                IntPtr credentialPtr = Marshal.AllocHGlobal(size);
                try
                {
                    // The last argument is false because the memory was just allocated and holds
                    // no earlier structure to release.
                    Marshal.StructureToPtr(nativeCredential, credentialPtr, false);
                    if (!NativeMethods.CredWrite(credentialPtr, 0))
                    {
                        Console.WriteLine(Marshal.GetLastWin32Error());
                        throw new Exception();
                    }
                }
                finally
                {
                    // The unmanaged block is freed whether the write succeeds or throws.
                    Marshal.FreeHGlobal(credentialPtr);
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }
        
        /// <summary>
        /// A failed delete, including one for a target that does not exist, is only printed to the
        /// console and never thrown, so callers cannot tell it from success.
        /// </summary>
        public static void Delete(string target, CredentialType type)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            }
            try
            {
                if (!NativeMethods.CredDelete(target, type, 0))
                {
                    Console.WriteLine(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        /// <summary>
        /// Decodes a marshaled credential string and returns the certificate hash it holds. It
        /// throws FormatException when the string cannot be decoded or does not describe a
        /// certificate credential.
        /// </summary>
        static byte[] GetCertificateHash(string name)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            }
            try
            {
                if (name == null)
                    throw new ArgumentNullException("name");

                byte[] thumbprint = null;
                CredentialInfoSafeHandle credentialPtr;
                // The variable is passed by reference, and the check below relies on the value the
                // call leaves in it, which reports the kind of credential it decoded.
                NativeMethods.CredMarshalType type = NativeMethods.CredMarshalType.UsernameTargetCredential;
                if (NativeMethods.CredUnmarshalCredential(name, ref type, out credentialPtr))
                {
                    using (credentialPtr)
                    {
                        // Only certificate credentials carry a hash, so any other decoded kind is
                        // rejected before the structure is read.
                        if (type != NativeMethods.CredMarshalType.CertCredential)
                        {
                            throw new FormatException("Invalid certificate format stored in database.");
                        }
                        thumbprint = credentialPtr.MarshalToCertCredentialInfo().rgbHashOfCert;
                    }
                }
                else
                {
                    throw new FormatException("Unable to unmarshal credential information.");
                }
                return thumbprint;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }
        
        /// <summary>
        /// Finds the certificate whose thumbprint matches the hash in the marshaled name and
        /// requires exactly one match.
        /// </summary>
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 GetX509Certificate(string name)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            }
            try
            {
                byte[] thumbprint = GetCertificateHash(name);
                // The thumbprint is formatted as uppercase hex with the dashes removed. For
                // example, the bytes AB 01 become "AB-01" and then "AB01", the form expected by
                // FindByThumbprint.
                string thumbprintString = BitConverter.ToString(thumbprint).Replace("-", "");
                // The parameterless store is the current user's personal store, opened read-only.
                System.Security.Cryptography.X509Certificates.X509Store store = new System.Security.Cryptography.X509Certificates.X509Store();
                store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
                // Passing false for validOnly lets expired or untrusted certificates match too.
                System.Security.Cryptography.X509Certificates.X509Certificate2Collection certs = store.Certificates.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint, thumbprintString, false);

                // Zero matches and more than one match both throw, and each message includes the
                // thumbprint searched for.
                if (certs.Count < 1)
                {
                    throw new InvalidOperationException("Could not retrieve X.509 certificate using thumbprint stored in database: " + thumbprintString);
                }
                else if (certs.Count > 1)
                {
                    throw new InvalidOperationException("Given thumbprint references more than one X.509 certificate: " + thumbprintString);
                }
                return certs[0];
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }
    }
}
