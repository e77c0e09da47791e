/*
 * Checks that the UNP, organisation and signer are taken from a certificate in the current user's
 * personal store. That store is rebuilt from fixture certificates before each case and emptied
 * afterwards.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;
using static GovPortalsApp.Tests.TestFiles;

namespace GovPortalsApp.Tests
{
    public class CertStoreTests
    {
        /// <summary>
        /// Removes every certificate from CurrentUser\My and then adds the given fixtures. It is
        /// called with none in finally, so the store is left empty afterwards.
        /// </summary>
        private static void ResetStore(params string[] fixtures)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            foreach (X509Certificate2 c in store.Certificates.Cast<X509Certificate2>().ToList()) store.Remove(c);
            foreach (string f in fixtures) store.Add(new X509Certificate2(Fixture(f)));
            store.Close();
        }

        [Fact]
        public void FillFromKeyReadsUnpOrganisationAndSigner()
        {
            ResetStore("expired.cer", "other.cer", "user.cer");
            try
            {
                string unp, org, signer;
                // The expired and foreign certificates sit alongside user.cer, and only user.cer
                // is expected to supply the three values.
                Assert.True(WaybillEngine.TryExtractFromCertStore(out unp, out org, out signer));
                Assert.Equal(("191234567", "ООО «Ромашка»", "Директор Иванов Иван Иванович"), (unp, org, signer));
            }
            finally { ResetStore(); }
        }

        [Fact]
        public void FillFromKeyFailsWithoutValidGovKey()
        {
            ResetStore("expired.cer", "other.cer");
            try
            {
                string unp, org, signer;
                Assert.False(WaybillEngine.TryExtractFromCertStore(out unp, out org, out signer));
            }
            finally { ResetStore(); }
        }
    }
}
