/*
 * Shows the product registration dialog, switching between an entry form and a summary of the
 * registered licence based on the status LicenseService returns. Refresh reads that status and
 * toggles the two panels and their buttons. It runs again after activation succeeds or the licence
 * is reset, so the window follows the service's current state. The code box reformats itself as
 * the user types. Register_Click checks all three fields locally before awaiting ActivateAsync.
 * Only ShowDialogFor creates the window, and it opens it as a modal dialog.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EasyScreenRecorder.Licensing;

namespace EasyScreenRecorder.Views
{
  /// <summary>
  /// 제품 등록(라이선스 확인) 창
  /// </summary>
  public partial class RegisterWindow
  {
    private RegisterWindow()
    {
      InitializeComponent();
      // Fills in the panels before the dialog is shown.
      Refresh();
    }

    private void Refresh()
    {
      LicenseStatus status = LicenseService.GetStatus();

      // Every visibility below comes from this one flag, so the form panel and the info panel,
      // with their buttons, are never shown together.
      bool registered = status.Registered;
      FormPanel.Visibility = registered ? Visibility.Collapsed : Visibility.Visible;
      InfoPanel.Visibility = registered ? Visibility.Visible : Visibility.Collapsed;
      BtnBuy.Visibility = registered ? Visibility.Collapsed : Visibility.Visible;
      BtnReset.Visibility = registered ? Visibility.Visible : Visibility.Collapsed;
      BtnCancel.Visibility = registered ? Visibility.Collapsed : Visibility.Visible;
      BtnRegister.Visibility = registered ? Visibility.Collapsed : Visibility.Visible;
      BtnOk.Visibility = registered ? Visibility.Visible : Visibility.Collapsed;

      if (registered)
      {
        TxtEmail.Text = status.Email;
        TxtCode.Text = status.Code16;
        TxtExpiry.Text = status.ExpiryDate?.ToShortDateString() ?? "-";
        return;
      }

      NameBox.Focus();
      // For an unregistered user, the trial line shows either the expired message or the number of
      // days left.
      TxtTrial.Text = status.TrialExpired
        ? Tr.Get("RegTrialExpired")
        : Tr.Format("RegTrialLeft", status.TrialDaysLeft);
      TxtTrial.Visibility = Visibility.Visible;

      // 라이선스 정보를 불러오지 못한 경우 그 사유를 표시한다
      if (!string.IsNullOrEmpty(LicenseService.LoadError))
        ShowError(LicenseService.LoadError);
    }

    /// <summary>
    /// Set while the handler writes CodeBox.Text itself, because that assignment raises TextChanged
    /// again; the guard makes the nested call return at once.
    /// </summary>
    private bool _formatting;

    /// <summary>
    /// 인증 코드 입력 중 4자리씩 'XXXX-XXXX-XXXX-XXXX' 형식을 자동 적용
    /// </summary>
    private void CodeBox_TextChanged(object Sender, TextChangedEventArgs E)
    {
      if (_formatting)
        return;

      // Any edit hides an earlier error message.
      TxtError.Visibility = Visibility.Collapsed;

      // FormKC folds full-width characters to ASCII. Only ASCII letters and digits are then kept,
      // capped at 16 and upper-cased.
      string clean = new string(CodeBox.Text.Normalize(System.Text.NormalizationForm.FormKC)
        .Where(C => C < 128 && char.IsLetterOrDigit(C)).Take(16).ToArray()).ToUpperInvariant();
      // Splits the code into groups of four, with the last group possibly shorter: "abcd1234ef"
      // becomes "ABCD1234EF", which gives (10+3)/4 = 3 groups and the result "ABCD-1234-EF".
      string formatted = string.Join("-",
        Enumerable.Range(0, (clean.Length + 3) / 4)
          .Select(I => clean.Substring(I * 4, Math.Min(4, clean.Length - I * 4))));

      // Returns once the text is already in this form, which also ends the cycle started by the
      // write below.
      if (formatted == CodeBox.Text)
        return;

      _formatting = true;
      CodeBox.Text = formatted;
      // Puts the caret after the last character so typing continues at the end.
      CodeBox.CaretIndex = formatted.Length;
      _formatting = false;
    }

    private void ShowError(string Message)
    {
      TxtError.Text = Message;
      TxtError.Visibility = Visibility.Visible;
    }

    private async void Register_Click(object Sender, RoutedEventArgs E)
    {
      string name = NameBox.Text.Trim();
      string email = EmailBox.Text.Trim();
      string code = CodeBox.Text.Trim();

      if (name.Length == 0 || email.Length == 0 || code.Length == 0)
      {
        ShowError(Tr.Get("RegFillAll"));
        return;
      }

      // A loose shape check: text without spaces or @, one @, then a domain part that contains a
      // dot.
      if (!System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^\s@]+@[^\s@]+\.[^\s@]+$"))
      {
        ShowError(Tr.Get("RegInvalidEmail"));
        return;
      }

      // Dashes are ignored, so the code must hold exactly 16 other characters.
      if (code.Replace("-", "").Length != 16)
      {
        ShowError(Tr.Get("RegCodeHint"));
        return;
      }

      // The button stays disabled during the await, so a second click cannot start another
      // activation.
      BtnRegister.IsEnabled = false;
      BtnRegister.Content = Tr.Get("RegRegistering");
      TxtError.Visibility = Visibility.Collapsed;

      try
      {
        string error = await LicenseService.ActivateAsync(name, email, code);
        // A non-null string from ActivateAsync is the failure reason; null means success.
        if (error != null)
        {
          ShowError(Tr.Format("RegFailed", error));
          return;
        }

        // On success, Refresh switches the window to the registered view.
        Refresh();
      }
      finally
      {
        // Runs on every path, including the early failure return, so the button is always
        // restored.
        BtnRegister.IsEnabled = true;
        BtnRegister.Content = Tr.Get("RegRegister");
      }
    }

    private void Reset_Click(object Sender, RoutedEventArgs E)
    {
      // Only a Yes answer goes on to reset the licence.
      if (!ServiceProvider.MessageProvider.ShowYesNo(Tr.Get("RegResetConfirm"), Tr.Get("RegReset")))
        return;

      LicenseService.Reset();
      Refresh();
    }

    private void Buy_Click(object Sender, RoutedEventArgs E)
    {
      try
      {
        // Shell execute: a plain Process.Start(url) fails on .NET.
        ServiceProvider.LaunchFile(new System.Diagnostics.ProcessStartInfo(LicenseService.BuyUrl));
      }
      catch
      {
        // 브라우저를 열 수 없어도 창은 유지한다
      }
    }

    private void Close_Click(object Sender, RoutedEventArgs E)
    {
      Close();
    }

    public static void ShowDialogFor()
    {
      new RegisterWindow().ShowDialog();
    }
  }
}
