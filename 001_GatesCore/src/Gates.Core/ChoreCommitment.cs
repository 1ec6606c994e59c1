/*
 * Holds a chore commitment as an immutable, value-compared record of three strings.
 */
namespace Gates.Core;

public sealed record ChoreCommitment(string Id, string Zone, string Time);
