using QuaraLia.Infrastructure;

namespace QuaraLia.Tests.Desktop;

public class VirtualExtentCalculatorTests
{
    [Fact]
    public void UnmeasuredItems_CountAtTheMeanOfTheMeasuredOnes()
    {
        var calc = new VirtualExtentCalculator(new double?[] { 10, null, 30 }, defaultItemHeight: 80);
        calc.RecomputeEstimatedHeight(new[] { 10.0, 30.0 });

        Assert.Equal(30, calc.ComputeItemOffset(2));
        Assert.Equal(60, calc.ComputeTotalExtent(3));
        Assert.Equal(10, calc.MaxVerticalOffset(50));
    }

    [Fact]
    public void NothingMeasured_UsesTheDefaultHeight()
    {
        var calc = new VirtualExtentCalculator(new double?[] { null, null }, defaultItemHeight: 80);

        Assert.Equal(80, calc.RecomputeEstimatedHeight(Array.Empty<double>()));
        Assert.Equal(160, calc.ComputeTotalExtent(2));
    }

    [Theory]
    [InlineData(9, true)]
    [InlineData(8.5, false)]
    public void IsAtBottom_AllowsOnePixel(double offset, bool atBottom)
    {
        var calc = new VirtualExtentCalculator(new double?[] { 30, 30 }, 80);
        calc.ComputeTotalExtent(2);

        Assert.Equal(atBottom, calc.IsAtBottom(offset, viewportHeight: 50));
    }
}
