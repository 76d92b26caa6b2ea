/*
 * Sets the console streams to UTF-8, reads the optional data-root argument, turns it (or a default
 * root) into a pipe name and runs the stdio bridge until input ends or Ctrl+C. A bad argument
 * exits with 2, any other failure with 1, and a normal end or a Ctrl+C with 0.
 */
using System.Text;
using PrintSplitter.Infrastructure.Mcp;

internal sealed class Program
{
    private static async Task<int> Main(string[] args)
    {
        // With no preamble, the first JSON line on standard output is not prefixed by a byte order
        // mark.
        Console.InputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        Console.OutputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        if (!PrintSplitter.Mcp.McpStdioBridge.TryParseDataRoot(args, out string? dataRoot, out string? error))
        {
            await Console.Error.WriteLineAsync($"[PrintSplitter.Mcp] {error}").ConfigureAwait(false);
            return 2;
        }

        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the default action keeps the process alive, so the token can stop the
            // read loop and the bridge can still flush pending replies.
            e.Cancel = true;
            cts.Cancel();
        };

        try
        {
            string pipeName = McpPipeName.GetPipeName(
                string.IsNullOrWhiteSpace(dataRoot)
                    ? McpPipeName.ResolveDefaultDataRoot()
                    : dataRoot);

            await PrintSplitter.Mcp.McpStdioBridge.RunAsync(
                    pipeName: pipeName,
                    input: Console.In,
                    output: Console.Out,
                    errorLog: Console.Error,
                    ct: cts.Token)
                .ConfigureAwait(false);

            return 0;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // A Ctrl+C stop counts as a normal exit.
            return 0;
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync($"[PrintSplitter.Mcp] Fatal error: {ex.Message}").ConfigureAwait(false);
            return 1;
        }
    }
}
