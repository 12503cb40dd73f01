/*
 * Event payload pairing a list of issue identifiers with an operation type value; the list is held
 * by reference, not copied.
 */
using System;
using System.Collections.Generic;
using Cyritor.Shared.Enums.Sync;

namespace Cyritor.Events
{
    public class UpdateIssueEventArgs : EventArgs
    {
        public UpdateIssueEventArgs(List<string> issueIds, OperationType operationType)
        {
            IssueIds = issueIds;
            OperationType = operationType;
        }

        public List<string> IssueIds { get; }
        public OperationType OperationType { get; }
    }
}
