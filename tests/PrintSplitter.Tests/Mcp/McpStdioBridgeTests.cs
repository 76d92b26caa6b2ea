using System.Text.Json.Nodes;
using PrintSplitter.App.Services;
using PrintSplitter.Application.Mcp;
using PrintSplitter.Infrastructure.Mcp;
using PrintSplitter.Mcp;

namespace PrintSplitter.Tests.Mcp;

public class McpStdioBridgeTests
{
    private const string InitializeLine = """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2024-11-05"}}""";
    private const string InitializedLine = """{"jsonrpc":"2.0","method":"notifications/initialized"}""";
    private const string ToolsListLine = """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""";

    [Fact]
    public void Data_root_is_read_in_both_forms_and_a_missing_value_is_refused()
    {
        Assert.True(McpStdioBridge.TryParseDataRoot(["--verbose", "--data-root", " C:/a "], out var spaced, out _));
        Assert.Equal("C:/a", spaced);
        Assert.True(McpStdioBridge.TryParseDataRoot(["--data-root=C:/b"], out var joined, out _));
        Assert.Equal("C:/b", joined);
        Assert.True(McpStdioBridge.TryParseDataRoot([], out var none, out _));
        Assert.Null(none);

        Assert.False(McpStdioBridge.TryParseDataRoot(["--data-root"], out _, out var error));
        Assert.Contains("--data-root", error);
        Assert.False(McpStdioBridge.TryParseDataRoot(["--data-root=  "], out _, out _));
    }

    [Fact]
    public async Task Bridge_relays_initialize_and_tools_list_to_the_app_pipe_and_back()
    {
        var pipeName = McpPipeName.GetPipeName(Path.Combine(Path.GetTempPath(), "ps-mcp-" + Guid.NewGuid().ToString("N")));
        var protocol = ProtocolWithoutServices();
        await using var server = new McpNamedPipeServer(pipeName, protocol.HandleSessionAsync);
        server.Start();

        var output = new StringWriter();
        await McpStdioBridge.RunAsync(pipeName, new StringReader(string.Join("\n", InitializeLine, InitializedLine, ToolsListLine)), output, new StringWriter());

        var replies = Lines(output);
        Assert.Equal(2, replies.Count);
        var init = Reply(replies, 1)["result"]!;
        Assert.Equal(McpStdioBridge.LegacyProtocolVersion, init["protocolVersion"]!.GetValue<string>());
        Assert.Equal("9.9.9", init["serverInfo"]!["version"]!.GetValue<string>());
        var tools = Reply(replies, 2)["result"]!["tools"]!.AsArray().Select(tool => tool!["name"]!.GetValue<string>());
        Assert.Contains("list_printers", tools);
    }

    [Fact]
    public async Task Without_a_listening_app_the_bridge_answers_locally_with_app_not_running()
    {
        var pipeName = McpPipeName.GetPipeName(Path.Combine(Path.GetTempPath(), "ps-mcp-" + Guid.NewGuid().ToString("N")));
        const string callLine = """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"list_printers"}}""";
        var output = new StringWriter();
        var errors = new StringWriter();

        await McpStdioBridge.RunAsync(pipeName, new StringReader(string.Join("\n", InitializeLine, ToolsListLine, callLine)), output, errors,
            connectTimeout: TimeSpan.FromMilliseconds(100), serverVersion: "2.0.1");

        var replies = Lines(output);
        Assert.Equal(3, replies.Count);
        var init = Reply(replies, 1)["result"]!;
        Assert.Equal(McpStdioBridge.LegacyProtocolVersion, init["protocolVersion"]!.GetValue<string>());
        Assert.Equal("2.0.1", init["serverInfo"]!["version"]!.GetValue<string>());
        var error = Reply(replies, 2)["error"]!;
        Assert.Equal(-32001, error["code"]!.GetValue<int>());
        Assert.Equal(McpStdioBridge.AppNotRunningCode, error["data"]!["code"]!.GetValue<string>());
        var call = Reply(replies, 3)["result"]!;
        Assert.True(call["isError"]!.GetValue<bool>());
        Assert.Contains(McpStdioBridge.AppNotRunningCode, call["content"]![0]!["text"]!.GetValue<string>());
        Assert.Contains(pipeName, errors.ToString());
    }

    /// <summary>The app's side as MainViewModel joins it; initialize and tools/list reach none of the facade's services.</summary>
    internal static McpProtocolServer ProtocolWithoutServices() => new(new McpWorkspaceFacade(null!, null!, null!, null!, null!, null!, null!, null!,
        null!, null!, null!, null!, null!, null!, null!, null!), "9.9.9");

    private static List<JsonObject> Lines(StringWriter output) =>
        output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => JsonNode.Parse(line)!.AsObject()).ToList();

    private static JsonObject Reply(List<JsonObject> replies, int id) =>
        Assert.Single(replies, reply => reply["id"]?.GetValue<int>() == id);
}
