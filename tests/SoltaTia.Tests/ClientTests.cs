using Avalonia.Headless.XUnit;
using SoltaTia.Core;
using SoltaTia.ViewModels;
using Xunit;

namespace SoltaTia.Tests;

/// <summary>The main window's jobs through MainViewModel, as MainWindow joins it, against the server stand-in.</summary>
public sealed class ClientTests
{
    private static AppSettings S => AppCore.Settings;

    [AvaloniaFact]
    public async Task MainScreen_ShowsServerCode_GoesOfflineAndBackWhenServerChanges()
    {
        await TestEnv.EnsureCore();
        var vm = new MainViewModel();
        Assert.Matches(@"^\d{3} \d{3} \d{3}$", vm.DeviceCode);
        Assert.Equal(Log.Code(S.DeviceCode), vm.DeviceCode);
        Assert.Equal("SoltaTia bağlantıya hazır", vm.SignalText);
        var code = S.DeviceCode;

        vm.OpenSettingsCommand.Execute(null);
        vm.ServerUrl = "http://127.0.0.1:1/";
        await vm.SaveSettingsCommand.ExecuteAsync(null);
        await TestEnv.Until(() => vm.SignalText.StartsWith("Çevrimdışı — "));
        Assert.False(vm.IsOnline);
        Assert.Equal("http://127.0.0.1:1", AppSettings.Load().Server);

        vm.OpenSettingsCommand.Execute(null);
        vm.ServerUrl = TestEnv.Url;
        await vm.SaveSettingsCommand.ExecuteAsync(null);
        await TestEnv.Until(() => vm.IsOnline && vm.SignalText == "SoltaTia bağlantıya hazır");
        Assert.Equal(code, S.DeviceCode); // the asked code is kept by the server
    }

    [AvaloniaFact]
    public async Task SaveSettings_RefusesBadUnattendedPassword_KeepsGoodOne_AndAppliesAutostart()
    {
        await TestEnv.EnsureCore();
        var vm = new MainViewModel();
        var autostart = Path.Combine(TestEnv.ConfigDir, "autostart", "soltatia.desktop");
        S.UnattendedHash = null;
        vm.OpenSettingsCommand.Execute(null);
        vm.UnattendedEnabled = true;
        vm.QualityIndex = 2;
        await vm.SaveSettingsCommand.ExecuteAsync(null);
        Assert.Equal("Gözetimsiz erişim için parola belirleyin", vm.SettingsMessage);
        vm.UnattendedPassword = "kisa123";
        await vm.SaveSettingsCommand.ExecuteAsync(null);
        Assert.Equal("Gözetimsiz erişim parolası en az 8 karakter olmalı", vm.SettingsMessage);
        Assert.NotEqual(2, AppSettings.Load().Quality);

        vm.UnattendedPassword = "dogru-parola";
        vm.StartWithOs = true;
        await vm.SaveSettingsCommand.ExecuteAsync(null);
        var saved = AppSettings.Load();
        Assert.True(saved.UnattendedEnabled && saved.CheckUnattendedPassword("dogru-parola"));
        Assert.False(saved.CheckUnattendedPassword("yanlis-parola"));
        Assert.Equal(2, saved.Quality);
        Assert.Contains("Exec=", File.ReadAllText(autostart));

        // An empty field keeps the stored password; switching off start-with-OS removes the entry.
        vm.OpenSettingsCommand.Execute(null);
        Assert.Equal("", vm.UnattendedPassword);
        vm.StartWithOs = false;
        await vm.SaveSettingsCommand.ExecuteAsync(null);
        Assert.True(AppSettings.Load().CheckUnattendedPassword("dogru-parola"));
        Assert.False(File.Exists(autostart));
    }

    [AvaloniaFact]
    public async Task Recents_FavouriteFirst_RemoveSurvivesRestart_ClickEndsAtLicence()
    {
        await TestEnv.EnsureCore();
        S.Recents = [new() { Code = "222222222", Name = "Yeni", LastAt = DateTime.Now },
                     new() { Code = "111111111", Name = "Eski", LastAt = DateTime.Now.AddDays(-2) }];
        var vm = new MainViewModel();
        Assert.Equal(["Yeni", "Eski"], vm.Recents.Select(r => r.Name));

        vm.ToggleFavoriteCommand.Execute(vm.Recents[1]);
        Assert.Equal(["Eski", "Yeni"], vm.Recents.Select(r => r.Name));
        Assert.True(AppSettings.Load().Recents[0].Favorite);

        vm.RemoveRecentCommand.Execute(vm.Recents[1]);
        Assert.Equal(["111111111"], AppSettings.Load().Recents.Select(r => r.Code));

        vm.ConnectRecentCommand.Execute(vm.Recents[0]);
        Assert.Equal(AppCore.Status!.Message, vm.ConnectError);
    }

    [AvaloniaFact]
    public async Task Account_RegisterLogoutLogin_WithServerRefusals_AndLicenceStaysRequired()
    {
        await TestEnv.EnsureCore();
        var vm = new MainViewModel();
        var email = $"u{Guid.NewGuid():N}@ornek.com";

        vm.ConnectTo("12345");
        Assert.Equal("9 haneli SoltaTia adresini girin", vm.ConnectError);
        vm.ConnectTo(S.DeviceCode!);
        Assert.Equal("Bu, kendi cihazınızın adresi", vm.ConnectError);
        vm.ConnectTo("987 654 321");
        Assert.Equal(AppCore.Status!.Message, vm.ConnectError);
        Assert.True(vm.ShowLogin && !vm.IsRegister);

        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal("E-posta ve şifre girin", vm.LoginError);

        vm.OpenRegisterCommand.Execute(null);
        (vm.LoginEmail, vm.LoginPassword, vm.LoginName) = (email, "parola-123", "Deneme");
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Null(vm.LoginError);
        Assert.True(vm.IsLoggedIn && !vm.ShowLogin);
        Assert.Equal(email[..1].ToUpperInvariant(), vm.UserInitial);
        Assert.Equal("Lisans gerekli", vm.LicenseTitle);
        Assert.Equal(AppCore.Status!.Message, vm.LicenseSub);

        vm.RedeemKey = "ABCD-1234";
        await vm.RedeemCommand.ExecuteAsync(null);
        Assert.Equal("Lisans anahtarı geçersiz", vm.AccountMessage);
        Assert.False(AppCore.Status!.License.Active);

        await vm.LogoutCommand.ExecuteAsync(null);
        Assert.False(vm.IsLoggedIn);
        Assert.Null(AppSettings.Load().UserToken);

        vm.IsRegister = false;
        (vm.LoginEmail, vm.LoginPassword) = (email, "yanlis-parola");
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.False(string.IsNullOrEmpty(vm.LoginError));
        Assert.False(vm.IsLoggedIn);
        vm.LoginPassword = "parola-123";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.True(vm.IsLoggedIn);
        Assert.Equal(email, AppSettings.Load().UserEmail);
    }
}
