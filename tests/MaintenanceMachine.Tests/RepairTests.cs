using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.Tests;

public class RepairTests
{
    [Fact]
    public void Sfc_percentages_are_read_from_carriage_returned_output()
    {
        var parser = new SfcOutputParser();

        parser.Feed("Beginning verification phase of system scan.\r\nVerification 8% complete.\rVerification 16% complete.\r");

        Assert.Equal(16, parser.Latest!.Percent);
    }
}
