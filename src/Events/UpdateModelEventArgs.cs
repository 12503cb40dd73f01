/*
 * Passes a read-only list of model file previews to event handlers, keeping the caller's list
 * reference.
 */
using System;
using System.Collections.Generic;
using Cyritor.Shared;

namespace Cyritor.Events
{
    public class UpdateModelEventArgs : EventArgs
    {
        public UpdateModelEventArgs(IReadOnlyList<ModelFilePreviewDto> models) 
        {
            this.Models = models;
        }

        public IReadOnlyList<ModelFilePreviewDto> Models { get; }

    }
}
