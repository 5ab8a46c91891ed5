/// <summary>
/// One CSV row describing a service, its forwarded ports and namespace.
/// </summary>
public class ForwardConfig
{
    public string? SvcName { get; set; }

    public int SourcePort { get; set; }

    public int TargetPort { get; set; } = 8080;

    public string? Namespace { get; set; } = "development";
}
