using Elralix.Admin;
using Xunit;

public class AdminTests
{
    [Fact]
    public void CheckRejectsOtherProtocolFirst()
    {
        Assert.Equal(AdminProtocol.Invalid, AdminProtocol.Check(2, null, null).Code);
        Assert.Null(AdminProtocol.Check(AdminProtocol.Version, "dragon", "status"));
    }
}
