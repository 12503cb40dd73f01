/*
 * Holds a new Revit property name for an import result and rejects names that would clash.
 */
using System;
using System.Linq;

using Cyritor.Models;

namespace Cyritor.ViewModels {
  public class NewPropertyViewModel : BaseViewModel {
    #region Properties

    public ImportProcessResult Process { get; }

    private string m_newProperty;
    public string NewProperty {
      get => m_newProperty;
      set {
        m_newProperty = value;
        CheckNewProperty();
        OnPropertyChanged("NewProperty");
      }
    }
    #endregion

    #region Constructors

    public NewPropertyViewModel(ImportProcessResult process) {
      Process = process;
    }
    #endregion

    #region Methods

    /// <summary>
    /// A name already in RevitPropertyNames, or equal to PropertyName when the error is IsReadOnly,
    /// shows a message and is reset to empty; that reset runs the check again on the empty string.
    /// </summary>
    private void CheckNewProperty() {
      if (Process.RevitPropertyNames.Contains(NewProperty)
        || Process.Error == ImportError.IsReadOnly && NewProperty.Equals(Process.PropertyName)) {
        var content = CyritorViewModel.LanguageResource["DuplicateProperty"] as string;
        CyritorViewModel.AppMain.VisoMessage("Cyritor", content);
        NewProperty = string.Empty;
      }
    }
    #endregion
  }
}
