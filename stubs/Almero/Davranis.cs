// Stand-in for the host: the behaviour registry that a sector fills in Davranislar, and its brand.
using System.Windows;
using CY.Belge;
using CY.Veri;

namespace ALMERO.Veri;

public class Marka
{
    public string Ad { get; init; } = string.Empty;
    public string AsciiAd { get; init; } = string.Empty;
    public string UrunKodu { get; init; } = string.Empty;
    public string Sektor { get; init; } = string.Empty;
    public string Slogan { get; init; } = string.Empty;
    public string Renk { get; init; } = string.Empty;
    public string Ikon { get; init; } = string.Empty;
    public string Surum { get; init; } = string.Empty;
    public string[] GirisMaddeleri { get; init; } = [];
}

/// <summary>Sektörün kurallarını, sayfalarını, raporlarını ve belgelerini toplayan kayıt defteri.</summary>
public class Davranis
{
    public Dictionary<string, List<Func<Kayit, Kayit?, Uygulama, IReadOnlyList<Kayit>?, Kayit>>> Onceler { get; } = new();
    public Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, IReadOnlyList<Kayit>?>>> Sonralar { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilOnceler { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilSonralar { get; } = new();
    public Dictionary<string, Dictionary<string, Func<Kayit, Uygulama, object?>>> Sanallar { get; } = new();
    public Dictionary<string, Dictionary<string, Func<Uygulama, object?>>> Varsayilanlar { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, string?>> SatirRenkleri { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, object?>> Detaylar { get; } = new();
    public Dictionary<(string Tablo, int Islem), Func<Kayit, Uygulama, bool>> IslemKosullari { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = new();
    public Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> Belgeler { get; } = new();
    public Dictionary<int, Func<Uygulama, object>> Panolar { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Raporlar { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Sayfalar { get; } = new();
    public Dictionary<string, string> IslemAdlari { get; } = new();
    public Dictionary<string, Action<Uygulama>> Testler { get; } = new();
    public Action<Uygulama>? DemoYukleyici { get; private set; }

    static void Ekle<T>(Dictionary<string, List<T>> d, string tablo, T f)
    {
        if (!d.TryGetValue(tablo, out var l)) d[tablo] = l = new List<T>();
        l.Add(f);
    }

    public void KaydetOnce(string tablo, Func<Kayit, Kayit?, Uygulama, IReadOnlyList<Kayit>?, Kayit> f) => Ekle(Onceler, tablo, f);
    public void KaydetSonra(string tablo, Action<Kayit, Kayit?, Uygulama, IReadOnlyList<Kayit>?> f) => Ekle(Sonralar, tablo, f);
    public void SilOnce(string tablo, Action<Kayit, Uygulama> f) => Ekle(SilOnceler, tablo, f);
    public void SilSonra(string tablo, Action<Kayit, Uygulama> f) => Ekle(SilSonralar, tablo, f);

    public void Sanal(string tablo, string alan, Func<Kayit, Uygulama, object?> f)
    {
        if (!Sanallar.TryGetValue(tablo, out var d)) Sanallar[tablo] = d = new();
        d[alan] = f;
    }

    public void Varsayilan(string tablo, string alan, Func<Uygulama, object?> f)
    {
        if (!Varsayilanlar.TryGetValue(tablo, out var d)) Varsayilanlar[tablo] = d = new();
        d[alan] = f;
    }

    public void SatirRengi(string tablo, Func<Kayit, Uygulama, string?> f) => SatirRenkleri[tablo] = f;
    public void DetayEk(string tablo, Func<Kayit, Uygulama, object?> f) => Detaylar[tablo] = f;
    public void IslemKosulu(string tablo, int islem, Func<Kayit, Uygulama, bool> f) => IslemKosullari[(tablo, islem)] = f;
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> f) => BelgeKosullari[belge] = f;

    /// <summary>Pano parçası; yalnızca Windows derlemesi kaydeder (Linux'ta WPF çalışmaz).</summary>
    [System.Diagnostics.Conditional("WINDOWS")]
    public void PanoOzel(int sira, Func<Uygulama, UIElement> f) => Panolar[sira] = f;

    public void Rapor(string kod, Func<Uygulama, SayfaBaglami, object> f) => Raporlar[kod] = f;
    public void Sayfa(string kod, Func<Uygulama, SayfaBaglami, object> f) => Sayfalar[kod] = f;
    public void IslemAdi(string islem, string ad) => IslemAdlari[islem] = ad;
    public void Demo(Action<Uygulama> yukle) => DemoYukleyici = yukle;
    public void Test(string ad, Action<Uygulama> f) => Testler[ad] = f;
}
