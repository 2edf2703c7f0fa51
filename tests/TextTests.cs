/*
 * Checks that ToDBC turns full-width letters, digits and the ideographic space into half-width
 * ones.
 */
using DBUtility;
using Xunit;

namespace BackEnd.Tests
{
    public class TextTests
    {
        [Fact]
        public void ToDBCTurnsFullWidthToHalfWidth()
        {
            Assert.Equal("Ab1 z", ToSimplified.ToDBC("Ａｂ１　ｚ"));
        }
    }
}
