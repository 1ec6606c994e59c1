using Gates.Core;

namespace Gates.Tests.Core;

public class TestingAccessTests
{
    [Theory]
    [InlineData(null)]
    [InlineData("password")]
    public void A_wrong_testing_password_cannot_disable_protection(string? password)
    {
        Assert.False(TestingAccess.CanDisable(password));
    }
}
