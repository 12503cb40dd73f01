/*
 * Builds the shared service graph for the plugin from one Setting, which serves as both the client
 * setting and the configuration. The order matters: storage comes first because the API service
 * takes it, and auth comes last because it takes the API service. One file wrapper and one
 * serializer wrapper are shared between storage and auth.
 */
using System.Net.Http;
using Cyritor.Shared;
using Cyritor.Shared.Interfaces;
using Cyritor.Shared.Interfaces.Services;
using Cyritor.Shared.Interfaces.Wrapper;
using Cyritor.Shared.Services;
using Cyritor.Shared.Wrapper;

namespace Cyritor.Controller;

public class CyritorController
{
    public IApiService ApiService
    {
        get;
        private set;
    }

    public IAuthService AuthService
    {
        get;
        private set;
    }

    public IStorageService StorageService
    {
        get;
        private set;
    }

    private IFileWrapper m_fileWrapper;

    private IMessagePackSerializerWrapper m_messagePackSerializerWrapper;

    public CyritorController(Class.Setting setting)
    {
        m_fileWrapper = new FileWrapper();
        m_messagePackSerializerWrapper = new MessagePackSerializerWrapper();
        StorageService = new BaseStorageService(setting, setting, m_fileWrapper, new TimerFactory(), new DirectoryWrapper(), m_messagePackSerializerWrapper);
        ApiService = new BaseApiService(setting, StorageService, null);
        // Only German maps to de-DE; any other language falls back to en-US.
        ApiService.AcceptLanguage = setting.Language == Models.Language.German ? "de-DE" : "en-US";
        ApiService.ClientId = "Cyritor Plugin Revit";
        AuthService = new BaseAuthService(ApiService, setting, setting, m_fileWrapper, m_messagePackSerializerWrapper, new DateTimeWrapper());
    }
}
