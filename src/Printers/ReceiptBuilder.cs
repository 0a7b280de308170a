/*
 * Turns a fiscalized order, a day-end report model or a shift opening into a byte array of printer
 * output laid out for one of three paper widths. Each public Build method appends to the same _w
 * field in a fixed order: a centered header, a left-aligned body and separators, then a feed and a
 * cut. It returns _w.ToArray(). Column layout depends on _widthChars, which is set once in the
 * constructor, and every line goes through Pair, the wrap helpers or the item formatters so it
 * fits that width. Money arrives in hundredths and quantities in thousandths, and both are scaled
 * to decimals before printing.
 */
using NorbeRex;
using NorbeRex.FiscalDriveModels;
using NorbeRex.Models;
using NorbeRex.Properties;
using rkeeper.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace NorbeRex.Printers
{
    /// <summary>
    /// Fiskal chek uchun ESC/POS maket yaratuvchi builder.
    /// Qog'oz o'lchamiga (paper mode) moslab maket chiqaramiz.
    /// </summary>
    internal sealed class ReceiptBuilder
    {
        private readonly ReceiptPaper _paper;
        private readonly int _widthChars;
        private readonly EscPosWriter _w;

        public ReceiptBuilder(ReceiptPaper paper, Encoding encoding = null)
        {
            _paper = paper;
            // Characters per line: 80 mm gives 48, 70 mm gives 42, and any other paper value falls
            // back to 32. All padding, truncation and wrapping below depend on this number.
            _widthChars = paper == ReceiptPaper.Mm80 ? 48 : paper == ReceiptPaper.Mm70 ? 42 : 32;
            // When no encoding is given, UTF-8 is passed on.
            _w = new EscPosWriter(encoding ?? Encoding.UTF8);
        }

        /// <summary>
        /// Lays out the header, one block per item, the totals, the payment split and, for a signed
        /// order, the fiscal block with QR, then feeds and cuts. When groupItem is true, labeled
        /// items with the same name, price and VAT percent print as one row followed by all their
        /// MARK lines.
        /// </summary>
        public byte[] BuildFiscalCheck(FiscalizedOrder order,
            string header = "SOTUV CHEKI NUSHASI",
            bool groupItem = false)
        {
            if (order == null) throw new ArgumentNullException(nameof(order));

            // The printed time is the moment of building, not a time taken from the order.
            var now = DateTime.Now;

            // Totals are accumulated from each printed row's rounded values rather than read from
            // the order.
            decimal sumAmount = 0;
            decimal sumVat = 0;

            var legalName = AppSettings.Default.LegalName ?? "";
            var storeAddress = (AppSettings.Default.Address ?? "").Trim();
            var inn = AppSettings.Default.INN ?? "";

            // Built before printing, so an empty result later suppresses the QR.
            string qrUrl = BuildQrUrl(order);

            // ---------- HEADER ----------

            _w.AlignCenter();
            _w.Bold(true);
            // The header falls back to the default text when a caller passes null explicitly.
            _w.Line(header ?? "SOTUV CHEKI NUSHASI");
            _w.Bold(false);
            _w.Line("");

            _w.Bold(true);
            PrintWrappedCentered(legalName);
            _w.Bold(false);

            PrintWrappedCentered(storeAddress);
            _w.Line("INN " + inn);

            _w.AlignLeft();
            _w.Line(string.Format("Vaqt: {0:HH:mm} Sana: {1:dd.MM.yyyy}",
                now, now));

            _w.Separator(_widthChars);

            // ---------- Mahsulotlar ----------

            List<Item> itemsToPrint = order.ReceiptItems;
            Dictionary<Item, List<string>> labelGroups = null;

            if (groupItem)
            {
                // Grouping returns a new list, so order.ReceiptItems itself is not replaced.
                // labelGroups maps each merged row to the labels collected under it.
                var (groupedItems, groups) = GroupLabeledItems(order.ReceiptItems);
                itemsToPrint = groupedItems;
                labelGroups = groups;
            }

            // A null item list prints no rows and leaves both totals at zero.
            if (itemsToPrint != null)
            {
                foreach (var item in itemsToPrint)
                {
                    // Price and VAT are in hundredths, so Price 1250050 gives 12500.50. Price is
                    // added to the total as given, without multiplying by quantity.
                    decimal iSum = Math.Round(item.Price / 100M, 2);
                    decimal iVAT = Math.Round(item.VAT / 100M, 2);

                    sumAmount += iSum;
                    sumVat += iVAT;

                    // Amount is in thousandths, so 1500 gives 1.5. It is printed with invariant
                    // culture, so the decimal mark is always a dot.
                    double qty = item.Amount / 1000.0;
                    // Only the first line of a multi-line name goes into the bold item row; the
                    // other lines are wrapped underneath at normal weight.
                    var parts = (item.Name ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                    string firstLine = parts.Length > 0 ? parts[0] : "";

                    _w.Bold(true);

                    // 80 mm paper gets a single fixed-column row. Narrower paper wraps the name
                    // and puts quantity and sum on a right-aligned line below it.
                    if (_paper == ReceiptPaper.Mm80)
                    {
                        var qtyStr = qty.ToString(CultureInfo.InvariantCulture);
                        // "0.##" drops trailing zeros, so 12500.50 prints as 12500.5 and 100.00
                        // prints as 100.
                        var sumStr = iSum.ToString("0.##", CultureInfo.InvariantCulture);
                        PrintItem80(firstLine, qtyStr, sumStr);
                    }
                    else
                    {
                        var qtyStr = qty.ToString(CultureInfo.InvariantCulture);
                        var sumStr = iSum.ToString("0.##", CultureInfo.InvariantCulture);
                        PrintItemNarrow(firstLine, qtyStr, sumStr);
                    }

                    _w.Bold(false);

                    // Mahsulot nomining qo‘shimcha qatorlari
                    if (parts.Length > 1)
                    {
                        for (int i = 1; i < parts.Length; i++)
                        {
                            // Blank continuation lines, such as one left by a trailing newline,
                            // are skipped.
                            if (string.IsNullOrWhiteSpace(parts[i])) continue;
                            PrintWrappedLeft(parts[i]);
                        }
                    }

                    // Sh.J. QQS %
                    _w.Line(Pair(
                        string.Format("Sh.J. QQS {0}%", item.VATPercent),
                        iVAT.ToString("0.##", CultureInfo.InvariantCulture)));

                    // SPIC / Barcode
                    if (!string.IsNullOrEmpty(item.SPIC))
                    {
                        // The barcode is shown only alongside a SPIC; an item with a barcode but
                        // no SPIC prints neither.
                        if (string.IsNullOrEmpty(item.Barcode))
                        {
                            _w.Line(Pair("MXIK\\Sh.k", item.SPIC));
                        }
                        else
                        {
                            _w.Line(Pair("MXIK\\Sh.k", item.SPIC + " \\ " + item.Barcode));
                        }
                    }

                    // MARK (Label)
                    if (!string.IsNullOrWhiteSpace(item.Label))
                    {
                        // Control characters are stripped so that only printable characters of the
                        // marking code reach the line.
                        var label = RemoveControlCharacters(item.Label);
                        _w.Line(Pair("MARK", label));
                    }
                    else if (groupItem && labelGroups != null)
                    {
                        // Merged rows reach this branch because their Label was set to null. The
                        // row itself is the key, so an unlabeled item with the same name, price
                        // and VAT percent prints none of the group's labels.
                        if (labelGroups.ContainsKey(item))
                        {
                            foreach (var lbl in labelGroups[item])
                            {
                                var cleanLbl = RemoveControlCharacters(lbl);
                                _w.Line(Pair("MARK", cleanLbl));
                            }
                        }
                    }
                    _w.Separator(_widthChars);
                }
            }

            // A missing Receipt prints both payment amounts as 0.
            var receivedCash = order.Receipt != null ? ToSum(order.Receipt.ReceivedCash) : 0M;
            var receivedCard = order.Receipt != null ? ToSum(order.Receipt.ReceivedCard) : 0M;

            _w.Bold(true);
            _w.Line(Pair(
                "Jami:",
                sumAmount.ToString("0.##", CultureInfo.InvariantCulture)));
            _w.Bold(false);

            _w.Line(Pair(
                "Sh.J. jami QQS",
                sumVat.ToString("0.##", CultureInfo.InvariantCulture)));

            _w.Separator(_widthChars);

            _w.Bold(true);
            _w.Line("To'lov shakli:");
            _w.Bold(false);

            // Zero or negative amounts print as a plain 0 instead of being formatted.
            _w.Line(Pair(
                "Naqd:",
                receivedCash > 0 ? receivedCash.ToString("0.##", CultureInfo.InvariantCulture) : "0"));

            _w.Line(Pair(
                "Plastik:",
                receivedCard > 0 ? receivedCard.ToString("0.##", CultureInfo.InvariantCulture) : "0"));

            _w.Line(Pair("Check turi:", order.IsRefund ? "Qaytarish" : "Xarid"));

            // ---------- Fiskal ma'lumot + QR ----------

            if (!string.IsNullOrEmpty(order.FiscalSign))
            {
                // This block runs only for signed orders, so an unsigned receipt omits the fiscal
                // lines and the QR entirely.
                string serialNumber = global::rkeeper.Helpers.Utils.GetSN();

                _w.Line("");
                _w.Bold(true);
                _w.Line("Fiskal ma'lumot");
                _w.Bold(false);

                _w.Line(Pair("Check raqami:", order.ReceiptSeq));
                _w.Line(Pair("FM raqami:", order.TerminalId));
                _w.Line(Pair("Virtual kassa S/R:", serialNumber));
                _w.Line(Pair("Fiskal belgi:", order.FiscalSign));

                // QR ni ESC/POS orqali chiqaramiz
                if (!string.IsNullOrEmpty(qrUrl))
                {
                    _w.Line("");
                    _w.AlignCenter();

                    // printerning widthChars iga qarab modul o‘lchamini hal qilish mumkin
                    int moduleSize =
                        _paper == ReceiptPaper.Mm80 ? 8 :
                        _paper == ReceiptPaper.Mm70 ? 9 : 6;

                    _w.QrCodeSimple(qrUrl, moduleSize);
                    // Alignment is reset so the feed and cut that follow start left-aligned.
                    _w.AlignLeft();
                }
            }

            _w.Feed(3);
            _w.Cut();

            return _w.ToArray();
        }

        // ---------- Yordamchi guruhlash ----------

        private static (List<Item>, Dictionary<Item, List<string>>) GroupLabeledItems(List<Item> items)
        {
            // Merges items that carry a label and share name, price and VAT percent. Unlabeled
            // items pass through unchanged and keep their position. A null list yields two nulls,
            // which the caller's null check turns into no rows.
            if (items == null)
                return (null, null);

            var result = new List<Item>(items.Count);
            var map = new Dictionary<string, Item>();
            var groups = new Dictionary<Item, List<string>>();

            foreach (var it in items)
            {
                if (string.IsNullOrWhiteSpace(it.Label))
                {
                    result.Add(it);
                    continue;
                }

                string key = $"{it.Name}|{it.Price}|{it.VATPercent}";

                // A repeat adds its Amount, Price and VAT to the first copy and appends its label,
                // while the other fields stay those of the first occurrence. For example, two
                // labeled items with Amount 1000 and Price 800000 each become one row with Amount
                // 2000, Price 1600000 and two labels.
                if (map.TryGetValue(key, out Item exist))
                {
                    exist.Amount += it.Amount;
                    exist.Price += it.Price;
                    exist.VAT += it.VAT;
                    groups[exist].Add(it.Label);
                }
                else
                {
                    // This copy is what later repeats are added into. Its Label is null, so the
                    // print loop takes the group branch for it.
                    var clone = new Item
                    {
                        Name = it.Name,
                        Price = it.Price,
                        VATPercent = it.VATPercent,
                        Amount = it.Amount,
                        VAT = it.VAT,
                        SPIC = it.SPIC,
                        Barcode = it.Barcode,
                        Label = null // birlashtirilgan qatora alohida label chiqmaydi
                    };

                    map[key] = clone;
                    // The copy is added to result at its first occurrence, so a merged row appears
                    // where the first labeled item stood.
                    result.Add(clone);
                    groups[clone] = new List<string> { it.Label };
                }
            }

            return (result, groups);
        }

        // ---------- Yordamchi format funksiyalar ----------

        private string Center(string text)
        {
            if (text == null) text = "";
            if (text.Length >= _widthChars) return text.Substring(0, _widthChars);

            int pad = (_widthChars - text.Length) / 2;
            return new string(' ', pad) + text;
        }

        private void PrintWrappedCentered(string text)
        {
            // Null, empty or whitespace-only text prints nothing, not even a blank line.
            if (string.IsNullOrWhiteSpace(text)) return;

            foreach (var line in WrapByWords(text, _widthChars))
            {
                _w.AlignCenter();
                _w.Line(line);
            }

            // Alignment goes back to left so the lines that follow aren't centered.
            _w.AlignLeft();
        }

        private void PrintWrappedLeft(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;

            foreach (var line in WrapByWords(text, _widthChars))
            {
                _w.AlignLeft();
                _w.Line(line);
            }
        }

        private string Pair(string left, string right)
        {
            if (left == null) left = "";
            if (right == null) right = "";

            // The right text takes priority, and the left text is cut to what remains minus one
            // space. At 32 chars, "Jami:" (5) and "12500.5" (7) get 20 spaces between them. If the
            // right text takes the width minus one or more, as a marking code on narrow paper,
            // maxLeft is 0 or less: the left text, cut to the width, gets its own line and the
            // whole right text follows, broken into lines of the width.
            for (int i = _widthChars; i < right.Length; i += _widthChars + 1)
                right = right.Insert(i, "\n");

            int maxLeft = _widthChars - right.Length - 1;
            if (maxLeft < 1) return left.Substring(0, Math.Min(_widthChars, left.Length)) + "\n" + right;

            if (left.Length > maxLeft)
                left = left.Substring(0, maxLeft);

            int spaces = _widthChars - left.Length - right.Length;
            if (spaces < 1) spaces = 1;

            return left + new string(' ', spaces) + right;
        }

        private void PrintItem80(string name, string qty, string sum)
        {
            // At 48 chars the name column is 48 − 13 − 6 = 29. Each field is cut to its column and
            // padded: the name is left-aligned, and qty and sum are right-aligned, so the sum ends
            // exactly at the right edge.
            const int sumCol = 13;
            const int qtyCol = 6;

            int nameCol = _widthChars - sumCol - qtyCol;
            if (nameCol < 10) nameCol = 10;

            name = name ?? "";
            qty = qty ?? "";
            sum = sum ?? "";

            if (sum.Length > sumCol) sum = sum.Substring(0, sumCol);
            if (qty.Length > qtyCol) qty = qty.Substring(0, qtyCol);
            if (name.Length > nameCol) name = name.Substring(0, nameCol);

            string line =
                name.PadRight(nameCol) +
                qty.PadLeft(qtyCol) +
                sum.PadLeft(sumCol);

            _w.AlignLeft();
            _w.Line(line);
        }

        private void PrintItemNarrow(string name, string qty, string sum)
        {
            // The name may span several lines, and quantity and sum are separated by two spaces on
            // the line below.
            PrintWrappedLeft(name);
            _w.AlignRight();
            _w.Line(qty + "  " + sum);
            _w.AlignLeft();
        }

        private static IEnumerable<string> WrapByWords(string text, int width)
        {
            if (string.IsNullOrEmpty(text))
                yield break;

            // Carriage returns are removed and the ends trimmed before the length test, so a short
            // text comes back as a single line.
            text = text.Replace("\r", "").Trim();

            if (text.Length <= width)
            {
                yield return text;
                yield break;
            }

            // Runs of spaces collapse because empty entries are dropped.
            var words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var line = new StringBuilder();

            foreach (var word in words)
            {
                if (line.Length == 0)
                {
                    if (word.Length <= width)
                    {
                        line.Append(word);
                    }
                    else
                    {
                        // A word longer than the width is emitted as its first width characters
                        // alone on a line, and the rest of that word is not printed.
                        yield return word.Substring(0, width);
                    }
                }
                else
                {
                    if (line.Length + 1 + word.Length <= width)
                    {
                        line.Append(' ').Append(word);
                    }
                    else
                    {
                        // The current line is flushed before the word that doesn't fit starts a
                        // new one.
                        yield return line.ToString();
                        line.Clear();

                        if (word.Length <= width)
                            line.Append(word);
                        else
                            yield return word.Substring(0, width);
                    }
                }
            }

            // The last partly filled line would otherwise be lost.
            if (line.Length > 0)
                yield return line.ToString();
        }

        // ---------- Qolgan overloadlar (Z-report, Open-shift) ----------

        private static string RemoveControlCharacters(string input)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(input)) return input;

            var sb = new System.Text.StringBuilder(input.Length);
            foreach (var c in input)
            {
                if (!char.IsControl(c))
                    sb.Append(c);
            }
            return sb.ToString();
        }

        private static decimal ToSum(long value)
        {
            // Converts hundredths to a decimal, so 150075 gives 1500.75.
            return Math.Round(value / 100M, 2);
        }

        private static string BuildQrUrl(FiscalizedOrder order)
        {
            try
            {
                // A ready URL from the order takes priority. Any escaped "&amp;" is turned back
                // into a plain ampersand so the query parameters stay separate.
                if (!string.IsNullOrEmpty(order.QRCodeURL))
                    return order.QRCodeURL.Replace("&amp;", "&");

                // Otherwise a URL is built only when terminal, receipt number, date-time and
                // fiscal sign are all present, with the values appended without encoding. Any
                // other case returns an empty string, which suppresses the QR.
                if (!string.IsNullOrEmpty(order.TerminalId) &&
                    !string.IsNullOrEmpty(order.ReceiptSeq) &&
                    !string.IsNullOrEmpty(order.DateTime) &&
                    !string.IsNullOrEmpty(order.FiscalSign))
                {
                    return "https://ofd.soliq.uz/check?t=" + order.TerminalId +
                           "&r=" + order.ReceiptSeq +
                           "&c=" + order.DateTime +
                           "&s=" + order.FiscalSign;
                }
            }
            catch { }

            return "";
        }

        /// <summary>
        /// Prints the day-end summary: cash and card sales and refunds, then combined totals and
        /// counts, then the terminal ID and serial number.
        /// </summary>
        public byte[] BuildReport(
            GetZReportInfoResultModel zReportInfo,
            string reportTitle,
            string cashierName)
        {
            if (zReportInfo == null) throw new ArgumentNullException(nameof(zReportInfo));

            var now = DateTime.Now;
            var legalName = AppSettings.Default.LegalName ?? "";
            var storeAddress = (AppSettings.Default.Address ?? "").Trim();
            var inn = AppSettings.Default.INN ?? "";
            // The Kassa line prints only when CashName is set.
            var cashName = AppSettings.Default.CashName ?? "";

            _w.AlignCenter();
            _w.Bold(true);
            _w.Line(reportTitle ?? "Отчёт");
            _w.Bold(false);

            PrintWrappedCentered(legalName);
            PrintWrappedCentered(storeAddress);

            _w.AlignLeft();
            _w.Line(Pair(
                string.Format("Sana: {0:dd.MM.yyyy}", now),
                string.Format("Vaqt: {0:HH:mm}", now)));
            _w.Line(Pair("INN", inn));

            if (!string.IsNullOrEmpty(cashName))
                _w.Line(Pair("Kassa:", cashName));

            if (!string.IsNullOrEmpty(cashierName))
                _w.Line(Pair("Kassir:", cashierName));

            _w.Separator(_widthChars);
            var openTime = zReportInfo.OpenTime;
            // OpenTime is reformatted only when it parses with the current culture and isn't
            // DateTime.MinValue. Otherwise the raw string is printed as received.
            if (DateTime.TryParse(openTime, out var parsed) && parsed != DateTime.MinValue)
            {
                openTime = parsed.ToString("yyyy-MM-dd HH:mm:ss");
            }
            _w.Line("Smena ochilgan vaqt");
            _w.Line(openTime);
            _w.Bold(true);
            _w.Line("Naqd:");
            _w.Bold(false);

            // N2 with invariant culture adds comma grouping, so 123456789 hundredths prints as
            // 1,234,567.89.
            _w.Line(Pair("Sotuv", ToSum(zReportInfo.TotalSaleCash).ToString("N2", CultureInfo.InvariantCulture)));
            _w.Line(Pair("Qaytarish", ToSum(zReportInfo.TotalRefundCash).ToString("N2", CultureInfo.InvariantCulture)));

            _w.Line("");
            _w.Bold(true);
            _w.Line("Plastik:");
            _w.Bold(false);

            _w.Line(Pair("Sotuv", ToSum(zReportInfo.TotalSaleCard).ToString("N2", CultureInfo.InvariantCulture)));
            _w.Line(Pair("Qaytarish", ToSum(zReportInfo.TotalRefundCard).ToString("N2", CultureInfo.InvariantCulture)));

            _w.Line("");
            _w.Separator(_widthChars);

            _w.Bold(true);
            _w.AlignCenter();
            _w.Line("Jami");
            _w.Bold(false);
            _w.AlignLeft();

            // Cash and card are added in hundredths before conversion, so each total is rounded
            // once.
            decimal totalSale = ToSum(zReportInfo.TotalSaleCash + zReportInfo.TotalSaleCard);
            decimal totalRefund = ToSum(zReportInfo.TotalRefundCash + zReportInfo.TotalRefundCard);

            _w.Line(Pair("Sotuv", totalSale.ToString("N2", CultureInfo.InvariantCulture)));
            // Counts use N0, so 1500 prints as 1,500.
            _w.Line(Pair("Sotuv soni", zReportInfo.TotalSaleCount.ToString("N0", CultureInfo.InvariantCulture)));
            _w.Line(Pair("Qaytarish", totalRefund.ToString("N2", CultureInfo.InvariantCulture)));
            _w.Line(Pair("Qaytarish soni", zReportInfo.TotalRefundCount.ToString("N0", CultureInfo.InvariantCulture)));

            _w.Line("");

            _w.Line(Pair("FM raqami:", zReportInfo.TerminalID ?? ""));
            _w.Line(Pair("Kassa S/R:", global::rkeeper.Helpers.Utils.GetSN()));

            _w.Feed(3);
            _w.Cut();

            return _w.ToArray();
        }

        /// <summary>
        /// Prints the shift-opening slip. The opening time printed is the build time, and a null
        /// terminal ID shows as empty.
        /// </summary>
        public byte[] BuildOpenShift(
            string terminalID,
            string cashierName)
        {
            var now = DateTime.Now;
            var legalName = AppSettings.Default.LegalName ?? "";
            var storeAddress = (AppSettings.Default.Address ?? "").Trim();
            var inn = AppSettings.Default.INN ?? "";

            _w.AlignCenter();
            _w.Bold(true);
            _w.Line("Smenani ochish");
            _w.Bold(false);

            PrintWrappedCentered(legalName);
            PrintWrappedCentered(storeAddress);

            _w.AlignLeft();
            _w.Line(Pair(
                string.Format("Sana: {0:dd.MM.yyyy}", now),
                string.Format("Vaqt: {0:HH:mm}", now)));
            _w.Line(Pair("INN", inn));

            if (!string.IsNullOrEmpty(cashierName))
            {
                _w.Line("Kassir");
                // The cashier name goes on its own wrapped lines under the label rather than
                // through Pair, so a long name isn't cut off.
                PrintWrappedLeft(cashierName);
            }

            _w.Separator(_widthChars);

            _w.Line("Smena ochilgan vaqt");
            _w.Line(string.Format("{0:yyyy-MM-dd HH:mm:ss}", now));

            _w.Line("");
            _w.Line(Pair("FM", terminalID ?? ""));
            _w.Line(Pair("Kassa S/N", global::rkeeper.Helpers.Utils.GetSN()));

            _w.Feed(3);
            _w.Cut();

            return _w.ToArray();
        }
    }
}
