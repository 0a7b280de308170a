/*
 * Builds ESC/POS print jobs with ReceiptBuilder at paper widths of 32, 42 and 48 characters and
 * checks both the raw bytes and the printed text. Builder resets the settings, fills in the shop
 * and cash register details and makes the builder from them. Lines strips the command bytes,
 * splits the text at line feeds, and enforces the width and the closing feed and cut. Pair
 * rebuilds a left-and-right justified row, so expected lines are written by content rather than by
 * spacing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NorbeRex.FiscalDriveModels;
using NorbeRex.Models;
using NorbeRex.Printers;
using Xunit;

namespace NorbeRex.Tests
{
    public class ReceiptBuilderTests
    {
        static readonly Encoding Cp866 = Encoding.GetEncoding("cp866");
        static readonly byte[] FeedAndCut = { 0x1B, (byte)'d', 3, 0x1D, (byte)'V', 0 };

        // As EscPosPrinter builds before sending: paper from the settings' width, cp866.
        static ReceiptBuilder Builder(int paperWidth)
        {
            var s = TestEnvironment.Reset();
            s.PaperWidth = paperWidth;
            s.LegalName = "ООО Тест Савдо";
            s.Address = "г. Ташкент, Юнусабадский район, улица Амира Темура, дом 108";
            s.INN = "301234567";
            s.CashName = "Kassa-1";
            s.FiscalSN = "VG0123456789";
            // The paper comes from the settings just changed, so the assignments above must come
            // before this call.
            return new ReceiptBuilder(EscPosPrinter.GetPaperFromSettings(), EscPosPrinter.GetEncoding());
        }

        // The printed lines (text between line feeds, ESC/POS commands taken out, decoded from cp866),
        // each checked to fit the paper; the job must end with the feed and the cut.
        static List<string> Lines(byte[] data, int width)
        {
            var lines = new List<string>();
            var text = new List<byte>();
            for (int i = 0; i < data.Length; i++)
            {
                // ESC @ takes two bytes and every other ESC command here takes three; i moves to
                // the last byte of the command, and the loop step passes it. GS V takes three
                // bytes, and any other GS command is read as GS ( k pL pH with a payload of pL +
                // 256 * pH bytes. For GS ( k 3 0 49 67 8, i moves on by 4 + 3 = 7 to the last
                // byte.
                if (data[i] == 0x1B) i += data[i + 1] == '@' ? 1 : 2;
                else if (data[i] == 0x1D) i += data[i + 1] == 'V' ? 2 : 4 + data[i + 3] + 256 * data[i + 4];
                else if (data[i] == 0x0A) { lines.Add(Cp866.GetString(text.ToArray())); text.Clear(); }
                else text.Add(data[i]);
            }
            // Any bytes left here were printed without a closing line feed.
            Assert.Empty(text);
            Assert.All(lines, l => Assert.True(l.Length <= width, l));
            Assert.Equal(FeedAndCut, data.Skip(data.Length - FeedAndCut.Length));
            return lines;
        }

        /// <summary>
        /// Item rows are the lines after the first separator that starts with ---; the separator
        /// itself is skipped, and with no separator the result is empty.
        /// </summary>
        static IEnumerable<string> Items(List<string> lines) => lines.SkipWhile(l => !l.StartsWith("---")).Skip(1);

        /// <summary>
        /// This pads the right part so the row is exactly width characters: Pair("Jami:", "53000",
        /// 48) is the 5-character label followed by 53000 right-aligned in 43 characters. A left
        /// part wider than width makes PadLeft throw ArgumentOutOfRangeException.
        /// </summary>
        static string Pair(string left, string right, int width) => left + right.PadLeft(width - left.Length);

        /// <summary>
        /// Byte sequences are compared as dash-separated hex text, so StartsWith and Contains can
        /// find a run of bytes anywhere in the job.
        /// </summary>
        static string Hex(IEnumerable<byte> bytes) => BitConverter.ToString(bytes.ToArray());

        [Fact]
        public void ZReportOn58mm()
        {
            var z = new GetZReportInfoResultModel
            {
                TotalSaleCash = 123456789, TotalSaleCard = 50000, TotalRefundCash = 1000,
                TotalSaleCount = 1500, TotalRefundCount = 2, TerminalID = "UZ170703100123",
                OpenTime = "2024-05-01 09:15:00"
            };
            var data = Builder(32).BuildReport(z, "Smenani yopish", "Алишер Каримов");
            var lines = Lines(data, 32);

            // ESC @, then the title centered and in bold
            Assert.StartsWith("1B-40-1B-61-01-1B-45-01-" + Hex(Cp866.GetBytes("Smenani yopish\n")) + "-1B-45-00", Hex(data));
            // The address wraps at word boundaries: the first part is 31 characters, and adding
            // the next word would pass 32.
            Assert.Equal(new[] { "ООО Тест Савдо", "г. Ташкент, Юнусабадский район,", "улица Амира Темура, дом 108" }, lines.Skip(1).Take(3));
            Assert.Contains(Pair("Kassir:", "Алишер Каримов", 32), lines);
            Assert.Contains(Pair("Kassa:", "Kassa-1", 32), lines);
            Assert.Contains("2024-05-01 09:15:00", lines);
            // Amounts are in hundredths: 123456789 prints as 1,234,567.89. Adding the card total
            // of 50000 gives 123506789, the 1,235,067.89 line. The refund of 1000 prints as 10.00,
            // and the count of 1500 as 1,500.
            Assert.Contains(Pair("Sotuv", "1,234,567.89", 32), lines);
            Assert.Contains(Pair("Sotuv", "1,235,067.89", 32), lines);
            Assert.Contains(Pair("Sotuv soni", "1,500", 32), lines);
            Assert.Contains(Pair("Qaytarish", "10.00", 32), lines);
            Assert.Contains(Pair("Kassa S/R:", "VG0123456789", 32), lines);
        }

        [Fact]
        public void FiscalCheckOn80mm()
        {
            var order = new FiscalizedOrder
            {
                TerminalId = "UZ170703100123", ReceiptSeq = "42", FiscalSign = "123456789012",
                QRCodeURL = "https://ofd.soliq.uz/check?t=UZ170703100123&amp;r=42&amp;c=20240501101500&amp;s=123456789012",
                Receipt = new Receipt { ReceivedCash = 3000000, ReceivedCard = 2300000 },
                ReceiptItems = new List<Item>
                {
                    new Item { Name = "Плов\nс говядиной", Amount = 1500, Price = 4500000, VAT = 482143, VATPercent = 12,
                               SPIC = "10202001001000000", Barcode = "4780000000001" },
                    new Item { Name = "Coca-Cola 0.5", Amount = 1000, Price = 800000, VAT = 85714, VATPercent = 12,
                               Label = "0104780000000001\u001d21abc" },
                }
            };
            var data = Builder(48).BuildFiscalCheck(order, "SOTUV CHEKI");
            var lines = Lines(data, 48);

            // The name splits at its line feed. The first row is 29 + 6 + 13 = 48 characters: the
            // name, the quantity 1500 in thousandths shown as 1.5, and the line sum 4500000 shown
            // as 45000. The VAT of 482143 prints as 4821.43, and the code and barcode share one
            // row.
            Assert.Equal(new[] { "Плов".PadRight(29) + "1.5".PadLeft(6) + "45000".PadLeft(13), "с говядиной",
                    Pair("Sh.J. QQS 12%", "4821.43", 48), Pair("MXIK\\Sh.k", "10202001001000000 \\ 4780000000001", 48) },
                Items(lines).Take(4));
            // The group separator inside the label is left out of the printed mark.
            Assert.Contains(Pair("MARK", "010478000000000121abc", 48), lines);
            // The total of 53000 is the two line sums, 45000 and 8000; cash of 3000000 and card of
            // 2300000 print as 30000 and 23000.
            Assert.Contains(Pair("Jami:", "53000", 48), lines);
            Assert.Contains(Pair("Naqd:", "30000", 48), lines);
            Assert.Contains(Pair("Plastik:", "23000", 48), lines);
            Assert.Contains(Pair("Fiskal belgi:", "123456789012", 48), lines);

            // QR model 2, module size 8 for 80 mm, the URL with plain ampersands, then printed
            var url = Encoding.ASCII.GetBytes("https://ofd.soliq.uz/check?t=UZ170703100123&r=42&c=20240501101500&s=123456789012");
            // The store command's length byte counts the URL plus the three bytes 49 80 48 ahead
            // of it, and its high byte is 0.
            var qr = new byte[] { 0x1B, (byte)'a', 1,
                    0x1D, 0x28, 0x6B, 4, 0, 49, 65, 50, 0, 0x1D, 0x28, 0x6B, 3, 0, 49, 67, 8, 0x1D, 0x28, 0x6B, 3, 0, 49, 69, 49,
                    0x1D, 0x28, 0x6B, (byte)(url.Length + 3), 0, 49, 80, 48 }
                .Concat(url).Concat(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 49, 81, 48, 0x1B, (byte)'a', 0 });
            Assert.Contains(Hex(qr), Hex(data));
        }

        [Fact]
        public void OpenShiftOn70mm()
        {
            var data = Builder(42).BuildOpenShift("UZ170703100123", "Каримов Алишер Бахтиёрович, старший кассир смены");
            var lines = Lines(data, 42);

            Assert.Equal("Smenani ochish", lines[0]);
            Assert.Contains(Pair("INN", "301234567", 42), lines);
            // The cashier line fills exactly 42 characters through кассир, so смены wraps to a
            // line of its own, and the separator follows.
            Assert.Equal(new[] { "Kassir", "Каримов Алишер Бахтиёрович, старший кассир", "смены", new string('-', 42) },
                lines.SkipWhile(l => l != "Kassir").Take(4));
            Assert.Contains(Pair("FM", "UZ170703100123", 42), lines);
            Assert.Contains(Pair("Kassa S/N", "VG0123456789", 42), lines);
        }

        [Fact]
        public void GroupedLabeledItemsPrintOneRowWithEveryMarkOnNarrowPaper()
        {
            Item Cola(string label) => new Item { Name = "Coca-Cola 0.5", Amount = 1000, Price = 800000, VAT = 85714, VATPercent = 12, Label = label };
            // the third Cola is unlabeled, so it stays a row of its own with no MARK lines
            var order = new FiscalizedOrder { ReceiptItems = new List<Item> { Cola("AAA"), Cola("BBB"), Cola(null) } };

            var data = Builder(32).BuildFiscalCheck(order, groupItem: true);
            var lines = Lines(data, 32);

            // The two labeled items merge into one row: quantity 2, sum 2 × 8000 = 16000, and VAT
            // 2 × 85714 = 171428 shown as 1714.28, followed by both marks. The unlabeled one keeps
            // 1, 8000 and 857.14. At 32 characters, the name takes its own line and the quantity
            // and sum follow on the next.
            Assert.Equal(new[] { "Coca-Cola 0.5", "2  16000", Pair("Sh.J. QQS 12%", "1714.28", 32), Pair("MARK", "AAA", 32), Pair("MARK", "BBB", 32),
                    new string('-', 32), "Coca-Cola 0.5", "1  8000", Pair("Sh.J. QQS 12%", "857.14", 32), new string('-', 32) },
                Items(lines).Take(10));
            Assert.Contains(Pair("Jami:", "24000", 32), lines);
            // the ESC a 2 right alignment of the quantity and sum
            Assert.Contains(Hex(new byte[] { 0x1B, (byte)'a', 2 }.Concat(Encoding.ASCII.GetBytes("2  16000\n"))), Hex(data));
            // No terminal, receipt number or fiscal sign is set on this order, and the check must
            // carry no fiscal data heading.
            Assert.DoesNotContain("Fiskal ma'lumot", lines);
        }

        [Fact]
        public void SignedCheckOn58mmKeepsTheMarkAndTheQrOnThePaper()
        {
            var mark = "0104780000000001215ABCDEFGHIJKL\u001d93Ab1c";
            var order = new FiscalizedOrder
            {
                TerminalId = "UZ170703100123", ReceiptSeq = "42", DateTime = "20240501101500", FiscalSign = "123456789012",
                ReceiptItems = new List<Item> { new Item { Name = "Pivo 0.5", Amount = 1000, Price = 1500000, VAT = 160714, VATPercent = 12, Label = mark } }
            };
            var data = Builder(32).BuildFiscalCheck(order);
            var lines = Lines(data, 32);

            // the code is longer than the line: the label on its own line, then all of the code
            var code = mark.Replace("\u001d", "");
            // With the group separator removed, the code has 37 characters, so it prints as 32
            // characters and then 5.
            Assert.Equal(new[] { "MARK", code.Substring(0, 32), code.Substring(32) }, lines.SkipWhile(l => !l.StartsWith("MARK")).Take(3));

            // the 80-byte URL makes a version 5 QR (37 modules a side at level M); a 58 mm head prints 384 dots
            var at = Hex(data).IndexOf("1D-28-6B-03-00-31-43-") / 3 + 7;
            // A module size of 10 gives 370 dots and passes; 11 would need 407.
            Assert.True(data[at] * 37 <= 384, "module size " + data[at]);
        }
    }
}
