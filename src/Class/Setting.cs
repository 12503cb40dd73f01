/*
 * Holds the client settings that the shared services read through IClientSetting and
 * IClientConfiguration. These are service URLs that environment variables can override, cache
 * folder and version values, and the app path and language passed to the constructor. The
 * constructor fills each property that carries a DefaultValueAttribute by reflection, so those
 * values are set from construction on and can still be reassigned later. The version text and the
 * update-check URL are both derived from ApiUrl and the executing assembly's version.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Cyritor.Models;
using Cyritor.Shared.Interfaces;

namespace Cyritor.Class;

public class Setting : IClientSetting, IClientConfiguration
{
    public string AppPath => m_appPath;

    /// <summary>
    /// CYRITOR_API_URL, when set, points the panel at another service; otherwise ApiUrl is fixed,
    /// so the internal and prerelease branches below only apply if this value is changed.
    /// </summary>
    public string ApiUrl => Environment.GetEnvironmentVariable("CYRITOR_API_URL") ?? "https://api.planhub.example/api/";

    /// <summary>
    /// This auto-property has no initializer, so its value comes only from the attribute, which
    /// SetDefaultData applies.
    /// </summary>
    [DefaultValue("https://internal-web.planhub.example")]
    public string WebclientUrl
    {
        get;
        set;
    }

    public string SyncUrl => Environment.GetEnvironmentVariable("CYRITOR_SYNC_URL") ?? "https://sync.planhub.example/";

    [DefaultValue("cache\\")]
    public string CacheFolder
    {
        get;
        set;
    }

    [DefaultValue("2.0")]
    public string CacheVersion
    {
        get;
        set;
    }

    [DefaultValue("cache_version")]
    public string CacheVersionFileName
    {
        get;
        set;
    }

    public Language Language
    {
        get;
        private set;
    }

    private string m_appPath;

    public Setting(string appPath, Language language)
    {
        m_appPath = appPath;
        Language = language;
        // Runs last in the constructor, so the defaults are in place before any caller can read
        // the object.
        SetDefaultData();
    }

    public string GetVersionInfo()
    {
        string type = string.Empty;
        if (string.Equals(ApiUrl, "https://internal-api.planhub.example/api/"))
        {
            type = "Internal - ";
        }
        else if (string.Equals(ApiUrl, "https://prerelease-api.planhub.example/api/"))
        {
            type = "Prerelease - ";
        }

        return type + GetCurrentVersion().ToString(3);
    }

    /// <summary>
    /// Builds the update-check URL from CYRITOR_UPDATE_URL or its fallback, followed by revit/, the
    /// channel and /currentversion. The channel uses the same ApiUrl comparison as GetVersionInfo
    /// and falls back to release.
    /// </summary>
    public string GetUpdatedVersionUrl()
    {
        string type = "release";
        if (string.Equals(ApiUrl, "https://internal-api.planhub.example/api/"))
        {
            type = "internal";
        }
        else if (string.Equals(ApiUrl, "https://prerelease-api.planhub.example/api/"))
        {
            type = "prerelease";
        }

        return (Environment.GetEnvironmentVariable("CYRITOR_UPDATE_URL") ?? "https://update.planhub.example/") + "revit/" + type + "/currentversion";
    }

    public Version GetCurrentVersion()
    {
        return Assembly.GetExecutingAssembly()!.GetName()!.Version!;
    }

    private void SetDefaultData()
    {
        PropertyInfo[] properties = GetType().GetProperties();
        foreach (PropertyInfo property in properties)
        {
            DefaultValueAttribute? defaultValue = property.GetCustomAttributes(typeof(DefaultValueAttribute), inherit: true).FirstOrDefault() as DefaultValueAttribute;
            if (defaultValue != null)
            {
                // The attribute value is assigned as it is, so its type must match the property
                // type; every default here is a string on a string property.
                property.SetValue(this, defaultValue.Value);
            }
        }
    }
}
