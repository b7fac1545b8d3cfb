using Xunit;
using PWGGlobals;

public class SmokeTests
{
    [Fact]
    public void Translate()
    {
        StaticGlobals.LOC.SetLanguage("it-IT");
        Assert.Equal("Auto", StaticGlobals.LOC.GetString("IDS_VEHICLES_CARS"));
    }
}
