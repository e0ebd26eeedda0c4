// Shared by the tool stand-ins: the command line as the program passes it — positional values,
// "--name value" options (repeatable) and "--flag" switches.
internal sealed class ToolArgs
{
    public List<string> Positional { get; } = new();
    public Dictionary<string, List<string>> Options { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static ToolArgs Parse(string[] args)
    {
        var result = new ToolArgs();
        for (var i = 0; i < args.Length; i++)
        {
            if (!IsOption(args[i]))
            {
                result.Positional.Add(args[i]);
                continue;
            }
            var name = args[i].TrimStart('-');
            var value = i + 1 < args.Length && !IsOption(args[i + 1]) ? args[++i] : "true";
            if (!result.Options.TryGetValue(name, out var values)) result.Options[name] = values = new List<string>();
            values.Add(value);
        }
        return result;
    }

    private static bool IsOption(string arg) => arg.Length > 1 && arg[0] == '-' && !char.IsDigit(arg[1]) && arg[1] != '.';

    public string Get(string name, string fallback = "") =>
        Options.TryGetValue(name.TrimStart('-'), out var values) && values.Count > 0 ? values[^1] : fallback;

    public List<string> All(string name) => Options.TryGetValue(name.TrimStart('-'), out var values) ? values : new List<string>();

    public bool Flag(string name) => Options.ContainsKey(name.TrimStart('-')) && !Get(name).Equals("false", StringComparison.OrdinalIgnoreCase);

    public string Require(string name) =>
        Get(name) is { Length: > 0 } value && value != "true" ? value : throw new ArgumentException($"missing option --{name.TrimStart('-')}");
}
