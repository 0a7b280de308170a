/*
 * Three receipt paper sizes, from Mm58 through Mm80.
 */
namespace NorbeRex.Printers
{
    public enum ReceiptPaper
    {
        Mm58,
        Mm70,
        Mm80
    }
}
