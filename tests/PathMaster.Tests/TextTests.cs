/*
 * Tests FastFloatParser, which reads one number from a given index and leaves the index on the
 * first character it did not use. Also tests Formatter's cleaning of typed number text.
 */
using PathMaster;
using Xunit;

namespace PathMaster.Tests
{
    public class TextTests
    {
        [Fact]
        public void FastFloatParserReadsWordsInTurn()
        {
            string line = "X-12.5Y 3.25Z+7 F.5";
            int i = 1;
            Assert.Equal(-12.5f, FastFloatParser.ParseFloat(line, ref i));
            // Starting after 'X', "-12.5" ends at index 6, the 'Y'. The next read starts on the
            // space, which is skipped, and stops at 'Z' (12).
            Assert.Equal(6, i);
            i++;
            Assert.Equal(3.25f, FastFloatParser.ParseFloat(line, ref i));
            Assert.Equal(12, i);
            i++;
            Assert.Equal(7f, FastFloatParser.ParseFloat(line, ref i));
            Assert.Equal(15, i);
            i = 17;
            Assert.Equal(0.5f, FastFloatParser.ParseFloat(line, ref i));
            i = 0;
            Assert.Equal(1f, FastFloatParser.ParseFloat("1e3", ref i));
            // No exponent is read: "1e3" gives 1 and stops on the 'e'.
            Assert.Equal(1, i);
        }

        [Fact]
        public void FormatterCleansTypedNumbers()
        {
            // A Unicode minus becomes '-', a decimal comma becomes '.', and the unit is dropped.
            Assert.Equal("-1.5", Formatter.Clean_FPText("−1,5 mm"));
            Assert.Equal("+2.25", Formatter.Clean_FPText("+2.25"));
            // For integers the sign and the point are both removed, so "-12.5" becomes "125".
            Assert.Equal("125", Formatter.Clean_IntText("-12.5"));
            Assert.Equal("-10.5%", Formatter.Clean_PercentText("-10,5 %"));
        }
    }
}
