/*
 * Turns a list of collaborators into text or visibility for a binding, one way only. For a
 * Visibility target it shows the element when the list has entries; otherwise it gives the first
 * collaborator's name when a string parameter is passed, or a count of the others.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

using Cyritor.Shared;
using Cyritor.ViewModels;

namespace Cyritor.ValueConverter {
  public class AssignedUserConverter : IValueConverter {
    public static string FIRSTUSER = "FirstUser";

    public object Convert(object value, Type targetType,
                          object parameter, CultureInfo culture) {
      #region Visibility
      if (targetType == typeof(Visibility)) {
        if (value is List<CollaboratorDto> assignedTo) {
          return assignedTo.Any()
            ? Visibility.Visible
            : Visibility.Collapsed;
        }

        return Visibility.Collapsed;
      }
      #endregion

      #region First User
      // With three collaborators and no string parameter this yields "+2 more"; a single
      // collaborator, or any value that is not a list, yields null.
      if (value is List<CollaboratorDto> fAssignedTo) {
        if (fAssignedTo.Any()) {
          if (parameter is string) {
            var first = fAssignedTo.First();
            return (CyritorViewModel.LanguageResource["AssignedTo"] as string) + ": " + first.DisplayName;
          } else {
            if (fAssignedTo.Count > 1) {
              return $"+{fAssignedTo.Count - 1} more";
            }
          }
        }
      }
      #endregion

      return null;
    }

    public object ConvertBack(object value, Type targetType,
                                object parameter, CultureInfo culture) {
      throw new NotSupportedException();
    }
  }
}
