/*
 * Hosts one of three export sub-pages and exposes a flag for each one, so the view can mark the
 * page that is shown. Each command handler builds its page on first use with the parent container
 * view model, keeps it for reuse, assigns it to SubScene and then calls SetMark. SetMark
 * recomputes all three flags from the runtime type of SubScene. The constructor opens the IFC
 * handler, so a page is shown as soon as the view model exists.
 */
using System.Windows.Input;
using Cyritor.Commands;
using Cyritor.Shared;
using Page = System.Windows.Controls.Page;

namespace Cyritor.ViewModels
{
	public class ArchivPageViewModel : BaseViewModel
	{
		private readonly ContainerPageViewModel m_parent;

		private bool m_isRevitPage;
		private bool m_isIFCPage;
		private bool m_isOtherPage;
		private Page m_subScene;

		private Views.ExportModelPage m_exportModelPage;
		private Views.ExportRvtPage m_exportRvtPage;
		private Views.ExportOtherPage m_exportOtherPage;

		public ICommand OpenRevitCommand { get; }
		public ICommand OpenIFCCommand { get; }
		public ICommand OpenOtherCommand { get; }

		public bool IsRevitPage
		{
			get => m_isRevitPage;
			private set
			{
				m_isRevitPage = value;
				OnPropertyChanged("IsRevitPage");
			}
		}
		public bool IsIFCPage
		{
			get => m_isIFCPage;
			private set
			{
				m_isIFCPage = value;
				OnPropertyChanged("IsIFCPage");
			}
		}
		public bool IsOtherPage
		{
			get => m_isOtherPage;
			private set
			{
				m_isOtherPage = value;
				OnPropertyChanged("IsOtherPage");
			}
		}
		public Page SubScene
		{
			get => m_subScene;
			private set
			{
				m_subScene = value;
				OnPropertyChanged("SubScene");
			}
		}

		public ArchivPageViewModel(ContainerPageViewModel parent)
		{
			m_parent = parent;
			OpenRevitCommand = new RelayCommand<object>(OnOpenRevit);
			OpenIFCCommand = new RelayCommand<object>(OnOpenIfc);
			OpenOtherCommand = new RelayCommand<object>(OnOpenOther);

			// Because of this call, SubScene is never null once construction finishes, and
			// IsIFCPage starts as true.
			OnOpenIfc(null);
		}
		private void OnOpenRevit(object obj)
		{
			// The page is created once and then reused, so whatever it holds survives switching
			// away and back.
			m_exportRvtPage ??= new Views.ExportRvtPage(m_parent);

			SubScene = m_exportRvtPage;
			SetMark();
		}
		private void OnOpenIfc(object obj)
		{
			m_exportModelPage ??= new Views.ExportModelPage(m_parent);

			SubScene = m_exportModelPage;
			SetMark();
		}
		private void OnOpenOther(object obj)
		{
			m_exportOtherPage ??= new Views.ExportOtherPage(m_parent);

			SubScene = m_exportOtherPage;
			SetMark();
		}

		/// <summary>
		/// The flags are derived from the type of SubScene rather than set by each handler, so they
		/// cannot drift from the page that is actually shown.
		/// </summary>
		private void SetMark()
		{
			IsRevitPage = SubScene is Views.ExportRvtPage;
			IsIFCPage = SubScene is Views.ExportModelPage;
			IsOtherPage = SubScene is Views.ExportOtherPage;
		}


	}
}
