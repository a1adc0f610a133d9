using System;
using System.Collections.Generic;
using System.Linq;

namespace FENRAVO.Common
{
    /// <summary>
    /// Builds a query string from name and value pairs; pairs without a value are left out.
    /// </summary>
    public class QueryStringFormatter
    {
        private readonly List<KeyValuePair<string, string>> mPairs = new List<KeyValuePair<string, string>>();

        public void Add(string name, string value)
        {
            if (value != null)
                mPairs.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>
        /// Adds the name once for each value.
        /// </summary>
        public void Add(string name, string[] values)
        {
            foreach (var value in values ?? new string[0])
                Add(name, value);
        }

        /// <summary>
        /// The escaped pairs joined by '&amp;', without a leading separator.
        /// </summary>
        public override string ToString()
        {
            return string.Join("&", mPairs.Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}"));
        }
    }
}
