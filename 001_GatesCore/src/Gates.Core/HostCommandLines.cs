/*
 * Recognizes a few known programs from a process command line and returns a display name or null.
 * JavaProgram hands the line to JavaCommand and checks the jar, while PythonProgram looks at the
 * first module or script after the interpreter. Split tokenizes with Windows argument rules and is
 * shared with JavaCommand.
 */
namespace Gates.Core;

/// <summary>Stateless recognition for the host's known Java/IDLE shapes.</summary>
public static class HostCommandLines
{
    public static string? JavaProgram(string? commandLine, string? imagePath)
    {
        if (commandLine is null)
        {
            return null;
        }

        var command = JavaCommand.Parse(commandLine);
        // Without -jar the name is empty, so a matching image path alone never yields a result.
        // When there is no slash, LastIndexOf returns -1 and name becomes the whole string.
        var jar = command.Jar?.Replace('\\', '/').ToLowerInvariant() ?? "";
        var name = jar[(jar.LastIndexOf('/') + 1)..];
        bool launcher = jar.Contains("slaythespire") || (imagePath?.Contains("SlayTheSpire", StringComparison.OrdinalIgnoreCase) ?? false);
        // Example: C:\Games\SlayTheSpire\desktop-1.0.jar becomes
        // c:/games/slaythespire/desktop-1.0.jar with name desktop-1.0.jar, so both checks pass.
        launcher = launcher && name is "desktop-1.0.jar" or "mts-launcher.jar";
        return launcher ? "Slay the Spire" : null;
    }

    public static string? PythonProgram(string? commandLine)
    {
        if (commandLine is null)
        {
            return null;
        }

        var tokens = Split(commandLine);
        // Starts at 1 to skip the interpreter path. Options before the first -m or script are
        // passed over, and a trailing -m with no module is skipped like any other option.
        for (int i = 1; i < tokens.Count; i++)
        {
            var token = tokens[i];
            if (token == "-m" && i + 1 < tokens.Count)
            {
                return tokens[i + 1] switch { "idlelib" => "IDLE (Python)", "thonny" => "Thonny", _ => null };
            }

            if (!token.StartsWith('-'))
            {
                // Example: C:\Py\Lib\idlelib\idle.pyw normalizes to C:/Py/Lib/idlelib/idle.pyw and
                // matches. Any other first script returns null without scanning further.
                return token.Replace('\\', '/').EndsWith("/idlelib/idle.pyw", StringComparison.OrdinalIgnoreCase) ? "IDLE (Python)" : null;
            }
        }

        return null;
    }

    /// <summary>The Microsoft CommandLineToArgvW quoting contract used by process CommandLine snapshots.</summary>
    internal static IReadOnlyList<string> Split(string commandLine)
    {
        var args = new List<string>();
        int i = 0;
        var current = new System.Text.StringBuilder();
        // The program name gets its own rule. The result always holds it as the first element, as
        // an empty string when the command line is empty, which is why callers start at index 1.
        if (i < commandLine.Length && commandLine[i] == '"')
        {
            // In this rule, one quote opens a quoted token and the next quote closes it;
            // backslashes remain ordinary characters.
            i++;
            while (i < commandLine.Length && commandLine[i] != '"')
            {
                current.Append(commandLine[i++]);
            }

            // Steps past the closing quote, or past the end when the quote is missing. Characters
            // right after that quote start the next token without needing whitespace.
            i++;
        }
        else
        {
            while (i < commandLine.Length && commandLine[i] is not ('\t' or ' '))
            {
                current.Append(commandLine[i++]);
            }
        }

        args.Add(current.ToString());
        while (true)
        {
            while (i < commandLine.Length && commandLine[i] is '\t' or ' ')
            {
                i++;
            }

            if (i >= commandLine.Length)
            {
                return args;
            }

            current = new System.Text.StringBuilder();
            bool quoted = false;
            while (i < commandLine.Length && (quoted || commandLine[i] is not ('\t' or ' ')))
            {
                int backslashes = 0;
                while (i < commandLine.Length && commandLine[i] == '\\')
                {
                    backslashes++;
                    i++;
                }

                if (i < commandLine.Length && commandLine[i] == '"')
                {
                    current.Append('\\', backslashes / 2);
                    if (backslashes % 2 == 1)
                    {
                        current.Append('"');
                        i++;
                    }
                    else if (quoted && i + 1 < commandLine.Length && commandLine[i + 1] == '"')
                    {
                        // Inside quotes, a doubled quote yields one literal quote and keeps the
                        // token quoted, so "a""b" gives a"b.
                        current.Append('"');
                        i += 2;
                    }
                    else
                    {
                        // An unescaped quote only toggles quoting and adds nothing, so "" on its
                        // own still yields an empty token.
                        quoted = !quoted;
                        i++;
                    }
                }
                else
                {
                    // Backslashes are ordinary until followed by a quote. 2n immediately before that
                    // quote yields n backslashes; 2n+1 yields n followed by a literal quote.
                    current.Append('\\', backslashes);
                    if (i < commandLine.Length && (quoted || commandLine[i] is not ('\t' or ' ')))
                    {
                        current.Append(commandLine[i++]);
                    }
                }
            }

            args.Add(current.ToString());
        }
    }
}
