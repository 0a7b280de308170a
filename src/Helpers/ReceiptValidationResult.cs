/*
 * Collects validation errors one per line. The result stays valid while nothing has been added.
 * ErrorMessage removes only the final line break, so the text can be shown without a trailing
 * empty line.
 */
using System;
using System.Text;

namespace NorbeRex.Helpers
{
    public class ReceiptValidationResult
    {
        public StringBuilder Errors { get; } = new StringBuilder();
        public bool TasnifNotAvailable { get; set; }
        
        public bool IsValid => Errors.Length == 0;

        public string ErrorMessage
        {
            get
            {
                var message = Errors.ToString();
                // Only one trailing newline is removed; blank lines added as errors inside the
                // text remain.
                if (message.EndsWith(Environment.NewLine))
                {
                    message = message.Substring(0, message.Length - Environment.NewLine.Length);
                }
                return message;
            }
        }

        public void AddError(string error)
        {
            Errors.AppendLine(error);
        }
    }
}
