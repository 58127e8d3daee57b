using System;
using Xunit;
using VPNUtils;

public class SmokeTests
{
    [Fact]
    public void Label()
    {
        Assert.Equal("JustNow", Utilities.ToRelativeDatetime(DateTime.Now));
    }
}
