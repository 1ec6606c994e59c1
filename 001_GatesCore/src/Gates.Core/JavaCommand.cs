/*
 * Splits a Java launcher command line into JVM options, a class path, the main class or jar, and
 * the program arguments after it. Parse scans the tokens after the executable until the first
 * -jar, module or bare token. Argument then looks up named values among the remaining tokens.
 */
namespace Gates.Core;

/// <summary>The parsed parts of a Java host command line.</summary>
sealed class JavaCommand
{
    /// <summary>
    /// Each of these options takes the next token as its value. Parse skips that value so it is not
    /// mistaken for the main class.
    /// </summary>
    static readonly HashSet<string> OptionsWithValue = new(StringComparer.Ordinal)
    {
        "-cp", "-classpath", "--class-path", "-p", "--module-path", "--upgrade-module-path",
        "--add-modules", "--limit-modules", "--add-opens", "--add-exports", "--add-reads", "--patch-module"
    };

    public string? MainClass { get; private init; }
    public string? Jar { get; private init; }
    public string ClassPath { get; private init; } = "";
    public IReadOnlyList<string> JvmOptions { get; private init; } = Array.Empty<string>();
    public IReadOnlyList<string> Arguments { get; private init; } = Array.Empty<string>();

    public static JavaCommand Parse(string commandLine)
    {
        var tokens = HostCommandLines.Split(commandLine);
        var options = new List<string>();
        var path = new System.Text.StringBuilder();
        string? main = null;
        string? jar = null;
        const int java = 1;
        int i = java;
        // Example: java -cp lib\a.jar -Xmx1g app.Main --user u gives class path lib/a.jar;,
        // options [-Xmx1g], main app.Main and arguments [--user, u]. At most one of main and jar
        // is set.
        for (; i < tokens.Count; i++)
        {
            var token = tokens[i];
            if (token is "-jar" && i + 1 < tokens.Count)
            {
                jar = tokens[++i];
                i++;
                break;
            }

            if ((token is "-m" or "--module") && i + 1 < tokens.Count)
            {
                main = ModuleClass(tokens[++i]);
                i++;
                break;
            }

            if (token.StartsWith("--module=", StringComparison.Ordinal))
            {
                main = ModuleClass(token["--module=".Length..]);
                i++;
                break;
            }

            if (OptionsWithValue.Contains(token) && i + 1 < tokens.Count)
            {
                if (token is "-cp" or "-classpath" or "--class-path" or "-p" or "--module-path")
                {
                    // Each path option is appended with a trailing semicolon, so repeated -cp
                    // values accumulate.
                    path.Append(tokens[i + 1]).Append(';');
                }

                i++;
            }
            else if (token.StartsWith('-') || token.StartsWith('@'))
            {
                options.Add(token);
            }
            else
            {
                main = token;
                i++;
                break;
            }
        }

        // When no token ended the scan, i equals the token count and Arguments is empty.
        return new()
        {
            MainClass = main,
            Jar = jar,
            ClassPath = path.ToString().Replace('\\', '/').ToLowerInvariant(),
            JvmOptions = options,
            Arguments = i < tokens.Count ? tokens.Skip(i).ToArray() : Array.Empty<string>()
        };
    }

    public string? Argument(string name)
    {
        // Stops one short of the end so that a name with no following value returns null. The
        // first ordinal match wins.
        for (int i = 0; i + 1 < Arguments.Count; i++)
        {
            if (string.Equals(Arguments[i], name, StringComparison.Ordinal))
            {
                return Arguments[i + 1];
            }
        }

        return null;
    }

    /// <summary>
    /// For mod/app.Main this returns app.Main, and a value without a slash is returned whole.
    /// </summary>
    static string ModuleClass(string value) =>
        value.Contains('/') ? value[(value.IndexOf('/') + 1)..] : value;
}
