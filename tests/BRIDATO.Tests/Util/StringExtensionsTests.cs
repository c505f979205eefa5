/*
 * Checks that SafeFormat fills the supplied indices, renders null and out-of-range placeholders
 * such as {5} as empty text, and keeps empty input empty.
 */
using BRIDATO.Util;
using Xunit;

namespace BRIDATO.Tests.Util
{
    public class StringExtensionsTests
    {
        [Fact]
        public void SafeFormat_RemplitLesIndicesConnusEtVideLesAutres()
        {
            Assert.Equal("Bonjour Marie, ", "Bonjour {0}, {1}{5}".SafeFormat("Marie", null));
            Assert.Equal("", "".SafeFormat("x"));
        }
    }
}
