/*
 * Mirrors an IssueController's progress events into Total and Current for a progress window bound
 * to them.
 */
using System.Windows;
using Cyritor.Controller;
using Cyritor.Events;

namespace Cyritor.ViewModels {
  public class ProgressWndViewModel : BaseViewModel {
    private readonly Window m_window;
    private readonly IssueController m_controller;

    #region Properties

    public string Title { get;  }

    public uint Total {
      get => m_total;
      private set {
        m_total = value;
        OnPropertyChanged("Total");
      }
    }
    /// <summary>
    /// Stays at uint.MaxValue until the first progress event replaces it.
    /// </summary>
    private uint m_total = uint.MaxValue;

    private uint m_current;
    public uint Current {
      get => m_current;
      set {
        m_current = value;
        OnPropertyChanged("Current");
      }
    }
    #endregion

    #region Constructors

    public ProgressWndViewModel(string title, IssueController controller, Window wnd) {
      m_controller = controller;
      m_window = wnd;
      Title = title;
      controller.ProgressUpdated += OnProgressUpdated;
    }
    #endregion

    #region Methods

    /// <summary>
    /// Total is set before Current, so a listener reacting to Current already sees the matching
    /// maximum.
    /// </summary>
    private void OnProgressUpdated(object sender, UpdateProgressEventArgs e) {
      Total = e.Total;
      Current = e.Current;
    }
    #endregion

  }
}
