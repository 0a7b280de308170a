/*
 * Builds one ESC/POS job in memory. The constructor writes the printer reset, each call appends
 * command bytes or encoded text, and ToArray returns the whole job for sending.
 */
using System.IO;
using System.Text;

namespace NorbeRex.Printers
{
    /// <summary>
    /// Collects ESC/POS commands and text for one print job; text goes out in the given encoding.
    /// </summary>
    internal sealed class EscPosWriter
    {
        private const byte ESC = 0x1B, GS = 0x1D, LF = 0x0A;

        private readonly MemoryStream _buf = new MemoryStream();
        private readonly Encoding _encoding;

        public EscPosWriter(Encoding encoding)
        {
            _encoding = encoding;
            // Every job starts with a reset, so settings from a previous job do not carry over.
            Write(ESC, (byte)'@'); // initialize printer
        }

        public void AlignLeft() => Write(ESC, (byte)'a', 0);
        public void AlignCenter() => Write(ESC, (byte)'a', 1);
        public void AlignRight() => Write(ESC, (byte)'a', 2);

        public void Bold(bool on) => Write(ESC, (byte)'E', (byte)(on ? 1 : 0));

        public void Line(string text)
        {
            // Null text prints an empty line; text is not wrapped to the paper width.
            Write(_encoding.GetBytes(text ?? ""));
            Write(LF);
        }

        public void Separator(int widthChars) => Line(new string('-', widthChars));

        /// <summary>QR code model 2, error correction M, modules of moduleSize dots.</summary>
        public void QrCodeSimple(string data, int moduleSize)
        {
            byte[] bytes = _encoding.GetBytes(data ?? "");
            // The store command's length counts the three bytes written after the length field
            // plus the data. For example, 10 data bytes give 13, written as low byte 13 and high
            // byte 0; 300 bytes give 303, written as 47 and 1.
            int len = bytes.Length + 3;
            Write(GS, (byte)'(', (byte)'k', 4, 0, 49, 65, 50, 0);
            Write(GS, (byte)'(', (byte)'k', 3, 0, 49, 67, (byte)moduleSize);
            Write(GS, (byte)'(', (byte)'k', 3, 0, 49, 69, 49);
            Write(GS, (byte)'(', (byte)'k', (byte)(len % 256), (byte)(len / 256), 49, 80, 48);
            Write(bytes);
            Write(GS, (byte)'(', (byte)'k', 3, 0, 49, 81, 48);
        }

        /// <summary>
        /// The line count is cast to a byte, so values above 255 wrap.
        /// </summary>
        public void Feed(int lines) => Write(ESC, (byte)'d', (byte)lines);

        public void Cut() => Write(GS, (byte)'V', 0);

        /// <summary>
        /// Includes everything written so far, starting with the reset.
        /// </summary>
        public byte[] ToArray() => _buf.ToArray();

        private void Write(params byte[] bytes) => _buf.Write(bytes, 0, bytes.Length);
    }
}
