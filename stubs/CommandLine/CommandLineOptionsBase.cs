// Stand-in for the CommandLine parsing library: the base of an options class, which keeps what the last parse found
// besides the option values.
using System.Collections.Generic;

namespace CommandLine
{
    public abstract class CommandLineOptionsBase
    {
        internal List<string> ShortNameQueryList = new List<string>();

        internal List<string> ParsingErrors = new List<string>();

        /// <summary>
        /// The short names of the options that were followed by the value "?".
        /// </summary>
        public List<string> GetShortNameQueryList()
        {
            return (ShortNameQueryList);
        }
    }
}
