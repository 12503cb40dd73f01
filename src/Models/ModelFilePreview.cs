/*
 * Summarizes one model file version with its file, author, creation date, version number and
 * discipline, building and floor values. It can also check whether those three values match given
 * ones.
 */
using System;
using Cyritor.Shared;

namespace Cyritor.Models;

public class ModelFilePreview
{
    public string Id { get; set; }

    public string Name { get; set; }

    public string FileId { get; set; }

    public string FileName { get; set; }

    public CollaboratorDto Author { get; set; }

    public DateTime CreationDate { get; set; }

    public int Version { get; set; }

    public string Discipline { get; set; }
    public string Building { get; set; }
    public string Floor { get; set; }

    public bool IsSameKind(string disciplineId,  string buildingId, string floorId)
    {
        // All three must match, ignoring case. A null argument only yields false, but a null
        // Discipline, Building or Floor on this instance throws, because Equals is called on it.
        return Discipline.Equals(disciplineId, StringComparison.InvariantCultureIgnoreCase) &&
               Building.Equals(buildingId, StringComparison.InvariantCultureIgnoreCase) &&
               Floor.Equals(floorId, StringComparison.InvariantCultureIgnoreCase);
    }
}
