/*
 * Tests BRIDATOXml reads and writes through paths on a document with two salarie elements.
 * getvalue returns the text of an element or attribute, and an optional zero-based index picks
 * among several matches. An index past the end or a malformed path gives "" rather than an
 * exception, and getCount gives 0 on a malformed path. setvalue reports success as a bool, and its
 * changes show in getXml.
 */
using BRIDATO.Util;
using Xunit;

namespace BRIDATO.Tests.Util
{
    public class BRIDATOXmlTests
    {
        private const string Xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><dossier code=\"D1\"><salarie><nom>Durand</nom></salarie><salarie><nom>Hélène</nom></salarie></dossier>";

        [Fact]
        public void LectureParCheminEtPosition()
        {
            var xml = new BRIDATOXml(Xml);

            Assert.Equal("Durand", xml.getvalue("/dossier/salarie/nom"));
            // Index 1 selects the second salarie; the non-ASCII text is returned unchanged.
            Assert.Equal("Hélène", xml.getvalue("/dossier/salarie/nom", 1));
            Assert.Equal("D1", xml.getvalue("/dossier/@code"));
            Assert.Equal("", xml.getvalue("/dossier/salarie/nom", 2));
            Assert.Equal("", xml.getvalue("/dossier/["));
            Assert.Equal(2, xml.getCount("//salarie"));
            Assert.Equal(0, xml.getCount("//["));
        }

        [Fact]
        public void EcritureVisibleDansGetXml()
        {
            var xml = new BRIDATOXml(Xml, false);

            Assert.True(xml.setvalue("/dossier/salarie/nom", "Martin", 1));
            Assert.Contains("<salarie><nom>Durand</nom></salarie><salarie><nom>Martin</nom></salarie>", xml.getXml());
            // Both a malformed path and a path matching no node return false instead of throwing.
            Assert.False(xml.setvalue("/dossier/[", "x"));
            Assert.False(xml.setvalue("/dossier/absent", "x"));
        }

        [Fact]
        public void NettoyerXmlWindev_RemplaceTabulationsEtRetours()
        {
            // The <TAB> and <RC> markers become a tab and a line feed; null is returned as null.
            Assert.Equal("<a>1\t2\n3</a>", BRIDATOXml.NettoyerXmlWindev("<a>1<TAB>2<RC>3</a>"));
            Assert.Null(BRIDATOXml.NettoyerXmlWindev(null));
        }
    }
}
