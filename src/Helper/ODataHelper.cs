/*
 * Builds relative OData-style query strings for fetching issues. GetEndpointForIssue asks
 * GetFilterQueryForIssue for a filter clause built from the filter settings, an optional assigned
 * user and an optional keyword. It then appends a fixed newest-edited-first ordering and optional
 * paging. Each active criterion becomes one condition, and conditions are joined with "and", while
 * multi-valued criteria become "or" groups inside one condition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyritor.Shared.Filters;
namespace Cyritor.Helper
{
    public static class ODataHelper
    {
        /// <summary>
        /// Returns a path relative to the issue resource; top and skip come after the ordering and
        /// only when given, so with no criteria and no paging the result is
        /// issue?&amp;orderby=editDate desc.
        /// </summary>
        public static string GetEndpointForIssue(
            IssueFilterSettingsDto filterDto,
            string keyword = null,
            int? top = null,
            int? skip = null,
            string userId = null
        )
        {
            string filterQuery = GetFilterQueryForIssue(filterDto, keyword, userId);
            string result = "issue?" + filterQuery + "&orderby=editDate desc";
            if (top.HasValue)
                result += $"&top={top}";

            if (skip.HasValue)
                result += $"&skip={skip}";
            return result;
        }

        /// <summary>
        /// Collects one condition per active criterion and returns "filter=" followed by them
        /// joined with " and ", or an empty string when none apply; a null filterDto still allows
        /// the userId and keyword conditions.
        /// </summary>
        private static string GetFilterQueryForIssue(
            IssueFilterSettingsDto filterDto,
            string keyword,
            string userId = null
        )
        {
            List<string> filters = new List<string>();
            if (filterDto != null)
            {
                // Each date bound is added only when set; After bounds use ge and Before bounds
                // use le, so both ends are inclusive at day granularity.
                string creationDateAfter = ToODataDateOnly(filterDto.CreationDateAfter);
                if (creationDateAfter != null)
                    filters.Add($"creationDate ge {creationDateAfter}");

                string creationDateBefore = ToODataDateOnly(filterDto.CreationDateBefore);
                if (creationDateBefore != null)
                    filters.Add($"creationDate le {creationDateBefore}");

                string dueDateAfter = ToODataDateOnly(filterDto.DueDateAfter);
                if (dueDateAfter != null)
                    filters.Add($"dueDate ge {dueDateAfter}");

                string dueDateBefore = ToODataDateOnly(filterDto.DueDateBefore);
                if (dueDateBefore != null)
                    filters.Add($"dueDate le {dueDateBefore}");

                string startDateAfter = ToODataDateOnly(filterDto.StartDateAfter);
                if (startDateAfter != null)
                    filters.Add($"startingDate ge {startDateAfter}");

                string startDateBefore = ToODataDateOnly(filterDto.StartDateBefore);
                if (startDateBefore != null)
                    filters.Add($"startingDate le {startDateBefore}");
                
                string editDateAfter = ToODataDateOnly(filterDto.EditDateAfter);
                if (editDateAfter != null)
                    filters.Add($"editDate ge {editDateAfter}");

                string editDateBefore = ToODataDateOnly(filterDto.EditDateBefore);
                if (editDateBefore != null)
                    filters.Add($"editDate le {editDateBefore}");

                // Several statuses form one parenthesised or-group, e.g. ids a and b give
                // ((issueStatus eq 'a') or (issueStatus eq 'b')), so the group is evaluated before
                // the outer and-joins.
                if (filterDto.StatusIds != null && filterDto.StatusIds.Any())
                {
                    string statusFilter = string.Join(
                        " or ",
                        filterDto.StatusIds.Select(s => $"(issueStatus eq '{s}')")
                    );
                    filters.Add($"({statusFilter})");
                }

                if (!string.IsNullOrEmpty(filterDto.PriorityId))
                    filters.Add($"issuePriority eq '{filterDto.PriorityId}'");

                if (!string.IsNullOrEmpty(filterDto.Source))
                    filters.Add($"source eq '{filterDto.Source}'");

                if (!string.IsNullOrEmpty(filterDto.TypeId))
                    filters.Add($"issueType eq '{filterDto.TypeId}'");



                // Collection properties use the any lambda, reusing the property name as range
                // variable: an issue matches when at least one of its entries equals one of the
                // given ids.
                if (filterDto.BuildingMetaDataIds != null && filterDto.BuildingMetaDataIds.Any())
                {
                    filters.Add($"buildings/any(buildings: {string.Join(" or ", filterDto.BuildingMetaDataIds.Select(b => $"buildings eq '{b}'"))})");
                }
                if (filterDto.FloorMetaDataIds != null && filterDto.FloorMetaDataIds.Any())
                {
                    filters.Add($"floors/any(floors: {string.Join(" or ", filterDto.FloorMetaDataIds.Select(f => $"floors eq '{f}'"))})");
                }
                if (filterDto.DisciplineMetaDataIds != null && filterDto.DisciplineMetaDataIds.Any())
                {
                    filters.Add($"disciplines/any(disciplines: {string.Join(" or ", filterDto.DisciplineMetaDataIds.Select(d => $"disciplines eq '{d}'"))})");
                }

                if (!string.IsNullOrEmpty(filterDto.WorkPhaseId))
                    filters.Add($"workPhase eq '{filterDto.WorkPhaseId}'");

                if (filterDto.TagIds != null && filterDto.TagIds.Any())
                {
                    filters.Add($"tags/any(tags: {string.Join(" or ", filterDto.TagIds.Select(t => $"tags eq '{t}'"))})");
                }

                if (filterDto.AssignedCollaboratorIds != null && filterDto.AssignedCollaboratorIds.Any())
                {
                    filters.Add($"AssignedCollaboratorIds/any(AssignedCollaboratorIds: {string.Join(" or ", filterDto.AssignedCollaboratorIds.Select(a => $"AssignedCollaboratorIds eq '{a}'"))})");
                }
                if (!string.IsNullOrEmpty(filterDto.ReviewerId))
                    filters.Add($"reviewerId eq '{filterDto.ReviewerId}'");

                if (!string.IsNullOrEmpty(filterDto.CreateAuthorId))
                    filters.Add($"createAuthorId eq '{filterDto.CreateAuthorId}'");

                if (!string.IsNullOrEmpty(filterDto.EditAuthorId))
                    filters.Add($"editAuthorId eq '{filterDto.EditAuthorId}'");

                // Ids become an in list such as id in ('x','y'), restricting results to those
                // issues.
                if (filterDto.Ids != null && filterDto.Ids.Any())
                {
                    filters.Add("id in (" + string.Join(",", filterDto.Ids.Select(id => $"'{id}'")) + ")");
                }
            }

            // Added apart from the filter settings, so with both present an issue must match the
            // settings and also list this user among its assigned collaborators.
            if (!String.IsNullOrEmpty(userId))
            {
                filters.Add($"AssignedCollaboratorIds/any(AssignedCollaboratorIds: AssignedCollaboratorIds eq '{userId}')");
            }

            if (!String.IsNullOrEmpty(keyword))
            {
                // The keyword is lowercased and has single quotes doubled, e.g. it's becomes
                // it''s; title and description are lowercased too, so matching ignores case.
                string escapedKeyword = EscapeODataString(keyword.ToLower());
                // A keyword that parses as an integer, such as 42, also matches the issue number
                // exactly, besides the text search on title and description.
                if (Int32.TryParse(keyword, out int issueNumber))
                {
                    filters.Add($"((contains(tolower(title),'{escapedKeyword}')) or (contains(tolower(description), '{escapedKeyword}')) or (issueNumber eq {issueNumber}))");
                }
                else
                {
                    filters.Add($"((contains(tolower(title),'{escapedKeyword}')) or (contains(tolower(description), '{escapedKeyword}')))");
                }
                
            }
            
            // Returning empty rather than a bare "filter=" keeps an empty filter expression out of
            // the query.
            if (!filters.Any())
                return string.Empty;
            return "filter=" + string.Join(" and ", filters);
        }

        /// <summary>
        /// Doubles each single quote, the OData way of writing a quote inside a quoted string
        /// literal.
        /// </summary>
        private static string EscapeODataString(string value)
        {
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Null means the bound is unset and is passed back as null so the caller skips it;
        /// otherwise the time of day is dropped, leaving year-month-day.
        /// </summary>
        private static string ToODataDateOnly(DateTime? date)
        {
            if (date == null)
                return null;
            return date.Value.ToString("yyyy-MM-dd");
        }
    }
}
