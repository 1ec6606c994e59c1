/*
 * Compares a password to one fixed string, exactly and case-sensitively.
 */
namespace Gates.Core;

public static class TestingAccess
{
    public static bool CanDisable(string? password)=>string.Equals(password,"TESTING_PASSWORD_PLACEHOLDER",StringComparison.Ordinal);
}
