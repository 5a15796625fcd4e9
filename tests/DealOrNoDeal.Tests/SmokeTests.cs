using DealOrNoDeal.Models;
using Xunit;

namespace DealOrNoDeal.Tests;

public class SmokeTests
{
    [Fact]
    public void DefaultScheduleFor26Cases()
    {
        Assert.Equal(new[] { 6, 5, 4, 3, 2, 1, 1, 1, 1 }, PrizeBoardPreset.BuildDefaultRoundSchedule(26));
    }
}
