/*
 * Copies the given process identifiers into a new array, so later list edits don't reach handlers;
 * null input throws.
 */
using System;
using System.Collections.Generic;

namespace Cyritor.Events
{
    public class UpdateProcessEventArgs : EventArgs
    {
        public UpdateProcessEventArgs(List<string> processIds)
        {
            ProcessIds = processIds.ToArray();
        }
        public string[] ProcessIds { get; }
    }
}
