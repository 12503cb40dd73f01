/*
 * Carries a list of document version records to event handlers, storing the list reference as
 * given rather than copying it.
 */
using System;
using System.Collections.Generic;
using Cyritor.Shared.DocumentVersion;

namespace Cyritor.Events
{
    public class UpdateDocumentVersionEventArgs : EventArgs
    {
        public UpdateDocumentVersionEventArgs(IReadOnlyList<DocumentVersionDto> dto)
        {
            this.DocumentVersion = dto;
        }

        public IReadOnlyList<DocumentVersionDto> DocumentVersion { get; }
    }
}
