/*
 * Removes the credential that Windows stores for one server. Main turns its single argument into a
 * Uri and deletes the generic credential whose target name is that Uri's string form, which is
 * also the target the prompt helpers use. The other methods work the same store by hand. One path
 * prompts through Win32CredentialsProvider, confirms, then deletes under the Uri. Another prompts
 * and writes a domain-password credential under a bare server name, which DumpFromKeyRing reads
 * back and prints.
 */
using Microsoft.TeamFoundation.Client;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace CleanCreds
{
    class Program
    {
        /// <summary>
        /// Exactly one argument is required; zero or several print usage and return, and all
        /// results are reported only as console text.
        /// </summary>
        static void Main(string[] args)
        {
            if (args == null || args.Length != 1)
            {
                Console.WriteLine("Usage: CleanCreds <server uri>");
                Console.WriteLine("Example: CleanCreds http://tfs-server.example:8080/");
                return;
            }

            Uri uri = new Uri(args[0]);
            // A false result covers any failure, including no generic credential under that
            // target; the Win32 error code isn't read here.
            bool success = CredUIHelper.CredDelete(uri.ToString(), CRED_TYPE.GENERIC, 0);
            if (!success)
            {
                Console.WriteLine("Failed to delete credentials for server: {0}", uri.ToString());
            }
            else
            {
                Console.WriteLine("Credentials for server '{0}' were deleted.", uri.ToString());
            }
        }

        static void KeyRingTests()
        {
            string server = "tfs-server.example";

            // Dump from keyring
            DumpFromKeyRing(server);
        }

        /// <summary>
        /// Reads the domain-password credential saved under the plain server name, as
        /// StoreInKeyRing writes it. The native record behind the returned pointer is copied into a
        /// managed CREDENTIAL before its fields are printed.
        /// </summary>
        private static void DumpFromKeyRing(string server)
        {
            IntPtr cred = IntPtr.Zero;
            Console.Write("Reading for {0} ... ", server);

#pragma warning disable 618
            bool b = CredUIHelper.CredRead(server, CRED_TYPE.CRED_TYPE_DOMAIN_PASSWORD,
                    0, out cred);
#pragma warning restore 618

            Console.WriteLine(b);
            if (b)
            {
                CREDENTIAL c = (CREDENTIAL)System.Runtime.InteropServices.Marshal.PtrToStructure(cred,
                                        typeof(CREDENTIAL));
                Console.WriteLine("user name = {0}", c.UserName);
                // The blob pointer can be zero, so it is checked before any read.
                if (c.CredentialBlob != IntPtr.Zero) 
                {
                    // The blob has no terminator, so exactly CredentialBlobSize / 2 characters
                    // are read.
                    string password = System.Runtime.InteropServices.Marshal.PtrToStringUni(
                                        c.CredentialBlob, (int)c.CredentialBlobSize / 2);
                    Console.WriteLine("password = {0}", password);
                }
            }
        }
        
        /// <summary>
        /// Prompts, confirms and deletes for one Uri, printing the code returned by the second
        /// confirmation, which passes false.
        /// </summary>
        static void MainEntryPointForRelease(Uri uri)
        {
            // Create
            CreateCreds(uri);

            // Confirm
            CredUIReturnCodes constatus = CredUIHelper.CredUIConfirmCredentials(uri.ToString(), false);
            Console.WriteLine("{0}", constatus.ToString());

            // Delete
            DeleteCreds(uri);
        }

        /// <summary>
        /// ALWAYS_SHOW_UI forces the dialog open, so a stored value isn't returned silently. Any
        /// result but NO_ERROR, such as a cancel, stores nothing. The save output isn't read.
        /// </summary>
        private static void CreateInKeyRing(string server)
        {
            CREDUI_INFO uiInfo = new CREDUI_INFO();
            StringBuilder userName = new StringBuilder("", CredUIHelper.MAX_USERNAME_LENGTH);
            StringBuilder passwd = new StringBuilder("", CredUIHelper.MAX_PASSWORD_LENGTH);
            int save = 0;

            uiInfo.cbSize = Marshal.SizeOf(uiInfo);
            uiInfo.hwndParent = IntPtr.Zero;
            uiInfo.pszCaptionText = "Caption";
            uiInfo.pszMessageText = "Enter Credentials for TFS : ";

#pragma warning disable 618            
            CREDUI_FLAGS insecureFlags = CREDUI_FLAGS.ALWAYS_SHOW_UI;
#pragma warning restore 618

            CredUIReturnCodes ret = CredUIHelper.CredUIPromptForCredentials(ref uiInfo, server, IntPtr.Zero, // Reserved1
                        0, // Reason - valid only for f CredUICmdLinePromptForCredentials functions
                        userName, CredUIHelper.MAX_USERNAME_LENGTH, // Max Username size
                        passwd, CredUIHelper.MAX_PASSWORD_LENGTH, // Max Password size
                        ref save, // save
#pragma warning disable 618
                        CREDUI_FLAGS.EXCLUDE_CERTIFICATES |
                        CREDUI_FLAGS.SHOW_SAVE_CHECK_BOX |
                        CREDUI_FLAGS.EXPECT_CONFIRMATION |
                        CREDUI_FLAGS.GENERIC_CREDENTIALS |
                        insecureFlags); // flags
#pragma warning restore 618

            if (ret != CredUIReturnCodes.NO_ERROR)
            {
                Console.WriteLine("CredUIPromptForCredentials failed");
                return;                
            }
            Console.WriteLine("Success : user : {0}", userName);

            // Store in Key Ring
            Console.Write("Storing for server : {0} ... ", server);
            bool success = StoreInKeyRing(userName.ToString(), passwd.ToString(), server);
            Console.WriteLine(success);
        }

        /// <summary>
        /// The blob size counts UTF-16 bytes without a terminator: password 'abc' gives 6 bytes,
        /// and DumpFromKeyRing reads back 6 / 2 = 3 characters.
        /// </summary>
        private static bool StoreInKeyRing(string userName, string password, string server)
        {
            CREDENTIAL cred = new CREDENTIAL();

            cred.Flags = 0;
            cred.Type = CRED_TYPE.CRED_TYPE_DOMAIN_PASSWORD;            
            cred.TargetName = server; // This field is used to store the server.
            cred.Comment = "Pushed by TFS OM";
            cred.LastWritten.dwHighDateTime = 0;
            cred.LastWritten.dwLowDateTime = 0;
            byte[] passwordBytes = System.Text.Encoding.Unicode.GetBytes(password);
            cred.CredentialBlobSize = (UInt32)(passwordBytes.Length);
            cred.CredentialBlob = Marshal.StringToCoTaskMemUni(password);
            cred.Persist = CredPersist.LocalMachine;
            cred.AttributeCount = 0;
            cred.Attributes = IntPtr.Zero;
            cred.TargetAlias = server;
            cred.UserName = userName; // For Windows credentials = domain\user
            return CredUIHelper.CredWrite(ref cred, 0); // 0: the blob passed is the one to store
        }

        private static void DeleteCreds(Uri uri)
        {
            bool b = false;

            #pragma warning disable 618            
            b = CredUIHelper.CredDelete(uri.ToString(), CRED_TYPE.GENERIC, 0);
            #pragma warning restore 618                       

            // This works only because CredDelete is declared with SetLastError and nothing runs in
            // between; another call here could replace the code.
            int lastError = Marshal.GetLastWin32Error();
            Console.WriteLine("Sucess = {0}, last Error = {1}", b, lastError);
        }

        /// <summary>
        /// The provider is new, so its first prompt may be answered from the store without a
        /// dialog. The target is then confirmed with true whatever the prompt returned.
        /// </summary>
        private static void CreateCreds(Uri uri)
        {
            Win32CredentialsProvider cp = new Win32CredentialsProvider();
            cp.GetCredentials(uri, System.Net.CredentialCache.DefaultNetworkCredentials);
            CredUIHelper.CredUIConfirmCredentials(uri.ToString(), true);
        }        
    }
}
