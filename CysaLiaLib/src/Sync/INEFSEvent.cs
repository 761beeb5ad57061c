/*
 * Event contract with a Time stamp and Deal, which returns a bool.
 */
using System;

namespace CysaLiaLib.Sync
{
    internal interface INEFSEvent
    {
        DateTime Time { get; }
        bool Deal();
    }
}
