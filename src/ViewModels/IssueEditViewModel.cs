/*
 * Backs the window that creates or edits one issue. It builds the editable Issue and the pick and
 * check lists from the parent IssuePageViewModel and CyritorViewModel, and writes the user's
 * choices back into Issue as they are made. A null issue in the constructor means create mode;
 * otherwise edits go to the object returned by m_issue.Clone(), and m_issue is kept only to tell
 * the two modes apart. The multi-select lists (users, disciplines, buildings, floors, tags) push
 * their ticked ids into Issue only when their drop-down closes, and each shows an "N selected"
 * summary. Save runs CheckState, which may capture a default viewpoint, then calls the parent's
 * create or update method followed by AddViewpointsAsync, and closes the window through AppMain.
 */
using client_dtos;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Cyritor.Commands;
using Cyritor.Models;
using Cyritor.Shared;
using Cyritor.Shared.Classes;
using Cyritor.Shared.Descriptors;
using Cyritor.Views;
using DefaultLabelKind = client_dtos.Dtos.DefaultLabelKind;

namespace Cyritor.ViewModels
{
	public class IssueEditViewModel : BaseViewModel
	{
		#region Private Fields

		/// <summary>
		/// Grey is the normal label colour; CheckState swaps in s_noticeBrush (red) for a required
		/// field that is empty and back again once it is filled.
		/// </summary>
		private static SolidColorBrush s_normalBrush = new SolidColorBrush(Color.FromRgb(102, 102, 102));
		private static SolidColorBrush s_noticeBrush = new SolidColorBrush(Color.FromRgb(255, 0, 0));

		/// <summary>
		/// Null means create mode; Initialize, InitializeComponents, DeleteViewpoint, CheckState,
		/// SaveIssueAsync and both message helpers branch on this field.
		/// </summary>
		private readonly Issue m_issue;
		private string m_reviewer;
		private string m_assignedUsers;
		private string m_discipline;
		private string m_building;
		private string m_floor;
		private readonly IssuePageViewModel m_parent;
		private readonly List<string> m_snapshotFiles;

		private Viewpoint m_selectedViewpoint;
		private ObservableCollection<Component> m_components;
		private bool m_isDropDownOpen;
		private bool m_isTagDropDownOpen;
		private bool m_isDisciplineDownOpen;
		private bool m_isBuildingDownOpen;
		private bool m_isFloorDownOpen;
		private string m_tagInfoValue;
		private ObservableCollection<TagInfo> m_tags;
		private SolidColorBrush m_titleColor = s_normalBrush;
		private SolidColorBrush m_descriptionColor = s_normalBrush;
		private SolidColorBrush m_assignedColor = s_normalBrush;
		private SolidColorBrush m_reviewerColor = s_normalBrush;
		private string m_visibility;
		private string m_priority;
		private string m_type;
		private DateTime? m_startDate;
		private DateTime? m_dueDate;

		#endregion

		#region Public Properties

		public string Label { get; private set; }

		public Issue Issue { get; private set; }

		public IReadOnlyList<string> Visibilities { get; private set; }

		public IReadOnlyList<CollaboratorGroupDto> Roles { get; private set; }

		public IReadOnlyList<string> Priorities { get; private set; }

		public IReadOnlyList<string> Types { get; private set; }

		public IReadOnlyList<CheckItem> Disciplines
		{
			get; set;
		}

		public IReadOnlyList<CheckItem> Buildings
		{
			get; set;
		}

		public IReadOnlyList<CheckItem> Floors
		{
			get; set;
		}

		public IReadOnlyList<string> Users
		{
			get; set;
		}


		public IReadOnlyList<CheckItem> AssignedUsers
		{
			get; set;
		}

		public IReadOnlyList<LabelDto> WorkPhaseTypes { get; private set; }

		public ObservableCollection<TagInfo> Tags
		{
			get => m_tags; private set
			{
				m_tags = value;
				OnPropertyChanged(nameof(Tags));
			}
		}

		public ObservableCollection<Viewpoint> Viewpoints { get; private set; }

		/// <summary>
		/// The flag is stored before SetAssignedUsersValue runs, so setting it to false commits the
		/// ticked users to Issue, while setting it to true changes nothing in Issue.
		/// </summary>
		public bool IsDropDownOpen
		{
			get => m_isDropDownOpen; set
			{
				m_isDropDownOpen = value;
				SetAssignedUsersValue();
				OnPropertyChanged(nameof(IsDropDownOpen));
			}
		}

		public bool IsDisciplineDownOpen
		{
			get => m_isDisciplineDownOpen; set
			{
				m_isDisciplineDownOpen = value;
				SetDiscipline();
				OnPropertyChanged(nameof(IsDisciplineDownOpen));
			}
		}

		public bool IsBuildingDownOpen
		{
			get => m_isBuildingDownOpen; set
			{
				m_isBuildingDownOpen = value;
				SetBuilding();
				OnPropertyChanged(nameof(IsBuildingDownOpen));
			}
		}

		public bool IsFloorDownOpen
		{
			get => m_isFloorDownOpen; set
			{
				m_isFloorDownOpen = value;
				SetFloor();
				OnPropertyChanged(nameof(IsFloorDownOpen));
			}
		}

		public bool IsTagDropDownOpen
		{
			get => m_isTagDropDownOpen; set
			{
				m_isTagDropDownOpen = value;
				SetTagInfosValue();
				OnPropertyChanged(nameof(IsTagDropDownOpen));
			}
		}

		public string AssignedUsersValue
		{
			get => m_assignedUsers; set
			{
				m_assignedUsers = value;
				OnPropertyChanged(nameof(AssignedUsersValue));
			}
		}

		public string TagInfoValue
		{
			get => m_tagInfoValue; set
			{
				m_tagInfoValue = value;
				OnPropertyChanged(nameof(TagInfoValue));
			}
		}

		public ObservableCollection<Component> Components
		{
			get => m_components; private set
			{
				m_components = value;
				OnPropertyChanged(nameof(Components));
			}
		}

		/// <summary>
		/// The setter also rewrites Issue.ReviewerId by looking the display name up in the
		/// project's users, so an empty name yields an empty id.
		/// </summary>
		public string Reviewer
		{
			get => m_reviewer; set
			{
				m_reviewer = value;
				OnSelectedReviewer();
				OnPropertyChanged(nameof(Reviewer));
			}
		}

		public string Discipline
		{
			get => m_discipline; set
			{
				m_discipline = value;
				OnPropertyChanged(nameof(Discipline));
			}
		}

		public string Building
		{
			get => m_building; set
			{
				m_building = value;
				OnPropertyChanged(nameof(Building));
			}
		}

		public string Floor
		{
			get => m_floor; set
			{
				m_floor = value;
				OnPropertyChanged(nameof(Floor));
			}
		}

		public SolidColorBrush TitleColor
		{
			get => m_titleColor; private set
			{
				m_titleColor = value;
				OnPropertyChanged(nameof(TitleColor));
			}
		}

		public SolidColorBrush DescriptionColor
		{
			get => m_descriptionColor; private set
			{
				m_descriptionColor = value;
				OnPropertyChanged(nameof(DescriptionColor));
			}
		}

		public SolidColorBrush AssignedColor
		{
			get => m_assignedColor; private set
			{
				m_assignedColor = value;
				OnPropertyChanged(nameof(AssignedColor));
			}
		}

		public SolidColorBrush ReviewerColor
		{
			get => m_reviewerColor; private set
			{
				m_reviewerColor = value;
				OnPropertyChanged(nameof(ReviewerColor));
			}
		}

		public Viewpoint SelectedViewpoint
		{
			get => m_selectedViewpoint; set
			{
				m_selectedViewpoint = value;
				OnPropertyChanged(nameof(SelectedViewpoint));
			}
		}

		/// <summary>
		/// Holds the localized display text; the setter maps it back to the enum through
		/// GetVisibility, so Issue must already be assigned before the first set, as Initialize
		/// does.
		/// </summary>
		public string Visibility
		{
			get => m_visibility; private set
			{
				m_visibility = value;
				Issue.Visibility = GetVisibility(value);
				OnPropertyChanged(nameof(Visibility));
			}
		}

		public string Priority
		{ get => m_priority; set
			{
				m_priority = value;
				OnPropertyChanged(nameof(Priority));
			}
		}

		public string Type
		{ get => m_type; set
			{
				m_type = value;
				OnPropertyChanged(nameof(Type));
			}
		}

		/// <summary>
		/// Unlike the drop-down lists, both dates are copied into Issue on every set.
		/// </summary>
		public DateTime? StartingDate
		{ get => m_startDate; set
			{
				m_startDate = value;
				Issue.StartingDate = value;
				OnPropertyChanged(nameof(StartingDate));
			}
		}

		public DateTime? DueDate
		{ get => m_dueDate; set
			{
				m_dueDate = value;
				Issue.DueDate = value;
				OnPropertyChanged(nameof(DueDate));
			}
		}

		#endregion

		#region Commands
		public ICommand AddComponentCommand { get; }
		public ICommand AddViewpointCommand { get; }
		public ICommand SaveCommand { get; }
		public ICommand CancelCommand { get; }
		public ICommand DeleteViewpointCommand { get; }
		public ICommand SelectVisibilityCommand { get; }
		public ICommand RemoveComponentCommand { get; }
		public ICommand RemoveItemCommand { get; }
		public ICommand RemoveDateCommand { get; }
		#endregion

		/// <summary>
		/// The commands are created first, and m_parent and m_issue are set before Initialize
		/// because Initialize reads both.
		/// </summary>
		public IssueEditViewModel(Issue issue, IssuePageViewModel parent)
		{
			AddViewpointCommand = new RelayCommand<object>(AddViewpoint);
			SaveCommand = new RelayCommand<object>(SaveIssue);
			CancelCommand = new RelayCommand<object>(OnCancel);
			DeleteViewpointCommand = new RelayCommand<Viewpoint>(DeleteViewpoint);
			AddComponentCommand = new RelayCommand<object>(AddComponent);
			SelectVisibilityCommand = new RelayCommand<object>(OnSelectVisibility);
			RemoveComponentCommand = new RelayCommand<Component>(OnRemoveComponent);
			RemoveItemCommand = new RelayCommand<object>(OnRemoveReviewer);
			RemoveDateCommand = new RelayCommand<string>(OnRemoveDate);


			m_parent = parent;
			m_issue = issue;
			m_snapshotFiles = new List<string>();

			Initialize();
		}

		private void Initialize()
		{
			bool isNewIssue = m_issue == null;

			if (isNewIssue)
			{
				Label = CyritorViewModel.LanguageResource["NewIssue"] as string;
				Issue = new Issue();
				Issue.ProjectId = m_parent.Project.Id;
				// Each default is picked in three steps: the single label with the expected
				// DefaultLabelKind, else the single label marked IsDefault, else the first label.
				// SingleOrDefault throws if more than one label matches a step, and an empty list
				// leaves the value null.
				Issue.Status = CyritorViewModel.Statuses.SingleOrDefault(s => s.DefaultLabelKind == DefaultLabelKind.ToDo)
					?? CyritorViewModel.Statuses.SingleOrDefault(s => s.IsDefault)
					?? CyritorViewModel.Statuses.FirstOrDefault();
				Priority = (CyritorViewModel.Priorities.SingleOrDefault(p => p.DefaultLabelKind == DefaultLabelKind.Low)
					?? CyritorViewModel.Priorities.SingleOrDefault(p => p.IsDefault)
					?? CyritorViewModel.Priorities.FirstOrDefault())?.Name;

				Type = (CyritorViewModel.Types.SingleOrDefault(t => t.DefaultLabelKind == DefaultLabelKind.Issue)
					?? CyritorViewModel.Types.SingleOrDefault(t => t.IsDefault)
					?? CyritorViewModel.Types.FirstOrDefault())?.Name;
				Issue.Source = CyritorViewModel.AppMain.Source;
				// New issues start as Private, and the Visibility setter stores Private into
				// Issue.Visibility through GetVisibility.
				Visibility = CyritorViewModel.LanguageResource[IssueVisibility.Private.ToString()] as string;
			}
			else
			{
				Label = CyritorViewModel.LanguageResource["EditIssue"] as string;
				// From here on the view edits this returned object, not m_issue.
				Issue = m_issue.Clone() as Issue;
				Priority = Issue.Priority?.Name;
				Type = Issue.Type?.Name;
				Visibility = CyritorViewModel.LanguageResource[Issue.Visibility.ToString()] as string;
				CyritorViewModel.AppMain.SetComponentNames(Issue.Components);
			}

			// Restricted is never offered in the list, because OnSelectVisibility picks it when
			// roles are ticked. Authors stays for new issues and for issues already set to
			// Authors, so an existing Public issue, for example, can't be switched to Authors
			// here.
			var visibilities = Enum.GetNames(typeof(IssueVisibility)).ToList();
			visibilities.Remove(Enum.GetName(typeof(IssueVisibility), IssueVisibility.Restricted));
			if (!isNewIssue && Issue.Visibility != IssueVisibility.Authors)
			{
				visibilities.Remove(Enum.GetName(typeof(IssueVisibility), IssueVisibility.Authors));
			}

			Visibilities = visibilities.Select(v => CyritorViewModel.LanguageResource[v] as string).ToList();

			var roles = m_parent.Roles;
			// Restores the role ticks from AllowedCollaboratorGroups, but only for an existing
			// Restricted issue.
			if (!isNewIssue && Issue.Visibility == IssueVisibility.Restricted)
			{
				foreach (var role in roles)
				{
					role.IsSelected = Issue.AllowedCollaboratorGroups.Contains(role.Id);
				}
			}

			// Roles is the same list object as m_parent.Roles, so IsSelected changes made here and
			// in SetAllowedRoles land on the parent's role objects too.
			Roles = roles;
			Priorities = CyritorViewModel.Priorities.Select(p => p.Name).ToList();
			Types = CyritorViewModel.Types.Select(t => t.Name).ToList();

			// Each check list is built from the parent's full list and ticked where the issue
			// already holds the id. Ids held by the issue but missing from the parent list are
			// dropped when SetDiscipline, SetBuilding and SetFloor below rewrite Issue from these
			// lists.
			Disciplines = m_parent.DisciplineDtos.Select(d => new CheckItem()
			{
				Name = d.Abbreviation,
				Id = d.Id,
				Checked = Issue.Disciplines.Contains(d.Id)
			}).ToList();

			Buildings = m_parent.BuildingDtos.Select(d => new CheckItem()
			{
				Name = d.Abbreviation,
				Id = d.Id,
				Checked = Issue.Buildings.Contains(d.Id)
			}).ToList();

			Floors = m_parent.FloorDtos.Select(d => new CheckItem()
			{
				Name = d.Abbreviation,
				Id = d.Id,
				Checked = Issue.Floors.Contains(d.Id)
			}).ToList();

			// Display names for the reviewer picker; the reviewer is stored by matching the chosen
			// name back to an id.
			Users = m_parent.Project.UserPreviews.Select(u => GetCollaboratorName(u)).ToList().AsReadOnly();

			AssignedUsers = m_parent.Project.UserPreviews.Select(u => new CheckItem()
			{
				Name = GetCollaboratorName(u),
				Id = u.Id,
				Checked = Issue.AssignedCollaboratorIds.Contains(u.Id)
			}).ToList().AsReadOnly();

			// All drop-downs are closed at this point, so these calls write the first summaries
			// and re-derive Issue's id lists from the check lists.
			SetAssignedUsersValue();
			SetDiscipline();
			SetBuilding();
			SetFloor();

			// This is a round trip from id to name and back to id through the Reviewer setter, so
			// an id not among UserPreviews leaves Issue.ReviewerId empty.
			Reviewer = GetUserNameById(Issue.ReviewerId);
			Viewpoints = new ObservableCollection<Viewpoint>(Issue.Viewpoints);
			WorkPhaseTypes = m_parent.WorkPhases;
			StartingDate = Issue.StartingDate;
			DueDate = Issue.DueDate;

			InitializeComponents();
			RetrieveTags();

		}

		/// <summary>
		/// Falls back to the key itself when the resource is missing or empty.
		/// </summary>
		private string GetLanguage(string key)
		{
			string value = CyritorViewModel.LanguageResource[key] as string;
			if (string.IsNullOrEmpty(value))
			{
				value = key;
			}
			return value;
		}

		private LabelDto GetPriority(string priority)
		{
			return CyritorViewModel.Priorities.SingleOrDefault(p => p.Name == priority);
		}

		private LabelDto GetIssueType(string type)
		{
			return CyritorViewModel.Types.SingleOrDefault(t => t.Name == type);
		}

		private void RetrieveTags()
		{
			// The tag list comes from m_parent.Tags; SetTagInfosValue then replaces Issue.Tags
			// with the ticked parent tags, so issue tags whose id isn't in that list are dropped.
			var ids = Issue.Tags.Select(t => t.Id);
			Tags = new ObservableCollection<TagInfo>(m_parent.Tags.Select(t => new TagInfo()
			{
				Tag = t,
				Checked = ids.Contains(t.Id)
			}));
			SetTagInfosValue();
		}

		/// <summary>
		/// Commits only while the drop-down is closed, so ticks made inside an open list are
		/// batched until it closes. Example: three ticked users give "3 " followed by the
		/// "selected" resource text and set Issue.AssignedCollaboratorIds to those three ids; no
		/// ticked users give an empty string and an empty list.
		/// </summary>
		private void SetAssignedUsersValue()
		{
			if (!IsDropDownOpen)
			{
				var userList = AssignedUsers.Where(u => u.Checked);
				AssignedUsersValue = userList.Any() ? $"{userList.Count()} {CyritorViewModel.LanguageResource["selected"]}" : string.Empty;
				Issue.AssignedCollaboratorIds = userList.Select(u => u.Id).ToList();
			}
		}

		/// <summary>
		/// Same closed-only commit as SetAssignedUsersValue; SetBuilding, SetFloor and
		/// SetTagInfosValue repeat the pattern for their own lists.
		/// </summary>
		private void SetDiscipline()
		{
			if (!IsDisciplineDownOpen)
			{
				var disciplineList = Disciplines.Where(d => d.Checked);
				Discipline = disciplineList.Any() ? $"{disciplineList.Count()} {CyritorViewModel.LanguageResource["selected"]}" : string.Empty;
				Issue.Disciplines = disciplineList.Select(d => d.Id).ToList();
			}
		}

		private void SetBuilding()
		{
			if (!IsBuildingDownOpen)
			{
				var buildingList = Buildings.Where(d => d.Checked);
				Building = buildingList.Any() ? $"{buildingList.Count()} {CyritorViewModel.LanguageResource["selected"]}" : string.Empty;
				Issue.Buildings = buildingList.Select(d => d.Id).ToList();
			}
		}

		private void SetFloor()
		{
			if (!IsFloorDownOpen)
			{
				var floorList = Floors.Where(d => d.Checked);
				Floor = floorList.Any() ? $"{floorList.Count()} {CyritorViewModel.LanguageResource["selected"]}" : string.Empty;
				Issue.Floors = floorList.Select(d => d.Id).ToList();
			}
		}

		private void SetTagInfosValue()
		{
			if (!IsTagDropDownOpen)
			{
				var checkedList = Tags.Where(t => t.Checked);
				TagInfoValue = checkedList.Any() ? $"{checkedList.Count()} {CyritorViewModel.LanguageResource["selected"]}" : string.Empty;
				Issue.Tags = checkedList.Select(t => t.Tag).ToList();
			}
		}

		private void InitializeComponents()
		{
			// A new issue starts from the components currently selected in AppMain; only IfcGuid
			// is known, and SetComponentNames fills in the names afterwards.
			if (m_issue == null)
			{
				List<string> componentIds = CyritorViewModel.AppMain.GetSelectedComponentIds();
				Issue.Components = componentIds.Select(i => new Component()
				{
					IfcGuid = i
				}).ToHashSet();
			}

			CyritorViewModel.AppMain.SetComponentNames(Issue.Components);

			// Components is the displayed copy of Issue.Components; OnRemoveComponent,
			// AddComponent and AddViewpoint rebuild one from the other to keep them matching.
			Components = new ObservableCollection<Component>(Issue.Components);
		}

		/// <summary>
		/// Builds the same check item as the discipline lambda in Initialize; the three helpers
		/// below do the same for buildings, floors and users.
		/// </summary>
		private CheckItem GetDisciplineCheckItem(LabelDto d)
		{
			return new CheckItem()
			{
				Name = d.Abbreviation,
				Id = d.Id,
				Checked = Issue.Disciplines.Contains(d.Id)
			};
		}

		private CheckItem GetBuildingCheckItem(LabelDto d)
		{
			return new CheckItem()
			{
				Name = d.Abbreviation,
				Id = d.Id,
				Checked = Issue.Buildings.Contains(d.Id)
			};
		}

		private CheckItem GetFloorCheckItem(LabelDto d)
		{
			return new CheckItem()
			{
				Name = d.Abbreviation,
				Id = d.Id,
				Checked = Issue.Floors.Contains(d.Id)
			};
		}

		private CheckItem GetAssignedUsersCheckItem(CollaboratorDto u)
		{
			return new CheckItem()
			{
				Name = GetCollaboratorName(u),
				Id = u.Id,
				Checked = Issue.AssignedCollaboratorIds.Contains(u.Id)
			};
		}

		/// <summary>
		/// A string argument is a visibility picked from the list: it is applied and all role ticks
		/// are cleared. Any other argument comes from toggling a role: one or more ticked roles
		/// make the issue Restricted, none makes it Private, and the ticked role ids become the
		/// allowed groups.
		/// </summary>
		private void OnSelectVisibility(object obj)
		{
			if (obj is string value)
			{
				Visibility = value;
				SetAllowedRoles(true);
				return;
			}

			var checkRoles = Roles.Where(r => r.IsSelected);
			if (checkRoles.Any())
			{
				Visibility = CyritorViewModel.LanguageResource[IssueVisibility.Restricted.ToString()] as string;
			}
			else
			{
				Visibility = CyritorViewModel.LanguageResource[IssueVisibility.Private.ToString()] as string;
			}
			SetAllowedRoles();
		}

		private void OnRemoveComponent(Component component)
		{
			Components.Remove(component);
			// The set is rebuilt from the displayed list so both hold the same components after a
			// removal.
			Issue.Components = new HashSet<Component>(Components);
		}

		private void OnRemoveReviewer(object obj)
		{
			Reviewer = string.Empty;
		}

		private void OnRemoveDate(string name)
		{
			if (name == "datePicker_start")
			{
				StartingDate = null;
			}

			if (name == "datePicker_end")
			{
				DueDate = null;
			}
		}

		private void SetAllowedRoles(bool isClear = false)
		{
			if (isClear)
			{
				foreach (var role in Roles)
				{
					role.IsSelected = false;
				}
			}

			Issue.AllowedCollaboratorGroups = Roles.Where(r => r.IsSelected)
														.Select(r => r.Id)
														.ToList();
		}

		private void AddComponent(object obj)
		{
			// UnionWith adds only components the set doesn't already hold, as judged by Component
			// equality; the displayed list is then rebuilt from the set.
			Issue.Components.UnionWith(CyritorViewModel.AppMain.GetComponents());
			Components = new ObservableCollection<Component>(Issue.Components);
		}

		private void AddViewpoint(object obj)
		{
			// The guids are taken before any rebuild. If the displayed list is empty while
			// Issue.Components is not, named components are rebuilt from those guids so the list
			// shows them again.
			List<string> componentIds = Issue.Components.Select(c => c.IfcGuid).ToList();
			if (!Components.Any() && componentIds.Any())
			{
				var components = componentIds.Select(i => new Component()
				{
					IfcGuid = i
				}).ToHashSet();
				CyritorViewModel.AppMain.SetComponentNames(components);
				Issue.Components.UnionWith(components);
				Components = new ObservableCollection<Component>(Issue.Components);
			}

			AddViewpoint(componentIds);
		}

		private void AddViewpoint(List<string> componentIds)
		{
			// The issue's components are highlighted before the viewpoint is captured.
			CyritorViewModel.AppMain.HighlightComponents(componentIds);
			Viewpoint vp = CyritorViewModel.AppMain.GetViewpoint();
			if (vp != null)
			{
				Issue.Viewpoints.Add(vp);
				Viewpoints.Add(vp);
				m_snapshotFiles.Add(vp.SnapShot);
				SelectedViewpoint = vp;
			}
			else
			{
				// When no viewpoint is returned, nothing is added and AppMain reopens the issue
				// window with the current Issue and parent.
				CyritorViewModel.AppMain.ReOpenIssueWindow(Issue, m_parent);
			}
		}

		private void DeleteViewpoint(Viewpoint viewPoint)
		{
			// In create mode nothing has been stored yet, so the viewpoint is removed outright.
			if (m_issue == null)
			{
				Issue.Viewpoints.Remove(viewPoint);
				Viewpoints.Remove(viewPoint);
			}
			else
			{
				// A viewpoint without a ViewpointId was added in this session and is simply
				// dropped. A stored one stays in Issue.Viewpoints with Delete set and is only
				// hidden from the displayed list.
				if (string.IsNullOrEmpty(viewPoint.ViewpointId))
				{
					Issue.Viewpoints.Remove(viewPoint);
				}
				else
				{
					viewPoint.Delete = true;
				}

				Viewpoints.Remove(viewPoint);
			}
		}



		/// <summary>
		/// Runs the input checks first, then saves asynchronously. The window closes on the UI
		/// thread only after the whole save chain finishes, whatever its result; a save that threw
		/// shows the error message first.
		/// </summary>
		private void SaveIssue(object obj)
		{
			if (CheckState())
			{
				SaveIssueAsync().ContinueWith(r =>
				{
					if (r.IsFaulted)
					{
						Log.Error(r.Exception.ToString());
						ShowErrorMessage();
					}
					CyritorViewModel.AppMain.CloseIssueWindow();
				}, TaskScheduler.FromCurrentSynchronizationContext()).ConfigureAwait(false);
			}
		}

		private async Task SaveIssueAsync()
		{
			// The name-based lookups below run after SetDescriptorIds, so the names picked in the
			// view replace the ids taken from Issue.Priority and Issue.Type; a name with no
			// matching label yields a null id.
			SetDescriptorIds();
			Issue.PriorityId = GetPriority(Priority)?.Id;
			Issue.TypeId = GetIssueType(Type)?.Id;

			if (m_issue == null)
			{
				// The continuation is itself async, so Unwrap makes the await wait for the inner
				// chain as well. If CreateIssueAsync faulted, reading r.Result rethrows, and the
				// fault flows to the IsFaulted branch in SaveIssue.
				await m_parent.CreateIssueAsync(Issue).ContinueWith(async (r) =>
				{
					if (r.Result is not null)
					{
						// This inner continuation runs whether AddViewpointsAsync completed or
						// faulted, then opens the detail scene for the issue the parent returned.
						await m_parent.AddViewpointsAsync(Issue, r.Result).ContinueWith(v =>
						{
							m_parent.OpenIssueDetailScene(r.Result);
							ShowSucceedMessage();
						}, TaskScheduler.FromCurrentSynchronizationContext()).ConfigureAwait(false);
					}
					else
					{
						// A null result shows the create-failed text, and the window still closes
						// through SaveIssue.
						ShowErrorMessage();
					}
				}, TaskScheduler.FromCurrentSynchronizationContext()).Unwrap().ConfigureAwait(false);
			}
			else
			{
				// Same chain as the create branch, except the success message is shown before the
				// detail scene opens.
				await m_parent.UpdateIssueAsync(Issue).ContinueWith(async (r) =>
				{
					if (r.Result is not null)
					{
						await m_parent.AddViewpointsAsync(Issue, r.Result).ContinueWith(v =>
						{
							ShowSucceedMessage();
							m_parent.OpenIssueDetailScene(r.Result);
						}, TaskScheduler.FromCurrentSynchronizationContext()).ConfigureAwait(false);
					}
					else
					{
						ShowErrorMessage();
					}
				}, TaskScheduler.FromCurrentSynchronizationContext()).Unwrap().ConfigureAwait(false);
			}
		}

		private void SetDescriptorIds()
		{
			// Copies ids from whatever descriptor objects the Issue already holds; a missing
			// descriptor gives a null id.
			Issue.StatusId = Issue.Status?.Id;
			Issue.PriorityId = Issue.Priority?.Id;
			Issue.TypeId = Issue.Type?.Id;
		}

		private void OnCancel(object obj)
		{
			CancelWindow cancelWindow = new CancelWindow();
			// The window closes only when the confirmation dialog returns true.
			if (cancelWindow.ShowDialog().Value == true)
			{
				CyritorViewModel.AppMain.CloseIssueWindow();
			}
		}

		private void OnSelectedReviewer()
		{
			Issue.ReviewerId = GetUserIdByName(Reviewer);
		}

		private string GetUserIdByName(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return string.Empty;
			}
			// Matches on display name, so when two users share a name the first one in
			// UserPreviews wins.
			return m_parent.Project.UserPreviews.Where(u => GetCollaboratorName(u) == name).FirstOrDefault()?.Id ?? string.Empty;
		}

		private string GetUserNameById(string id)
		{
			if (string.IsNullOrEmpty(id))
			{
				return string.Empty;
			}
			var users = m_parent.Project.UserPreviews.Where(u => u.Id == id);
			if (users.Any())
			{
				return GetCollaboratorName(users.First());
			}
			return string.Empty;
		}

		/// <summary>
		/// All three rules are checked without stopping early, so every empty required field is
		/// coloured in one pass.
		/// </summary>
		private bool CheckState()
		{
			bool ret = true;
			if (string.IsNullOrWhiteSpace(Issue.Title))
			{
				ret = false;
				TitleColor = s_noticeBrush;
			}
			else
			{
				TitleColor = s_normalBrush;
			}
			if (string.IsNullOrWhiteSpace(Issue.Description))
			{
				ret = false;
				DescriptionColor = s_noticeBrush;
			}
			else
			{
				DescriptionColor = s_normalBrush;
			}
			// Both dates must be set for this check to apply. A start of the 10th with a due date
			// of the 9th fails, while equal dates pass.
			if(Issue.StartingDate.HasValue && Issue.DueDate.HasValue && Issue.StartingDate > Issue.DueDate)
			{
				ret = false;
				string msgbody = CyritorViewModel.LanguageResource["StartDateCheck"] as string;
				CyritorViewModel.AppMain.VisoMessage("Cyritor", msgbody);
			}

			// On success in create mode this has a side effect: it may capture a default viewpoint
			// before saving.
			if (ret && m_issue is null)
			{
				RetrieveViewpoint();
			}

			return ret;
		}

		private void ShowSucceedMessage()
		{
			string msg = m_issue == null ? CyritorViewModel.LanguageResource["CreateSucceed"] as string : CyritorViewModel.LanguageResource["UpdateSucceed"] as string;
			CyritorViewModel.AppMain.VisoMessage("Cyritor", msg);
		}

		private void ShowErrorMessage()
		{
			string msg = m_issue == null ? CyritorViewModel.LanguageResource["CreateFailed"] as string : CyritorViewModel.LanguageResource["UpdateFailed"] as string;
			CyritorViewModel.AppMain.VisoMessage("Cyritor", msg);
		}

		private void RetrieveViewpoint()
		{
			// The default viewpoint is captured only when the user added none and at least one
			// component is present.
			if (!Viewpoints.Any() && Components.Any())
			{
				var ids = Issue.Components.Select(c => c.IfcGuid).ToList();
				AddViewpoint(ids);
			}
		}

		private IssueVisibility GetVisibility(string visibility)
		{
			// Reverse lookup from display text to resource key, which is then parsed as an enum
			// name. The text must match exactly one key, and that key must be an IssueVisibility
			// member name; text matching no key falls back to Private.
			var key = CyritorViewModel.LanguageResource.Keys.Cast<string>().ToList().SingleOrDefault(k => CyritorViewModel.LanguageResource[k] as string == visibility);
			if (!(key is null))
			{
				return (IssueVisibility)Enum.Parse(typeof(IssueVisibility), key);
			}
			return IssueVisibility.Private;
		}
	}
}
