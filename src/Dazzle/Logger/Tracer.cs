using System;

namespace Dazzle.Logger
{
    /// <summary>
    /// Trace output of the library, grouped by area.
    /// </summary>
    public static class Tracer
    {
        /// <summary>
        /// Trace output of the services part: each call writes the formatted message as one line
        /// to standard error.
        /// </summary>
        public static class DServices
        {
            public static void Trace(string format, params object[] args)
            {
                Console.Error.WriteLine(format, args);
            }

            public static void Error(string format, params object[] args)
            {
                Console.Error.WriteLine(format, args);
            }
        }
    }
}
