/*
 * Exercises CredUI against the real credential store and prompts: writing, reading and deleting a
 * generic credential, answering the console and dialog prompts from scripted input, and resolving
 * a marshaled certificate credential from the current user's store. The libc imports redirect file
 * descriptor 0 to a temporary file that holds the answers.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using MinoTia.Security.Authentication;
using Xunit;

namespace MinoTia.Tests
{
    public class CredUITests
    {
        [DllImport("libc")]
        static extern int dup(int fd);

        [DllImport("libc")]
        static extern int dup2(int fd, int to);

        [DllImport("libc")]
        static extern int close(int fd);

        // Runs prompt with standard input (fd 0) read from a file that holds input.
        static NetworkCredential WithInput(string input, Func<NetworkCredential> prompt)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, input);
            // Keeps a duplicate of the original standard input so that the finally block can put
            // it back on fd 0.
            int saved = dup(0);
            try
            {
                using (var stream = File.OpenRead(file))
                {
                    // dup2 closes whatever fd 0 was and makes it a copy of the file's descriptor.
                    // fd 0 stays open after the using block disposes the stream, because it is a
                    // separate descriptor.
                    dup2((int)stream.SafeFileHandle.DangerousGetHandle(), 0);
                }
                return prompt();
            }
            finally
            {
                // Restoring fd 0 first and then closing the saved copy leaves the process with the
                // descriptors it started with, even when the prompt throws.
                dup2(saved, 0);
                close(saved);
                File.Delete(file);
            }
        }

        [Fact]
        public void WrittenCredentialIsReadUntilDeleted()
        {
            CredUI.Write("minotia-test", new NetworkCredential("alice", "secret"), CredentialType.Generic);
            NetworkCredential read = CredUI.Read("minotia-test", CredentialType.Generic, DefaultCredentialFlags.NoDefault);
            Assert.Equal("alice", read.UserName);
            Assert.Equal("secret", read.Password);
            CredUI.Delete("minotia-test", CredentialType.Generic);
            // After Delete, the test expects Read to return null rather than throw.
            Assert.Null(CredUI.Read("minotia-test", CredentialType.Generic, DefaultCredentialFlags.NoDefault));
        }

        [Fact]
        public void PromptConsoleGivesTheCredentialOrCancels()
        {
            NetworkCredential credential = WithInput("alice\nsecret\n", () => CredUI.PromptConsole("minotia-test", CredentialType.Generic, CredUIFlags.None));
            Assert.Equal("alice", credential.UserName);
            Assert.Equal("secret", credential.Password);
            // With empty input, the test expects a plain Exception whose message is "Cancelled".
            var cancelled = Assert.Throws<Exception>(() => WithInput("", () => CredUI.PromptConsole("minotia-test", CredentialType.Generic, CredUIFlags.None)));
            Assert.Equal("Cancelled", cancelled.Message);
        }

        [Fact]
        public void PromptDialogGivesTheCredential()
        {
            NetworkCredential credential = WithInput("bob\npassword\n", () => CredUI.PromptDialog("minotia-test", CredentialType.Generic, CredUIFlags.None));
            Assert.Equal("bob", credential.UserName);
            Assert.Equal("password", credential.Password);
        }

        [Fact]
        public void MarshaledCertificateCredentialGivesItsCertificate()
        {
            var certificate = new X509Certificate2(Convert.FromBase64String(
                "MIIBgzCCASugAwIBAgIUX3tYiMkEnlXDEjM78XkQWClVWQkwCgYIKoZIzj0EAwIwFzEVMBMGA1UEAwwMTWlub1RpYSBUZXN0MCAXDTI2MTIxMTAzMjgwOVoYDzIxMjYxMTE3MDMyODA5WjAXMRUwEwYDVQQDDAxNaW5vVGlhIFRlc3QwWTATBgcqhkjOPQIBBggqhkjOPQMBBwNCAARw5zl48s9lURVdvNXELQqzoZrSDJTtkqCaiDrbGfNgEgeIilb3AMOxs1RTbP1eq1EG5GRmVO7ZbpwnvQ3htYf6o1MwUTAdBgNVHQ4EFgQUdlWsobQYIXxCLCVHuhgbziv0xrMwHwYDVR0jBBgwFoAUdlWsobQYIXxCLCVHuhgbziv0xrMwDwYDVR0TAQH/BAUwAwEB/zAKBggqhkjOPQQDAgNGADBDAh8vaiYlsjVmy6qvQW3e5jKaOkMdFT8mUzCB1KoU7nm1AiB0dnlc15GSgfHC2b4K9vlZJCQoFTMQIgaF3pcy+8mRnw=="));
            // The certificate is added for the lookup and removed in finally, so a failed
            // assertion doesn't leave it in the user's store.
            var store = new X509Store(); // the current user's My store, named as CredUI names it
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            try
            {
                Assert.Equal("71C6C85BEC2C7A334817D005DFA20351AD19C7D3", CredUI.GetX509Certificate("@@BxZMybxOL6NDSXAdBfL6AR1aGHPN").Thumbprint);
            }
            finally
            {
                store.Remove(certificate);
                store.Close();
            }
            // The two remaining strings are expected to fail with different exception types,
            // FormatException and InvalidOperationException.
            Assert.Throws<FormatException>(() => CredUI.GetX509Certificate("alice"));
            Assert.Throws<InvalidOperationException>(() => CredUI.GetX509Certificate("@@BAAAAAAAAAAAAAAAAAAAAAAAAAAA"));
        }
    }
}
