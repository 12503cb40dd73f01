// Stands in for the design tool: its start does the caller's part and opens the panel in its window.
// Cyritor.Host [--language German|English] [--app-path DIR] [--user-defined FILE]
using System;
using System.IO;
using System.Windows;
using Cyritor.ViewModels;

namespace Cyritor.Host;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        var appMain = new HostAppMain(args);

        var userDefinedFile = HostArgs.Get(args, "--user-defined");
        if (userDefinedFile is not null)
        {
            CyritorViewModel.SetEnableUserDefined(true);
            CyritorViewModel.SetUserDefinedFile(Path.GetFullPath(userDefinedFile));
        }

        var vm = new CyritorViewModel(appMain);
        var window = new HostWindow(appMain, new CyritorWindow(vm));
        app.Startup += (s, e) => vm.GotoLoginPage();
        window.Closed += (s, e) => vm.Dispose();
        app.Run(window);
    }
}
