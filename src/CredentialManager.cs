using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace Torlalor.UpdateManager
{
    /// <summary>
    /// A wrapper for Windows Credential Manager API.
    /// </summary>
    public static class CredentialManager
    {
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true), DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredReadW")]
        private static extern bool CredRead(string targetName, [In] CredentialType type, [In] Int32 reservedFlag, out IntPtr credentialPtr);

        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true), DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredWriteW")]
        private static extern bool CredWrite([In] ref NativeCredential userCredential, [In] UInt32 flags);

        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true), DllImport("Advapi32.dll", SetLastError = true, EntryPoint = "CredFree")]
        private static extern bool CredFree([In] IntPtr cred);

        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true), DllImport("Advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "CredDeleteW")]
        private static extern bool CredDelete(string target, CredentialType type, int flags);

        /// <summary>
        /// Reads a credential from the Windows Credential Manager.
        /// </summary>
        /// <param name="applicationAddress">The URI address of the application this credential is for.</param>
        /// <returns>The credential, or null if no entry for the application exists.</returns>
        [PermissionSet(SecurityAction.LinkDemand, Unrestricted = true)]
        public static Credential ReadCredential(string applicationAddress)
        {
            IntPtr credentialPtr;
            // Any failure from CredRead, not only a missing entry, makes this method return null;
            // the Win32 error code is not read.
            bool succeeded = CredRead(applicationAddress, CredentialType.Generic, 0, out credentialPtr);

            if (succeeded)
            {
                // The handle owns the buffer CredRead allocated and frees it with CredFree on
                // dispose. ConvertCredential must run inside this block, because the struct's
                // string pointers point into that buffer.
                using (CriticalCredentialHandle credentialHandle = new CriticalCredentialHandle(credentialPtr))
                {
                    CredentialManager.NativeCredential credential = credentialHandle.GetNativeCredential();
                    return ConvertCredential(credential);
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes a credential from the Windows Credential Manager.
        /// </summary>
        /// <param name="applicationAddress">The URI address of the application this credential is for.</param>
        /// <returns>Returns true if the credential was deleted, false if it did not exist or if there was insufficient permission to delete the credential.</returns>
        [PermissionSet(SecurityAction.LinkDemand, Unrestricted = true)]
        public static bool DeleteCredential(string applicationAddress)
        {
            bool succeeded = false;

            // A null or empty target returns false without calling the native API.
            if (!string.IsNullOrEmpty(applicationAddress))
            {
                succeeded = CredDelete(applicationAddress, CredentialType.Generic, 0);
            }
            else
            {
                succeeded = false;
            }

            return succeeded;
        }

        private static Credential ConvertCredential(NativeCredential credential)
        {
            string applicationAddress = Marshal.PtrToStringUni(credential.TargetName);
            string userName = Marshal.PtrToStringUni(credential.UserName);
            string password = null;

            // A zero blob pointer leaves Password null rather than empty.
            if (credential.CredentialBlob != IntPtr.Zero)
            {

                // CredentialBlobSize is in bytes and UTF-16 uses two per char, so a 12-byte blob
                // gives 6 chars. The length is passed because the blob's size does not count a
                // terminating null.
                password = Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
            }
            return new Credential(credential.Type, applicationAddress, userName, password);
        }
        /// <summary>
        /// Writes a Windows credential for an application.
        /// </summary>
        /// <param name="applicationAddress">The URI address of the application the credential is for.</param>
        /// <param name="userName">The user name to use when establishing a connection to the application.</param>
        /// <param name="password">The password to use when establishing a connection to the application.</param>
        /// <returns>Returns true if the credential was successfully written.</returns>
        [PermissionSet(SecurityAction.LinkDemand, Unrestricted = true)]
        public static bool WriteCredential(string applicationAddress, string userName, string password)
        {
            System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            CredentialManager.NativeCredential credential = new CredentialManager.NativeCredential();
            credential.AttributeCount = 0;
            credential.Attributes = IntPtr.Zero;
            credential.Comment = IntPtr.Zero;
            credential.TargetAlias = IntPtr.Zero;
            credential.Type = CredentialType.Generic;
            credential.Persist = 2;
            // The size comes from GetBytes, which leaves out the terminating null that
            // StringToCoTaskMemUni appends, so "secret" gives 12. A null password throws
            // ArgumentNullException here, before any memory is allocated.
            credential.CredentialBlobSize = (UInt32)Encoding.Unicode.GetBytes(password).Length;
            credential.TargetName = Marshal.StringToCoTaskMemUni(applicationAddress);
            credential.CredentialBlob = Marshal.StringToCoTaskMemUni(password);
            // A null user name falls back to the current Windows account name.
            credential.UserName = Marshal.StringToCoTaskMemUni(userName ?? System.Environment.UserName);

            bool written = CredWrite(ref credential, 0);
            if (!written)
            {
                // This is only meaningful because the import sets SetLastError = true. It must be
                // read straight after CredWrite, before another native call overwrites it.
                int lastError = Marshal.GetLastWin32Error();
                // A failed write always throws, so this method never returns false.
                throw new System.Exception(String.Format(culture, Localization.Strings.CredentialCouldNotBeWritten, lastError));
            }
            return written;
        }

        /// <summary>
        /// The field order and sizes must match the native CREDENTIALW layout, since sequential
        /// marshalling maps fields by position. Strings are kept as IntPtr so that memory can be
        /// read and written by hand.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeCredential
        {
            public UInt32 Flags;
            public CredentialType Type;
            public IntPtr TargetName;
            public IntPtr Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public UInt32 CredentialBlobSize;
            public IntPtr CredentialBlob;
            public UInt32 Persist;
            public UInt32 AttributeCount;
            public IntPtr Attributes;
            public IntPtr TargetAlias;
            public IntPtr UserName;
        }

        /// <summary>
        /// Zero and -1 count as invalid handles. ReleaseHandle frees a valid buffer once and then
        /// marks the handle invalid.
        /// </summary>
        private sealed class CriticalCredentialHandle : CriticalHandleZeroOrMinusOneIsInvalid
        {
            [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
            public CriticalCredentialHandle(IntPtr preexistingHandle)
            {
                SetHandle(preexistingHandle);
            }

            [PermissionSet(SecurityAction.LinkDemand, Unrestricted = true)]
            public NativeCredential GetNativeCredential()
            {
                if (!IsInvalid)
                {
                    // This copies the struct by value, but its pointers still refer to the native
                    // buffer and are only valid until the handle is released.
                    return (NativeCredential)Marshal.PtrToStructure(handle, typeof(NativeCredential));
                }
                throw new InvalidOperationException("Invalid CriticalHandle!");
            }

            [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
            protected override bool ReleaseHandle()
            {
                if (!IsInvalid)
                {
                    CredFree(handle);
                    SetHandleAsInvalid();
                    return true;
                }
                return false;
            }
        }
    }

    /// <summary>
    /// Encapsulates a credential in the Windows Credential store along with its association to an application.
    /// </summary>
    [PermissionSet(SecurityAction.LinkDemand, Unrestricted = true)]
    public class Credential
    {
        #region Private Member State

        private readonly string applicationAddress;
        private readonly string userName;
        private readonly string password;
        private readonly CredentialType credentialType;

        #endregion

        #region Properties

        /// <summary>
        /// The credential type defined in the Windows Credential Manager.
        /// </summary>
        public CredentialType CredentialType
        {
            get { return this.credentialType; }
        }

        /// <summary>
        /// The URI address of the application with which this credential is associated.
        /// </summary>
        public string ApplicationAddress
        {
            get { return this.applicationAddress; }
        }

        /// <summary>
        /// The user name with which the password in this credential is associated.
        /// </summary>
        public string UserName
        {
            get { return this.userName; }
        }

        /// <summary>
        /// The password to use when communicating with the application specified in ApplicationAddress.
        /// </summary>
        public string Password
        {
            get { return this.password; }
        }

        #endregion

        /// <summary>
        /// Creates a new instance of a Credential object.
        /// </summary>
        /// <param name="credentialType">The type of credential being stored.</param>
        /// <param name="applicationAddress">The URI address of the application this credential is for.</param>
        /// <param name="userName">The user name to use when establishing a connection to the specified application.</param>
        /// <param name="password">The password to use when establishing a connection to the specified application.</param>
        [PermissionSet(SecurityAction.LinkDemand, Unrestricted = true)]
        public Credential(CredentialType credentialType, string applicationAddress, string userName, string password)
        {
            this.applicationAddress = applicationAddress;
            this.userName = userName;
            this.password = password;
            this.credentialType = credentialType;
        }
    }
}
