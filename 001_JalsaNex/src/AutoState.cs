/*
 * Plain mutable holder: Enabled starts false, and every string field starts empty rather than
 * null.
 */
using System;

namespace JalsaNex
{
    /// <summary>Состояние автообновления.</summary>
    sealed class AutoState
    {
        public bool Enabled;
        public string Status = "";
        public string Version = "";
        public string Detail = "";
        public string Checked = "";
        public string Applying = "";
        public string Updated = "";
    }
}
