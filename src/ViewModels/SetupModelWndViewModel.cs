/*
 * Offers discipline, building and floor choices plus a file name for a model, taken from an
 * ExportModelViewModel; each property raises a change notice when set.
 */
using System.Collections.Generic;

using Cyritor.Shared.Descriptors;

namespace Cyritor.ViewModels {
  public class SetupModelWndViewModel : BaseViewModel {
    #region Properties

    public IReadOnlyList<LabelDto> Disciplines { get; private set; }

    public IReadOnlyList<LabelDto> Buildings { get; private set; }

    public IReadOnlyList<LabelDto> Floors { get; private set; }

    private LabelDto m_discipline;
    public LabelDto Discipline {
      get => m_discipline;
      set {
        m_discipline = value;
        OnPropertyChanged("Discipline");
      }
    }

    private LabelDto m_building;
    public LabelDto Building {
      get => m_building;
      set {
        m_building = value;
        OnPropertyChanged("Building");
      }
    }

    private LabelDto m_floor;
    public LabelDto Floor {
      get => m_floor;
      set {
        m_floor = value;
        OnPropertyChanged("Floor");
      }
    }

    private string m_fileName;
    public string FileName {
      get => m_fileName;
      set {
        m_fileName = value;
        OnPropertyChanged("FileName");
      }
    }
    #endregion

    #region Constructors

    public SetupModelWndViewModel(ExportModelViewModel parent) {
      Disciplines = parent.Disciplines;
      Buildings = parent.Buildings;
      Floors = parent.Floors;
      FileName = parent.ModelName;

      // Preselects the first entry of each list, so each of the three lists from the parent must
      // hold at least one item or the indexing throws; FileName starts as the parent's model name.
      Discipline = Disciplines[0];
      Building = Buildings[0];
      Floor = Floors[0];
    }
    #endregion
  }
}
