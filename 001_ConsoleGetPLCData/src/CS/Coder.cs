using System.IO;
using System.Text;

namespace ConsoleGetPLCData.CS
{
    /// <summary>
    /// Turns text into bytes and back for the TCP server, reads files to send, and appends received
    /// text to its monitor file, all in one encoding.
    /// </summary>
    public class Coder
    {
        /// <summary>
        /// The encodings on offer; Default is the system's default encoding.
        /// </summary>
        public enum EncodingMothord
        {
            Default
        }

        private Encoding _encoding;

        public Coder(EncodingMothord encodingMothord)
        {
            _encoding = Encoding.Default;
        }

        public byte[] GetTextBytes(string datagram)
        {
            return _encoding.GetBytes(datagram);
        }

        public byte[] GetFileBytes(string filePath)
        {
            return File.ReadAllBytes(filePath);
        }

        public string GetEncodingString(byte[] dataBytes, int index, int count)
        {
            return _encoding.GetString(dataBytes, index, count);
        }

        /// <summary>
        /// Appends the text to the file, creating it when missing.
        /// </summary>
        public void WriteFile(string filePath, string datagram)
        {
            File.AppendAllText(filePath, datagram, _encoding);
        }
    }
}
