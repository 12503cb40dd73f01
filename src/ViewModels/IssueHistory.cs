/*
 * Holds one entry of an issue's history (who made a change, when, and the old and new values) plus
 * a toggle that shows or hides the changes. The command flips Expand, and each change of Expand
 * rewrites the button caption from the localized "HideChanges" or "ShowChanges" text.
 */
using System;
using System.Windows.Input;
using Cyritor.Commands;

namespace Cyritor.ViewModels;

public class IssueHistory : BaseViewModel
{
    private string m_buttonText;
    private bool m_expand;

    public IssueHistory()
    {
        TextClickCommand = new RelayCommand<object>(OnTextClick);
        // Starts collapsed with the "ShowChanges" caption, matching m_expand's default of false.
        SetButtonText(false);
    }

    public ICommand TextClickCommand { get; }
    public string Creator { get; set; }

    public DateTime CreationDate { get; set; }

    public string Content { get; set; }

    public string Old { get; set; }

    public string New { get; set; }

    public bool IsExpandable { get; set; }

    public string ButtonText
    {
        get { return m_buttonText; }
        private set
        {
            m_buttonText = value;
            OnPropertyChanged(nameof(ButtonText));
        }
    }

    public bool Expand
    {
        get { return m_expand; }
        // Private, so only TextClickCommand flips it.
        private set
        {
            m_expand = value;
            SetButtonText(value);
            OnPropertyChanged(nameof(Expand));
        }
    }

    private void OnTextClick(object obj)
    {
        Expand = !Expand;
    }

    private void SetButtonText(bool expand)
    {
        ButtonText = expand ? CyritorViewModel.LanguageResource["HideChanges"] as string : CyritorViewModel.LanguageResource["ShowChanges"] as string;
    }
}
