using System.Collections.Specialized;
using MyPACore.Properties;
using Xunit;

namespace MyPA.Tests
{
    public class SettingsTests
    {
        [Theory]
        [InlineData("9", 9f)]
        [InlineData(" 17.5 ", 17.5f)]
        [InlineData("9:30", 0f)]
        [InlineData("abc", 0f)]
        [InlineData("NaN", 0f)]
        [InlineData(null, 0f)]
        public void ParseWorkHourReadsDecimalHoursAndTreatsTheRestAsZero(string text, float hour)
        {
            Assert.Equal(hour, Settings.ParseWorkHour(text));
        }

        [Fact]
        public void WorkWeekReadsSundayFirstAndAMalformedDayPlansNothing()
        {
            var settings = new Settings
            {
                PrimaryWorkHours = new StringCollection { "0,0", "9,17.5", "8,x", "9,17", "9,17", "9,17", "0,0" },
            };

            float[,] week = settings.PrimaryWorkHoursArray;

            Assert.Equal(new[] { 9f, 17.5f }, new[] { week[1, 0], week[1, 1] });
            Assert.Equal(new[] { 8f, 0f }, new[] { week[2, 0], week[2, 1] });
            Assert.Equal(0f, week[0, 1]);
        }
    }
}
