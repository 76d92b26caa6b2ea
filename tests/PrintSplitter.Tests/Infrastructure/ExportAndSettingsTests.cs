using PrintSplitter.Infrastructure.Mcp;

namespace PrintSplitter.Tests.Infrastructure;

public class McpSettingsTests
{
    [Fact]
    public void Pipe_name_is_stable_for_one_root_and_differs_between_roots()
    {
        var root = Path.Combine(Path.GetTempPath(), "ps-root");
        var name = McpPipeName.GetPipeName(root);
        Assert.Matches("^PrintSplitter\\.Mcp\\.v1\\.[0-9a-f]{16}$", name);
        Assert.Equal(name, McpPipeName.GetPipeName(root + Path.DirectorySeparatorChar));
        Assert.Equal(name, McpPipeName.GetPipeName(root.ToUpperInvariant()));
        Assert.NotEqual(name, McpPipeName.GetPipeName(root + "2"));
    }
}
