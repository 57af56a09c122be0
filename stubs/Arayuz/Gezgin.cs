// Stand-in for the host: navigation — records, lists, reports, pages, new records, printing.
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Kabuğun gezgini; <see cref="Uygulama.Etkin"/> üzerinde çalışır. Pencereleri <see cref="Pencereler"/> açar
/// (WPF); yazdırma WPF'siz çalışır.
/// </summary>
public static class Gezgin
{
    static Uygulama App => Uygulama.Etkin;

    public static void Ac(string tablo, long id) => Pencereler.Kayit(App, tablo, id);

    /// <summary>Liste penceresi; anonim nesnenin null olmayan özellikleri eşitlik süzgecidir.</summary>
    public static void Liste(string tablo, object? filtre = null)
    {
        var kosul = new Kosul();
        foreach (var (k, v) in SayfaBaglami.Nesneden(filtre)) if (v != null) kosul[k] = v;
        Pencereler.Liste(App, tablo, kosul);
    }

    public static void Rapor(string kod, object? parametreler = null) =>
        Pencereler.Sayfa(App, kod, b => App.Davranis.Raporlar[kod](App, b), SayfaBaglami.Nesneden(parametreler));

    /// <summary>Hedefi açar: "s:kod" kayıtlı sayfa (ekran senaryoları bunu kullanır).</summary>
    public static void Git(string hedef, object? parametreler = null)
    {
        if (!hedef.StartsWith("s:", StringComparison.Ordinal)) throw new ArgumentException("Bilinmeyen hedef: " + hedef, nameof(hedef));
        var kod = hedef[2..];
        Pencereler.Sayfa(App, kod, b => App.Davranis.Sayfalar[kod](App, b), SayfaBaglami.Nesneden(parametreler));
    }

    /// <summary>Yeni kayıt formu; kaydedilirse yeni kimlik, vazgeçilirse null.</summary>
    public static long? YeniKayit(string tablo, object? varsayilanlar = null) => Pencereler.YeniKayit(App, tablo, SayfaBaglami.Nesneden(varsayilanlar));

    /// <summary>Belgeyi yazar (BelgeKosulu izin vermezse hata bildirilir); Windows'ta dosyayı açar.</summary>
    public static void Yazdir(string tablo, long id, string belge)
    {
        var app = App;
        string yol = string.Empty;
        if (!KayitIslemleri.Dene(app, () => yol = app.BelgeYazdir(tablo, id, belge))) return;
        app.Bildir("basari", "Belge kaydedildi: " + yol);
        Ileti.Baglanti(yol);
    }

    /// <summary>Windows kabuğu: ana pencereyi açar, kapanınca döner.</summary>
    public static void Kabuk() => Pencereler.Kabuk(App);

    /// <summary>Pano: kayıtlı pano parçaları sırayla (Windows kabuğu çağırır).</summary>
    public static void Pano() => Pencereler.Pano(App);
}
