using Gates.Core;

namespace Gates.Tests.Core;

public class TestingAccessTests
{
    [Fact]
    public void A_wrong_testing_password_cannot_disable_protection()
    {
        Assert.False(TestingAccess.CanDisable("password"));
    }
}
