// Stand-in for the host: Turkish formatting and date helpers.
using System.Globalization;
using System.Text;

namespace CY.Veri;

/// <summary>Tarihler metin olarak saklanır (yyyy-MM-dd, yyyy-MM-dd HH:mm:ss); gösterim Türkçedir (dd.MM.yyyy, 1.234,56).
/// Kültür verisine dayanmaz: biçimler elle kuruludur, ICU'suz da aynı çıkar.</summary>
public static class Tr
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly NumberFormatInfo Sayi = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = ".", NegativeSign = "-" };

    static readonly string[] Aylar = ["Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"];

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);

    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>Tarihe gün ("day") ekler; sonuç yalnız tarihtir. Okunamayan tarih olduğu gibi döner.</summary>
    public static string TarihEkle(string tarih, int miktar, string birim = "day")
    {
        if (Cevir.Tarih(tarih) is not DateTime t) return tarih;
        if (birim != "day") throw new ArgumentException("Bilinmeyen birim: " + birim, nameof(birim));
        return t.AddDays(miktar).ToString("yyyy-MM-dd", Inv);
    }

    public static DateTime? TarihCoz(string? metin) => Cevir.Tarih(metin);

    /// <summary>dd.MM.yyyy; boşsa "", okunamazsa metnin kendisi.</summary>
    public static string TarihBicim(object? tarih) =>
        Cevir.Tarih(tarih) is DateTime t ? t.ToString("dd.MM.yyyy", Inv) : Cevir.Metin(tarih);

    /// <summary>dd.MM.yyyy HH:mm; saatsiz tarih metni yalnız tarih olarak gösterilir.</summary>
    public static string TarihSaatBicim(object? zaman)
    {
        if (zaman is string s && s.Trim().Length <= 10) return TarihBicim(s);
        return Cevir.Tarih(zaman) is DateTime t ? t.ToString("dd.MM.yyyy HH:mm", Inv) : Cevir.Metin(zaman);
    }

    /// <summary>Binlik ayraçlı, sabit ondalıklı sayı (1.234,50); null ya da boş için "".</summary>
    public static string SayiBicim(object? sayi, int basamak = 2) =>
        Bicimle(sayi, basamak, "N" + basamak);

    /// <summary>En fazla <paramref name="enFazla"/> ondalık, sondaki sıfırlar atılır (12,5).</summary>
    public static string SayiKisa(object? sayi, int enFazla = 4) =>
        Bicimle(sayi, enFazla, "#,0." + new string('#', enFazla));

    /// <summary>İki ondalıklı tutar; sembol verilirse arkasına eklenir ("1.234,50 ₺"). null için "".</summary>
    public static string ParaBicim(object? tutar, string? sembol = null)
    {
        var m = SayiBicim(tutar, 2);
        return m.Length > 0 && !string.IsNullOrEmpty(sembol) ? m + " " + sembol : m;
    }

    static string Bicimle(object? x, int basamak, string bicim)
    {
        if (Cevir.Bos(x)) return string.Empty;
        if (!Cevir.SayisalMi(x)) return Cevir.Metin(x);
        var d = Math.Round(Cevir.Ondalik(x), basamak, MidpointRounding.AwayFromZero);
        return (d == 0 ? 0m : d).ToString(bicim, Sayi); // -0,00 yazılmasın
    }

    /// <summary>En fazla <paramref name="uzunluk"/> karakter; kesilirse sonu "…".</summary>
    public static string Kisalt(string metin, int uzunluk = 40)
    {
        metin ??= string.Empty;
        return metin.Length <= uzunluk ? metin : metin[..Math.Max(0, uzunluk - 1)].TrimEnd() + "…";
    }

    public static string AltMetin(string metin, int bas, int uzunluk)
    {
        metin ??= string.Empty;
        bas = Math.Clamp(bas, 0, metin.Length);
        return metin.Substring(bas, Math.Clamp(uzunluk, 0, metin.Length - bas));
    }

    /// <summary>Ulusal 10 hane (başında 0'sız); Türkiye numarası değilse null.</summary>
    static string? UlusalNo(string? tel)
    {
        var r = new string((tel ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        if (r.Length == 12 && r.StartsWith("90")) r = r[2..];
        else if (r.Length == 11 && r[0] == '0') r = r[1..];
        return r.Length == 10 && r[0] != '0' ? r : null;
    }

    /// <summary>"0532 123 45 67"; tanınmayan numara olduğu gibi döner.</summary>
    public static string TelefonBicim(string tel) =>
        UlusalNo(tel) is string n ? $"0{n[..3]} {n[3..6]} {n[6..8]} {n[8..]}" : (tel ?? string.Empty).Trim();

    /// <summary>"+905321234567"; çevrilemezse "".</summary>
    public static string TelefonUluslararasi(string tel) => UlusalNo(tel) is string n ? "+90" + n : string.Empty;

    /// <summary>ISO haftanın günü: 1 = Pazartesi … 7 = Pazar.</summary>
    public static int IsoGun(DateTime t) => ((int)t.DayOfWeek + 6) % 7 + 1;

    public static string AyAdi(int ay) => ay is >= 1 and <= 12 ? Aylar[ay - 1] : string.Empty;

    /// <summary>Dosya adına uygun kısa ad: "Kestel Taş Ocağı" → "kestel-tas-ocagi".</summary>
    public static string KisaAdYap(string metin)
    {
        var sb = new StringBuilder();
        foreach (var c in TrKucuk(metin ?? string.Empty))
        {
            var h = c switch { 'ç' => 'c', 'ğ' => 'g', 'ı' => 'i', 'ö' => 'o', 'ş' => 's', 'ü' => 'u', 'â' => 'a', 'î' => 'i', 'û' => 'u', _ => c };
            if (char.IsAsciiLetterOrDigit(h)) sb.Append(h);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        return sb.ToString().TrimEnd('-');
    }

    /// <summary>Türkçe kurala göre küçük harf (I → ı, İ → i).</summary>
    public static string TrKucuk(string metin) =>
        (metin ?? string.Empty).Replace('I', 'ı').Replace('İ', 'i').ToLowerInvariant();

    static readonly string[] Birler = ["", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz"];
    static readonly string[] Onlar = ["", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan"];
    static readonly string[] Binler = ["", "bin", "milyon", "milyar", "trilyon", "katrilyon"];

    /// <summary>Tutar yazıyla: 1250,50 → "bin iki yüz elli Türk lirası elli kuruş".</summary>
    public static string Yaziyla(decimal tutar)
    {
        var eksi = tutar < 0;
        tutar = Math.Round(Math.Abs(tutar), 2, MidpointRounding.AwayFromZero);
        var lira = (long)decimal.Truncate(tutar);
        var kurus = (int)((tutar - lira) * 100);
        var parca = new List<string>();
        if (eksi) parca.Add("eksi");
        if (lira > 0 || kurus == 0) parca.Add((lira == 0 ? "sıfır" : Sayiyla(lira)) + " Türk lirası");
        if (kurus > 0) parca.Add(Sayiyla(kurus) + " kuruş");
        return string.Join(" ", parca);
    }

    static string Sayiyla(long n)
    {
        var gruplar = new List<string>();
        for (var i = 0; n > 0; i++, n /= 1000)
        {
            var g = (int)(n % 1000);
            if (g == 0) continue;
            var yuz = g / 100;
            var s = string.Join(" ", new[] { yuz == 0 ? "" : yuz == 1 ? "yüz" : Birler[yuz] + " yüz", Onlar[g / 10 % 10], Birler[g % 10] }.Where(x => x.Length > 0));
            if (i == 1 && g == 1) s = ""; // "bir bin" denmez
            gruplar.Insert(0, (s + " " + Binler[i]).Trim());
        }
        return string.Join(" ", gruplar);
    }
}
