// Stand-in for the host's per-request Content-Security-Policy: views add sources, and the host
// writes them as the response header.
namespace BTCPayServer.Security;

public class ContentSecurityPolicies
{
    private readonly Dictionary<string, List<string>> _directives = new(StringComparer.OrdinalIgnoreCase);

    public void Add(string directive, string source)
    {
        if (!_directives.TryGetValue(directive, out var sources))
            _directives[directive] = sources = ["'self'"];
        if (!sources.Contains(source))
            sources.Add(source);
    }

    public override string ToString() =>
        string.Join("; ", _directives.Select(pair => $"{pair.Key} {string.Join(' ', pair.Value)}"));
}
