using System.ComponentModel;
using System.IO;
using System.Text;

namespace KeyValueFormatterExample
{
    /// <summary>
    /// Splits map text into tokens: the braces, quoted strings with their quotes taken off, and
    /// bare words; progress is reported to the worker as the percentage of the stream read.
    /// </summary>
    public class CTokenReader
    {
        private StreamReader reader;
        private BackgroundWorker worker;
        private string peekedToken;
        private bool hasPeeked;
        private int lastProgress = -1;

        public CTokenReader(StreamReader reader, BackgroundWorker worker)
        {
            this.reader = reader;
            this.worker = worker;
        }

        /// <summary>
        /// Returns the next token and moves past it, or null at the end of the input.
        /// </summary>
        public string ReadToken()
        {
            var token = PeekToken();
            hasPeeked = false;
            return token;
        }

        /// <summary>
        /// Returns the next token without moving past it, or null at the end of the input.
        /// </summary>
        public string PeekToken()
        {
            if (!hasPeeked)
            {
                peekedToken = NextToken();
                hasPeeked = true;
            }
            return peekedToken;
        }

        private string NextToken()
        {
            while (reader.Peek() != -1 && char.IsWhiteSpace((char)reader.Peek()))
            {
                reader.Read();
            }
            ReportProgress();

            int c = reader.Read();
            if (c == -1)
            {
                return null;
            }
            if (c == '{' || c == '}')
            {
                return ((char)c).ToString();
            }

            var token = new StringBuilder();
            if (c == '"')
            {
                // There are no escapes: a quoted string runs to the next quote.
                while ((c = reader.Read()) != -1 && c != '"')
                {
                    token.Append((char)c);
                }
                return token.ToString();
            }

            token.Append((char)c);
            while ((c = reader.Peek()) != -1 && !char.IsWhiteSpace((char)c) && c != '"' && c != '{' && c != '}')
            {
                token.Append((char)reader.Read());
            }
            return token.ToString();
        }

        private void ReportProgress()
        {
            var length = reader.BaseStream.Length;
            int progress = length == 0 ? 100 : (int)(reader.BaseStream.Position * 100 / length);
            if (progress != lastProgress)
            {
                lastProgress = progress;
                worker.ReportProgress(progress);
            }
        }
    }
}
