/*
 * Checks BRIDATORib validation and conversion on one French account whose RIB key is 06 and whose
 * IBAN check digits are 14. Changing either key makes validation fail. Spaces and dots are
 * accepted as separators; hyphens are not.
 */
using BRIDATO.Util;
using Xunit;

namespace BRIDATO.Tests.Util
{
    public class BRIDATORibTests
    {
        [Fact]
        public void RibEtIbanFrancaisValides_SontReconnusEtConvertis()
        {
            Assert.True(BRIDATORib.isValideRib("20041 01005 0500013M026 06"));
            Assert.True(BRIDATORib.isValideIban("FR14 2004 1010 0505 0001 3M02 606"));
            // The input is the IBAN form with check digits 00; the method returns it with the
            // computed digits, 14 here.
            Assert.Equal("FR1420041010050500013M02606", BRIDATORib.ConvertRIBToIBAN("FR0020041010050500013M02606"));
            // The IBAN splits into a 5-character bank code, a 5-character branch code, an
            // 11-character account number and a 2-character key.
            Assert.Equal(("20041", "01005", "0500013M026", "06"), BRIDATORib.ConvertIBANToRIB("FR1420041010050500013M02606"));
        }

        [Fact]
        public void CleErronee_EstRefusee()
        {
            Assert.False(BRIDATORib.isValideRib("20041 01005 0500013M026 07"));
            Assert.False(BRIDATORib.isValideIban("FR15 2004 1010 0505 0001 3M02 606"));
        }

        [Fact]
        public void IbanAvecTiretsOuTropCourt_EstRefuse()
        {
            Assert.False(BRIDATORib.isValideIban("FR14-2004-1010-0505-0001-3M02-606"));
            // A three-character string is refused even though it starts with a country code.
            Assert.False(BRIDATORib.isValideIban("FR1"));
        }

        [Fact]
        public void RibAvecPoints_DonneLaMemeCleIban()
        {
            // Dots are ignored, so this gives the same IBAN as the spaced RIB above.
            Assert.Equal("FR1420041010050500013M02606", BRIDATORib.ConvertRIBToIBAN("FR00.20041.01005.0500013M026.06"));
        }
    }
}
