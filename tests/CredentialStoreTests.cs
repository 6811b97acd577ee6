/*
 * Saves, loads, checks and deletes one password through CredentialStore, using differently cased
 * and space-padded forms of one address to show that lookups ignore case and surrounding spaces.
 */
using System.IO;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Storage;
using Xunit;

namespace ImapBackupTool.Tests
{
    public class CredentialStoreTests
    {
        [Fact]
        public void Password_IsFoundCaseBlindAndNotStoredAsText()
        {
            const string password = "S3cret-Passw0rd";
            Assert.True(CredentialStore.SavePassword("Bob@Example.test", password).IsSuccess);

            var loaded = CredentialStore.LoadPassword(" bob@example.test");
            Assert.True(loaded.IsSuccess);
            Assert.Equal(password, loaded.Value);
            Assert.True(CredentialStore.HasPassword(" bob@example.test"));
            // Every file under the config folder, searched recursively, is read as text to prove
            // the password never appears there in plain form.
            foreach (var file in Directory.GetFiles(AppSettings.ConfigFolder, "*", SearchOption.AllDirectories))
                Assert.DoesNotContain(password, File.ReadAllText(file));

            CredentialStore.DeletePassword("BOB@example.test ");
            Assert.False(CredentialStore.HasPassword("bob@example.test"));
            var missing = CredentialStore.LoadPassword("bob@example.test");
            // After deletion the load must fail with a non-empty message rather than return an
            // empty password.
            Assert.True(missing.IsFailure);
            Assert.False(string.IsNullOrEmpty(missing.ErrorMessage));
        }
    }
}
