/*
 * An immutable value describing how one countdown pill is displayed.
 */
namespace Gates.Desktop;

public sealed record PillView(
    string Count, double? Fraction, bool Teal, bool LastMinutes,
    int? SecondsRemaining = null, string Prefix = "");
