/*
 * Hands a read-only list of label records, exposed as tags, to event handlers without copying the
 * list.
 */
using System;
using System.Collections.Generic;

namespace Cyritor.Events
{
    public class UpdateTagsEventArgs : EventArgs
    {
        public UpdateTagsEventArgs(IReadOnlyList<Shared.Descriptors.LabelDto> tags)
        {
            this.Tags = tags;
        }

        public IReadOnlyList<Shared.Descriptors.LabelDto> Tags { get; }
    }
}
