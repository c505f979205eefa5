/*
 * Checks that RecupererProtocolOffice maps a file extension, given in upper or lower case, to the
 * Office URI scheme ms-word, ms-excel, ms-powerpoint or ms-visio, and returns an empty string for
 * an extension it does not know, such as pdf.
 */
using BRIDATO.Util;
using Xunit;

namespace BRIDATO.Tests.Util
{
    public class BRIDATOMicrosoftOfficeTests
    {
        [Fact]
        public void RecupererProtocolOffice_ProtocoleDeChaqueExtensionOffice()
        {
            Assert.Equal("ms-word", BRIDATOMicrosoftOffice.RecupererProtocolOffice("DOCX"));
            Assert.Equal("ms-excel", BRIDATOMicrosoftOffice.RecupererProtocolOffice("xlsm"));
            Assert.Equal("ms-powerpoint", BRIDATOMicrosoftOffice.RecupererProtocolOffice("ppt"));
            Assert.Equal("ms-visio", BRIDATOMicrosoftOffice.RecupererProtocolOffice("vsdx"));
            Assert.Equal("", BRIDATOMicrosoftOffice.RecupererProtocolOffice("pdf"));
        }
    }
}
