/*
 * Reports progress as a current count out of a total, both unsigned and stored without checking
 * their relation.
 */
using System;

namespace Cyritor.Events
{
    public class UpdateProgressEventArgs : EventArgs
    {
        public UpdateProgressEventArgs(uint total, uint current)
        {
            Total = total;
            Current = current;
        }
        public uint Total { get; }

        public uint Current { get; }
    }
}
