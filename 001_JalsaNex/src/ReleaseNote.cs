/*
 * Plain holder for one release's version, date, summary and changes.
 */
using System;

namespace JalsaNex
{
    internal class ReleaseNote
    {
        public string? Version;
        public string? Date;
        public string? Summary;
        public string[]? Changes;
    }
}
