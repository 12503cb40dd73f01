/*
 * Pairs a process with its model, discipline, building, floor and description, and records whether
 * and when it was imported.
 */
using System;
using Cyritor.Shared;

namespace Cyritor.Models;

public class ProcessModel
{
    public ProcessDto Process { get; set; }

    public string Model { get; set; }
    public string Discipline { get; set; }

    public string Building { get; set; }

    public string Floor { get; set; }

    public string Description { get; set; }

    public bool Imported { get; set; }

    public DateTime? ImportedDate { get; set; }
}
