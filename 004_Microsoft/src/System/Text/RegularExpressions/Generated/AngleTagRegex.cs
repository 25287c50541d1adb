using System;

namespace System.Text.RegularExpressions.Generated
{
    internal sealed class AngleTagRegex : Regex
    {
        /// <summary>
        /// One shared instance. For example, "&lt;id: x y&gt;" gives group 1 "id" and group 2 "x
        /// y"; the format part is optional.
        /// </summary>
        internal static readonly AngleTagRegex Instance = new AngleTagRegex();

        /// <summary>
        /// Matching throws a timeout exception after five seconds.
        /// </summary>
        private AngleTagRegex()
            : base("<([_a-zA-Z][_a-zA-Z0-9-]*)(?::\\s*([^<>]*[^\\s<>]))?>", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(5000))
        { }
    }
}
