using BRIDATO.Util;
using Xunit;

namespace BRIDATO.Tests.Util
{
    public class BRIDATOCryptographieTests
    {
        [Fact]
        public void ChaineCrypteeEstDecryptee_TexteNonCrypteDonneMotDePasseErrone()
        {
            string cryptee = BRIDATOCryptographie.BRIDATOCrypte("mot de passe é");

            Assert.NotEqual("mot de passe é", cryptee);
            Assert.Equal("mot de passe é", BRIDATOCryptographie.BRIDATODecrypte(cryptee));
            Assert.Equal(BRIDATOCryptographie.MDPERRONE, BRIDATOCryptographie.BRIDATODecrypte("pas crypté"));
        }
    }
}
