namespace Gates.Core;

/// <summary>One warning step (<see cref="WarningLadder.Step"/>): the minutes left, the sound and the spoken sentence, each optional.</summary>
public sealed record WarningStep(int At, string? Sound, string? Voice);
