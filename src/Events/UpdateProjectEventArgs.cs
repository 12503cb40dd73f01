/*
 * Wraps a single project record for handlers of a project update event.
 */
using System;
using Cyritor.Shared;

namespace Cyritor.Events
{
    public class UpdateProjectEventArgs : EventArgs
    {
        public UpdateProjectEventArgs(ProjectDto dto)
        {
            Project = dto;
        }

        public ProjectDto Project { get; }
    }
}
