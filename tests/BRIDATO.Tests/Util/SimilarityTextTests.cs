/*
 * Checks that compareText gives the percentage of reference words found in each text, ignoring
 * case: "a b" finds 2 of 3, giving 66.67.
 */
using BRIDATO.Util;
using Xunit;

namespace BRIDATO.Tests.Util
{
    public class SimilarityTextTests
    {
        [Fact]
        public void CompareText_PourcentageDeMotsDeLaReferenceRetrouves()
        {
            Assert.Equal(new[] { 66.67, 100, 100, 0 }, SimilarityText.compareText("A B B", "a b", "b a b", "b b a c", "c d"));
        }
    }
}
