using MyPA.Tasks;
using Xunit;

namespace MyPA.Tests
{
    public class DurationTextTests
    {
        /// <summary>
        /// A bare number is read as minutes. Unreadable text and null both give 0 rather than
        /// throwing.
        /// </summary>
        [Theory]
        [InlineData("2.5h", 150)]
        [InlineData("2 hours 30 minutes", 150)]
        [InlineData("1:45", 105)]
        [InlineData("45", 45)]
        [InlineData("abc", 0)]
        [InlineData(null, 0)]
        public void ParseReadsWhatAPersonTypes(string text, int minutes)
        {
            Assert.Equal(minutes, DurationText.Parse(text));
        }

        [Fact]
        public void DescribeReadsBackThroughParse()
        {
            Assert.Equal("1 hour 30 mins", DurationText.Describe(90));
            // Describe's wording has to stay something Parse reads back to the same minutes.
            Assert.Equal(90, DurationText.Parse(DurationText.Describe(90)));
        }
    }
}
