/*
 * WPF converter that shows a receipt method name as a Russian label and turns the label back into
 * the method name for two-way binding. The two switches mirror each other, so a value added to one
 * must also be added to the other. Any value that is not a string or not listed passes through
 * unchanged in both directions.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace NorbeRex.Helpers
{
    public class ReceiptMethodConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string methodName)
            {
                switch (methodName)
                {
                    case "SendSaleReceipt":
                        return "Чек продажи";
                    case "SendRefundReceipt":
                        return "Чек возврата";
                    case "SendAdvanceReceipt":
                        return "Авансовый чек";
                    case "SendCreditReceipt":
                        return "Кредитный чек";
                }
            }
            // Unknown names and non-string values are shown as given instead of being blanked.
            return value;
        }
        
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string displayName)
            {
                switch (displayName)
                {
                    case "Чек продажи":
                        return "SendSaleReceipt";
                    case "Чек возврата":
                        return "SendRefundReceipt";
                    case "Авансовый чек":
                        return "SendAdvanceReceipt";
                    case "Кредитный чек":
                        return "SendCreditReceipt";
                }
            }
            // Unmatched text is returned as it is, so a free-typed value reaches the source
            // unchanged.
            return value;
        }
    }
}
