/*
 * Unit tests for Localization, LongPathSupport and CredentialProtector that need no outside
 * services. The assembly-level attribute disables parallel test collections for the whole test
 * assembly, so tests that change static state (the active language, environment variables,
 * certificate stores, the shared data folder) never overlap. Localization tests switch the
 * language by writing a private static field through reflection and always restore it.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelleVik.Tests
{
    public class LocalizationTests
    {
        /// <summary>
        /// Swaps the private static _active field and restores the previous value in finally, so a
        /// failing assertion cannot leave another language active for later tests.
        /// </summary>
        private static void WithLanguage(AppLanguage language, Action action)
        {
            FieldInfo field = typeof(Localization).GetField("_active", BindingFlags.NonPublic | BindingFlags.Static);
            object previous = field.GetValue(null);
            field.SetValue(null, language);
            try { action(); }
            finally { field.SetValue(null, previous); }
        }

        [Fact]
        public void ItalianIsTheKeyAndOtherLanguagesComeFromTheTables()
        {
            WithLanguage(AppLanguage.Italian, () => Assert.Equal("Salva", Localization.L("Salva")));
            WithLanguage(AppLanguage.English, () =>
            {
                Assert.Equal("Save", Localization.L("Salva"));
                // Chiave duplicata con traduzioni diverse: vale la prima voce (LocalizationStrings.cs).
                Assert.Equal("Warning", Localization.L("Attenzione"));
                // A key missing from the tables is returned unchanged, and the empty string maps
                // to itself.
                Assert.Equal("Nessuna voce per questa chiave", Localization.L("Nessuna voce per questa chiave"));
                Assert.Equal(string.Empty, Localization.L(string.Empty));
            });
            WithLanguage(AppLanguage.Korean, () => Assert.Equal("저장", Localization.L("Salva")));
        }

        [Fact]
        public void LanguageCodesRoundTripAndUnknownFallsBackToItalian()
        {
            // Every language must survive ToCode then FromCode, and the unknown code "xx" falls
            // back to Italian.
            foreach (AppLanguage language in Localization.All())
            {
                Assert.Equal(language, Localization.FromCode(Localization.ToCode(language)));
            }
            Assert.Equal(AppLanguage.Italian, Localization.FromCode("xx"));
            Assert.Equal("Deutsch", Localization.NativeName(AppLanguage.German));
        }
    }

    public class LongPathSupportTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "wv_lp_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }

        [Fact]
        public void CreatesMovesAndDeletesTreesAsTheEngineDoes()
        {
            string deep = Path.Combine(_root, "a", "b", "c");
            LongPathSupport.CreateDirectory(deep);
            Assert.True(LongPathSupport.DirectoryExists(deep));
            string file = Path.Combine(deep, "x.txt");
            using (var stream = LongPathSupport.OpenFile(file, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.None))
            {
                stream.WriteByte(42);
            }
            Assert.True(LongPathSupport.FileExists(file));
            // FileExists is false for a directory path.
            Assert.False(LongPathSupport.FileExists(deep));
            Assert.Equal(1, LongPathSupport.GetFileLength(file));

            string moved = Path.Combine(_root, "a", "y.txt");
            LongPathSupport.MoveFile(file, moved);
            Assert.False(LongPathSupport.FileExists(file));
            // GetFiles is not recursive: for "a" it lists only y.txt, not the files under b/c.
            Assert.Equal(new[] { moved }, LongPathSupport.GetFiles(Path.Combine(_root, "a")));
            Assert.Contains(moved, LongPathSupport.GetFilesRecursive(_root));
            // After the move, the deepest folder counts as empty.
            Assert.True(LongPathSupport.IsDirectoryEmpty(deep));

            // A read-only file must not stop the recursive delete.
            File.SetAttributes(moved, FileAttributes.ReadOnly);
            LongPathSupport.DeleteDirectoryRecursive(_root);
            Assert.False(LongPathSupport.DirectoryExists(_root));
        }

        [Fact]
        public void LeafAndParentNames()
        {
            // A trailing separator is ignored, a UNC path yields its share name, and a drive root
            // yields the empty string; both backslash and slash separators are handled.
            Assert.Equal("Documenti", LongPathSupport.GetLeafName(@"C:\Users\Documenti\"));
            Assert.Equal("share", LongPathSupport.GetLeafName(@"\\srv\share"));
            Assert.Equal("cartella", LongPathSupport.GetLeafName("/tmp/cartella/"));
            Assert.Equal(string.Empty, LongPathSupport.GetLeafName(@"C:\"));
            Assert.Equal(Path.Combine(_root, "a"), LongPathSupport.GetParentPath(Path.Combine(_root, "a", "b")));
        }
    }

    public class CredentialProtectorTests
    {
        [Fact]
        public void ProtectRoundTripsAndBadInputGivesEmpty()
        {
            // A non-ASCII character checks that the round trip keeps text intact.
            string protectedText = CredentialProtector.Protect("segreta è");
            Assert.NotEqual("segreta è", protectedText);
            Assert.Equal("segreta è", CredentialProtector.Unprotect(protectedText));
            Assert.Equal(string.Empty, CredentialProtector.Protect(null));
            Assert.Equal(string.Empty, CredentialProtector.Unprotect(string.Empty));
            // Text that is not base64, and base64 that is not a protected payload, both give the
            // empty string instead of throwing.
            Assert.Equal(string.Empty, CredentialProtector.Unprotect("non base64 !!"));
            Assert.Equal(string.Empty, CredentialProtector.Unprotect(Convert.ToBase64String(new byte[] { 1, 2, 3 })));
        }
    }
}
