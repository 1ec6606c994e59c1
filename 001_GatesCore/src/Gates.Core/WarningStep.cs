namespace Gates.Core;

/// <summary>One warning step (<see cref="WarningLadder.Step"/>): the minutes left, and the sound and the spoken sentence when it has them.</summary>
public sealed record WarningStep(int At, string? Sound, string? Voice);
