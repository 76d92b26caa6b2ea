/*
 * Contract for choosing a printer for one child job from printer snapshots.
 */
namespace PrintSplitter.Domain;

public interface IPrintScheduler
{
    PrinterAssignment SelectPrinter(
        PrintChildJob job,
        IReadOnlyList<PrinterSchedulingSnapshot> printers);
}
