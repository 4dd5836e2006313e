/*
 * Wraps the Windows credential prompt and credential store. GetCredentials prompts under a Uri's
 * string form, records the save box and turns the typed name into a NetworkCredential. Because the
 * prompt expects confirmation, NotifyCredentialsAuthenticated follows a successful use and
 * confirms only if save was ticked. The structs and enums mirror native layouts and constants, so
 * field order and values must stay fixed.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Net;

namespace Microsoft.TeamFoundation.Client
{
    /// <summary>
    /// Its two flags carry state from one GetCredentials call to the next and into
    /// NotifyCredentialsAuthenticated, so calls on one instance depend on their order.
    /// </summary>
    internal class Win32CredentialsProvider
    {
        /// <summary>
        /// If the first call to GetCredentials is made with the 'Default' network credentials, then
        /// we can lookup the cached value first without UI first. However, if the call fails, we
        /// cannot perform the UI lookup twice.
        /// </summary>
        private bool m_lookInCache = false;

        /// <summary>
        /// If true the user wanted the app to save the credentials
        /// </summary>
        private bool m_saveCredentials = false;

        internal Win32CredentialsProvider()
        {
            m_lookInCache = true;
        }

        /// <summary>
        /// Returns null for any result other than NO_ERROR, such as ERROR_CANCELLED (1223). The
        /// failedCredentials argument isn't read.
        /// </summary>
        public ICredentials GetCredentials( Uri uri, ICredentials failedCredentials)
        {
            CREDUI_INFO parms = new CREDUI_INFO();

            StringBuilder userName = new StringBuilder("", CredUIHelper.MAX_USERNAME_LENGTH);
            StringBuilder passwd = new StringBuilder("", CredUIHelper.MAX_PASSWORD_LENGTH);
            int save = 0;

            parms.cbSize = Marshal.SizeOf(typeof(CREDUI_INFO));
            parms.hwndParent = IntPtr.Zero;
            parms.pszCaptionText = "Caption";
            parms.pszMessageText = "Message";
            parms.hbmBanner = IntPtr.Zero;

            CREDUI_FLAGS insecureFlags = CREDUI_FLAGS.ALWAYS_SHOW_UI;

            // Only the first call drops ALWAYS_SHOW_UI, letting a saved entry come back without a
            // dialog. Clearing the field makes every later call, such as a retry, force the
            // dialog.
            if ( m_lookInCache )
            {
                insecureFlags = 0;
                m_lookInCache = false;
            }

            CredUIReturnCodes result = CredUIHelper.CredUIPromptForCredentials(ref parms, uri.ToString(), IntPtr.Zero, // Reserved1
                        0, // Reason - valid only for f CredUICmdLinePromptForCredentials functions
                        userName, CredUIHelper.MAX_USERNAME_LENGTH, // Max Username size
                        passwd, CredUIHelper.MAX_PASSWORD_LENGTH, // Max Password size
                        ref save, // save
#pragma warning disable 618
                        CREDUI_FLAGS.EXCLUDE_CERTIFICATES |
                        CREDUI_FLAGS.SHOW_SAVE_CHECK_BOX |
#pragma warning restore 618
                        CREDUI_FLAGS.EXPECT_CONFIRMATION |
#pragma warning disable 618
                        CREDUI_FLAGS.GENERIC_CREDENTIALS |
                        insecureFlags ); // flags
#pragma warning restore 618

            // Set before the result is checked, so even a cancelled prompt overwrites the earlier
            // choice; only 1 counts as ticked.
            m_saveCredentials = (save == 1);

            if (result != CredUIReturnCodes.NO_ERROR)
            {
                return null;
            }
            return ConvertToCredential(userName.ToString(), passwd.ToString());
        }

        /// <summary>
        /// Confirms the target only when the last prompt's save box was ticked; an unticked prompt
        /// leaves nothing confirmed.
        /// </summary>
        public void NotifyCredentialsAuthenticated(System.Uri uri)
        {
            if (m_saveCredentials)
            {
                CredUIHelper.CredUIConfirmCredentials(uri.ToString(), true);
            }
        }

        internal static NetworkCredential ConvertToCredential(string username, string password)
        {
            StringBuilder user = new StringBuilder("", CredUIHelper.MAX_USERNAME_LENGTH);
            StringBuilder domain = new StringBuilder("", CredUIHelper.MAX_DOMAIN_LENGTH);

            CredUIReturnCodes result = CredUIHelper.CredUIParseUserName(username, user, CredUIHelper.MAX_USERNAME_LENGTH, domain,
                                            CredUIHelper.MAX_DOMAIN_LENGTH);

            NetworkCredential cred;

            if (result == CredUIReturnCodes.NO_ERROR)
            {
                cred = new NetworkCredential(user.ToString(), password, domain.ToString());
            }
            else
            {
                cred = new NetworkCredential(username, password);
            }
            return cred;
        }
    }

    /// <summary>
    /// Only CredDelete is declared with SetLastError, so Marshal.GetLastWin32Error is meaningful
    /// after it and not after the other calls.
    /// </summary>
    internal class CredUIHelper
    {
        /// <summary>
        /// Each buffer's capacity and the max size passed with it must agree, since the native side
        /// writes up to the size it is given.
        /// </summary>
        public const int MAX_USERNAME_LENGTH = 256;
        public const int MAX_PASSWORD_LENGTH = 256;
        public const int MAX_DOMAIN_LENGTH = 256;
        private const int UNICODE_BYTE = 2;

        [DllImport("credui.dll", EntryPoint = "CredUIPromptForCredentialsW", CharSet = CharSet.Unicode)]
        public static extern CredUIReturnCodes CredUIPromptForCredentials(ref CREDUI_INFO uiInfo, string targetName, IntPtr reserved1, int iError, StringBuilder userName, int maxUserName,
            StringBuilder password, int maxPassword, ref int iSave, CREDUI_FLAGS flags);

        [DllImport("credui.dll", EntryPoint = "CredUICmdLinePromptForCredentialsW", CharSet = CharSet.Unicode)]
        public static extern CredUIReturnCodes CredUICmdLinePromptForCredentials(string targetName, IntPtr reserved1, int iError, StringBuilder userName, int maxUserName,
            StringBuilder password, int maxPassword, ref int iSave, CREDUI_FLAGS flags);

        [DllImport("credui.dll", EntryPoint = "CredUIConfirmCredentialsW", CharSet = CharSet.Unicode)]
        public static extern CredUIReturnCodes CredUIConfirmCredentials(string targetName, [MarshalAs(UnmanagedType.Bool)] bool confirm);

        [DllImport("credui.dll", EntryPoint = "CredUIParseUserNameW", CharSet = CharSet.Unicode)]
        public static extern CredUIReturnCodes CredUIParseUserName(string userName, StringBuilder user, int maxUser, StringBuilder domain, int maxDomain);


        /// <summary>
        /// Delete a cred from the store
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredDelete(string TargetName, [MarshalAs(UnmanagedType.U4)] CRED_TYPE Type, [MarshalAs(UnmanagedType.U4)] uint Flags);

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode)]
        public static extern bool CredRead(string targetName, [MarshalAs(UnmanagedType.U4)] CRED_TYPE type,
                            [MarshalAs(UnmanagedType.U4)] uint reservedFlags, out IntPtr userCredPtr);

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode)]
        public static extern bool CredWrite(ref CREDENTIAL userCred, [MarshalAs(UnmanagedType.U4)] uint flags);

    }


    /// <summary>
    /// As a C# struct this lays out sequentially, so the five fields must keep the native order;
    /// cbSize must be set from its marshaled size before a prompt.
    /// </summary>
    internal struct CREDUI_INFO
    {
        public int cbSize;
        public IntPtr hwndParent;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pszMessageText;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pszCaptionText;
        public IntPtr hbmBanner;
    }

    /// <summary>
    /// Win32 error codes; the callers treat every value but NO_ERROR as failure.
    /// </summary>
    internal enum CredUIReturnCodes
    {
        NO_ERROR = 0,
        ERROR_CANCELLED = 1223,
        ERROR_NO_SUCH_LOGON_SESSION = 1312,
        ERROR_NOT_FOUND = 1168,
        ERROR_INVALID_ACCOUNT_NAME = 1315,
        ERROR_INSUFFICIENT_BUFFER = 122,
        ERROR_INVALID_PARAMETER = 87,
        ERROR_INVALID_FLAGS = 1004,
    }

    /// <summary>
    /// Callers OR these together: EXCLUDE_CERTIFICATES | SHOW_SAVE_CHECK_BOX | EXPECT_CONFIRMATION
    /// | GENERIC_CREDENTIALS is 0x8 + 0x40 + 0x20000 + 0x40000 = 0x60048, and adding ALWAYS_SHOW_UI
    /// gives 0x600C8.
    /// </summary>
    [Flags]
    internal enum CREDUI_FLAGS
    {
        INCORRECT_PASSWORD = 0x1,
        DO_NOT_PERSIST = 0x2,
        REQUEST_ADMINISTRATOR = 0x4,
        EXCLUDE_CERTIFICATES = 0x8,
        REQUIRE_CERTIFICATE = 0x10,
        SHOW_SAVE_CHECK_BOX = 0x40,
        ALWAYS_SHOW_UI = 0x80,
        REQUIRE_SMARTCARD = 0x100,
        PASSWORD_ONLY_OK = 0x200,
        VALIDATE_USERNAME = 0x400,
        COMPLETE_USERNAME = 0x800,
        PERSIST = 0x1000,
        SERVER_CREDENTIAL = 0x4000,
        EXPECT_CONFIRMATION = 0x20000,
        GENERIC_CREDENTIALS = 0x40000,
        USERNAME_TARGET_CREDENTIALS = 0x80000,
        KEEP_USERNAME = 0x100000,
    }

    /// <summary>
    /// Order matters both when CredWrite reads this and when PtrToStructure copies a native record
    /// back. Attributes points to AttributeCount CREDENTIAL_ATTRIBUTE entries, which StoreInKeyRing
    /// sets to zero and null.
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct CREDENTIAL
    {
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 Flags;
        [MarshalAs(UnmanagedType.U4)]
        public CRED_TYPE Type;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string TargetName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Comment;
#pragma warning disable 649
        [MarshalAs(UnmanagedType.Struct)]
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 CredentialBlobSize;
        public IntPtr CredentialBlob;
        [MarshalAs(UnmanagedType.U4)]
        public CredPersist Persist;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 AttributeCount;
#pragma warning restore 649
        public IntPtr Attributes;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string TargetAlias;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string UserName;
    };

    [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct CREDENTIAL_ATTRIBUTE
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Keyword;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 Flags;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 ValueSize;
#pragma warning disable 649
        public IntPtr Value;
#pragma warning restore 649
    };

    /// <summary>
    /// Main deletes under GENERIC while StoreInKeyRing writes CRED_TYPE_DOMAIN_PASSWORD (2), so
    /// Main's delete doesn't reach that entry.
    /// </summary>
    internal enum CRED_TYPE : int
    {
        GENERIC = 1,
        CRED_TYPE_DOMAIN_PASSWORD = 2,
        CRED_TYPE_DOMAIN_CERTIFICATE = 3,
        CRED_TYPE_DOMAIN_VISIBLE_PASSWORD = 4,
    }

    /// <summary>
    /// Only Session has an explicit value, so LocalMachine is 2 and Enterprise 3.
    /// </summary>
    internal enum CredPersist : int
    {
        Session = 1,
        LocalMachine,
        Enterprise,
    }
}
