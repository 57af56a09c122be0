// Stand-in for the host: the application over one SQLite file — records, hooks, settings, users, documents.
using ALMERO.Arayuz;
using ALMERO.Veri;

namespace CY.Veri;

public class Uygulama
{
    /// <summary>Kabuğun (Gezgin) çalıştığı uygulama: son açılan.</summary>
    public static Uygulama Etkin { get; private set; } = null!;

    public Veritabani Db { get; }
    public KimlikBilgisi Kimlik { get; private set; } = new();
    public Davranis Davranis { get; } = new();
    public ArayuzSektoru Sektor { get; }
    /// <summary>Veritabanı dosyasının klasörü: belgeler ve dışa aktarımlar buraya yazılır.</summary>
    public string Klasor { get; }
    /// <summary>Veritabanı bu açılışta yeni yaratıldı.</summary>
    public bool Yeni { get; }
    /// <summary>Gösterilen bildirimler (tür, mesaj).</summary>
    public List<(string Tur, string Mesaj)> Bildirimler { get; } = new();

    public static Uygulama Ac(string dosya, ArayuzSektoru sektor) => throw new NotImplementedException();
    public void DemoYukle() => throw new NotImplementedException();
    public bool Giris(string eposta, string sifre) => throw new NotImplementedException();
    public void Cikis() => throw new NotImplementedException();

    public List<Kayit> Listele(string tablo, Kosul kosul, string? sirala = null, int? limit = null, int? atla = null) => throw new NotImplementedException();
    public Kayit? Bul(string tablo, long id) => throw new NotImplementedException();
    public int Say(string tablo, Kosul kosul) => throw new NotImplementedException();
    public long Kaydet(string tablo, Kayit kayit, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null) => throw new NotImplementedException();
    /// <summary>Kayıt silme yolu: SilOnce → sil (kalemleriyle) → SilSonra.</summary>
    public void Sil(string tablo, long id) => throw new NotImplementedException();
    public IEnumerable<Kayit> Kalemler(string tablo, long id) => throw new NotImplementedException();
    /// <summary>Liste ekranının satırları: sanal alanlar hesaplanmış, satır rengiyle.</summary>
    public List<(Kayit Kayit, string? Renk)> ListeSatirlari(string tablo, Kosul kosul, string? sirala = null, int? limit = null, int? atla = null) => throw new NotImplementedException();
    /// <summary>Kaydın işlem kaydı (audit), işlem adıyla ("ad").</summary>
    public List<Kayit> IslemKayitlari(string tablo, long id) => throw new NotImplementedException();
    /// <summary>Kayıtlı belgeyi HTML dosyasına yazar (BelgeKosulu izin vermezse Hata); dosya yolunu döner.</summary>
    public string BelgeYazdir(string tablo, long id, string belge) => throw new NotImplementedException();

    public string GorunumAdi(string tablo, long id) => throw new NotImplementedException();
    public string Goster(string tablo, string alan, object? deger) => throw new NotImplementedException();
    public VarlikTanimi Varlik(string tablo) => throw new NotImplementedException();
    public string? Ayar(string anahtar) => throw new NotImplementedException();
    public void AyarYaz(string anahtar, string deger) => throw new NotImplementedException();
    public object? SektorAyar(string anahtar, object? varsayilan) => throw new NotImplementedException();
    public void KayitEkle(string islem, string tablo, long kayitId, string aciklama) => throw new NotImplementedException();
    public void Bildir(string tur, string mesaj) => throw new NotImplementedException();
    public long KullaniciOlustur(string adSoyad, string eposta, string sifre, string rol) => throw new NotImplementedException();
    public string KullaniciAdi(long? kullaniciId) => throw new NotImplementedException();
}

/// <summary>Oturumdaki kullanıcı; oturum yoksa sistem yolu (Girisli false).</summary>
public class KimlikBilgisi
{
    public long? KullaniciId { get; init; }
    public string? Rol { get; init; }
    public bool Girisli => KullaniciId != null;
    public bool Yonetici => Rol == "yonetici";
    public string KullaniciAdSoyad { get; init; } = "Sistem";
    internal Dictionary<string, string[]> Izinler { get; init; } = new();

    public bool Izin(string tablo, string islem) =>
        !Girisli || Yonetici || Izinler.TryGetValue(tablo, out var l) && l.Contains(islem);
}

/// <summary>Sayfa / rapor bağlamı: parametreler, kayıt kimliği ve yeniden çizim.</summary>
public class SayfaBaglami(Dictionary<string, string?> parametreler, long? id = null, Action? yenile = null)
{
    public Dictionary<string, string?> Parametreler { get; } = parametreler;
    public long? Id { get; } = id;

    public string? Al(string anahtar, string? varsayilan = null) =>
        Parametreler.TryGetValue(anahtar, out var v) && v != null ? v : varsayilan;

    public void Yenile() => yenile?.Invoke();

    /// <summary>Anonim nesnenin özelliklerini parametre sözlüğüne çevirir (null: yok).</summary>
    public static Dictionary<string, string?> Nesneden(object? nesne)
    {
        var d = new Dictionary<string, string?>();
        if (nesne is IDictionary<string, string?> s) foreach (var (k, v) in s) d[k] = v;
        else if (nesne != null)
            foreach (var p in nesne.GetType().GetProperties())
                d[p.Name] = p.GetValue(nesne) is { } v ? Cevir.Metin(v) : null;
        return d;
    }
}
