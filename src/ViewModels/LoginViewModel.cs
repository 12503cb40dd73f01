/*
 * Drives the login page: the constructor hides every indicator, checks for an update and tries a
 * login from a stored token. The login command reads the password from the PasswordBox. A first
 * failed attempt reveals the one-time-password field, a failed attempt with that field shows the
 * OTP error, and success moves to the project page and starts loading the user.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Cyritor.Events;

using Cyritor.Commands;
using Cyritor.Shared.Classes;
using Cyritor.Shared.Interfaces.Services;
using Cyritor.Controller;

namespace Cyritor.ViewModels {
  public class LoginViewModel : BaseViewModel {
    private readonly CyritorViewModel m_parent;
    private readonly IAuthService m_authService;

    #region Properties

    public string Mail { get; set; }

    public string Otp { get; set; }

    public bool Remember { get; set; }

    public ICommand LoginCommand { get; }

    private Visibility m_errorVisibility;
    public Visibility ErrorVisibility {
      get => m_errorVisibility;
      private set {
        m_errorVisibility = value;
        OnPropertyChanged("ErrorVisibility");
      }
    }

    private Visibility m_waiterVisibility;
    public Visibility WaiterVisibility {
      get => m_waiterVisibility;
      private set {
        m_waiterVisibility = value;
        OnPropertyChanged("WaiterVisibility");
      }
    }

    private Visibility m_otpErrorVisibility;
    public Visibility OtpErrorVisibility {
      get => m_otpErrorVisibility;
      private set {
        m_otpErrorVisibility = value;
        OnPropertyChanged("OtpErrorVisibility");
      }
    }

    private Visibility m_otpVisibility;
    public Visibility OtpVisibility {
      get => m_otpVisibility;
      private set {
        m_otpVisibility = value;
        OnPropertyChanged("OtpVisibility");
      }
    }
    #endregion

    #region Constructors

    public LoginViewModel(CyritorViewModel parent) {
      m_parent = parent;
      m_authService = parent.AuthService;
      m_errorVisibility = Visibility.Hidden;
      m_waiterVisibility = Visibility.Hidden;
      m_otpErrorVisibility = Visibility.Hidden;
      m_otpVisibility = Visibility.Hidden;

      // The PasswordBox itself is the command parameter, so the password is read only when Login
      // runs rather than held in a bound property.
      LoginCommand = new RelayCommand<PasswordBox>(Login);
      CheckVersion();
    }
    #endregion

    #region Methods

    private async void CheckVersion() {
      try {
        // The continuation is scheduled on the UI context so the notice and page switch run on the
        // dispatcher; the stored-token login is tried whether or not an update exists, and also
        // when the version check failed.
        await m_parent.IsUpgradable()
                        .ContinueWith(async (r) => {
                          // Reading Result here does not block, because ContinueWith runs only
                          // after IsUpgradable has finished.
                          if (r.IsFaulted) {
                            Log.Error(r.Exception.Message);
                          } else if (r.Result) {
                            ShowNotification();
                          }
                          await TryRefreshLogin().ConfigureAwait(false);
                        }, TaskScheduler.FromCurrentSynchronizationContext())
                        .Unwrap()
                        .ConfigureAwait(false);
      } catch (Exception ex) {
        Log.Error(ex.Message);
      }
    }

    /// <summary>
    /// Any VERSION text in the localized notice is replaced by the first three parts of
    /// LatestVersion, e.g. 2.5.0.
    /// </summary>
    private void ShowNotification() {
      var content = CyritorViewModel.LanguageResource["UpdateNotice"] as string;
      CyritorViewModel.AppMain.VisoMessage("Cyritor", content.Replace("VERSION", m_parent.LatestVersion.ToString(3)));
    }

    private async void Login(PasswordBox passwordBox) {
      await LoginAsync(Mail, passwordBox.Password, Remember, Otp)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// Which overload runs depends on whether the OTP field is already shown, so the page state
    /// carries the two-step flow between calls.
    /// </summary>
    private async Task<bool> LoginAsync(string mail, string password, bool remember, string otp) {
      SetVisibility(true);
      try {
        bool result = OtpVisibility == Visibility.Visible
                          ? await m_authService.LoginAsync(mail, password, otp, remember)
                          : await m_authService.LoginAsync(mail, password, remember)
                                                  .ConfigureAwait(true);
        if (result) {
          GotoProjectPage();
          return result;
        }
        // A failure with the OTP field shown marks the OTP as wrong; a failure without it only
        // hides the waiter and reveals the OTP field, without showing an error.
        if (OtpVisibility == Visibility.Visible) {
          SetVisibility(false, true);
          return result;
        }
        WaiterVisibility = Visibility.Hidden;
        OtpVisibility = Visibility.Visible;
        return result;
      } catch (ApiRequestException ex) {
        // A rejected request shows the general error, and the method then falls through to return
        // false.
        Log.Error(ex.ToString());
        SetVisibility(false);
      } catch (HttpRequestException ex) {
        Log.Error(ex.ToString());
        SetVisibility(false);
        return true;
      }
      return false;
    }

    private async Task TryRefreshLogin() {
      // ConfigureAwait(true) keeps GotoProjectPage on the UI context when a stored token still
      // works; otherwise the login page stays for manual entry.
      if (await m_authService.TryLoginUsingStoredTokenAsync().ConfigureAwait(true)) {
        GotoProjectPage();
      }
    }

    /// <summary>
    /// The page switch comes first; an error in either step is only logged, and the page stays
    /// switched.
    /// </summary>
    private async void GotoProjectPage() {
      try {
        m_parent.GotoProjectPage();
        await m_parent.SyncService.InitUserAsync();
      } catch (Exception ex) {
        Log.Error(ex.Message);
      }
    }

    /// <summary>
    /// When loading is true, both errors are hidden and the waiter is shown; when it is false, the
    /// waiter is hidden and one error is shown, e.g. SetVisibility(false, true) shows only the OTP
    /// error.
    /// </summary>
    private void SetVisibility(bool loading = true, bool isOtpError = false) {
      if (isOtpError) {
        OtpErrorVisibility = loading ? Visibility.Hidden : Visibility.Visible;
        ErrorVisibility = Visibility.Hidden;
      } else {
        ErrorVisibility = loading ? Visibility.Hidden : Visibility.Visible;
        OtpErrorVisibility = Visibility.Hidden;
      }
      WaiterVisibility = loading ? Visibility.Visible : Visibility.Hidden;
    }
    #endregion
  }
}
