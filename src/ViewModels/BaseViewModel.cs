/*
 * Base class that raises property change notifications for view models, plus a static helper that
 * returns a collaborator's display name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Cyritor.Shared;

namespace Cyritor.ViewModels
{
	public class BaseViewModel : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			// The handler is read into a local first, so a subscriber removed between the null
			// check and the call cannot make the invoke fail.
			var handler = PropertyChanged;
			handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// A null dto throws NullReferenceException.
		/// </summary>
		public static string GetCollaboratorName(CollaboratorDto dto)
		{
			return dto.DisplayName;
		}
	}
}
