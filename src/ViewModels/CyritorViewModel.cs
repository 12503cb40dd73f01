/*
 * Holds the add-in's top-level state and switches the shown page through Scene. The constructor
 * loads settings, the language dictionary and a default image into static properties that
 * converters and other view models read, then restores Revit options from the current user's
 * registry. GotoLoginPage builds a fresh SyncService, and GotoContainerPage loads labels and issue
 * descriptors through that service before opening the container page.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Cyritor.Models;
using Cyritor.Events;
using Cyritor.Services;

using Cyritor.Views;
using Cyritor.Class;
using Cyritor.Commands;

using Cyritor.Interface;
using Cyritor.Controller;

using Cyritor.Shared;
using Cyritor.Shared.Classes;
using Cyritor.Shared.Interfaces.Services;
using Cyritor.Shared.Services;
using System.Collections.Generic;
using System.Windows;
using Cyritor.Shared.Descriptors;
using Microsoft.Win32;

using DtosLabelType = client_dtos.Dtos.LabelType;

namespace Cyritor.ViewModels {
  public class CyritorViewModel : BaseViewModel {
    /// <summary>
    /// Registry key names under HKEY_CURRENT_USER: the Cyritor key holds a Revit subkey, which
    /// holds the two option values.
    /// </summary>
    private const string CYRITOR = "Cyritor";
    private const string REVIT = "Revit";
    private const string ENABLEUSERDEFINED = "EnableUserDefined";
    private const string USERDEFINEDFILE = "UserDefinedFile";
    /// <summary>
    /// First tab-separated field of a line that opens a property set; it is matched ignoring case.
    /// </summary>
    private const string PROPERTYSETMARKER = "PropertySet:";

    private readonly CyritorController m_cyritorController;
    private readonly Setting m_setting;

    private SyncService m_syncService;

    private Page m_scene;

    #region Properties

    /// <summary>
    /// Static, so converters and other view models can look up localized strings without a
    /// reference to this instance; it is replaced on each construction.
    /// </summary>
    public static ResourceDictionary LanguageResource { get; private set; }

    public static Language Language { get; private set; }

    public static BitmapImage DefaultImage { get; private set; }

    public IReadOnlyList<CollaboratorGroupDto> Roles { get; private set; } = new List<CollaboratorGroupDto>();

    public static IAppMain AppMain { get; private set; }

    public IApiService ApiService => m_cyritorController.ApiService;

    public IAuthService AuthService => m_cyritorController.AuthService;

    public IStorageService StorageService => m_cyritorController.StorageService;

    public ISyncService SyncService => m_syncService;
    
    public string VersionInfo { get; }

    public Version LatestVersion { get; private set; }

    public IReadOnlyList<LabelDto> DisciplineDtos { get; private set; } = null;
    public IReadOnlyList<LabelDto> BuildingDtos { get; private set; } = null;
    public IReadOnlyList<LabelDto> FloorDtos { get; private set; } = null;

    /// <summary>
    /// Filled by GetIssueDescriptorsAsync; each load replaces the whole list rather than editing
    /// it, and the lists stay empty until the first load.
    /// </summary>
    public static IReadOnlyList<LabelDto> Priorities { get; private set; } = new List<LabelDto>();
    public static IReadOnlyList<LabelDto> Statuses { get; private set; } = new List<LabelDto>();
    public static IReadOnlyList<LabelDto> Types { get; private set; } = new List<LabelDto>();

    public static Dictionary<string,Color> StatusColorMap { get; private set; } = new Dictionary<string, Color>();
    public static Dictionary<string,Color> TypeColorMap { get; private set; } = new Dictionary<string, Color>();

    public Page Scene {
      get => m_scene;
      set {
        // A container page is not shown again once replaced, so its handlers are released.
        (m_scene?.DataContext as ContainerPageViewModel)?.Dispose();
        m_scene = value;
        OnPropertyChanged("Scene");
      }
    }

    #region Revit property

    public static bool EnableUserDefined { get; private set; } = false;

    public static string UserDefinedFilePath { get; private set; } = string.Empty;

    public static Dictionary<string, CustomPropertySet> PropertySetDictionary { get; private set; } = new Dictionary<string, CustomPropertySet>();
    #endregion

    #endregion

    #region Constructors

    /// <summary>
    /// The Setting built first supplies the language for the dictionary, the controller and the
    /// version text; the registry options are read last, after the static resources are in place.
    /// </summary>
    public CyritorViewModel(IAppMain appMain) {
      m_setting = new Setting(appMain.AppPath, appMain.Language);
      RetrieveLanguageDictionary(m_setting.Language);
      Language = m_setting.Language;
      SetDefaultImage();

      m_cyritorController = new CyritorController(m_setting);
      AppMain = appMain;

      VersionInfo = m_setting.GetVersionInfo();

      ReadRegistry();
    }
    #endregion

    #region Methods

    #region Revit

    /// <summary>
    /// Stores the flag under HKCU\Cyritor\Revit, creating the keys if absent, so it survives
    /// restarts.
    /// </summary>
    public static void SetEnableUserDefined(bool userDefined) {
      EnableUserDefined = userDefined;
      using (var rootKey = Registry.CurrentUser.CreateSubKey(CYRITOR))
      using (var appKey = rootKey.CreateSubKey(REVIT)) {
        appKey.SetValue(ENABLEUSERDEFINED, userDefined);
      }
    }

    /// <summary>
    /// Only stores and persists the path; in this class PropertySetDictionary is rebuilt from the
    /// file only when ReadRegistry runs.
    /// </summary>
    public static void SetUserDefinedFile(string filePath) {
      UserDefinedFilePath = filePath;
      using (var rootKey = Registry.CurrentUser.CreateSubKey(CYRITOR))
      using (var appKey = rootKey.CreateSubKey(REVIT)) {
        appKey.SetValue(USERDEFINEDFILE, filePath);
      }
    }
    #endregion

    /// <summary>
    /// A new SyncService is created before the login page is built, so the page and anything it
    /// starts use the fresh service rather than one from an earlier session.
    /// </summary>
    public void GotoLoginPage() {
      CreateSyncService();
      Scene = new LoginPage(this);
    }

    public void GotoProjectPage() {
      Scene = new ProjectPage(this);
    }

    /// <summary>
    /// Issue descriptors load in the background without being awaited; the container page opens
    /// only when discipline, building and floor labels all arrived non-null. A failed load is
    /// logged and the project page stays.
    /// </summary>
    public async void GotoContainerPage(ProjectDto project) {
      GetIssueDescriptorsAsync();
      await GetMetaDataAsync(project)
                .ContinueWith(r => {
                  if (r.IsFaulted) {
                    Log.Error(r.Exception.ToString());
                  } else if (r.Result) {
                    Scene = new ContainerPage(this, project);
                  }
                }, TaskScheduler.FromCurrentSynchronizationContext())
                .ConfigureAwait(false);
    }

    /// <summary>
    /// Releases only the sync service; CreateSyncService also calls it to drop the previous service
    /// before a new one replaces it.
    /// </summary>
    public void Dispose() {
      if (m_syncService != null) {
        m_syncService.Dispose();
      }
    }

    /// <summary>
    /// Fetches the published version string and keeps it in LatestVersion for the update notice;
    /// returns true only when it is strictly newer than the running version, e.g. 2.5.0 against
    /// 2.4.3.
    /// </summary>
    public async Task<bool> IsUpgradable() {
      var version = await ApiService
                            .GetVersionInfoAsync(m_setting.GetUpdatedVersionUrl())
                            .ConfigureAwait(false);
      LatestVersion = new Version(version);
      return LatestVersion > m_setting.GetCurrentVersion();
    }

    /// <summary>
    /// The four requests run one after another; any exception propagates to GotoContainerPage,
    /// where it is logged.
    /// </summary>
    private async Task<bool> GetMetaDataAsync(ProjectDto project) {
      Roles = await SyncService
                            .IssueController
                            .m_apiService
                            .GetListAsync<CollaboratorGroupDto>("collaboratorgroup", null)
                            .ConfigureAwait(false);

      DisciplineDtos = await SyncService
                              .IssueController
                              .GetLabelsDtoAsync(DtosLabelType.Discipline, project.Id)
                              .ConfigureAwait(false);
      BuildingDtos = await SyncService.IssueController
                             .GetLabelsDtoAsync(DtosLabelType.Building, project.Id)
                             .ConfigureAwait(false);
      FloorDtos = await SyncService.IssueController
                          .GetLabelsDtoAsync(DtosLabelType.Floor, project.Id)
                          .ConfigureAwait(false);

      // Roles is not checked; only a null discipline, building or floor list keeps the container
      // page from opening.
      return DisciplineDtos != null
        && BuildingDtos != null
        && FloorDtos != null;
    }

    private void CreateSyncService() {
      Dispose();
      m_syncService = new SyncService(m_cyritorController);
    }

    private void RetrieveLanguageDictionary(Language language) {
      string source = "/Cyritor;component/Resources/Language_en.xaml";
      if (language == Language.German) {
        source = "/Cyritor;component/Resources/Language_de.xaml";
      }
      LanguageResource = new ResourceDictionary
      {
                Source = new Uri(source, UriKind.Relative)
      };
    }

    private void SetDefaultImage() {
      var defaultImage = new BitmapImage();
      defaultImage.BeginInit();
      defaultImage.UriSource = new Uri(@"pack://application:,,,/Cyritor;component/" +
                                       "/Resources/sample.png",
                                       UriKind.Absolute);
      // OnLoad decodes the whole image at EndInit, and IgnoreImageCache makes it read fresh
      // instead of reusing a cached entry.
      defaultImage.CacheOption = BitmapCacheOption.OnLoad;
      defaultImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
      defaultImage.EndInit();

      DefaultImage = defaultImage;
    }

    /// <summary>
    /// Each load fills color maps of its own and then replaces the shared ones, so labels from
    /// the previous project do not remain and two loads do not fill the same map; duplicate or
    /// empty names keep only the first entry. A failed load is logged.
    /// </summary>
    private async void GetIssueDescriptorsAsync() {
      var statusColorMap = new Dictionary<string, Color>();
      var typeColorMap = new Dictionary<string, Color>();
      try {
        Priorities = await m_syncService.IssueController
                               .GetLabelsDtoAsync(DtosLabelType.Priority)
                               .ConfigureAwait(false);
        Statuses = await m_syncService.IssueController
                            .GetLabelsDtoAsync(DtosLabelType.Status)
                            .ConfigureAwait(false);
        // Statuses are fetched before this loop, and the status map is published before types are
        // requested, so a failure during the type request still leaves the new status map in
        // place.
        foreach (var item in Statuses) {
          if (!string.IsNullOrEmpty(item.Name)
            && statusColorMap.ContainsKey(item.Name) == false) {
            statusColorMap.Add(item.Name, GetColorFromVisoColor(item.Color));
          }
        }
        StatusColorMap = statusColorMap;
        Types = await m_syncService.IssueController
                            .GetLabelsDtoAsync(DtosLabelType.Type)
                            .ConfigureAwait(false);
        foreach (var item in Types) {
          if (!string.IsNullOrEmpty(item.Name)
            && typeColorMap.ContainsKey(item.Name) == false) {
            typeColorMap.Add(item.Name, GetColorFromVisoColor(item.Color));
          }
        }
        TypeColorMap = typeColorMap;
      } catch (Exception ex) {
        Log.Error(ex.Message);
      }
    }

    /// <summary>
    /// Reads a hex color string as RGB: "#FF8000" strips to "FF8000" and gives bytes 255, 128 and
    /// 0. Four bytes use the first three; any other count gives black.
    /// </summary>
    private Color GetColorFromVisoColor(string clr) {
      Color result;

      // Only '#' characters and surrounding whitespace are removed; other characters reach
      // Convert.ToByte, which throws on non-hex text, and that exception lands in the caller's
      // catch.
      var hex = clr.Replace("#", "").Trim();
      var colors = StringToByteArray(hex);
      if (colors.Length == 3) {
        result = Color.FromRgb(colors[0], colors[1], colors[2]);
      } else if (colors.Length == 4) {
        result = Color.FromRgb(colors[0], colors[1], colors[2]);
      } else {
        result = Color.FromRgb(0, 0, 0);
      }

      return result;
    }

    /// <summary>
    /// Takes character pairs starting at every even index, e.g. "0A1B" gives 10 and 27; an
    /// odd-length string makes the last Substring run past the end and throw.
    /// </summary>
    private byte[] StringToByteArray(string hex) {
      return Enumerable.Range(0, hex.Length)
                       .Where(x => x % 2 == 0)
                       .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                       .ToArray();
    }

    /// <summary>
    /// Opens the Revit key writable so that a stored path to a vanished file can be cleared there;
    /// when either key is missing, both options keep their defaults.
    /// </summary>
    private void ReadRegistry() {
      using var rootKey = Registry.CurrentUser.OpenSubKey(CYRITOR);
      if (rootKey != null) {
        using var appKey = rootKey.OpenSubKey(REVIT, true);
        if (appKey != null) {
          EnableUserDefined = Convert.ToBoolean(appKey.GetValue(ENABLEUSERDEFINED, false));

          UserDefinedFilePath = (string)appKey.GetValue(USERDEFINEDFILE, string.Empty);
          if (!string.IsNullOrEmpty(UserDefinedFilePath)) {
            if (!File.Exists(UserDefinedFilePath)) {
              UserDefinedFilePath = string.Empty;
              appKey.SetValue(USERDEFINEDFILE, string.Empty);
            }
            // Also runs after the path was just cleared, so the dictionary is emptied even though
            // no file is read.
            ParseUserDefinedFile();
          }
        }
      }
    }

    /// <summary>
    /// Uses the first entry for the action; a role that lists no entry for it is denied the action.
    /// </summary>
    public static bool IsActionAllowed(CollaboratorRoleDefinitionDto role, RoleAction action) {
      var roleAction = role.Actions.FirstOrDefault(a => a.Action == action);
      if (roleAction == null) {
        return false;
      }

      return roleAction.IsAllowed;
    }

    private static void ParseUserDefinedFile() {
      PropertySetDictionary.Clear();
      if (string.IsNullOrEmpty(UserDefinedFilePath)) return;

      using (var sr = new StreamReader(UserDefinedFilePath)) {
        string line;
        CustomPropertySet propertySet = null;
        while ((line = sr.ReadLine()) != null) {
          var subTexts = line.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
          switch (GetLineKind(subTexts)) {
            case LineKind.Start:
              // A start line short of its four fields opens no set, so its lines are skipped.
              propertySet = subTexts.Length > 3 ? CreatePropertySet(subTexts) : null;
              break;
            case LineKind.Content:
              // A content line short of its two fields is skipped.
              if (propertySet != null && subTexts.Length > 1) {
                SetPropertySetContent(propertySet, subTexts);
              }
              break;
            case LineKind.End:
              if (propertySet != null) {
                // A set is added only when an empty or tab-only line closes it; a set still open
                // when the file ends is not added, and closing a second set with an existing name
                // makes Add throw.
                PropertySetDictionary.Add(propertySet.PropertySetName, propertySet);
                propertySet = null;
              }
              break;
          }
        }
        sr.Close();
      }
    }

    /// <summary>
    /// Field 0 is the IFC property and field 1 its type; the Revit name is field 2 only when
    /// exactly three fields exist, otherwise it repeats the IFC name, e.g. the fields Height and
    /// Length give the Revit property Height.
    /// </summary>
    private static void SetPropertySetContent(CustomPropertySet propertySet, string[] subTexts) {
      var property = new PropertyMap();
      property.IFCProperty = subTexts[0];
      property.Type = subTexts[1];
      property.RevitProperty = subTexts.Length == 3 ? subTexts[2] : subTexts[0];

      propertySet.Properties.Add(property);
    }

    private static CustomPropertySet CreatePropertySet(string[] subTexts) {
      var propertySet = new CustomPropertySet();
      propertySet.PropertySetName = subTexts[1];
      // Only an exact "I" means instance; any other third field, including "i", gives Type.
      propertySet.Kind = subTexts[2] == "I" ? AssociatedKind.Instance : AssociatedKind.Type;
      propertySet.IfcElements = subTexts[3].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

      return propertySet;
    }

    private static LineKind GetLineKind(string[] items) {
      if (items.Any()) {
        var compared = string.Compare(items[0], PROPERTYSETMARKER, StringComparison.InvariantCultureIgnoreCase);
        if (compared != 0) return LineKind.Content;

        return LineKind.Start;
      }
      return LineKind.End;
    }
    #endregion
  }
}
