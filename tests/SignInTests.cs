/*
 * Checks cSage100c.pInitAPI against the credential and company settings a fresh sandbox writes to
 * MSPAR, changing one setting per case.
 */
using System.IO;
using LORREVEXDatabase;
using Xunit;

namespace MivaLin.Tests
{
    public class SignInTests
    {
        [Fact]
        public void SignsInWithAPlainPassword()
        {
            using var box = new Sandbox();
            Assert.True(cSage100c.pInitAPI(out string msg));
            Assert.Equal("", msg);
        }

        [Fact]
        public void SignsInWithAnEncryptedPassword()
        {
            using var box = new Sandbox();
            // "secret", encrypted once with the password "host-key".
            box.SetPar("CFGToPCPassword", "ENCRYPTED:3m8qVChm4/bBTtnbbhzAig==");
            // The key is static on cDatabase: with this one the stored value decrypts and sign-in
            // passes, and with another it fails.
            cDatabase.sEncryptionPassword = "host-key";
            Assert.True(cSage100c.pInitAPI(out string msg), msg);
            cDatabase.sEncryptionPassword = "another-key";
            Assert.False(cSage100c.pInitAPI(out msg));
        }

        [Fact]
        public void RefusesAWrongPasswordAndAMissingCompany()
        {
            using var box = new Sandbox();
            box.SetPar("CFGToPCPassword", "wrong");
            Assert.False(cSage100c.pInitAPI(out string msg));
            // A wrong password is reported as error 2.
            Assert.Equal("Erro a inicializar API (2)", msg);

            box.SetPar("CFGToPCPassword", "secret");
            box.SetPar("CFGEmpresa", "other.db");
            Assert.False(cSage100c.pInitAPI(out msg));
            // An unknown company file is error 1, and checking it does not create it, so no empty
            // other.db is left behind.
            Assert.Equal("Erro a inicializar API (1)", msg);
            Assert.False(File.Exists(Path.Combine(box.Folder, "other.db")));
        }
    }
}
