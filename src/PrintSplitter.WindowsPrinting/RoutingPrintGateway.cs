/*
 * Implements the print gateway by forwarding every call unchanged to one of two inner gateways,
 * chosen from the printer id alone. Each operation selects its target independently, so a job
 * submitted to a simulated id is queried, cancelled and counted on the simulator as long as
 * callers reuse the same id.
 */
using PrintSplitter.Application;

namespace PrintSplitter.WindowsPrinting;

/// <summary>
/// 按打印机 Id 是否带 SIM- 前缀来分发到模拟器或真实 Spooler。
/// 编排层永远只见 IPrintGateway，从不知道也不关心底层有无真机。
/// </summary>
public sealed class RoutingPrintGateway : IPrintGateway
{
    private readonly IPrintGateway _simulated;
    private readonly IPrintGateway _windows;

    public RoutingPrintGateway(IPrintGateway simulated, IPrintGateway windows)
    {
        _simulated = simulated;
        _windows = windows;
    }

    /// <summary>
    /// Reports false whichever gateways it wraps, even though calls may reach the simulator.
    /// </summary>
    public bool IsSimulation => false;

    public Task<PrintSubmissionResult> SubmitAsync(
        PrintSubmissionRequest request,
        CancellationToken cancellationToken = default) =>
        Select(request.PrinterId).SubmitAsync(request, cancellationToken);

    public Task<GatewayJobObservation> QueryAsync(
        string printerId,
        int windowsJobId,
        string documentName,
        CancellationToken cancellationToken = default) =>
        Select(printerId).QueryAsync(printerId, windowsJobId, documentName, cancellationToken);

    public Task<IReadOnlyList<GatewayJobObservation>> FindByDocumentNameAsync(
        string printerId,
        string documentName,
        CancellationToken cancellationToken = default) =>
        Select(printerId).FindByDocumentNameAsync(printerId, documentName, cancellationToken);

    public Task<long> GetQueuedImpressionsAsync(
        string printerId,
        CancellationToken cancellationToken = default) =>
        Select(printerId).GetQueuedImpressionsAsync(printerId, cancellationToken);

    public Task<bool> CancelAsync(
        string printerId,
        int windowsJobId,
        CancellationToken cancellationToken = default) =>
        Select(printerId).CancelAsync(printerId, windowsJobId, cancellationToken);

    /// <summary>
    /// The prefix match ignores case, so "sim-A" goes to the simulator; any other id, including an
    /// empty one, goes to the Windows gateway, and a null id throws.
    /// </summary>
    private IPrintGateway Select(string printerId) =>
        printerId.StartsWith("SIM-", StringComparison.OrdinalIgnoreCase) ? _simulated : _windows;
}
