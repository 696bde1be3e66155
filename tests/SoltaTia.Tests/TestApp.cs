using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(SoltaTia.Tests.TestApp))]
// AppCore lives for the whole run, so all tests share one dispatcher: a message arriving between tests still runs.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace SoltaTia.Tests;

/// <summary>[AvaloniaFact] testleri için başsız uygulama: Fluent + ortak tema, avares yükleyicisi açık.</summary>
public sealed class TestApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(new StyleInclude(new Uri("avares://SoltaTia-Setup/")) { Source = new Uri("avares://SoltaTia-Setup/Theme.axaml") });
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
