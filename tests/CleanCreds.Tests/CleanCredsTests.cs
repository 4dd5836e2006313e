using Microsoft.TeamFoundation.Client;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

// The tests share the credential store and this process's standard input.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CleanCreds.Tests
{
    /// <summary>
    /// Runs the program's code against the credential store it finds: off Windows, the stand-in's
    /// $HOME/.credstore. Each test removes what it stored under its target.
    /// </summary>
    public class CleanCredsTests : IDisposable
    {
        private const string Server = "http://cleancreds-test.example:8080/";
        private readonly Uri m_uri = new Uri(Server);

        [DllImport("libc")]
        private static extern int dup2(int oldFd, int newFd);

        public void Dispose()
        {
            // xUnit makes a new instance per test, so this runs after every test and removes the
            // GENERIC credential stored under the target.
            CredUIHelper.CredDelete(m_uri.ToString(), CRED_TYPE.GENERIC, 0);
        }

        /// <summary>
        /// Puts the answers on fd 0, where the stand-in's prompt reads them.
        /// </summary>
        private static void Answer(string lines)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, lines);
            using (FileStream answers = File.OpenRead(path))
            {
                // dup2 gives fd 0 its own reference to the open file, so the stream can be closed
                // and the file deleted while fd 0 still reads the answers.
                dup2((int)answers.SafeFileHandle.DangerousGetHandle(), 0);
            }
            File.Delete(path);
        }

        /// <summary>
        /// Runs Main through the assembly's entry point and returns what it printed.
        /// </summary>
        private static string RunMain(params string[] args)
        {
            // The args array is wrapped so Invoke passes it as Main's single parameter instead of
            // spreading its strings as separate arguments.
            return Run(typeof(Program).Assembly.EntryPoint, new object[] { args });
        }

        /// <summary>
        /// Runs a static method of the program and returns what it printed.
        /// </summary>
        private static string Run(MethodInfo method, params object[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // DoNotWrapExceptions lets callers see Main's own exception, such as the
                // UriFormatException in RelativeAddressThrows, rather than a
                // TargetInvocationException.
                method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            finally
            {
                // Restored even when the method throws, so later tests don't print into a dropped
                // StringWriter.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// Stores a GENERIC credential under the target as CreateCreds does: prompt, then confirm.
        /// </summary>
        private void Store(string userName, string password)
        {
            // The three lines answer user name, password and the save question; "y" ticks the save
            // box.
            Answer(userName + "\n" + password + "\ny\n");
            new Win32CredentialsProvider().GetCredentials(m_uri, CredentialCache.DefaultNetworkCredentials);
            CredUIHelper.CredUIConfirmCredentials(m_uri.ToString(), true);
        }

        [Fact]
        public void SavedCredentialIsCommittedThenDeletedByMain()
        {
            Answer("CORP\\alice\nsecret\ny\n");
            Win32CredentialsProvider provider = new Win32CredentialsProvider();
            NetworkCredential cred = (NetworkCredential)provider.GetCredentials(m_uri,
                    CredentialCache.DefaultNetworkCredentials);
            Assert.Equal("alice", cred.UserName);
            Assert.Equal("CORP", cred.Domain);
            Assert.Equal("secret", cred.Password);
            provider.NotifyCredentialsAuthenticated(m_uri);

            Assert.Equal("Credentials for server '" + Server + "' were deleted.\n", RunMain(Server));
            // The second run fails because the first one already removed the credential.
            Assert.Equal("Failed to delete credentials for server: " + Server + "\n", RunMain(Server));
        }

        [Fact]
        public void WrongArgumentCountPrintsUsageAndLeavesTheStore()
        {
            Store("CORP\\alice", "secret");
            string usage = "Usage: CleanCreds <server uri>\nExample: CleanCreds http://tfs-server.example:8080/\n";

            Assert.Equal(usage, RunMain());
            // Both zero and two arguments fall back to usage; the stored credential must survive.
            Assert.Equal(usage, RunMain(Server, Server));
            IntPtr cred;
            Assert.True(CredUIHelper.CredRead(m_uri.ToString(), CRED_TYPE.GENERIC, 0, out cred));
        }

        [Fact]
        public void RelativeAddressThrows()
        {
            Assert.Throws<UriFormatException>(() => RunMain("server.example/path"));
        }

        [Fact]
        public void FirstCallReturnsStoredCredentialAndLaterCallsAsk()
        {
            Store("CORP\\bob", "hunter2");
            // Any prompt after the stored credential is returned reads end of input.
            Answer("");
            Win32CredentialsProvider provider = new Win32CredentialsProvider();

            NetworkCredential cached = (NetworkCredential)provider.GetCredentials(m_uri,
                    CredentialCache.DefaultNetworkCredentials);
            Assert.Equal("bob", cached.UserName);
            Assert.Equal("CORP", cached.Domain);
            Assert.Equal("hunter2", cached.Password);
            // The second call asks, and the empty input cancels it.
            Assert.Null(provider.GetCredentials(m_uri, cached));
        }

        [Fact]
        public void UntickedSaveBoxCommitsNothing()
        {
            // "n" leaves the save box unticked, so confirming afterwards must store nothing.
            Answer("CORP\\alice\nsecret\nn\n");
            Win32CredentialsProvider provider = new Win32CredentialsProvider();
            Assert.NotNull(provider.GetCredentials(m_uri, CredentialCache.DefaultNetworkCredentials));
            provider.NotifyCredentialsAuthenticated(m_uri);

            IntPtr cred;
            Assert.False(CredUIHelper.CredRead(m_uri.ToString(), CRED_TYPE.GENERIC, 0, out cred));
        }

        [Fact]
        public void StoredPasswordIsReadBackWhole()
        {
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
            string host = m_uri.Host;
            try
            {
                string output = Run(typeof(Program).GetMethod("StoreInKeyRing", Private), "CORP\\alice",
                        "secret", host) + Run(typeof(Program).GetMethod("DumpFromKeyRing", Private), host);
                Assert.Equal("Reading for " + host + " ... True\nuser name = CORP\\alice\npassword = secret\n",
                        output);
            }
            finally
            {
                // This credential is stored under the host as a domain password, which Dispose
                // does not remove.
                CredUIHelper.CredDelete(host, CRED_TYPE.CRED_TYPE_DOMAIN_PASSWORD, 0);
            }
        }

        [Fact]
        public void NameWithoutDomainStaysWhole()
        {
            // With no backslash, the whole name stays the user name and the domain is empty.
            NetworkCredential cred = Win32CredentialsProvider.ConvertToCredential("alice", "secret");
            Assert.Equal("alice", cred.UserName);
            Assert.Equal("", cred.Domain);
        }
    }
}
