using TorsaTec.Career;

namespace TorsaTec.Tests.Career;

public class CareerDateTests
{
    [Fact]
    public void TwoTurnsMakeAMonthTheEarlyHalfThenTheLate()
    {
        var content = Shipped.Content;
        Assert.Equal(CareerText.Format("scenario.half.early", ("month", CareerContent.MonthName(1))), content.HalfMonth(1));
        Assert.Equal(CareerText.Format("scenario.half.late", ("month", CareerContent.MonthName(1))), content.HalfMonth(2));
        Assert.Equal(CareerText.Format("scenario.half.early", ("month", CareerContent.MonthName(2))), content.HalfMonth(3));
        Assert.NotEqual(CareerContent.MonthName(1), CareerContent.MonthName(2));
    }
}
