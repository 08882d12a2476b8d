using System;
using System.Net.Http;
using System.Text.Json;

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
