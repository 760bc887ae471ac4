/*
 * Checks how the shipped career content turns a turn number into a half-month and a date. Two
 * turns make each month, early half first, and every turn of the rules runs through the months in
 * order with no gap.
 */
using TorsaTec.Career;

namespace TorsaTec.Tests.Career;

public class CareerDateTests
{
    [Fact]
    public void TwoTurnsMakeAMonthTheEarlyHalfThenTheLate()
    {
        var content = Shipped.Content;
        // Odd turns are the early half and even turns the late half: turn 3 is the first half of
        // the second month.
        Assert.Equal("Early January", content.HalfMonth(1));
        Assert.Equal("Late January", content.HalfMonth(2));
        Assert.Equal("Early February", content.HalfMonth(3));
    }

    [Fact]
    public void EveryTurnsDateNamesItsHalfMonthsMonthAndTheHalvesRunInOrder()
    {
        var content = Shipped.Content;
        var months = Enumerable.Range(1, 12).Select(CareerContent.MonthName).ToList();
        for (var turn = 1; turn <= content.Rules.Turns; turn++)
        {
            var half = content.HalfMonth(turn);
            // The month is found by matching the half-month's ending. "Late March" gives index 2.
            var month = months.FindIndex(m => half.EndsWith(" " + m));
            // The full date must begin with the same month name followed by a comma.
            Assert.StartsWith(months[month] + ", ", content.Date(turn));
            // One half-month a turn, none skipped and none repeated.
            Assert.Equal(turn - 1, month * 2 + (half.StartsWith("Late ") ? 1 : 0));
        }
    }
}
