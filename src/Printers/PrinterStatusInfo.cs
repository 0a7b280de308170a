/*
 * Declares PrinterStatusInfo as a public class with no members.
 */
namespace NorbeRex.Printers
{
    public class PrinterStatusInfo
    {
    }
}
