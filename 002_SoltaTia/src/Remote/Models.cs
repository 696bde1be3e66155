namespace SoltaTia.Remote;

/// <summary>Görüntüleyici oturumunun durumu. Çalma (Ringing) ayrı bir durum değildir: oturum, Sid gelene dek
/// "bağlanılıyor", Sid geldikten sonra "onay bekleniyor" olarak gösterilir.</summary>
public enum ViewerState { Connecting, Ringing = Connecting, Active, Ended }

/// <summary>Uzak cihazın bir ekranı (ekran seçicide adıyla görünür).</summary>
public sealed record RemoteMonitor(int Index, string Name, int W, int H, bool Primary)
{
    public override string ToString() => Name;
}

/// <summary>Bu cihaza gelen bağlantı isteği.</summary>
public sealed record IncomingRequest(Guid Sid, string FromCode, string? FromName, string? FromEmail, string? FromPlatform);
