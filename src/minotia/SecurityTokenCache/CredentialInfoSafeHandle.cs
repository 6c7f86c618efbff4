/*
 * Wraps a credential buffer that advapi32 allocates when P/Invoke fills it as the out parameter of
 * CredRead or CredUnmarshalCredential, and frees it with CredFree when the handle is disposed or
 * finalized. The two Marshal methods copy that buffer into a managed struct. Which of them fits
 * depends on the native call that filled the handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Win32.SafeHandles;
using MinoTia.Tracing;

namespace MinoTia.Security.Authentication
{
    sealed class CredentialInfoSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Passing true makes the handle own the buffer, so the runtime calls ReleaseHandle for it.
        /// The base class skips that call when the pointer is 0 or -1.
        /// </summary>
        public CredentialInfoSafeHandle()
            : base(true) { }

        public NativeMethods.Credential MarshalToCredential()
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            }
            try
            {
                // Strings are copied into managed strings, but pointer fields such as
                // credentialBlob still point into the native buffer and can only be read while
                // this handle is alive.
                return (NativeMethods.Credential)Marshal.PtrToStructure(handle, typeof(NativeMethods.Credential));
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        public NativeMethods.CertCredentialInfo MarshalToCertCredentialInfo()
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            }
            try
            {
                return (NativeMethods.CertCredentialInfo)Marshal.PtrToStructure(handle, typeof(NativeMethods.CertCredentialInfo));
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        protected override bool ReleaseHandle()
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            }
            try
            {
                NativeMethods.CredFree(handle);
                return true;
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
