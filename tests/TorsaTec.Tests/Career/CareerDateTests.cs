using TorsaTec.Career;

namespace TorsaTec.Tests.Career;

public class CareerDateTests
{
    [Fact]
    public void TwoTurnsMakeAMonthTheEarlyHalfThenTheLate()
    {
        var content = Shipped.Content;
        Assert.Equal("Early January", content.HalfMonth(1));
        Assert.Equal("Late January", content.HalfMonth(2));
        Assert.Equal("Early February", content.HalfMonth(3));
    }
}
