using Gates.Core;

namespace Gates.Tests.Core;

public class SecretTests
{
    [Fact]
    public void A_protected_secret_reads_back_as_it_was()
    {
        var protectedText = SecretProtector.Protect("pairing-key é ✓");
        Assert.Equal("pairing-key é ✓", SecretProtector.Unprotect(protectedText));
        byte[] key = [0, 1, 254, 255];
        Assert.Equal(key, SecretProtector.UnprotectBytes(SecretProtector.ProtectBytes(key)));
        Assert.Throws<FormatException>(() => SecretProtector.Unprotect("not base64!"));
    }
}
