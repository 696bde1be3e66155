namespace SoltaTia.Setup;

/// <summary>Derlemeye gömülü metinler (license.md).</summary>
public static class Res
{
    public static string Text(string name)
    {
        using var s = typeof(Res).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("Kaynak bulunamadı: " + name);
        return new StreamReader(s).ReadToEnd();
    }
}
