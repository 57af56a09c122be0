// Stand-in for the host: the application over one SQLite file — records, hooks, settings, users, documents.
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using ALMERO.Arayuz;
using ALMERO.Veri;
using CY.Belge;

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
    /// <summary>Her bildirimde (tür, mesaj); Windows kabuğu gösterir.</summary>
    public event Action<string, string>? Bildirildi;

    readonly Dictionary<string, VarlikTanimi> varliklar = new();
    /// <summary>Şemadaki tablolar.</summary>
    public IReadOnlyCollection<string> Tablolar => varliklar.Keys;
    readonly Dictionary<string, string[]> roller = new();

    Uygulama(string dosya, ArayuzSektoru sektor)
    {
        Yeni = !File.Exists(dosya);
        Klasor = Path.GetDirectoryName(Path.GetFullPath(dosya))!;
        Sektor = sektor;
        Db = new Veritabani(dosya);
        SemaOku();
        foreach (var v in varliklar.Values)
            Db.Sorgu($"CREATE TABLE IF NOT EXISTS `{v.Ad}` (`id` INTEGER PRIMARY KEY, " +
                string.Join(", ", v.Alanlar.Values.Where(a => a.Ad != "id").Select(a => $"`{a.Ad}` {SqlTuru(a.Tur)}")) + ")");
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `kullanici` (`id` INTEGER PRIMARY KEY, `ad_soyad` TEXT, `eposta` TEXT UNIQUE, `sifre` TEXT, `rol` TEXT)");
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `islem_kaydi` (`id` INTEGER PRIMARY KEY, `islem` TEXT, `tablo` TEXT, `kayit_id` INTEGER, `aciklama` TEXT, `kullanici` TEXT, `zaman` TEXT)");
        sektor.Davranislar(Davranis);
    }

    /// <summary>Uygulamayı SQLite dosyası üzerinde açar, sektörün şemasını ve davranışlarını yükler.</summary>
    public static Uygulama Ac(string dosya, ArayuzSektoru sektor) => Etkin = new Uygulama(dosya, sektor);

    /// <summary>Sektörün demo verisini sistem yolunda, tek işlemde yükler.</summary>
    public void DemoYukle()
    {
        if (Davranis.DemoYukleyici is not { } yukle) return;
        Demo.Sifirla();
        Db.Islem(() => yukle(this));
    }

    static string SqlTuru(string tur) => tur switch
    {
        "dec" => "REAL",
        "pk" or "fk" or "flag" or "int" or "year" => "INTEGER",
        _ => "TEXT"
    };

    void SemaOku()
    {
        var asm = Sektor.GetType().Assembly;
        var ad = asm.GetManifestResourceNames().First(n => n.EndsWith("sema.json", StringComparison.Ordinal));
        using var akis = asm.GetManifestResourceStream(ad)!;
        using var belge = JsonDocument.Parse(akis);
        foreach (var t in belge.RootElement.GetProperty("tablolar").EnumerateObject())
        {
            var alanlar = new Dictionary<string, AlanTanimi> { ["id"] = new AlanTanimi { Ad = "id", Etiket = "No", Tur = "pk" } };
            foreach (var a in t.Value.GetProperty("alanlar").EnumerateObject()) alanlar[a.Name] = AlanOku(a);
            KalemTanimi? kalem = null;
            if (t.Value.TryGetProperty("kalem", out var k))
                kalem = new KalemTanimi
                {
                    Tablo = k.GetProperty("tablo").GetString()!, Anahtar = k.GetProperty("anahtar").GetString()!,
                    Toplam = k.GetProperty("toplam").EnumerateObject().ToDictionary(x => x.Name, x => x.Value.GetString()!)
                };
            varliklar[t.Name] = new VarlikTanimi
            {
                Ad = t.Name, Alanlar = alanlar, Kalem = kalem,
                Gorunum = t.Value.GetProperty("gorunum").EnumerateArray().Select(x => x.GetString()!).ToList(),
                Numara = t.Value.TryGetProperty("numara", out var n) ? n.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.GetString()!) : new()
            };
        }
        foreach (var r in belge.RootElement.GetProperty("roller").EnumerateObject())
            roller[r.Name] = r.Value.EnumerateArray().Select(x => x.GetString()!).ToArray();
    }

    static AlanTanimi AlanOku(JsonProperty a)
    {
        var etiket = char.ToUpper(a.Name[0], new System.Globalization.CultureInfo("tr-TR")) + a.Name[1..].Replace('_', ' ');
        if (a.Value.ValueKind == JsonValueKind.String)
        {
            var p = a.Value.GetString()!.Split(':');
            return new AlanTanimi { Ad = a.Name, Etiket = etiket, Tur = p[0], Tablo = p.Length > 1 ? p[1] : null, Varsayilan = p[0] == "flag" ? 0L : null };
        }
        var o = a.Value;
        var tur = o.GetProperty("tur").GetString()!;
        object? vars = o.TryGetProperty("varsayilan", out var v) ? v.ValueKind == JsonValueKind.Number ? v.GetInt64() : v.GetString() : tur == "flag" ? 0L : null;
        return new AlanTanimi
        {
            Ad = a.Name, Etiket = etiket, Tur = tur, Varsayilan = vars,
            Secenekler = o.TryGetProperty("secenek", out var s) ? s.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.GetString()!) : new(),
            Hesap = o.TryGetProperty("hesap", out var h) ? h.GetString() : null
        };
    }

    // ------------------------------------------------------------------ oturum

    /// <summary>Düz giriş: e-posta ve şifre doğruysa Kimlik o kullanıcı olur.</summary>
    public bool Giris(string eposta, string sifre)
    {
        var u = Db.Satir("SELECT * FROM `kullanici` WHERE `eposta` = ?", eposta);
        if (u == null) return false;
        var p = u.Metin("sifre").Split(':');
        if (p.Length != 2 || Ozet(sifre, Convert.FromHexString(p[0])) != p[1]) return false;
        var rol = u.Metin("rol");
        Kimlik = new KimlikBilgisi { KullaniciId = u.Id, Rol = rol, KullaniciAdSoyad = u.Metin("ad_soyad"), Yazilabilir = roller.GetValueOrDefault(rol, []) };
        return true;
    }

    public void Cikis() => Kimlik = new KimlikBilgisi();

    static string Ozet(string sifre, byte[] tuz) =>
        Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, 100_000, HashAlgorithmName.SHA256, 32));

    public long KullaniciOlustur(string adSoyad, string eposta, string sifre, string rol)
    {
        var tuz = RandomNumberGenerator.GetBytes(16);
        Db.Sorgu("INSERT INTO `kullanici` (`ad_soyad`, `eposta`, `sifre`, `rol`) VALUES (?, ?, ?, ?)", adSoyad, eposta, Convert.ToHexString(tuz) + ":" + Ozet(sifre, tuz), rol);
        return Db.DegerTam("SELECT last_insert_rowid()");
    }

    public string KullaniciAdi(long? kullaniciId) =>
        kullaniciId is { } id ? Db.DegerMetin("SELECT `ad_soyad` FROM `kullanici` WHERE `id` = ?", id) ?? string.Empty : string.Empty;

    // ------------------------------------------------------------------ okuma

    public VarlikTanimi Varlik(string tablo) => varliklar.TryGetValue(tablo, out var v) ? v : throw new Hata("Tanımsız tablo: " + tablo);

    static readonly Regex Kolon = new(@"^[a-z_][a-z0-9_]*$");

    (string Sql, List<object?> P) Nerede(string tablo, Kosul kosul)
    {
        Varlik(tablo);
        var parca = new List<string>();
        var p = new List<object?>();
        foreach (var (anahtar, deger) in kosul)
        {
            var b = anahtar.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var (kolon, op) = (b[0], b.Length > 1 ? b[1] : "=");
            if (!Kolon.IsMatch(kolon) || op is not ("=" or "!=" or "<" or ">" or "<=" or ">=")) throw new Hata("Geçersiz koşul: " + anahtar);
            var k = $"`{kolon}`";
            var v = deger is string s && Regex.Match(s, @"^:([+-]\d+)gun$") is { Success: true } m
                ? Tr.TarihEkle(Tr.Bugun(), int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)) : deger;
            if (v is System.Collections.IEnumerable liste and not string)
            {
                var ogeler = liste.Cast<object?>().ToList();
                parca.Add(ogeler.Count == 0 ? (op == "!=" ? "1 = 1" : "1 = 0")
                    : $"{k} {(op == "!=" ? "NOT IN" : "IN")} ({string.Join(", ", ogeler.Select(_ => "?"))})");
                p.AddRange(ogeler);
            }
            else if (v is null) parca.Add($"{k} IS {(op == "!=" ? "NOT NULL" : "NULL")}");
            else if (op == "!=") { parca.Add($"({k} IS NULL OR {k} <> ?)"); p.Add(v); }
            else { parca.Add($"{k} {op} ?"); p.Add(v); }
        }
        return (parca.Count > 0 ? " WHERE " + string.Join(" AND ", parca) : string.Empty, p);
    }

    public List<Kayit> Listele(string tablo, Kosul kosul, string? sirala = null, int? limit = null, int? atla = null)
    {
        var (w, p) = Nerede(tablo, kosul);
        var sql = $"SELECT * FROM `{tablo}`{w}" + (string.IsNullOrWhiteSpace(sirala) ? " ORDER BY `id`" : " ORDER BY " + sirala);
        if (limit != null || atla != null) { sql += " LIMIT ? OFFSET ?"; p.Add(limit ?? -1); p.Add(atla ?? 0); }
        return Db.Satirlar(sql, [.. p]).ToList();
    }

    public int Say(string tablo, Kosul kosul)
    {
        var (w, p) = Nerede(tablo, kosul);
        return (int)Db.DegerTam($"SELECT COUNT(*) FROM `{tablo}`{w}", [.. p]);
    }

    public Kayit? Bul(string tablo, long id) => Db.Satir($"SELECT * FROM `{Varlik(tablo).Ad}` WHERE `id` = ?", id);

    public IEnumerable<Kayit> Kalemler(string tablo, long id) =>
        Varlik(tablo).Kalem is { } k ? Db.Satirlar($"SELECT * FROM `{k.Tablo}` WHERE `{k.Anahtar}` = ? ORDER BY `id`", id) : [];

    /// <summary>Liste ekranının satırları: sanal alanlar hesaplanmış, satır rengiyle.</summary>
    public List<(Kayit Kayit, string? Renk)> ListeSatirlari(string tablo, Kosul kosul, string? sirala = null, int? limit = null, int? atla = null)
    {
        var sanallar = Davranis.Sanallar.GetValueOrDefault(tablo);
        var renk = Davranis.SatirRenkleri.GetValueOrDefault(tablo);
        return Listele(tablo, kosul, sirala, limit, atla).Select(k =>
        {
            if (sanallar != null) foreach (var (alan, f) in sanallar) k[alan] = f(k, this);
            return (k, renk?.Invoke(k, this));
        }).ToList();
    }

    public string GorunumAdi(string tablo, long id)
    {
        var k = Bul(tablo, id);
        if (k == null) return string.Empty;
        return Varlik(tablo).Gorunum.Select(k.Metin).FirstOrDefault(m => m.Length > 0) ?? "#" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public string Goster(string tablo, string alan, object? deger)
    {
        var m = Cevir.Metin(deger);
        return Varlik(tablo).Alan(alan)?.Secenekler.GetValueOrDefault(m) ?? m;
    }

    // ------------------------------------------------------------------ yazma

    /// <summary>Ekle (id null) ya da güncelle: saklı kayıtla birleştir → varsayılanlar → kalem toplamları →
    /// KaydetOnce → hesaplı alanlar → numara → yaz → kalemler → KaydetSonra; hepsi tek işlemde.</summary>
    public long Kaydet(string tablo, Kayit kayit, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        var v = Varlik(tablo);
        var yeniId = Db.Islem(() =>
        {
            var eski = id is { } i ? Bul(tablo, i) ?? throw new Hata("Kayıt bulunamadı: " + tablo + " #" + i) : null;
            var k = eski?.Kopya() ?? new Kayit();
            foreach (var (a, x) in kayit) k[a] = x;
            if (eski == null)
            {
                foreach (var (a, f) in Davranis.Varsayilanlar.GetValueOrDefault(tablo) ?? new()) if (k[a] is null) k[a] = f(this);
                foreach (var a in v.Alanlar.Values) if (k[a.Ad] is null && a.Varsayilan != null) k[a.Ad] = a.Varsayilan;
            }
            List<Kayit>? satirlar = null;
            if (v.Kalem is { } kt && kalemler != null)
            {
                var kv = Varlik(kt.Tablo);
                satirlar = kalemler.Select(x => x.Kopya()).ToList();
                foreach (var s in satirlar) Hesapla(kv, s);
                foreach (var (baslik, kolon) in kt.Toplam) k[baslik] = satirlar.Sum(s => s.Ondalik(kolon));
            }
            foreach (var f in Davranis.Onceler.GetValueOrDefault(tablo) ?? []) k = f(k, eski, this, satirlar);
            if (secenek?.Denetim != false) YazmaIzni(tablo);
            Hesapla(v, k);
            if (eski == null)
            {
                foreach (var (kolon, onek) in v.Numara)
                    if (k.Bos(kolon)) k[kolon] = onek + (Db.DegerTam($"SELECT COALESCE(MAX(CAST(substr(`{kolon}`, {onek.Length + 1}) AS INTEGER)), 0) FROM `{tablo}` WHERE `{kolon}` LIKE ?", onek + "%") + 1).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
                if (v.Alan("olusturan_id") != null && k.Bos("olusturan_id")) k["olusturan_id"] = Kimlik.KullaniciId;
            }
            var yazilan = Yaz(v, k, eski?.Id);
            k["id"] = yazilan;
            if (satirlar != null)
            {
                var kt2 = v.Kalem!;
                Db.Sorgu($"DELETE FROM `{kt2.Tablo}` WHERE `{kt2.Anahtar}` = ?", yazilan);
                foreach (var s in satirlar) { s[kt2.Anahtar] = yazilan; s.Remove("id"); s["id"] = Yaz(Varlik(kt2.Tablo), s, null); }
            }
            foreach (var f in Davranis.Sonralar.GetValueOrDefault(tablo) ?? []) f(k, eski, this, satirlar);
            return yazilan;
        });
        if (secenek?.Sessiz != true) Bildir("basari", "Kaydedildi.");
        return yeniId;
    }

    /// <summary>Oturumdaki rol tabloya yazamıyorsa reddeder (sistem yolu ve yönetici serbest); sektörün kendi retleri önce gelir.</summary>
    void YazmaIzni(string tablo)
    {
        if (!Kimlik.Izin(tablo, "yaz")) throw new Hata("Rolünüzün \"" + tablo + "\" kayıtlarına yazma yetkisi yok.");
    }

    static void Hesapla(VarlikTanimi v, Kayit k)
    {
        foreach (var a in v.Alanlar.Values) if (a.Hesap != null) k[a.Ad] = Hesap.Hesapla(a.Hesap, k);
    }

    /// <summary>Yalnızca şemadaki kolonları yazar; yeni kaydın id'sini döner.</summary>
    long Yaz(VarlikTanimi v, Kayit k, long? id)
    {
        var kolonlar = v.Alanlar.Keys.Where(a => a != "id" && k.ContainsKey(a)).ToList();
        var p = kolonlar.Select(a => k[a]).ToList();
        if (id is { } i)
        {
            if (kolonlar.Count > 0) { p.Add(i); Db.Sorgu($"UPDATE `{v.Ad}` SET {string.Join(", ", kolonlar.Select(a => $"`{a}` = ?"))} WHERE `id` = ?", [.. p]); }
            return i;
        }
        Db.Sorgu(kolonlar.Count == 0 ? $"INSERT INTO `{v.Ad}` DEFAULT VALUES"
            : $"INSERT INTO `{v.Ad}` ({string.Join(", ", kolonlar.Select(a => $"`{a}`"))}) VALUES ({string.Join(", ", kolonlar.Select(_ => "?"))})", [.. p]);
        return Db.DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>Kayıt silme yolu: SilOnce → sil (kalemleriyle) → SilSonra; tek işlemde.</summary>
    public void Sil(string tablo, long id)
    {
        var v = Varlik(tablo);
        Db.Islem(() =>
        {
            var k = Bul(tablo, id) ?? throw new Hata("Kayıt bulunamadı: " + tablo + " #" + id);
            foreach (var f in Davranis.SilOnceler.GetValueOrDefault(tablo) ?? []) f(k, this);
            YazmaIzni(tablo);
            if (v.Kalem is { } kt) Db.Sorgu($"DELETE FROM `{kt.Tablo}` WHERE `{kt.Anahtar}` = ?", id);
            Db.Sorgu($"DELETE FROM `{tablo}` WHERE `id` = ?", id);
            foreach (var f in Davranis.SilSonralar.GetValueOrDefault(tablo) ?? []) f(k, this);
        });
    }

    // ------------------------------------------------------------------ ayarlar, işlem kaydı, bildirim

    public string? Ayar(string anahtar) => Db.DegerMetin("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar) is { } d && d.Trim().Length > 0 ? d : null;

    public void AyarYaz(string anahtar, string deger)
    {
        if (string.IsNullOrEmpty(deger)) Db.Sorgu("DELETE FROM `ayar` WHERE `anahtar` = ?", anahtar);
        else Db.Sorgu("INSERT INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?) ON CONFLICT(`anahtar`) DO UPDATE SET `deger` = excluded.`deger`", anahtar, deger);
    }

    /// <summary>Sektör ayarı: genel ayarlarda "sektor_" önekiyle saklanır.</summary>
    public object? SektorAyar(string anahtar, object? varsayilan) => Ayar("sektor_" + anahtar) ?? varsayilan;

    public void KayitEkle(string islem, string tablo, long kayitId, string aciklama) =>
        Db.Sorgu("INSERT INTO `islem_kaydi` (`islem`, `tablo`, `kayit_id`, `aciklama`, `kullanici`, `zaman`) VALUES (?, ?, ?, ?, ?, ?)",
            islem, tablo, kayitId, aciklama, Kimlik.KullaniciAdSoyad, Tr.Simdi());

    /// <summary>Kaydın işlem kaydı, işlem adıyla ("ad").</summary>
    public List<Kayit> IslemKayitlari(string tablo, long id) =>
        Db.Satirlar("SELECT * FROM `islem_kaydi` WHERE `tablo` = ? AND `kayit_id` = ? ORDER BY `id`", tablo, id)
            .Select(k => { k["ad"] = Davranis.IslemAdlari.GetValueOrDefault(k.Metin("islem"), k.Metin("islem")); return k; }).ToList();

    public void Bildir(string tur, string mesaj)
    {
        Bildirimler.Add((tur, mesaj));
        Bildirildi?.Invoke(tur, mesaj);
    }

    // ------------------------------------------------------------------ belgeler

    /// <summary>Kayıtlı belgeyi HTML dosyasına yazar (BelgeKosulu izin vermezse Hata); dosya yolunu döner.</summary>
    public string BelgeYazdir(string tablo, long id, string belge)
    {
        var k = Bul(tablo, id) ?? throw new Hata("Kayıt bulunamadı: " + tablo + " #" + id);
        if (!Davranis.Belgeler.TryGetValue(belge, out var yaz)) throw new Hata("Tanımsız belge: " + belge);
        if (Davranis.BelgeKosullari.TryGetValue(belge, out var kosul) && !kosul(k, this))
            throw new Hata("Bu kayıt için \"" + belge + "\" belgesi yazdırılamaz.");
        var b = new BelgeYazici(GorunumAdi(tablo, id));
        yaz(b, k, this);
        var klasor = Directory.CreateDirectory(Path.Combine(Klasor, "belgeler")).FullName;
        var yol = Path.Combine(klasor, belge + "-" + id.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".html");
        File.WriteAllText(yol, b.Html());
        return yol;
    }
}

/// <summary>Oturumdaki kullanıcı; oturum yoksa sistem yolu (Girisli false).</summary>
public class KimlikBilgisi
{
    public long? KullaniciId { get; init; }
    public string? Rol { get; init; }
    public bool Girisli => KullaniciId != null;
    public bool Yonetici => Rol == "yonetici";
    public string KullaniciAdSoyad { get; init; } = "Sistem";
    /// <summary>Rolün yazabildiği tablolar (şemadaki rol izinleri); okuma herkese açık.</summary>
    internal string[] Yazilabilir { get; init; } = [];

    public bool Izin(string tablo, string islem) => !Girisli || Yonetici || islem == "oku" || Yazilabilir.Contains(tablo);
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
