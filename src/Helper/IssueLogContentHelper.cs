/*
 * Builds one history row from an issue log entry. GetIssueHistoryContent picks a language key by
 * entry kind, and for field changes SetFieldChange picks it by the lower-cased property name and
 * converts the raw old and new values. Label ids become names from lists on CyritorViewModel or
 * the page view model, user ids become names from the open project's user previews, dates become
 * short dates, and visibility values go through the language dictionary. Each matched case ends in
 * SetContent; an unmatched kind or property name returns the row as it was constructed. Names only
 * appear for lists that are already loaded when this is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cyritor.Shared;
using Cyritor.Shared.Descriptors;
using Cyritor.Shared.IssueLogEntryDtos;
using Cyritor.ViewModels;

namespace Cyritor.Helper
{
    /// <summary>
    /// Turns one issue log entry into a history row: the text comes from the language dictionary,
    /// and old and new values are shown as names instead of ids.
    /// </summary>
    public class IssueLogContentHelper
    {
        /// <summary>
        /// The source of the discipline, building, floor, tag and work phase labels and of the
        /// project's user previews, read on each call rather than copied here.
        /// </summary>
        private readonly IssuePageViewModel m_page;
        /// <summary>
        /// Read only for the documents already linked to the issue, to name a DocumentLinked entry.
        /// </summary>
        private readonly IssueDetailViewModel m_detail;

        public IssueLogContentHelper(IssuePageViewModel page, IssueDetailViewModel detail)
        {
            m_page = page;
            m_detail = detail;
        }

        /// <summary>
        /// An entry with no text in the dictionary gives an empty Content, so the caller skips it.
        /// </summary>
        public IssueHistory GetIssueHistoryContent(IssueLogEntryDto entry)
        {
            var history = new IssueHistory();
            // An entry type without a case here falls through, and the new IssueHistory is
            // returned untouched.
            switch (entry.EntryType)
            {
                case IssueLogEntryType.Created:
                    SetContent(history, "LogIssueCreated", null, null);
                    break;
                case IssueLogEntryType.CommentAdded:
                    SetContent(history, "LogCommentAdded", null, null);
                    break;
                case IssueLogEntryType.ViewpointAdded:
                    SetContent(history, "LogViewpointAdded", null, null);
                    break;
                case IssueLogEntryType.DocumentLinked:
                    // The name is known once the detail view has loaded the linked documents.
                    var document = m_detail.Documents?.FirstOrDefault(d => d.Id == entry.NewValue);
                    // The document name goes into New. If the documents are not loaded or the id
                    // is not among them, New becomes empty and the row is not expandable.
                    SetContent(history, "LogDocumentLinked", null, document?.Name);
                    break;
                case IssueLogEntryType.FieldChanged:
                    SetFieldChange(history, entry);
                    break;
            }

            return history;
        }

        /// <summary>
        /// Property names are the service's field names, matched without regard to case.
        /// </summary>
        private void SetFieldChange(IssueHistory history, IssueLogEntryDto entry)
        {
            string oldValue = entry.OldValue;
            string newValue = entry.NewValue;
            // Lower-casing lets "IssueStatus" and "issueStatus" both match "issuestatus". A null
            // PropertyName matches no case, so nothing is set.
            switch (entry.PropertyName?.ToLowerInvariant())
            {
                case "title":
                    SetContent(history, "LogTitleChanged", oldValue, newValue);
                    break;
                case "description":
                    SetContent(history, "LogDescriptionChanged", oldValue, newValue);
                    break;
                case "issuestatus":
                    // Status, priority and type labels come from the static lists on
                    // CyritorViewModel. The other label kinds below come from the page view model.
                    SetContent(history, "LogStatusChanged", LabelNames(CyritorViewModel.Statuses, oldValue), LabelNames(CyritorViewModel.Statuses, newValue));
                    break;
                case "issuepriority":
                    SetContent(history, "LogPriorityChanged", LabelNames(CyritorViewModel.Priorities, oldValue), LabelNames(CyritorViewModel.Priorities, newValue));
                    break;
                case "issuetype":
                    SetContent(history, "LogTypeChanged", LabelNames(CyritorViewModel.Types, oldValue), LabelNames(CyritorViewModel.Types, newValue));
                    break;
                case "duedate":
                    SetContent(history, "LogDueDateChanged", FormatDate(oldValue), FormatDate(newValue));
                    break;
                case "startingdate":
                    SetContent(history, "LogStartDateChanged", FormatDate(oldValue), FormatDate(newValue));
                    break;
                case "assignedcollaboratorids":
                    SetContent(history, "LogAssigneesChanged", UserNames(oldValue), UserNames(newValue));
                    break;
                case "reviewerid":
                    SetContent(history, "LogReviewerChanged", UserNames(oldValue), UserNames(newValue));
                    break;
                case "disciplines":
                    SetContent(history, "LogDisciplinesChanged", LabelNames(m_page.DisciplineDtos, oldValue), LabelNames(m_page.DisciplineDtos, newValue));
                    break;
                case "buildings":
                    SetContent(history, "LogBuildingsChanged", LabelNames(m_page.BuildingDtos, oldValue), LabelNames(m_page.BuildingDtos, newValue));
                    break;
                case "floors":
                    SetContent(history, "LogFloorsChanged", LabelNames(m_page.FloorDtos, oldValue), LabelNames(m_page.FloorDtos, newValue));
                    break;
                case "tags":
                    SetContent(history, "LogTagsChanged", LabelNames(m_page.Tags, oldValue), LabelNames(m_page.Tags, newValue));
                    break;
                case "workphase":
                    SetContent(history, "LogWorkPhaseChanged", LabelNames(m_page.WorkPhases, oldValue), LabelNames(m_page.WorkPhases, newValue));
                    break;
                case "visibility":
                    SetContent(history, "LogVisibilityChanged", VisibilityName(oldValue), VisibilityName(newValue));
                    break;
                // Roles and components have no readable names here, so only the text is shown.
                case "allowedcollaboratorgroups":
                    SetContent(history, "LogRolesChanged", null, null);
                    break;
                case "components":
                    SetContent(history, "LogComponentsChanged", null, null);
                    break;
            }
        }

        private static void SetContent(IssueHistory history, string key, string oldValue, string newValue)
        {
            // A null or non-string dictionary value gives an empty Content. The caller takes that
            // as a row to skip.
            history.Content = CyritorViewModel.LanguageResource[key] as string ?? string.Empty;
            history.Old = oldValue ?? string.Empty;
            history.New = newValue ?? string.Empty;
            // The row only expands when there is a value to show. A title change to "Crack" gives
            // New "Crack" and true, while Created passes nulls and gives false.
            history.IsExpandable = history.Old.Length > 0 || history.New.Length > 0;
        }

        /// <summary>
        /// Lists arrive joined with ","; each id is replaced by its label name and unknown ids are
        /// left out.
        /// </summary>
        private static string LabelNames(IEnumerable<LabelDto> labels, string ids)
        {
            // With no label list loaded, both sides show empty rather than raw ids.
            if (labels is null)
            {
                return string.Empty;
            }

            // Ids are matched case-sensitively, unlike user ids. A label whose Name is null is
            // shown by its Abbreviation.
            return JoinNames(ids, id => labels.FirstOrDefault(l => l.Id == id) is LabelDto label
                ? label.Name ?? label.Abbreviation
                : null);
        }

        private string UserNames(string ids)
        {
            // Without an open project, or before its user previews are loaded, no assignee or
            // reviewer names are shown.
            var users = m_page.Project?.UserPreviews;
            if (users is null)
            {
                return string.Empty;
            }

            // User ids are compared ignoring case, so ids stored in a different case still resolve
            // to the same collaborator.
            return JoinNames(ids, id => users.FirstOrDefault(u => string.Equals(u.Id, id, StringComparison.InvariantCultureIgnoreCase)) is CollaboratorDto user
                ? BaseViewModel.GetCollaboratorName(user)
                : null);
        }

        private static string JoinNames(string ids, Func<string, string> getName)
        {
            if (string.IsNullOrEmpty(ids))
            {
                return string.Empty;
            }

            // Trimming and dropping empty parts turns "a, ,b" into "a" and "b". Names that come
            // back null or empty are removed, so if "a" is unknown the result is only b's name,
            // with no stray separator.
            var names = ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                           .Select(getName)
                           .Where(n => !string.IsNullOrEmpty(n));
            return string.Join(", ", names);
        }

        /// <summary>
        /// ISO dates are shown as short dates of the day written (no time zone shift, as the detail
        /// view shows them); an unreadable value is shown as written.
        /// </summary>
        private static string FormatDate(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // RoundtripKind keeps a trailing Z as a UTC kind instead of converting to local time.
            // So the day written in the value is the day shown in the current culture's short date
            // form.
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime date))
            {
                return date.ToString("d", CultureInfo.CurrentCulture);
            }

            return value;
        }

        /// <summary>
        /// Visibility names double as language keys, as the edit view uses them.
        /// </summary>
        private static string VisibilityName(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // A value with no dictionary entry, or one that is not a string, is shown as written.
            return CyritorViewModel.LanguageResource[value] as string ?? value;
        }
    }
}
