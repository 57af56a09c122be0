// Stand-in for the host: the table and field definitions, read from the sector's schema file.
namespace CY.Veri;

/// <summary>Bir alanın tanımı: tür, etiket, seçenekler, bağlı tablo.</summary>
public class AlanTanimi
{
    public string Ad { get; init; } = string.Empty;
    public string Etiket { get; init; } = string.Empty;
    /// <summary>pk, fk, flag, int, dec, text, enum, date, dt, year.</summary>
    public string Tur { get; init; } = "text";
    /// <summary>fk alanında bağlı tablo (kullanici: host kullanıcıları).</summary>
    public string? Tablo { get; init; }
    public Dictionary<string, string> Secenekler { get; init; } = new();
    public object? Varsayilan { get; init; }
    /// <summary>Kayıtta hesaplanan alan ifadesi (ör. yuvarla(miktar * birim_fiyat, 2)).</summary>
    public string? Hesap { get; init; }
}

/// <summary>Bir tablonun tanımı.</summary>
public class VarlikTanimi
{
    public string Ad { get; init; } = string.Empty;
    public Dictionary<string, AlanTanimi> Alanlar { get; init; } = new();
    /// <summary>GorunumAdi için sırayla denenen kolonlar.</summary>
    public List<string> Gorunum { get; init; } = new();
    /// <summary>Kolon → önek: eklemede sıradaki numara verilir.</summary>
    public Dictionary<string, string> Numara { get; init; } = new();
    public KalemTanimi? Kalem { get; init; }

    public AlanTanimi? Alan(string alanAdi) => Alanlar.GetValueOrDefault(alanAdi);
}

/// <summary>Kalem (satır) tablosu: ana kayda bağlayan kolon ve kalemlerden toplanan başlık alanları.</summary>
public class KalemTanimi
{
    public string Tablo { get; init; } = string.Empty;
    public string Anahtar { get; init; } = string.Empty;
    /// <summary>Başlık kolonu → toplanan kalem kolonu.</summary>
    public Dictionary<string, string> Toplam { get; init; } = new();
}
