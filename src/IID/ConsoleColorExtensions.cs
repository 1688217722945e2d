using System;

namespace IID
{
    /// <summary>
    /// Sets the console's text colour for the length of a using block.
    /// </summary>
    public static class ConsoleColorExtensions
    {
        /// <summary>
        /// The colour in force before is put back when the returned object is disposed.
        /// </summary>
        public static IDisposable AsForeground(this ConsoleColor color)
        {
            var restorer = new ForegroundRestorer(Console.ForegroundColor);
            Console.ForegroundColor = color;
            return restorer;
        }

        private class ForegroundRestorer : IDisposable
        {
            private ConsoleColor previous;

            public ForegroundRestorer(ConsoleColor previous)
            {
                this.previous = previous;
            }

            public void Dispose()
            {
                Console.ForegroundColor = previous;
            }
        }
    }
}
