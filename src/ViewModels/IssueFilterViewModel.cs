/*
 * Edits the issue list filter in both directions. Saved settings are turned into display values,
 * and each choice list is headed by a localized "All" entry. On Apply, the choices are turned back
 * into ids, stored on the server as a private saved query, and used to open the issue list.
 * FilterData is the state the two directions share, and "All" stands for no restriction. The
 * status checkboxes only reach FilterData when their dropdown closes, and Reset opens the list
 * with no settings.
 */
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Cyritor.Commands;
using Cyritor.Models;
using Cyritor.Shared;
using Cyritor.Shared.Classes;
using Cyritor.Shared.Descriptors;
using Cyritor.Shared.Filters;
using Cyritor.Shared.PersistDto;

namespace Cyritor.ViewModels;

public class IssueFilterViewModel : BaseViewModel
{
    /// <summary>
    /// Localized "All" label that every choice list starts with and that GetIssueFilterSettingDto
    /// treats as no restriction. It is declared above s_allUser because static initializers run in
    /// textual order and AllUserDto reads it.
    /// </summary>
    private static string s_allString = CyritorViewModel.LanguageResource["All"] as string;

    /// <summary>
    /// A single shared "All" user. The Users list, the fallbacks in GetFilterData and the initial
    /// data all hold this same object, which the != checks in GetIssueFilterSettingDto compare
    /// against.
    /// </summary>
    private static CollaboratorDto s_allUser = AllUserDto();

    /// <summary>
    /// Name given to the saved query in GetPersistQueryDto.
    /// </summary>
    public const string ISSUEFILTERNAME = "Revit-IssueFilter";

    private readonly IssuePageViewModel m_parent;

    /// <summary>
    /// Id of the saved server query. It is empty until the first save returns one, and after that
    /// saves switch from POST to PATCH.
    /// </summary>
    private string m_queryId;

    private bool m_isStatusDownOpen;
    private string m_statusValue;

    /// <summary>
    /// m_parent must be set before GetFilterData, which looks up the parent's lists. FilterData
    /// must exist before Initialize, which reads and writes its Status.
    /// </summary>
    public IssueFilterViewModel(IssueFilterSettingsDto filterData, string queryId, IssuePageViewModel parent, string[] sources)
    {
        ResetCommand = new RelayCommand<object>(ResetFilter);
        ApplyCommand = new RelayCommand<object>(ApplyFilter);
        m_parent = parent;
        m_queryId = queryId;
        FilterData = GetFilterData(filterData);
        Initialize(sources);
    }

    public FilterData FilterData { get; private set; }

    public List<string> Sources { get; set; }

    public List<LabelDto> Buildings { get; private set; }

    public List<LabelDto> Floors { get; private set; }

    public List<LabelDto> Disciplines { get; private set; }

    public List<CheckItem> Statuses { get; private set; }

    public List<string> Priorities { get; private set; }

    public List<string> Types { get; private set; }

    public List<string> WorkPhases { get; private set; }

    public ICommand ResetCommand { get; }

    public ICommand ApplyCommand { get; }

    public List<string> Tags { get; private set; }

    public List<CollaboratorDto> Users { get; private set; }

    public bool IsStatusDownOpen
    {
        get
        {
            return m_isStatusDownOpen;
        }

        set
        {
            m_isStatusDownOpen = value;
            // Only a close commits the checkboxes to FilterData; see SetStatusIds.
            SetStatusIds();
            OnPropertyChanged(nameof(IsStatusDownOpen));
        }
    }

    public string StatusValue
    {
        get
        {
            return m_statusValue;
        }

        set
        {
            m_statusValue = value;
            OnPropertyChanged(nameof(StatusValue));
        }
    }

    private void SetStatusIds()
    {
        // While the dropdown is open, the checkboxes change freely, and the summary and
        // FilterData.Status only follow once it closes.
        if (!IsStatusDownOpen)
        {
            var checkItems = Statuses.Where(s => s.Checked);
            // With three boxes checked, the summary reads "3" followed by the localized "selected"
            // text. With none checked, it is empty.
            StatusValue = checkItems.Any() ? $"{checkItems.Count()} {CyritorViewModel.LanguageResource["selected"]}" : string.Empty;
            // Replaces the whole list, so unchecked ids drop out and the ids keep the order of
            // Statuses.
            FilterData.Status = checkItems.Select(s => s.Id).ToList();
        }
    }

    /// <summary>
    /// Turns saved settings into display values by looking up each id in its list and replacing it
    /// with the name or object the choice lists hold. A missing id, or one that matches nothing,
    /// gives "All", and null settings give the all-"All" initial data.
    /// </summary>
    private FilterData GetFilterData(IssueFilterSettingsDto filterDto)
    {
        if (filterDto == null)
        {
            return GetInitialFilterData();
        }

        var filter = new FilterData
        {
            CreatedFrom = filterDto.CreationDateAfter,
            CreatedTo = filterDto.CreationDateBefore,
            DueDateFrom = filterDto.DueDateAfter,
            DueDateTo = filterDto.DueDateBefore,
            StartDateFrom = filterDto.StartDateAfter,
            StartDateTo = filterDto.StartDateBefore,
            EditDateFrom = filterDto.EditDateAfter,
            EditDateTo = filterDto.EditDateBefore,
        };

        if (filterDto.StatusIds != null)
        {
            // When StatusIds is null, Status keeps whatever FilterData starts with.
            filter.Status = filterDto.StatusIds.ToList();
        }

        filter.Priority = s_allString;
        if (!string.IsNullOrEmpty(filterDto.PriorityId))
        {
            // Priorities, types, work phases and tags are kept by name because their choice lists
            // hold names. GetIssueFilterSettingDto maps each name back to an id.
            var priority = CyritorViewModel.Priorities.FirstOrDefault(p => p.Id == filterDto.PriorityId);
            if (priority != null)
                filter.Priority = priority.Name;
        }

        filter.Type = s_allString;
        if (!string.IsNullOrEmpty(filterDto.TypeId))
        {
            var type = CyritorViewModel.Types.FirstOrDefault(t => t.Id == filterDto.TypeId);
            if (type != null)
                filter.Type = type.Name;
        }

        filter.Source = string.IsNullOrEmpty(filterDto.Source) ? s_allString : filterDto.Source;

        filter.WorkStage = s_allString;
        if (!string.IsNullOrEmpty(filterDto.WorkPhaseId))
        {
            var phase = m_parent.WorkPhases.FirstOrDefault(w => w.Id == filterDto.WorkPhaseId);
            if (phase != null)
                filter.WorkStage = phase.Name;
        }

        filter.Tag = s_allString;
        if (filterDto.TagIds != null && filterDto.TagIds.Any())
        {
            // Only the first id of a multi-id list counts. For tag ids ["a", "b"], only "a" is
            // shown, and a later Apply saves just ["a"].
            var tag = m_parent.Tags.FirstOrDefault(t => t.Id == filterDto.TagIds.First());
            if (tag != null)
                filter.Tag = tag.Name;
        }

        filter.Building = AllLabelDto();
        if (filterDto.BuildingMetaDataIds != null && filterDto.BuildingMetaDataIds.Any())
        {
            // Buildings, floors and disciplines keep the parent's own LabelDto object, which is
            // also an item of the Buildings, Floors or Disciplines list.
            var building = m_parent.BuildingDtos.FirstOrDefault(b => b.Id == filterDto.BuildingMetaDataIds.First());
            if (building != null)
                filter.Building = building;
        }

        filter.Floor = AllLabelDto();
        if (filterDto.FloorMetaDataIds != null && filterDto.FloorMetaDataIds.Any())
        {
            var floor = m_parent.FloorDtos.FirstOrDefault(f => f.Id == filterDto.FloorMetaDataIds.First());
            if (floor != null)
            {
                filter.Floor = floor;
            }
        }

        filter.Discipline = AllLabelDto();
        if (filterDto.DisciplineMetaDataIds != null && filterDto.DisciplineMetaDataIds.Any())
        {
            var discipline = m_parent.DisciplineDtos.FirstOrDefault(d => d.Id == filterDto.DisciplineMetaDataIds.First());
            if (discipline != null)
            {
                filter.Discipline = discipline;
            }
        }

        filter.Assigner = s_allUser;
        if (filterDto.AssignedCollaboratorIds != null && filterDto.AssignedCollaboratorIds.Any())
        {
            // An id with no matching user keeps the "All" user; the same holds for reviewer,
            // creator and editor.
            filter.Assigner = m_parent.Project.UserPreviews.FirstOrDefault(u => u.Id == filterDto.AssignedCollaboratorIds.First()) ?? s_allUser;
        }

        filter.Reviewer = s_allUser;
        if (!string.IsNullOrEmpty(filterDto.ReviewerId))
        {
            filter.Reviewer = m_parent.Project.UserPreviews.FirstOrDefault(u => u.Id == filterDto.ReviewerId) ?? s_allUser;
        }

        filter.Creator = s_allUser;
        if (!string.IsNullOrEmpty(filterDto.CreateAuthorId))
        {
            filter.Creator = m_parent.Project.UserPreviews.FirstOrDefault(u => u.Id == filterDto.CreateAuthorId) ?? s_allUser;
        }

        filter.Editor = s_allUser;
        if (!string.IsNullOrEmpty(filterDto.EditAuthorId))
        {
            filter.Editor = m_parent.Project.UserPreviews.FirstOrDefault(u => u.Id == filterDto.EditAuthorId) ?? s_allUser;
        }

        return filter;
    }

    /// <summary>
    /// Builds the choice lists from the parent page and the shared view model, each with its "All"
    /// entry first. It must run after FilterData is set.
    /// </summary>
    private void Initialize(string[] sources)
    {
        Sources = new List<string>();
        Sources.Add(s_allString);
        if (sources != null && sources.Any())
        {
            Sources.AddRange(sources);
        }

        Buildings = new List<LabelDto>();
        Buildings.Add(AllLabelDto());
        if (m_parent.BuildingDtos != null && m_parent.BuildingDtos.Any())
        {
            Buildings.AddRange(m_parent.BuildingDtos);
        }

        Floors = new List<LabelDto>();
        Floors.Add(AllLabelDto());
        if (m_parent.FloorDtos != null && m_parent.FloorDtos.Any())
        {
            Floors.AddRange(m_parent.FloorDtos);
        }

        Disciplines = new List<LabelDto>();
        Disciplines.Add(AllLabelDto());
        if (m_parent.DisciplineDtos != null && m_parent.DisciplineDtos.Any())
        {
            Disciplines.AddRange(m_parent.DisciplineDtos);
        }

        // A checkbox starts checked for every status id already in FilterData.Status.
        Statuses = CyritorViewModel.Statuses.Select(s => new CheckItem
        {
            Id = s.Id,
            Name = s.Name,
            Checked = FilterData.Status.Contains(s.Id)
        }).ToList();

        // The dropdown starts closed, so this call fills the summary at once, for example "2
        // selected" for two saved statuses.
        SetStatusIds();

        Priorities = GetPriorityNames();
        Types = GetTypeNames();

        WorkPhases = GetWorkPhases();

        RetrieveTags();

        Users = new List<CollaboratorDto>();
        Users.Add(s_allUser);
        // Users shares s_allUser with FilterData, so the "All" entry and the default choices are
        // one object.
        Users.AddRange(m_parent.Project.UserPreviews);
    }

    /// <summary>
    /// Builds the tag names list with "All" first.
    /// </summary>
    private void RetrieveTags()
    {
        Tags = new List<string>();
        Tags.Add(s_allString);
        Tags.AddRange(m_parent.Tags.Select(t => t.Name));
    }

    private List<string> GetWorkPhases()
    {
        var ret = new List<string> { s_allString };
        // Work phases are listed by name, matching how FilterData.WorkStage stores them.
        ret.AddRange(m_parent.WorkPhases?.Select(w => w.Name));
        return ret;
    }

    /// <summary>
    /// Builds the settings, saves, then opens the list. A failed save is only logged, so the list
    /// still opens with the chosen settings. Because this is async void, the command does not wait
    /// for it.
    /// </summary>
    private async void ApplyFilter(object obj)
    {
        var filterData = GetIssueFilterSettingDto();
        await SaveFilterAsync();
        m_parent.OpenIssueListScene(filterData);
        // The list keeps the saved id, so the next Apply changes the same saved filter.
        if (m_parent.SubScene.DataContext is IssueListViewModel list)
            list.QueryId = m_queryId;
    }

    /// <summary>
    /// Creates the saved filter while no query id is known, otherwise changes it.
    /// </summary>
    private async Task SaveFilterAsync()
    {
        var apiService = m_parent.SyncService.IssueController.m_apiService;
        try
        {
            // With no id yet the query is created, and otherwise it is changed. The returned id is
            // kept, so after the first POST every later Apply patches the same query.
            var saved = string.IsNullOrEmpty(m_queryId)
                ? await apiService.PostAsync<PersistsQueryFilterDto, QueryFilterDto>(GetPersistQueryDto())
                : await apiService.PatchAsync<PersistsQueryFilterDto, QueryFilterDto>(GetPersistQueryDto());
            m_queryId = saved.Id;
        }
        catch (Exception e) when (e is ApiRequestException or HttpRequestException)
        {
            // Only API and HTTP failures are caught. m_queryId then stays as it was, and other
            // exceptions still propagate.
            Log.Error(e.ToString());
        }
    }

    private void ResetFilter(object obj)
    {
        // Opens the list with no settings and leaves FilterData, m_queryId and the saved query
        // unchanged.
        m_parent.OpenIssueListScene(null);
    }

    /// <summary>
    /// Wraps the settings in a private issue query named by ISSUEFILTERNAME under the current query id.
    /// </summary>
    private PersistsQueryFilterDto GetPersistQueryDto()
    {
        var persistQ = new PersistsQueryFilterDto
        {
            Id = m_queryId,
            Type = QueryFilterType.Issue,
            IsPrivate = true,
            ProjectId = m_parent.Project.Id,
            Name = new()
            {
                Value = ISSUEFILTERNAME,
            }
        };

        // The settings travel inside UiFilterSettings in the same shape that ApplyFilter passes to
        // the list.
        persistQ.UiFilterSettings = new()
        {
            Value = new FilterSettingsDto
            {
                IssueFilter = GetIssueFilterSettingDto()
            }
        };

        return persistQ;
    }

    /// <summary>
    /// Inverse of GetFilterData: it turns display values back into ids. A field left unset means no
    /// restriction, which is what each "All" choice produces.
    /// </summary>
    private IssueFilterSettingsDto GetIssueFilterSettingDto()
    {
        var issueFilter = new IssueFilterSettingsDto();
        issueFilter.CreationDateAfter = FilterData.CreatedFrom;
        issueFilter.CreationDateBefore = FilterData.CreatedTo;
        issueFilter.DueDateAfter = FilterData.DueDateFrom;
        issueFilter.DueDateBefore = FilterData.DueDateTo;
        issueFilter.StartDateAfter = FilterData.StartDateFrom;
        issueFilter.StartDateBefore = FilterData.StartDateTo;
        issueFilter.EditDateAfter = FilterData.EditDateFrom;
        issueFilter.EditDateBefore = FilterData.EditDateTo;
        // An empty status list leaves StatusIds unset rather than sending an empty array.
        if (FilterData.Status.Any())
        {
            issueFilter.StatusIds = FilterData.Status.ToArray();
        }

        // A name that no priority carries leaves PriorityId unset, which is how the "All" entry
        // drops out. Types, work phases and tags work the same way.
        var priority = CyritorViewModel.Priorities.FirstOrDefault(p => p.Name == FilterData.Priority);
        if (priority != null)
        {
            issueFilter.PriorityId = priority.Id;
        }

        if (FilterData.Source != s_allString)
        {
            issueFilter.Source = FilterData.Source;
        }

        var type = CyritorViewModel.Types.FirstOrDefault(t => t.Name == FilterData.Type);
        if (type != null)
        {
            issueFilter.TypeId = type.Id;
        }

        var phase = m_parent.WorkPhases.FirstOrDefault(w => w.Name == FilterData.WorkStage);
        if (phase != null)
        {
            issueFilter.WorkPhaseId = phase.Id;
        }

        var tag = m_parent.Tags.FirstOrDefault(t => t.Name == FilterData.Tag);
        if (tag != null)
        {
            issueFilter.TagIds = new[] { tag.Id };
        }

        // Label entries are recognized by Abbreviation, since AllLabelDto builds a new object on
        // each call.
        if (FilterData.Building.Abbreviation != s_allString)
        {
            issueFilter.BuildingMetaDataIds = new string[] { FilterData.Building.Id };
        }

        if (FilterData.Discipline.Abbreviation != s_allString)
        {
            issueFilter.DisciplineMetaDataIds = new[] { FilterData.Discipline.Id };
        }

        if (FilterData.Floor.Abbreviation != s_allString)
        {
            issueFilter.FloorMetaDataIds = new[] { FilterData.Floor.Id };
        }

        // Users are compared with != against the shared s_allUser.
        if (FilterData.Assigner != s_allUser)
        {
            issueFilter.AssignedCollaboratorIds = new[] { FilterData.Assigner.Id };
        }

        if (FilterData.Reviewer != s_allUser)
        {
            issueFilter.ReviewerId = FilterData.Reviewer.Id;
        }

        if (FilterData.Creator != s_allUser)
        {
            issueFilter.CreateAuthorId = FilterData.Creator.Id;
        }

        if (FilterData.Editor != s_allUser)
        {
            issueFilter.EditAuthorId = FilterData.Editor.Id;
        }

        return issueFilter;
    }

    private List<string> GetPriorityNames()
    {
        var ret = new List<string> { s_allString };
        ret.AddRange(CyritorViewModel.Priorities.Select(p => p.Name));
        return ret;
    }

    private List<string> GetTypeNames()
    {
        var ret = new List<string> { s_allString };
        ret.AddRange(CyritorViewModel.Types.Select(t => t.Name));
        return ret;
    }

    /// <summary>
    /// Every choice is set to "All", with no dates, no statuses and an empty keyword. This is used
    /// when no settings are passed in.
    /// </summary>
    private FilterData GetInitialFilterData()
    {
        return new FilterData
        {
            CreatedFrom = null,
            CreatedTo = null,
            DueDateFrom = null,
            DueDateTo = null,
            StartDateFrom = null,
            StartDateTo = null,
            EditDateFrom = null,
            EditDateTo = null,
            Building = AllLabelDto(),
            Floor = AllLabelDto(),
            Source = s_allString,
            Status = new(),
            Priority = s_allString,
            Type = s_allString,
            Discipline = AllLabelDto(),
            WorkStage = s_allString,
            Tag = s_allString,
            Owner = s_allString,
            Keyword = string.Empty,
            Assigner = s_allUser,
            Reviewer = s_allUser,
            Creator = s_allUser,
            Editor = s_allUser,
        };
    }

    private static LabelDto AllLabelDto()
    {
        // Only Abbreviation is set, and it carries the "All" label.
        return new LabelDto { Abbreviation = s_allString };
    }

    private static CollaboratorDto AllUserDto()
    {
        // Only FirstName carries the "All" label.
        return new CollaboratorDto { FirstName = s_allString };
    }
}
