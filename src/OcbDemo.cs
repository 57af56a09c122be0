/*
 * Builds repeatable demo seed data for the weighbridge app. Helpers give dates relative to today,
 * hash-based IDs and default-filled records. Sefer takes a trip through one or two weighings and
 * saves them quietly through app.Kaydet; keyed scenario, vehicle and product lookups feed it, and
 * SeferAyar overrides single values.
 */
using System;
using CY.Veri;

namespace OcakBasiPro;

/// <summary>Demo tohum verisi.</summary>
public static partial class OcbDemo
{
    static string Gun(int n) => Ocb.Tarih(Saat.Bugun.AddDays(n));

    static int Isgunu(int n)
    {
        var s = Saat.Bugun.AddDays(n);
        // When that day is ISO day 7 (Sunday) it steps back one day to Saturday; any other day
        // returns n unchanged.
        return Tr.IsoGun(s) == 7 ? n - 1 : n;
    }

    // Deterministik "UUID-benzeri" (128-bit, MD5 tabanli) — her calismada ayni.
    static string Uuid(string t)
    {
        // MD5 of "ocb-" + t gives 32 lowercase hex characters, cut into 4-character pieces and
        // joined as 8-4-4-4-12, so the same t always yields the same ID.
        string hex = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(
            System.Text.Encoding.UTF8.GetBytes("ocb-" + t))).ToLowerInvariant();
        string parca(int i) => hex.Substring(i * 4, 4);
        return parca(0) + parca(1) + "-" + parca(2) + "-" + parca(3) + "-" + parca(4) + "-" + parca(5) + parca(6) + parca(7);
    }

    /// <summary>
    /// Uses ordinal comparison, and returns a when the strings are equal.
    /// </summary>
    static string Min(string a, string b) => string.CompareOrdinal(a, b) <= 0 ? a : b;

    /// <summary>TS spread semantigi: mevcut alanlar kalir, ek(varsayilan) alanlari tamamlar.</summary>
    static Kayit Ekle(Kayit v, Kayit ek)
    {
        // Mutates and returns v itself; keys already in v keep their value even when it is null.
        foreach (var (k, x) in ek) if (!v.ContainsKey(k)) v[k] = x;
        return v;
    }

    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Demo kayıtları sessiz kaydedilir; kancalar yine çalışır.</summary>
    static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;

    /// <summary>Sefer üretecinin araç bilgisi: şoför, telefon, simüle dara, yük aralığı, kayıtlı dara (0 = yok).</summary>
    sealed record Arac(long Id, string Plaka, string Sofor, string SoforTelefon, long Dara, long MinNet, long MaxNet, long SabitDara, int Dingil);

    /// <summary>Sefer senaryosu; W rastgele seçim ağırlığıdır (0 = yalnızca açık çağrıyla).</summary>
    sealed record Senaryo(string HareketTipi, long? CariId, long? SantiyeId, string? TeslimSekli, string[] Urunler, string[] Arac, long? NakliyeciId, long RuhsatId, string KantarNo, int W);

    /// <summary>
    /// Per-trip overrides for Sefer; a null value falls back to the scenario or vehicle default.
    /// </summary>
    sealed class SeferAyar
    {
        public long? Kantarci { get; set; }
        public bool Kayitli { get; set; }
        public string? IlkKaynak { get; set; }
        public string? IkinciKaynak { get; set; }
        public string? Gerekce { get; set; }
        public bool Sifir { get; set; }
        public int? Sure { get; set; }
        public long? Dara { get; set; }
        public long? Net { get; set; }
        public bool Bekliyor { get; set; }
        public string? Urun { get; set; }
    }

    /// <summary>Bir seferi kantardan geçirir: ilk tartım, sonra (beklemiyorsa) ikinci tartım aynı fişe.</summary>
    static (long TartimId, DateTime IkinciZaman) Sefer(string senaryoAnahtari, string aracAnahtari, DateTime zaman, SeferAyar ayar)
    {
        var s = senaryo[senaryoAnahtari];
        var a = arac[aracAnahtari];
        // Without an override, net is drawn from the vehicle's MinNet to MaxNet range.
        long dara = ayar.Dara ?? a.Dara, net = ayar.Net ?? Demo.Sayi(a.MinNet, a.MaxNet);
        bool giris = Ocb.Giris.Contains(s.HareketTipi);
        // Entry trips arrive loaded: with dara 15000 and net 25000 the first weight is 40000 and
        // the second 15000. Exit trips arrive empty, giving 15000 and then 40000. With registered
        // tare the first weight is SabitDara + net.
        var t = new Kayit
        {
            ["hareket_tipi"] = s.HareketTipi, ["cari_id"] = s.CariId, ["santiye_id"] = s.SantiyeId, ["teslim_sekli"] = s.TeslimSekli,
            ["urun_id"] = urun[ayar.Urun ?? Demo.Sec(s.Urunler)], ["nakliyeci_id"] = s.NakliyeciId, ["ruhsat_id"] = s.RuhsatId, ["kantar_no"] = s.KantarNo,
            ["arac_id"] = a.Id, ["plaka"] = a.Plaka, ["sofor_adi"] = a.Sofor, ["sofor_telefon"] = a.SoforTelefon,
            ["kantarci_id"] = ayar.Kantarci, ["ilk_kaynak"] = ayar.IlkKaynak ?? "indikator", ["manuel_gerekce"] = ayar.Gerekce,
            ["sifira_donmedi"] = ayar.Sifir ? 1 : 0, ["ilk_tartim_zamani"] = Ocb.TarihSaat(zaman),
            ["dara_turu"] = ayar.Kayitli ? "kayitli" : "anlik",
            ["ilk_agirlik_kg"] = ayar.Kayitli ? a.SabitDara + net : giris ? dara + net : dara,
        };
        long id = app.Kaydet("tartim", t, null, null, S);
        // Registered tare and waiting trucks stop after the first weighing and return the first
        // weighing time.
        if (ayar.Kayitli || ayar.Bekliyor) return (id, zaman);
        var ikinci = zaman.AddMinutes(ayar.Sure ?? Demo.Sayi(15, 40));
        // Passing id writes the second weighing onto the same ticket, 15 to 40 minutes later
        // unless Sure is set.
        app.Kaydet("tartim", new Kayit
        {
            ["ikinci_agirlik_kg"] = giris ? dara : dara + net, ["ikinci_kaynak"] = ayar.IkinciKaynak ?? "indikator", ["ikinci_tartim_zamani"] = Ocb.TarihSaat(ikinci)
        }, id, null, S);
        return (id, ikinci);
    }

    /// <summary>
    /// ruhsat_id is set to r1 only when h does not already have it.
    /// </summary>
    static long PatlayiciHareket(Kayit h) => app.Kaydet("patlayici_hareket", Ekle(h, new Kayit { ["ruhsat_id"] = r1 }), null, null, S);

    /// <summary>Aracın tam yüklü (azami) brüt ağırlığı.</summary>
    static long DoluBrut(string a) => Ocb.AzamiAgirlik(app, app.Bul("arac", arac[a].Id));

    /// <summary>
    /// For example, uret 120 and pay 0.35 give 42.000 tons, rounded to 3 decimals.
    /// </summary>
    static Kayit UretimSatiri(decimal uret, (string urun, decimal pay) x) =>
        new() { ["urun_id"] = urun[x.urun], ["miktar_ton"] = Ocb.Yuvarla(uret * x.pay, 3) };
}
