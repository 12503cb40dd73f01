/*
 * Starts the server once per test run, on a loopback port the OS picks. It points the client at
 * that server through environment variables, and waits until the server answers before any test
 * runs. ServerFixture owns the server process and captures its output for error reports, and the
 * "Server" collection shares it across the test classes. Ids builds the seed's ids from a kind and
 * a number. Client wires together Setting, CyritorController and SyncService in the order the
 * program does, and gives each client its own app folder under this run's temp folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Cyritor.Class;
using Cyritor.Controller;
using Cyritor.Models;
using Cyritor.Services;
using Cyritor.Shared;
using Cyritor.Shared.Interfaces.Services;
using Xunit;

namespace Cyritor.Tests;

/// <summary>
/// Starts the server's stand-in once per run on a free loopback port and points Setting at it.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    /// <summary>
    /// The server process, kept so Dispose can kill it and wait for it.
    /// </summary>
    private readonly Process m_server;

    /// <summary>
    /// Collects the server's stdout and stderr lines, which arrive on other threads, so every
    /// access locks it.
    /// </summary>
    private readonly StringBuilder m_output = new();

    public ServerFixture()
    {
        // <root>/tests/Cyritor.Tests/bin/<configuration>/<tfm>/
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // BaseDirectory ends in the tfm folder, so five Parent steps climb through the
        // configuration, bin, project and tests folders to the repository root.
        string root = output.Parent.Parent.Parent.Parent.Parent.FullName;
        // output.Parent.Name is the configuration folder, so the server build is taken from the
        // same configuration as the tests.
        string dll = Path.Combine(root, "stubs", "Server", "bin", output.Parent.Name, "net10.0", "Cyritor.Server.dll");
        // Binding port 0 lets the OS choose a free port. The listener is stopped right away so the
        // server process can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string url = $"http://127.0.0.1:{port}";
        // The URLs are set in this process before any test builds a Client.
        Environment.SetEnvironmentVariable("CYRITOR_API_URL", url + "/api/");
        Environment.SetEnvironmentVariable("CYRITOR_SYNC_URL", url + "/sync");
        Environment.SetEnvironmentVariable("CYRITOR_UPDATE_URL", url + "/");

        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--urls", url },
            WorkingDirectory = Path.GetDirectoryName(dll),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        m_server = Process.Start(start);
        // The handlers are attached before BeginOutputReadLine and BeginErrorReadLine, so no early
        // line is missed.
        m_server.OutputDataReceived += (_, e) => { lock (m_output) m_output.AppendLine(e.Data); };
        m_server.ErrorDataReceived += (_, e) => { lock (m_output) m_output.AppendLine(e.Data); };
        m_server.BeginOutputReadLine();
        m_server.BeginErrorReadLine();
        // Cleanup runs only once the server is up, since a failure to start throws before this
        // point.
        WaitUntilAnswering(url + "/revit/release/currentversion");
        Client.CleanOldRuns();
    }

    /// <summary>
    /// Polls the URL every 200 ms for up to 60 seconds, and stops early if the process exits. A
    /// non-success status simply triggers another try.
    /// </summary>
    private void WaitUntilAnswering(string url)
    {
        using var http = new HttpClient();
        var until = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < until && !m_server.HasExited)
        {
            try
            {
                // Connection errors reach this code wrapped in AggregateException because of
                // .Result, which is why that is the type caught.
                if (http.GetAsync(url).Result.IsSuccessStatusCode)
                {
                    return;
                }
            }
            catch (AggregateException)
            {
            }

            Thread.Sleep(200);
        }

        Dispose();
        // The server is already killed here, and holding the lock keeps the handlers from
        // appending while the message is built.
        lock (m_output) throw new InvalidOperationException("The server's stand-in did not answer:\n" + m_output);
    }

    public void Dispose()
    {
        if (!m_server.HasExited)
        {
            // Kill(true) also ends any child processes of the server. WaitForExit makes sure the
            // port is released before the fixture is gone.
            m_server.Kill(true);
            m_server.WaitForExit();
        }

        m_server.Dispose();
    }
}

/// <summary>
/// xUnit creates one ServerFixture for every class marked [Collection("Server")] and disposes it
/// after the last of them.
/// </summary>
[CollectionDefinition("Server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}

/// <summary>
/// The seed's ids: a 4-char kind, zeros, a 2-digit number.
/// </summary>
public static class Ids
{
    /// <summary>
    /// Builds a 4-character kind, 18 zeros and a two-digit number, so Of("65b0", 1) gives 4 + 18 +
    /// 2 = 24 characters ending in "01". Numbers above 99 give three digits and a longer id.
    /// </summary>
    public static string Of(string kind, int n) => kind + new string('0', 18) + n.ToString("00");

    public static readonly string Alice = Of("65a0", 1), Bob = Of("65a0", 2);
    public static readonly string Harbour = Of("65b0", 1), School = Of("65b0", 2), Depot = Of("65b0", 3);
    public static readonly string ToDo = Of("65e0", 1), InProgress = Of("65e0", 2), Done = Of("65e0", 3);
    public static readonly string Low = Of("65e0", 4), Medium = Of("65e0", 5), TypeIssue = Of("65e0", 7);
    public static readonly string Shared = Of("65f0", 1), Plans = Of("65f0", 2), Archive = Of("65f0", 3);

    public static string Label(int n) => Of("65e0", n);

    public static string Collaborator(int n) => Of("65c0", n);

    public static string Issue(int n) => Of("6610", n);
}

/// <summary>
/// One client as the program joins it: Setting, CyritorController, SyncService.
/// </summary>
public class Client
{
    private static readonly string s_tempRoot = Path.Combine(Path.GetTempPath(), "cyritor-tests");

    /// <summary>
    /// Computed once per process, so every client of this run shares one timestamped folder; the 6
    /// Guid characters keep two runs started in the same second apart.
    /// </summary>
    private static readonly string s_runRoot = Path.Combine(s_tempRoot, DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);

    public static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    public Setting Setting { get; }

    public CyritorController Controller { get; }

    public SyncService Sync { get; }

    public IApiService Api => Controller.ApiService;

    public IssueController Issues => Sync.IssueController;

    public ProjectDto Project => Sync.CurrentProject;

    /// <summary>
    /// Each part is built from the one before it, so the order cannot change. Passing an existing
    /// appPath lets a new client read what an earlier one stored there.
    /// </summary>
    public Client(string appPath = null)
    {
        Setting = new Setting(appPath ?? NewAppPath(), Language.English);
        Controller = new CyritorController(Setting);
        Sync = new SyncService(Controller);
    }

    public static string NewAppPath()
    {
        return Directory.CreateDirectory(Path.Combine(s_runRoot, Guid.NewGuid().ToString("N"))).FullName;
    }

    /// <summary>
    /// Folders of runs over a day old; this run's folders stay, since storage timers still write.
    /// </summary>
    public static void CleanOldRuns()
    {
        if (!Directory.Exists(s_tempRoot))
        {
            return;
        }

        // Only run folders created more than a day ago are removed, and a folder still in use is
        // skipped when its delete raises IOException.
        foreach (var dir in new DirectoryInfo(s_tempRoot).GetDirectories().Where(d => d.CreationTimeUtc < DateTime.UtcNow.AddDays(-1)))
        {
            try
            {
                dir.Delete(true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// LoginViewModel's sign-in: Bob's one-time code goes with the second call.
    /// </summary>
    public static async Task<Client> SignInAsync(string mail, string appPath = null, bool remember = false)
    {
        var client = new Client(appPath);
        // The password is the mail's local part followed by "-pass".
        string user = mail.Split('@')[0];
        // The second LoginAsync runs only when the first returns false, that is, when a one-time
        // code is asked for.
        bool ok = await client.Controller.AuthService.LoginAsync(mail, user + "-pass", remember)
            || await client.Controller.AuthService.LoginAsync(mail, user + "-pass", "482913", remember);
        Assert.True(ok);
        return client;
    }

    /// <summary>
    /// ProjectListViewModel's steps, then the selection of the project.
    /// </summary>
    public static async Task<Client> OpenAsync(string mail, string projectId)
    {
        var client = await SignInAsync(mail);
        await client.OpenProjectAsync(projectId);
        return client;
    }

    public async Task<IReadOnlyList<ProjectDto>> ListProjectsAsync()
    {
        // Logging out of any open project first lets this be called again after a project is open,
        // as OpenProjectAsync does.
        await Api.TryLogoutProjectAsync();
        await Sync.InitUserAsync();
        // Storage is told which user signed in before anything project-related is read.
        await Controller.StorageService.OnLoginAsync(Sync.CurrentUser.Id);
        return await Api.GetDataByEndpointAsync<ProjectDto>("project");
    }

    public async Task OpenProjectAsync(string projectId)
    {
        // Single throws if the user's list does not contain projectId.
        var project = (await ListProjectsAsync()).Single(p => p.Id == projectId);
        await Api.LoginProjectAsync(project.Id);
        await Controller.StorageService.OnProjectChangedAsync(project.Id);
        // Project login and the storage switch happen before SyncService takes the project as
        // current.
        await Sync.SetCurrentProjectAsync(project);
        Sync.CurrentCollaborator = await Api.GetCurrentCollaboratorAsync();
    }

    /// <summary>
    /// An issue as IssueEditViewModel fills it. Its texts hold no digit and its dates lie ahead, so
    /// it stays out of the seed's issue queries.
    /// </summary>
    public static Issue NewIssue(string title)
    {
        return new Issue
        {
            Title = title,
            Description = "Made by a test.",
            StatusId = Ids.ToDo,
            PriorityId = Ids.Medium,
            TypeId = Ids.TypeIssue,
            DueDate = new DateTime(2030, 6, 1),
            AssignedCollaboratorIds = { Ids.Collaborator(2) },
            Components = { new Component { IfcGuid = "2O2Fr$t4X7Zf8NOew3FLOH" } }
        };
    }

    public static async Task<T> WaitAsync<T>(TaskCompletionSource<T> source)
    {
        // Throws TimeoutException if the event has not arrived within 15 seconds, so a missing
        // notice fails the test instead of hanging it.
        return await source.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }
}
