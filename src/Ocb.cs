/*
 * Holds the business rules of a quarry operation in one static class: weighbridge tickets, product
 * stock, the blasting and fuel ledgers, invoices, customer settlement and risk, and the yearly
 * state-royalty pre-calculation. Many public methods come in pairs of save hooks. An ...Once
 * method validates a Kayit, fills its derived fields and throws Hata to refuse the save, and a
 * ...Sonra method updates dependent rows after the record is stored. Reports such as TonMaliyet
 * and MapegPaketi reuse DevletHakki. The ticket, stock-slip and blasting hooks share UrunStok,
 * CariRisk and DonemKilidiDenetle, which refuses writes dated in a locked year of a ruhsat.
 * Settings are read through Ayar with defaults given in the code, and amounts are rounded away
 * from zero by Yuvarla.
 */
using System.Text.RegularExpressions;
using CY.Veri;

namespace OcakBasiPro;

/// <summary>
/// OcakBaşı Pro kuralları, sabitleri ve biçimlendiricileri — tek kaynak.
/// Tüm sayı dönüşümleri <see cref="Inv"/> kültürde yapılır (ondalık nokta).
/// </summary>
public static class Ocb
{
    /// <summary>
    /// Invariant culture is used for every number-to-text and text-to-number conversion here, so
    /// decimals always use a dot. Virgul swaps the dot for a comma only where a Turkish-formatted
    /// value is wanted.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Stoktan çıkış yapan hareket tipleri.</summary>
    public static readonly string[] Cikis = ["satis", "ic_kullanim", "transfer_cikis"];

    /// <summary>Stoğa giriş yapan hareket tipleri.</summary>
    public static readonly string[] Giris = ["tuvenan_giris", "alis", "iade_giris"];

    /// <summary>Tamamlanmış sayılan fiş durumları.</summary>
    public static readonly string[] Tamam = ["tamamlandi", "iptal_talebi"];

    /// <summary>
    /// Display labels keyed by the same hareket_tipi codes that the Cikis and Giris arrays use to
    /// decide the direction of stock movement.
    /// </summary>
    public static readonly Dictionary<string, string> Hareket = new()
    {
        ["satis"] = "Satış", ["ic_kullanim"] = "İç kullanım", ["tuvenan_giris"] = "Tüvenan girişi",
        ["alis"] = "Alış (dışarıdan)", ["iade_giris"] = "İade girişi", ["transfer_cikis"] = "Ocaklar arası transfer"
    };

    /// <summary>
    /// Labels for the suspicion codes that TartimOnce writes into supheli_nedenleri as a
    /// comma-joined list. TartimSonra filters that text by substring on dara_sapmasi, so the codes
    /// are matched as plain text.
    /// </summary>
    public static readonly Dictionary<string, string> Supheli = new()
    {
        ["dara_sapmasi"] = "Dara sapması", ["manuel_agirlik"] = "Elle ağırlık", ["hizli_tekrar"] = "Hızlı tekrar",
        ["mesai_disi"] = "Mesai dışı", ["asiri_yuk"] = "Aşırı yük", ["dusuk_net"] = "Düşük net",
        ["stok_yetersiz"] = "Stok yetersiz", ["fis_duzeltme"] = "Fiş düzeltme", ["sifira_donmedi"] = "Sıfıra dönmedi"
    };

    /// <summary>Patlayıcı defteri: tür → ad, birim, stok grubu (ayrı sayaçlar).</summary>
    public static readonly Dictionary<string, (string Ad, string Birim, string Grup)> Patlayici = new()
    {
        ["anfo"] = ("ANFO", "kg", "patlayici"),
        ["emulsiyon"] = ("Emülsiyon", "kg", "patlayici"),
        ["dinamit"] = ("Dinamit", "kg", "patlayici"),
        ["yemleme"] = ("Yemleme (booster)", "kg", "patlayici"),
        ["elektrikli_kapsul"] = ("Elektrikli kapsül", "adet", "kapsul"),
        ["nonel_kapsul"] = ("Elektriksiz (nonel) kapsül", "adet", "kapsul"),
        ["infilakli_fitil"] = ("İnfilaklı fitil", "m", "fitil")
    };

    /// <summary>E-Fatura tevkifat kodları → oran (KDV borçlusu hesabı).</summary>
    public static readonly Dictionary<string, decimal> Tevkifat = new()
    {
        ["yok"] = 0m, ["2_10"] = 0.2m, ["4_10"] = 0.4m, ["5_10"] = 0.5m, ["7_10"] = 0.7m, ["9_10"] = 0.9m
    };

    /// <summary>Ay adları; indeks 1 = Ocak.</summary>
    public static readonly string[] AyAdlari = ["", "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"];

    // --------------------------------------------------------------- devlet hakkı

    /// <summary>Bir aylık satırın tam dökümü.</summary>
    public sealed class DhAy
    {
        /// <summary>
        /// Monthly sums read from completed tickets: sold tons, goods amount, gate (ocak başı)
        /// amount, tons whose price includes freight, internal-use tons, and the internal-use base
        /// priced at the larger of emsal and the minimum price.
        /// </summary>
        public decimal SatisTon, Mal, Ocak, DahilTon, IcTon, IcMatrah;
        /// <summary>
        /// Derived per month in DevletHakki. Ort is Ocak divided by SatisTon, and MatrahBirim is
        /// the larger of Ort and the minimum price. From these come the base, the royalty, the
        /// extra share, their sum and the running total from January.
        /// </summary>
        public decimal Ort, MatrahBirim, Matrah, Dh, Ek, Toplam, Kumulatif;
        /// <summary>
        /// Lease charge for the month: sold tons plus internal-use tons, multiplied by the ruhsat's
        /// per-ton lease rate.
        /// </summary>
        public decimal Rodovans;
        /// <summary>
        /// True when the month had sales and their average gate price was below the minimum price,
        /// so the minimum replaced the real price in the base.
        /// </summary>
        public bool AsgariAlti;
    }

    /// <summary>Bir yıllık devlet hakkı ön hesabı.</summary>
    public sealed class DhSonuc
    {
        /// <summary>
        /// Starts as an empty record, so a result always has a ruhsat object even when none was
        /// found.
        /// </summary>
        public Kayit Ruhsat = new();
        public int Yil;
        /// <summary>
        /// Rates are percentages, so an Oran of 4 means 4%. Asgari is the minimum price from
        /// AsgariBirim. OrtBirim, MatrahBirim and Matrah are yearly figures recomputed from the
        /// totals rather than summed from the months.
        /// </summary>
        public decimal Oran, EkOran, Asgari, OrtBirim, MatrahBirim, Matrah;
        /// <summary>
        /// Odenecek is DevletHakki plus EkPay. Odenen is the sum of royalty payments recorded for
        /// the declared year. Kalan is what remains after those payments and goes negative on
        /// overpayment.
        /// </summary>
        public decimal DevletHakki, EkPay, Odenecek, Odenen, Kalan;
        /// <summary>
        /// Rodovans sums the monthly lease charges. RodovansFark is the shortfall against the
        /// ruhsat's yearly minimum lease; it is set only for lease-operated ruhsats and is never
        /// below zero.
        /// </summary>
        public decimal Rodovans, RodovansFark;
        /// <summary>
        /// Set whenever the minimum price was not stated for exactly the computed year, whether it
        /// was projected forward or kept unchanged.
        /// </summary>
        public bool AsgariTahmini;
        /// <summary>
        /// Holds thirteen slots so that the month number indexes directly. DevletHakki never fills
        /// slot 0, and the yearly lease sum skips it.
        /// </summary>
        public DhAy[] Aylar = Enumerable.Range(0, 13).Select(_ => new DhAy()).ToArray(); // Aylar[1]=Ocak
        /// <summary>
        /// Only the raw quantities are summed into this instance; its derived fields such as Ort,
        /// Matrah and Dh stay zero.
        /// </summary>
        public DhAy Toplam = new();
    }

    /// <summary>Aylık maliyet kartı (tüvenan ton başı, satış birim kâr).</summary>
    public sealed class MaliyetAy
    {
        /// <summary>
        /// Month key in yyyy-MM form, as produced by the loop in TonMaliyet.
        /// </summary>
        public string Ay = string.Empty;
        /// <summary>
        /// Uretilen is the tonnage produced. The cost lines are amounts for the month. SatisTon and
        /// OcakBasi come from completed sales tickets. Personel is the same configured figure in
        /// every month.
        /// </summary>
        public decimal Uretilen, Yakit, Bakim, Patlatma, Elektrik, Personel, Rodovans, DevletHakki, SatisTon, OcakBasi;

        /// <summary>
        /// Total cost leaves out SatisTon and OcakBasi, which belong to the sales side and feed
        /// only the per-ton figures.
        /// </summary>
        public decimal Toplam => Yakit + Bakim + Patlatma + Elektrik + Personel + Rodovans + DevletHakki;
        /// <summary>
        /// Cost per produced ton, or null when nothing was produced. For example, a total of 50000
        /// over 1000 tons gives 50.00.
        /// </summary>
        public decimal? TonBasi => Uretilen > 0 ? Yuvarla(Toplam / Uretilen, 2) : null;
        /// <summary>
        /// Average gate price per sold ton, or null without sales. For example, 90000 over 1000
        /// tons gives 90.00.
        /// </summary>
        public decimal? SatisBirim => SatisTon > 0 ? Yuvarla(OcakBasi / SatisTon, 2) : null;
        /// <summary>
        /// Profit per ton, set only when both unit figures exist. With the numbers above it is
        /// 90.00 − 50.00 = 40.00.
        /// </summary>
        public decimal? BirimKar => TonBasi is { } t && SatisBirim is { } s ? Yuvarla(s - t, 2) : null;
    }

    /// <summary>Ürün stoğunun bileşenleri (ton).</summary>
    public sealed class StokBilesen
    {
        /// <summary>
        /// Stock components in tons. Opening, production, correction, count-difference and incoming
        /// tickets add to stock. Raw material fed to production, sales, internal use and transfers
        /// take from it.
        /// </summary>
        public decimal Acilis, Uretim, Duzeltme, Sayim, TuvenanTuketim, Giris, Satis, IcKullanim, Transfer;

        /// <summary>
        /// Signed balance rounded to three decimals; it is negative when outflows exceed recorded
        /// inflows. For example, 100 opening + 50 produced − 30 sold gives 120.000.
        /// </summary>
        public decimal Net => Yuvarla(Acilis + Uretim + Duzeltme + Sayim + Giris - TuvenanTuketim - Satis - IcKullanim - Transfer, 3);
    }

    /// <summary>Cari risk dökümü.</summary>
    public sealed class Risk
    {
        /// <summary>
        /// Bakiye is the ledger balance, Faturasiz the total of uninvoiced tickets, and Cek the
        /// open cheques when the customer counts them. Ek is the amount being checked and Toplam
        /// the sum of these four. Gecikmis is the part of the balance not covered by current or
        /// undated invoices.
        /// </summary>
        public decimal Bakiye, Faturasiz, Cek, Ek, Toplam, Limit, Gecikmis;
        /// <summary>
        /// Limits are checked for customers who pay in advance, or when risk_kontrolu is 1.
        /// </summary>
        public bool Kontrol;
        /// <summary>
        /// Share of the limit in use, in percent; null when checks are off or the limit is zero.
        /// </summary>
        public decimal? Kullanim;
        /// <summary>
        /// Holds one of yesil, sari or kirmizi. It stays yesil when no rule fires, and also when
        /// there is no customer record.
        /// </summary>
        public string Durum = "yesil";
        /// <summary>
        /// Readable reason for the chosen state; empty while the state is yesil.
        /// </summary>
        public string Neden = string.Empty;
    }

    /// <summary>Satış fişi için çözülen fiyat.</summary>
    public sealed record Fiyat(long? SozlesmeId, string FiyatBirimi, decimal BirimFiyat, decimal? NakliyeBirim, int NakliyeDahil, string Kaynak);

    /// <summary>Asgari ocak başı birim fiyat; ruhsattaki yıl hesap yılı değilse yıllık artışla tahmin edilir.</summary>
    public static (decimal, bool) AsgariBirim(Uygulama app, Kayit? r, int yil)
    {
        // With no ruhsat, or with blank fields, the price reads as 0 and the year as 0.
        var birim = r?.Ondalik("asgari_birim_fiyat") ?? 0m;
        var birimYili = (int)(r?.Tam("asgari_yil") ?? 0);
        // When the years match, the stored price is returned as not estimated. A non-positive
        // price is returned unchanged and is flagged as estimated only when the year differs.
        if (birimYili == yil || birim <= 0) return (birim, birimYili != yil);
        // Only an older stated year is projected forward. A later or missing year falls through
        // and returns the unchanged price, flagged as estimated.
        if (birimYili > 0 && birimYili < yil)
        {
            // The yearly growth setting is a percentage with a default of 25, so the factor is
            // 1.25. The factor is a double because Math.Pow has no decimal overload.
            var carpan = (double)(1 + AyarOndalik(app, "asgari_fiyat_artis", 25) / 100);
            // Growth compounds yearly. A price of 100 stated for 2022 and computed for 2024 gives
            // 100 × 1.25² = 156.25, flagged as estimated.
            return (Yuvarla(birim * (decimal)Math.Pow(carpan, yil - birimYili), 2), true);
        }
        return (birim, true);
    }

    /// <summary>Devlet hakkı tablosunun tek doğruluk kaynağı.</summary>
    public static DhSonuc DevletHakki(Uygulama app, long ruhsatId, int yil)
    {
        // Builds the monthly rows, a running total and a yearly figure for one ruhsat, from its
        // completed sales and internal-use tickets and its recorded royalty payments.
        var db = app.Db;
        // An unknown ruhsat id yields an empty record, so rates and prices read as zero and every
        // amount comes out zero instead of failing.
        var r = app.Bul("ruhsat", ruhsatId) ?? new Kayit();
        var c = new DhSonuc
        {
            Ruhsat = r,
            Yil = yil,
            Oran = r.Ondalik("devlet_hakki_orani"),
            EkOran = r.Ondalik("ek_pay_orani")
        };
        (c.Asgari, c.AsgariTahmini) = AsgariBirim(app, r, yil);
        // Reference (emsal) prices of the ruhsat's products, used only to price internal-use tons.
        // A product missing from this map counts as 0, so the minimum price applies to it.
        var emsal = app.Listele("urun", new Kosul { ["ruhsat_id"] = ruhsatId })
            .ToDictionary(u => u.Id, u => u.Ondalik("emsal_birim_fiyat"));

        // A database-specific month expression over the second-weighing time. It appears in both
        // SELECT and GROUP BY so that rows group by month.
        var ifade = db.AyIfadesi("`ikinci_tartim_zamani`");
        // The year bounds are built as text and run from the start of 1 January to the last second
        // of 31 December.
        var yilT = yil.ToString(Inv);
        // Tickets in tamamlandi or iptal_talebi count, so a ticket awaiting cancellation still
        // adds to the royalty until it is cancelled. Rows are grouped by month, movement type and
        // product.
        foreach (var s in db.Satirlar(
            $"SELECT {ifade} AS ay, `hareket_tipi` AS tip, `urun_id` AS urun, " +
            "COALESCE(SUM(`net_ton`),0) AS ton, COALESCE(SUM(`mal_tutari`),0) AS mal, " +
            "COALESCE(SUM(`ocak_basi_tutar`),0) AS ocak, " +
            "COALESCE(SUM(CASE WHEN `nakliye_dahil` = 1 THEN `net_ton` ELSE 0 END),0) AS dahil " +
            "FROM `tartim` WHERE `ruhsat_id` = ? AND `durum` IN ('tamamlandi','iptal_talebi') " +
            "AND `hareket_tipi` IN ('satis','ic_kullanim') " +
            $"AND `ikinci_tartim_zamani` >= ? AND `ikinci_tartim_zamani` <= ? GROUP BY {ifade}, `hareket_tipi`, `urun_id`",
            ruhsatId, yilT + "-01-01 00:00:00", yilT + "-12-31 23:59:59"))
        {
            var ay = s.Metin("ay");
            // The month number is read from characters 5–6, as in a yyyy-MM value. A shorter or
            // unreadable value becomes 0.
            var no = ay.Length >= 7 && int.TryParse(ay.AsSpan(5, 2), System.Globalization.NumberStyles.Integer, Inv, out var v) ? v : 0;
            // Rows whose month cannot be read are dropped instead of being placed in slot 0.
            if (no is < 1 or > 12) continue;
            var a = c.Aylar[no];
            // The query selects only satis and ic_kullanim, so the else branch handles internal
            // use.
            if (s.Metin("tip") == "satis")
            {
                a.SatisTon += s.Ondalik("ton");
                a.Mal += s.Ondalik("mal");
                a.Ocak += s.Ondalik("ocak");
                // dahil is the tonnage of sales whose price includes freight; it is summed for
                // display only.
                a.DahilTon += s.Ondalik("dahil");
            }
            else
            {
                // İç kullanım: emsal birim fiyat ile asgari birimin büyüğü
                a.IcTon += s.Ondalik("ton");
                // Internal use is priced at the larger of emsal and Asgari. For example, 10 tons
                // with emsal 120 and a minimum of 150 adds 1500 to IcMatrah.
                a.IcMatrah += s.Ondalik("ton") * Math.Max(emsal.TryGetValue(s.Tam("urun"), out var e) ? e : 0m, c.Asgari);
            }
        }

        // Running total carried from month to month to fill Kumulatif.
        decimal kumulatif = 0;
        var t = c.Toplam;
        // Per-ton lease rate from the ruhsat; a blank rate gives zero lease amounts.
        var rodBirim = r.Ondalik("rodovans_birim_ton");
        for (var ay = 1; ay <= 12; ay++)
        {
            var a = c.Aylar[ay];
            // Average gate price per sold ton. A month without sales gets 0, which makes
            // MatrahBirim equal to the minimum.
            a.Ort = a.SatisTon > 0 ? a.Ocak / a.SatisTon : 0;
            a.MatrahBirim = Math.Max(a.Ort, c.Asgari);
            // The base is sold tons times the chosen unit price, plus the internal-use base. For
            // example, 1000 tons averaging 120 against a minimum of 150 gives 150000 plus
            // IcMatrah.
            a.Matrah = Yuvarla(a.SatisTon * a.MatrahBirim + a.IcMatrah, 2);
            // A base of 150000 at 4% gives a royalty of 6000.00. An extra share of 30% adds
            // 1800.00, so the month total is 7800.00.
            a.Dh = Yuvarla(a.Matrah * c.Oran / 100, 2);
            a.Ek = Yuvarla(a.Dh * c.EkOran / 100, 2);
            a.Toplam = a.Dh + a.Ek;
            // Summed from monthly totals that were already rounded, so the last Kumulatif can
            // differ by cents from the yearly figure computed below.
            kumulatif += a.Toplam;
            a.Kumulatif = Yuvarla(kumulatif, 2);
            // A month without sales is never flagged, even though its unit price defaults to the
            // minimum.
            a.AsgariAlti = a.SatisTon > 0 && a.Ort < c.Asgari;
            // Lease is charged on both sold and internally used tons.
            a.Rodovans = Yuvarla((a.SatisTon + a.IcTon) * rodBirim, 2);

            // Only raw quantities are added to the totals row; its derived fields are left at
            // zero.
            t.SatisTon += a.SatisTon;
            t.Mal += a.Mal;
            t.Ocak += a.Ocak;
            t.DahilTon += a.DahilTon;
            t.IcTon += a.IcTon;
            t.IcMatrah += a.IcMatrah;
        }

        // Yıl sonu ön hesabı toplulaşmış değerlerden (aylık yuvarlama farkı olmaz)
        var ort = t.SatisTon > 0 ? t.Ocak / t.SatisTon : 0;
        // The yearly average is computed once from summed tons and amounts, not by averaging the
        // monthly averages, so monthly rounding does not carry into it.
        var mb = Math.Max(ort, c.Asgari);
        c.Matrah = Yuvarla(t.SatisTon * mb + t.IcMatrah, 2);
        c.DevletHakki = Yuvarla(c.Matrah * c.Oran / 100, 2);
        c.EkPay = Yuvarla(c.DevletHakki * c.EkOran / 100, 2);
        // Sums payments for this ruhsat with direction odeme, subject devlet_hakki and beyan_yili
        // equal to the year. TahsilatOnce makes the ruhsat and year mandatory for such payments.
        c.Odenen = db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `yon` = 'odeme' AND `odeme_konusu` = 'devlet_hakki' AND `ruhsat_id` = ? AND `beyan_yili` = ?", ruhsatId, yilT);
        c.OrtBirim = Yuvarla(ort, 2);
        c.MatrahBirim = Yuvarla(mb, 2);
        // Amount due before any payment.
        c.Odenecek = Yuvarla(c.DevletHakki + c.EkPay, 2);
        // Amount left after payments; negative when more was paid than computed.
        c.Kalan = Yuvarla(c.DevletHakki + c.EkPay - c.Odenen, 2);
        // Skip(1) leaves out the unused slot 0.
        c.Rodovans = Yuvarla(c.Aylar.Skip(1).Sum(a => a.Rodovans), 2);
        // Shortfall is computed only for lease-operated ruhsats. A yearly minimum of 50000 against
        // 42000 charged gives 8000; a surplus gives 0.
        c.RodovansFark = r.Metin("isletme_sekli") == "rodovans"
            ? Math.Max(0, Yuvarla(r.Ondalik("rodovans_asgari_yillik") - c.Rodovans, 2)) : 0;
        return c;
    }

    // --------------------------------------------------------------- ton başı maliyet

    /// <summary>Türkçe ondalık virgüllü sayı metni.</summary>
    static string Virgul(decimal x, int basamak) =>
        Yuvarla(x, basamak).ToString(basamak == 0 ? "0" : "0." + new string('0', basamak), Inv).Replace('.', ',');

    /// <summary>MAPEG yıllık faaliyet ön-doldurma paketi — satırlar: bölüm, kalem, değer, birim.</summary>
    public static List<string[]> MapegPaketi(Uygulama app, long ruhsatId, int yil)
    {
        // Builds the yearly MAPEG pre-fill rows, each as section, item, value and unit. Decimal
        // values are written as comma text by Virgul.
        var db = app.Db;
        // Sales, internal use, amounts and the royalty rows all come from DevletHakki, so the
        // package shows the same figures as the royalty calculation.
        var dh = DevletHakki(app, ruhsatId, yil);
        var r = dh.Ruhsat;
        // Maps maden_grubu codes to display text. An unknown code leaves only a leading space
        // before the mineral type.
        var grup = new Dictionary<string, string>
        {
            ["I_a"] = "I. grup (a)", ["I_b"] = "I. grup (b)", ["II_a"] = "II. grup (a)",
            ["II_b"] = "II. grup (b)", ["III"] = "III. grup", ["IV"] = "IV. grup", ["V"] = "V. grup"
        };
        // The first row is the column header; every later row has the same four cells.
        var s = new List<string[]>
        {
            new[] { "Bölüm", "Kalem", "Değer", "Birim" },
            new[] { "Ruhsat", "Ruhsat / ocak", r.Metin("ad"), "" },
            new[] { "Ruhsat", "Ruhsat no", r.Metin("ruhsat_no"), "" },
            new[] { "Ruhsat", "Erişim no", r.Metin("erisim_no"), "" },
            new[] { "Ruhsat", "Maden grubu / cinsi", (grup.TryGetValue(r.Metin("maden_grubu"), out var g) ? g : "") + " " + r.Metin("maden_cinsi"), "" },
            new[] { "Ruhsat", "Yıl", yil.ToString(Inv), "" }
        };
        // Date-only bounds for the slip and equipment queries. The datetime columns get 00:00:00
        // and 23:59:59 appended where they are used.
        var bas = yil.ToString(Inv) + "-01-01";
        var bit = yil.ToString(Inv) + "-12-31";
        // Production per product from approved shift-production slips dated within the year.
        foreach (var k in db.Satirlar("SELECT k.`urun_id` AS u, COALESCE(SUM(k.`miktar_ton`),0) AS t FROM `stok_kalem` k JOIN `stok_fis` f ON f.`id` = k.`stok_fis_id` WHERE f.`ruhsat_id` = ? AND f.`tur` = 'vardiya_uretim' AND f.`onay_durumu` = 'onaylandi' AND f.`tarih` >= ? AND f.`tarih` <= ? GROUP BY k.`urun_id`", ruhsatId, bas, bit))
            s.Add(["Üretim", app.GorunumAdi("urun", k.Tam("u")), Virgul(k.Ondalik("t"), 3), "ton"]);
        s.Add(["Satış", "Satış miktarı", Virgul(dh.Toplam.SatisTon, 3), "ton"]);
        s.Add(["Satış", "İç kullanım miktarı", Virgul(dh.Toplam.IcTon, 3), "ton"]);
        s.Add(["Satış", "Satış tutarı (KDV hariç)", Virgul(dh.Toplam.Mal, 2), "TL"]);
        // The gate amount is lower than the goods amount only by the purchased freight of
        // freight-included site deliveries, so this difference is that freight.
        s.Add(["Satış", "Nakliye payı", Virgul(dh.Toplam.Mal - dh.Toplam.Ocak, 2), "TL"]);
        s.Add(["Satış", "Ocak başı satış tutarı", Virgul(dh.Toplam.Ocak, 2), "TL"]);
        // Year-end stock is the sum of each stock-tracked product's balance up to 31 December,
        // computed one product at a time through UrunStok.
        var stok = app.Listele("urun", new Kosul { ["ruhsat_id"] = ruhsatId, ["stoklu_mu"] = 1 })
            .Sum(u => UrunStok(app, u.Id, bit));
        s.Add(["Stok", "Yıl sonu stok", Virgul(stok, 3), "ton"]);
        // Counts staff whose employment overlaps the year: a start on or before its end (or no
        // start) and an exit on or after its start (or no exit).
        var pers = db.DegerTam("SELECT COUNT(*) FROM `personel` WHERE `ruhsat_id` = ? AND (`ise_giris` IS NULL OR `ise_giris` <= ?) AND (`isten_cikis` IS NULL OR `isten_cikis` >= ?)", ruhsatId, bit, bas);
        s.Add(["Personel", "Yıl içinde çalışan sayısı", pers.ToString(Inv), "kişi"]);
        // Customer and haulier trucks are left out, so only the operation's own equipment is
        // counted, by type.
        foreach (var a in db.Satirlar("SELECT `tur`, COUNT(*) AS n FROM `arac` WHERE `ruhsat_id` = ? AND `tur` NOT IN ('kamyon_musteri','kamyon_nakliyeci') GROUP BY `tur`", ruhsatId))
            s.Add(["Makine parkı", app.Goster("arac", "tur", a["tur"]), a.Tam("n").ToString(Inv), "adet"]);
        // Blasts within the year whose status is not plan. Each value falls back to 0 when no row
        // comes back.
        var pat = db.Satir("SELECT COALESCE(SUM(`toplam_patlayici_kg`),0) AS kg, COALESCE(SUM(`kapsul_adet`),0) AS k, COUNT(*) AS n FROM `patlatma` WHERE `ruhsat_id` = ? AND `durum` <> 'plan' AND `tarih_saat` >= ? AND `tarih_saat` <= ?", ruhsatId, bas + " 00:00:00", bit + " 23:59:59");
        s.Add(["Patlatma", "Atım sayısı", (pat?.Tam("n") ?? 0).ToString(Inv), "adet"]);
        s.Add(["Patlatma", "Patlayıcı tüketimi", Virgul(pat?.Ondalik("kg") ?? 0, 2), "kg"]);
        s.Add(["Patlatma", "Kapsül tüketimi", (pat?.Tam("k") ?? 0).ToString(Inv), "adet"]);
        // Diesel counts only refuel records of vehicles belonging to the ruhsat.
        var motorin = db.DegerOndalik("SELECT COALESCE(SUM(m.`yakit_lt`),0) FROM `makine_kayit` m JOIN `arac` a ON a.`id` = m.`arac_id` WHERE a.`ruhsat_id` = ? AND m.`tur` = 'yakit_ikmal' AND m.`tarih` >= ? AND m.`tarih` <= ?", ruhsatId, bas, bit);
        s.Add(["Enerji", "Motorin tüketimi", Virgul(motorin, 0), "lt"]);
        // Electricity here sums approved slips of every type, while TonMaliyet counts only
        // shift-production slips.
        var elk = db.DegerOndalik("SELECT COALESCE(SUM(`elektrik_kwh`),0) FROM `stok_fis` WHERE `ruhsat_id` = ? AND `onay_durumu` = 'onaylandi' AND `tarih` >= ? AND `tarih` <= ?", ruhsatId, bas, bit);
        s.Add(["Enerji", "Elektrik tüketimi (tesis)", Virgul(elk, 0), "kWh"]);
        // The minimum-price row is marked as estimated when AsgariBirim found no price stated for
        // this year.
        s.Add(["Devlet hakkı (ön hesap)", "Asgari ocak başı birim fiyat" + (dh.AsgariTahmini ? " (tahmini)" : ""), Virgul(dh.Asgari, 2), "TL/ton"]);
        s.Add(["Devlet hakkı (ön hesap)", "Gerçek ortalama ocak başı birim", Virgul(dh.OrtBirim, 2), "TL/ton"]);
        s.Add(["Devlet hakkı (ön hesap)", "Matrah", Virgul(dh.Matrah, 2), "TL"]);
        s.Add(["Devlet hakkı (ön hesap)", "Devlet hakkı (%" + Tr.SayiKisa(dh.Oran, 4) + ")", Virgul(dh.DevletHakki, 2), "TL"]);
        s.Add(["Devlet hakkı (ön hesap)", "Ek pay (%" + Tr.SayiKisa(dh.EkOran, 4) + ")", Virgul(dh.EkPay, 2), "TL"]);
        s.Add(["Devlet hakkı (ön hesap)", "Ödenen", Virgul(dh.Odenen, 2), "TL"]);
        return s;
    }

    /// <summary>Tüvenan ton başı maliyet — tüm kalemler DB'den, aylık kart.</summary>
    public static List<MaliyetAy> TonMaliyet(Uygulama app, long ruhsatId, string basAy, string bitAy)
    {
        // Returns one cost card per month from basAy to bitAy inclusive, both in yyyy-MM form. The
        // loop compares them as strings, which follows calendar order for that form.
        var db = app.Db;
        var aylar = new List<MaliyetAy>();
        // Electricity price per kWh, default 3.2; it turns recorded kWh into an amount.
        var elFiyat = AyarOndalik(app, "elektrik_kwh_fiyat", 3.2m);
        // Personnel cost is one configured monthly figure, default 0, applied to every month.
        var personel = AyarOndalik(app, "aylik_personel_gideri", 0m);
        // Devlet hakkı yıl hesabının ilgili ay satırından alınır; her yıl bir kez hesaplanır
        var dhYillari = new Dictionary<int, DhSonuc>();
        var ay = basAy;
        // A bitAy equal to or earlier than basAy gives one month or none. The month key is
        // advanced at the end of each pass.
        while (string.CompareOrdinal(ay, bitAy) <= 0)
        {
            var bas = ay + "-01";
            // Parses the first day of the month and steps to its last day. A basAy that is not in
            // yyyy-MM form throws here.
            var ayinSonu = DateTime.ParseExact(bas, "yyyy-MM-dd", Inv).AddMonths(1).AddDays(-1);
            var bit = Tarih(ayinSonu);
            var m = new MaliyetAy { Ay = ay, Personel = personel };
            // Production and electricity both come from approved shift-production slips dated in
            // the month.
            m.Uretilen = db.DegerOndalik("SELECT COALESCE(SUM(`uretilen_toplam_ton`),0) FROM `stok_fis` WHERE `ruhsat_id` = ? AND `tur` = 'vardiya_uretim' AND `onay_durumu` = 'onaylandi' AND `tarih` >= ? AND `tarih` <= ?", ruhsatId, bas, bit);
            m.Elektrik = Yuvarla(db.DegerOndalik("SELECT COALESCE(SUM(`elektrik_kwh`),0) FROM `stok_fis` WHERE `ruhsat_id` = ? AND `tur` = 'vardiya_uretim' AND `onay_durumu` = 'onaylandi' AND `tarih` >= ? AND `tarih` <= ?", ruhsatId, bas, bit) * elFiyat, 2);
            m.Yakit = db.DegerOndalik("SELECT COALESCE(SUM(m.`yakit_tutari`),0) FROM `makine_kayit` m JOIN `arac` a ON a.`id` = m.`arac_id` WHERE a.`ruhsat_id` = ? AND m.`tur` = 'yakit_ikmal' AND m.`tarih` >= ? AND m.`tarih` <= ?", ruhsatId, bas, bit);
            // Maintenance cost includes both scheduled maintenance and breakdown records.
            m.Bakim = db.DegerOndalik("SELECT COALESCE(SUM(m.`parca_iscilik_tutari`),0) FROM `makine_kayit` m JOIN `arac` a ON a.`id` = m.`arac_id` WHERE a.`ruhsat_id` = ? AND m.`tur` IN ('bakim','ariza') AND m.`tarih` >= ? AND m.`tarih` <= ?", ruhsatId, bas, bit);
            m.Patlatma = db.DegerOndalik("SELECT COALESCE(SUM(`toplam_maliyet`),0) FROM `patlatma` WHERE `ruhsat_id` = ? AND `durum` <> 'plan' AND `tarih_saat` >= ? AND `tarih_saat` <= ?", ruhsatId, bas + " 00:00:00", bit + " 23:59:59");
            // Lease cost comes from approved lease invoices whose period starts within the month,
            // net of discount.
            m.Rodovans = db.DegerOndalik("SELECT COALESCE(SUM(`ara_toplam` - COALESCE(`iskonto`,0)),0) FROM `fatura` WHERE `ruhsat_id` = ? AND `tur` = 'rodovans' AND `durum` = 'onaylandi' AND `donem_bas` >= ? AND `donem_bas` <= ?", ruhsatId, bas, bit);
            var yil = ayinSonu.Year;
            // DevletHakki runs once per calendar year and is reused for the other months of that
            // year, since each call scans the whole year.
            if (!dhYillari.TryGetValue(yil, out var dhYil)) dhYillari[yil] = dhYil = DevletHakki(app, ruhsatId, yil);
            // The month's royalty is that month's Dh plus Ek, not a share of the yearly figure.
            m.DevletHakki = dhYil.Aylar[ayinSonu.Month].Toplam; // o ayın hakkı (Dh+Ek)
            var ts = db.Satir("SELECT COALESCE(SUM(`net_ton`),0) AS ton, COALESCE(SUM(`ocak_basi_tutar`),0) AS ocak FROM `tartim` WHERE `ruhsat_id` = ? AND `hareket_tipi` = 'satis' AND `durum` IN ('tamamlandi','iptal_talebi') AND `ikinci_tartim_zamani` >= ? AND `ikinci_tartim_zamani` <= ?", ruhsatId, bas + " 00:00:00", bit + " 23:59:59");
            m.SatisTon = ts?.Ondalik("ton") ?? 0;
            m.OcakBasi = ts?.Ondalik("ocak") ?? 0;
            aylar.Add(m);
            // The next key is the day after the month's last day, so 2024-12-31 moves to 2025-01.
            ay = ayinSonu.AddDays(1).ToString("yyyy-MM", Inv);
        }

        return aylar;
    }

    // --------------------------------------------------------------- fatura

    /// <summary>Fatura kaydetme ön bağlamı: vade/belge tipi/tevkifat hesabı —
    /// onaylı faturanın cari/matrah/KDV alanları yalnızca yönetici tarafından değişebilir.</summary>
    public static Kayit FaturaOnce(Kayit f, Kayit? eski, Uygulama app)
    {
        // A cancelled invoice can never be moved back to any other state.
        if (eski != null && eski.Metin("durum") == "iptal" && f.Metin("durum") != "iptal")
            throw new Hata("İptal edilen fatura yeniden açılamaz.");
        // For a non-manager, the customer and amount fields of an approved invoice must stay equal
        // by Ayni, which treats numbers within 0.0001 and trimmed text as equal.
        if (eski != null && eski.Metin("durum") == "onaylandi" && !Yonetici(app))
            foreach (var k in new[] { "cari_id", "ara_toplam", "iskonto", "kdv_orani", "tevkifat" })
                if (!Ayni(eski[k], f[k])) throw new Hata("Onaylanmış faturanın tutarlarını yalnızca yönetici değiştirebilir; gerekirse iptal edip yeniden düzenleyin.");

        var cari = !f.Bos("cari_id") ? app.Bul("cari", f.Tam("cari_id")) : null;
        // The due date is filled only when blank: invoice date plus the customer's payment days,
        // or 0 days without a customer.
        if (f.Bos("vade_tarihi") && !f.Bos("fatura_tarihi"))
            f["vade_tarihi"] = Tr.TarihEkle(f.Metin("fatura_tarihi"), (int)(cari?.Tam("vade_gun") ?? 0));
        // The document type defaults to e_fatura for customers marked as e-invoice taxpayers,
        // otherwise to e_arsiv.
        if (f.Bos("belge_tipi")) f["belge_tipi"] = (cari != null && cari.Tam("e_fatura_mukellefi") != 0) ? "e_fatura" : "e_arsiv";
        // VAT is charged on the discounted subtotal: (1000 − 100) × 20% = 180.00.
        var kdv = Yuvarla((f.Ondalik("ara_toplam") - f.Ondalik("iskonto")) * f.Ondalik("kdv_orani") / 100, 2);
        var tev = f.MetinVeyaNull("tevkifat") ?? "yok";
        // Withholding is VAT times the rate of the code; an unknown code gives 0. With 180.00 VAT
        // and code 2_10, it is 36.00.
        f["tevkifat_tutari"] = Yuvarla(kdv * (Tevkifat.TryGetValue(tev, out var tevOran) ? tevOran : 0), 2);

        // Onaylanan fatura e-belge aktarımına hazır işaretlenir
        if (f.Metin("durum") == "onaylandi" && f.MetinVeyaNull("e_belge_durum") is null or "" or "taslak")
            f["e_belge_durum"] = "aktarima_hazir";
        return f;
    }

    /// <summary>Fatura kaydedildikten sonra: iptal serbest bırakma, cari kapama.</summary>
    public static void FaturaSonra(Kayit f, Kayit? eski, Uygulama app)
    {
        // Ticket links are released only on the transition into iptal, not on every save of an
        // invoice that is already cancelled.
        if (f.Metin("durum") == "iptal" && (eski == null || eski.Metin("durum") != "iptal")) FaturaSerbest(app, f.Id);
        // Settlement runs again for the current customer and, when the customer changed, for the
        // previous one too, so both ledgers reflect the move.
        CariKapama(app, f.Tam("cari_id"));
        if (eski != null && eski.Tam("cari_id") != f.Tam("cari_id")) CariKapama(app, eski.Tam("cari_id"));
    }

    /// <summary>Fatura silme ön bağlamı: onaylanmış faturaya dokunulmaz; tahsilatlı fatura da silinemez.</summary>
    public static void FaturaSilOnce(Kayit f, Uygulama app)
    {
        // Only draft or cancelled invoices can be deleted.
        if (f.Metin("durum") == "onaylandi") throw new Hata("Onaylanmış fatura silinemez; durumunu \"İptal\" yapın.");
        // Invoices with linked collections or payments are refused before any ticket link is
        // released.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `tahsilat` WHERE `fatura_id` = ?", f.Id) > 0)
            throw new Hata("Bu faturaya bağlı tahsilat / ödeme var; önce bağlantıyı kaldırın.");
        // Tickets are detached before the invoice row goes away, so no ticket keeps pointing at
        // it.
        FaturaSerbest(app, f.Id);
    }

    /// <summary>Fiş ↔ fatura bağlantılarını serbest bırakır (fiş kayıtları KORUNUR).</summary>
    public static void FaturaSerbest(Uygulama app, long faturaId)
    {
        // Both link columns are cleared, because the same id can appear as a sales invoice or as a
        // haulier settlement invoice. The ticket rows themselves remain.
        app.Db.Sorgu("UPDATE `tartim` SET `fatura_id` = NULL WHERE `fatura_id` = ?", faturaId);
        app.Db.Sorgu("UPDATE `tartim` SET `hakedis_fatura_id` = NULL WHERE `hakedis_fatura_id` = ?", faturaId);
    }

    /// <summary>Carinin faturalarını eskiden yeniye tahsilat/ödeme toplamıyla kapatır: satış faturaları
    /// tahsilatlarla (karşılıksız / iade çekler sayılmaz, onaylı iade faturaları eklenir), diğerleri ödemelerle.</summary>
    public static void CariKapama(Uygulama app, long cariId)
    {
        // Non-positive ids mean there is no customer, so nothing is settled.
        if (cariId <= 0) return;
        var db = app.Db;
        // Collections leave out bounced and returned cheques.
        var tahsil = db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `cari_id` = ? AND `yon` = 'tahsilat' AND (`cek_durum` IS NULL OR `cek_durum` NOT IN ('karsiliksiz','iade'))", cariId);
        // Onaylı satış iade faturaları tahsilata eklenir
        var iade = db.DegerOndalik("SELECT COALESCE(SUM(`genel_toplam`),0) FROM `fatura` WHERE `cari_id` = ? AND `tur` = 'iade' AND `durum` = 'onaylandi'", cariId);
        var odeme = db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `cari_id` = ? AND `yon` = 'odeme'", cariId);
        // Two pools are spent from the oldest invoice onwards. Sales invoices draw on collections
        // plus approved return invoices, and every other non-return type draws on payments.
        var kalan = new Dictionary<string, decimal> { ["satis"] = tahsil + iade, ["gider"] = odeme };
        // Ordered by invoice date, then id, so the oldest invoice is closed first. Invoices in
        // every state are read, so drafts and cancelled invoices get their status written too.
        foreach (var f in db.Satirlar("SELECT `id`, `tur`, `durum`, `genel_toplam`, `odenen_tutar`, `tahsil_durumu` FROM `fatura` WHERE `cari_id` = ? ORDER BY `fatura_tarihi` ASC, `id` ASC", cariId))
        {
            var toplam = f.Ondalik("genel_toplam");
            decimal odenen = 0;
            // Only approved non-return invoices draw on a pool; any other invoice ends with 0
            // paid.
            if (f.Metin("durum") == "onaylandi" && f.Metin("tur") != "iade")
            {
                var grup = f.Metin("tur") == "satis" ? "satis" : "gider";
                // The paid amount is capped at the invoice total, and a pool below zero counts as
                // zero. With a pool of 1500 over invoices of 1000 and 800, they get 1000 and then
                // 500.
                odenen = Yuvarla(Math.Min(toplam, Math.Max(0, kalan[grup])), 2);
                kalan[grup] -= odenen;
            }
            // Approved return invoices are always kapandi. Other invoices are kapandi within 0.01
            // of their total, kismi when more than 0.01 is paid, otherwise acik. So 1000 of 1000
            // gives kapandi and 500 of 800 gives kismi.
            var durum = f.Metin("tur") == "iade" && f.Metin("durum") == "onaylandi"
                ? "kapandi"
                : toplam > 0 && odenen >= toplam - 0.01m ? "kapandi" : odenen > 0.01m ? "kismi" : "acik";
            // Writes only when the paid amount or the state has changed.
            if (!Ayni(f["odenen_tutar"], odenen) || f.MetinVeyaNull("tahsil_durumu") != durum)
                db.Guncelle("fatura", new Kayit { ["odenen_tutar"] = odenen, ["tahsil_durumu"] = durum }, f.Id);
        }
    }

    /// <summary>
    /// Two-decimal invariant text used in grouping keys, so prices equal to the cent fall into one
    /// group.
    /// </summary>
    static string Iki(decimal x) => Yuvarla(x, 2).ToString("0.00", Inv);

    /// <summary>Seçili satış fişlerinden tek fatura: aynı ürün, birim ve birim fiyatlı kalemler toplanır;
    /// nakliye bedeli şantiye ve birim fiyata göre ayrı satırdır; dönem fişlerin ilk ve son günüdür.</summary>
    public static long SatisFaturasi(Uygulama app, IReadOnlyList<Kayit> tartimlar, string? tarih = null, string durum = "taslak")
    {
        // An empty selection is refused; later steps such as First, Min and tartimlar[0] need at
        // least one ticket.
        if (tartimlar.Count == 0) throw new Hata("Faturalanacak tartım yok.");
        // Line items are keyed by product, unit and price text such as 12|ton|150.00, each with a
        // summed quantity and a ticket count.
        var kalemler = new List<(string Kod, long Urun, string Birim, decimal Fiyat, decimal Miktar, int Sayi)>();
        var nak = new List<(string Kod, long Santiye, decimal Birim, decimal Miktar, int Sayi)>();
        var oran = new List<(decimal Oran, int Sayi)>();
        foreach (var t in tartimlar)
        {
            // Any unit other than m3 is treated as ton.
            var birim = t.Metin("fiyat_birimi") == "m3" ? "m3" : "ton";
            var kod = t.Tam("urun_id").ToString(Inv) + "|" + birim + "|" + Iki(t.Ondalik("birim_fiyat"));
            var i = kalemler.FindIndex(x => x.Kod == kod);
            if (i < 0) { kalemler.Add((kod, t.Tam("urun_id"), birim, t.Ondalik("birim_fiyat"), 0, 0)); i = kalemler.Count - 1; }
            var k = kalemler[i];
            // Quantity comes from the m3 column for tickets priced per m³, and from net tons
            // otherwise.
            kalemler[i] = (k.Kod, k.Urun, k.Birim, k.Fiyat, k.Miktar + (birim == "m3" ? t.Ondalik("m3") : t.Ondalik("net_ton")), k.Sayi + 1);
            // Only tickets with a freight amount add freight lines, grouped by site and freight
            // price, with quantity in tons.
            if (t.Ondalik("nakliye_tutari") > 0)
            {
                var nkod = t.Tam("santiye_id").ToString(Inv) + "|" + Iki(t.Ondalik("nakliye_birim"));
                var j = nak.FindIndex(x => x.Kod == nkod);
                if (j < 0) { nak.Add((nkod, t.Tam("santiye_id"), t.Ondalik("nakliye_birim"), 0, 0)); j = nak.Count - 1; }
                var n = nak[j];
                nak[j] = (n.Kod, n.Santiye, n.Birim, n.Miktar + t.Ondalik("net_ton"), n.Sayi + 1);
            }
            // Tickets are counted per VAT rate, because the invoice carries a single rate.
            var kdvOran = t.Ondalik("kdv_orani");
            var oi = oran.FindIndex(x => x.Oran == kdvOran);
            if (oi < 0) oran.Add((kdvOran, 1)); else oran[oi] = (kdvOran, oran[oi].Sayi + 1);
        }
        var dizi = kalemler.Select(k => new Kayit
        {
            ["urun_id"] = k.Urun,
            ["aciklama"] = app.GorunumAdi("urun", k.Urun) + " (" + k.Sayi.ToString(Inv) + " sefer)",
            ["miktar"] = Yuvarla(k.Miktar, 3), ["birim"] = k.Birim, ["birim_fiyat"] = k.Fiyat
        }).ToList();
        foreach (var n in nak)
            dizi.Add(new Kayit
            {
                ["urun_id"] = null,
                ["aciklama"] = "Nakliye bedeli — " + (n.Santiye != 0 ? app.GorunumAdi("santiye", n.Santiye) : "şantiye teslim") + " (" + n.Sayi.ToString(Inv) + " sefer)",
                ["miktar"] = Yuvarla(n.Miktar, 3), ["birim"] = "ton", ["birim_fiyat"] = n.Birim
            });
        // The most common rate wins. A tie goes to the rate seen first, since OrderByDescending
        // keeps the original order of equal keys.
        var kdv = oran.OrderByDescending(x => x.Sayi).First().Oran;
        // Period bounds are the earliest and latest ticket day, compared as yyyy-MM-dd text.
        var gunler = tartimlar.Select(t => Gun(t["ikinci_tartim_zamani"])).ToList();
        // The site is set on the invoice only when every ticket shares one nonzero site.
        var santiyeler = tartimlar.Select(t => t.Tam("santiye_id")).Distinct().ToList();
        // Customer and ruhsat are taken from the first ticket.
        var ilk = tartimlar[0];
        // Saved with the built lines and the quiet option; the id returned is then written onto
        // the tickets.
        var id = app.Kaydet("fatura", new Kayit
        {
            ["tur"] = "satis",
            ["cari_id"] = ilk.Tam("cari_id"),
            ["santiye_id"] = santiyeler.Count == 1 && santiyeler[0] != 0 ? santiyeler[0] : null,
            ["ruhsat_id"] = ilk.Bos("ruhsat_id") ? null : ilk.Tam("ruhsat_id"),
            ["donem_bas"] = gunler.Min(StringComparer.Ordinal),
            ["donem_bit"] = gunler.Max(StringComparer.Ordinal),
            ["fatura_tarihi"] = string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih,
            ["kdv_orani"] = kdv, ["tevkifat"] = "yok", ["durum"] = durum,
            ["tartim_sayisi"] = tartimlar.Count,
            ["notlar"] = "Kantar fişleri: " + Tr.Kisalt(string.Join(", ", tartimlar.Select(t => t.Metin("fis_no"))), 900)
        }, null, dizi, KaydetSecenek.SessizSecenek);
        BagliTartimlar(app, "fatura_id", id, tartimlar);
        return id;
    }

    /// <summary>Fişleri faturaya bağlar (kolon: fatura_id ya da hakedis_fatura_id).</summary>
    static void BagliTartimlar(Uygulama app, string kolon, long faturaId, IReadOnlyList<Kayit> tartimlar)
    {
        // Parameters are the invoice id followed by each ticket id, in the same order as the
        // placeholders of the IN list.
        var p = new List<object> { faturaId };
        p.AddRange(tartimlar.Select(t => (object)t.Id));
        // Only the column name is joined into the SQL text; the callers here pass fatura_id or
        // hakedis_fatura_id.
        app.Db.Sorgu("UPDATE `tartim` SET `" + kolon + "` = ? WHERE `id` IN (" + string.Join(",", tartimlar.Select(_ => "?")) + ")", p.ToArray());
    }

    /// <summary>Seçili seferlerden nakliyeci hakediş faturası: şantiye ve alış birim fiyatına göre
    /// gruplanır; fişler hakedis_fatura_id ile bağlanır.</summary>
    public static long HakedisFaturasi(Uygulama app, long nakliyeciId, IReadOnlyList<Kayit> tartimlar, string? tarih = null, string durum = "taslak")
    {
        // An empty selection is refused, because the period bounds below need at least one ticket.
        if (tartimlar.Count == 0) throw new Hata("Hakedişe girecek sefer yok.");
        var dizi = new List<Kayit>();
        // Groups are keyed by site and purchase freight price, such as 7|45.00, and carry summed
        // tons and a trip count.
        var gruplar = new List<(string Kod, long Santiye, decimal Birim, decimal Miktar, int Sayi)>();
        foreach (var t in tartimlar)
        {
            var santiye = t.Tam("santiye_id");
            var kod = santiye.ToString(Inv) + "|" + Iki(t.Ondalik("nakliye_alis_birim"));
            var i = gruplar.FindIndex(x => x.Kod == kod);
            if (i < 0) { gruplar.Add((kod, t.Tam("santiye_id"), t.Ondalik("nakliye_alis_birim"), 0, 0)); i = gruplar.Count - 1; }
            var g = gruplar[i];
            gruplar[i] = (g.Kod, g.Santiye, g.Birim, g.Miktar + t.Ondalik("net_ton"), g.Sayi + 1);
        }
        foreach (var g in gruplar)
            dizi.Add(new Kayit
            {
                ["urun_id"] = null,
                ["aciklama"] = "Nakliye hizmeti — " + (g.Santiye != 0 ? app.GorunumAdi("santiye", g.Santiye) : "şantiye") + " (" + g.Sayi.ToString(Inv) + " sefer)",
                ["miktar"] = Yuvarla(g.Miktar, 3), ["birim"] = "ton", ["birim_fiyat"] = g.Birim
            });
        // The haulier's record decides whether withholding applies; a missing record gives yok.
        var nakliyeci = app.Bul("cari", nakliyeciId);
        var gunler = tartimlar.Select(t => Gun(t["ikinci_tartim_zamani"])).ToList();
        var id = app.Kaydet("fatura", new Kayit
        {
            ["tur"] = "nakliye_hakedis",
            ["cari_id"] = nakliyeciId,
            ["donem_bas"] = gunler.Min(StringComparer.Ordinal),
            ["donem_bit"] = gunler.Max(StringComparer.Ordinal),
            ["fatura_tarihi"] = string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih,
            ["kdv_orani"] = AyarOndalik(app, "kdv_orani", 20),
            ["tevkifat"] = nakliyeci != null && nakliyeci.Tam("nakliye_tevkifat_uygula") != 0 ? AyarMetin(app, "nakliye_tevkifat", "2_10") : "yok",
            ["durum"] = durum, ["tartim_sayisi"] = tartimlar.Count,
            ["notlar"] = "Seferler: " + Tr.Kisalt(string.Join(", ", tartimlar.Select(t => t.Metin("fis_no"))), 900)
        }, null, dizi, KaydetSecenek.SessizSecenek);
        // Links the trips through hakedis_fatura_id, so fatura_id stays free for the sales
        // invoice.
        BagliTartimlar(app, "hakedis_fatura_id", id, tartimlar);
        return id;
    }

    /// <summary>Sözleşme kaydet ön denetimi: tarih aralığı ve şantiye/müşteri tutarlılığı; aktifleştirme
    /// ve aktif sözleşmenin fiyat/nakliye değişikliği yalnızca yönetici (onaylayan işaretlenir).</summary>
    public static Kayit SozlesmeOnce(Kayit s, Kayit? eski, Uygulama app)
    {
        // Dates are compared as text, which orders correctly for yyyy-MM-dd values.
        if (!s.Bos("bitis") && !s.Bos("baslangic") && string.CompareOrdinal(s.Metin("bitis"), s.Metin("baslangic")) < 0)
            throw new Hata("Bitiş tarihi başlangıçtan önce olamaz.");
        if (!s.Bos("santiye_id") && !s.Bos("cari_id"))
        {
            // A site that cannot be found passes; a site found with a different customer is
            // refused.
            var santiye = app.Bul("santiye", s.Tam("santiye_id"));
            if (santiye != null && santiye.Tam("cari_id") != s.Tam("cari_id"))
                throw new Hata("Seçilen şantiye bu müşteriye ait değil.");
        }
        // Activation means becoming aktif from any other state, or being created as aktif.
        var aktiflesti = s.Metin("durum") == "aktif" && (eski == null || eski.Metin("durum") != "aktif");
        // A revision is any change to unit price, freight price or price unit while the stored
        // contract is aktif.
        var revize = eski != null && eski.Metin("durum") == "aktif"
            && (!Ayni(eski["birim_fiyat"], s["birim_fiyat"]) || !Ayni(eski["nakliye_birim"], s["nakliye_birim"]) || !Ayni(eski["fiyat_birimi"], s["fiyat_birimi"]));
        if ((aktiflesti || revize) && !Yonetici(app))
            throw new Hata("Sözleşmeyi aktifleştirmek ve aktif sözleşmenin fiyatını değiştirmek yönetici onayındadır; taslak olarak kaydedin.");
        // The current user becomes the approver. A call with no user id keeps the existing value.
        if (aktiflesti || revize) s["onaylayan"] = app.Kimlik.KullaniciId ?? s["onaylayan"];
        return s;
    }

    /// <summary>Ruhsat ön bağlamı: boşsa varsayılan devlet hakkı oranı, boşsa ek pay oranı
    /// (hazine/orman/mera/karma alanda ayardaki kamu oranı, diğerlerinde 0), irsaliye serisi 3 harfe
    /// normalleşir; rodovans dışı işletmede ruhsat sahibi cari temizlenir.</summary>
    public static Kayit RuhsatOnce(Kayit r, Uygulama app)
    {
        // A blank royalty rate defaults to the configured value, 4 percent by default.
        if (Cevir.NullVeyaBos(r["devlet_hakki_orani"])) r["devlet_hakki_orani"] = AyarOndalik(app, "devlet_hakki_varsayilan", 4);
        // The series keeps only ASCII letters, upper-cased and cut to three. Fewer than three
        // letters clears it, and IrsaliyeNo then uses IRS. For example, ab-cd9 becomes ABC.
        var seri = Regex.Replace(r.Metin("irsaliye_seri"), "[^A-Za-z]", string.Empty).ToUpperInvariant();
        r["irsaliye_seri"] = seri.Length >= 3 ? seri[..3] : null;
        // A blank extra-share rate defaults to the public-land rate, 30 by default, for hazine,
        // orman, mera or karma land, and to 0 otherwise. An entered value is kept.
        if (Cevir.NullVeyaBos(r["ek_pay_orani"]))
            r["ek_pay_orani"] = r.Metin("alan_durumu") is "hazine" or "orman" or "mera" or "karma"
                ? AyarOndalik(app, "ek_pay_kamu", 30) : 0m;
        // The owner customer only applies to lease operation, so it is cleared for any other kind.
        if (r.Metin("isletme_sekli") != "rodovans") r["ruhsat_sahibi_cari_id"] = null; // koşullu alan
        return r;
    }

    /// <summary>Araç kaydet ön bağlamı: kamyon/çekici türünde plaka zorunlu; akaryakıt tankında sayaç yok.</summary>
    public static Kayit AracOnce(Kayit a)
    {
        // A plate is required for the three truck types and the tractor-trailer; a plate that is
        // empty after trimming counts as missing.
        if (a.Metin("tur") is "kamyon_ozmal" or "kamyon_nakliyeci" or "kamyon_musteri" or "cekici_dorse" && Metin(a["plaka"]).Length == 0)
            throw new Hata("Kamyon ve çekicide plaka zorunludur.");
        // A fuel tank has no meter, so any meter type entered is overwritten.
        if (a.Metin("tur") == "akaryakit_tanki") a["sayac_turu"] = "yok";
        return a;
    }

    /// <summary>Tahsilat ön bağlamı: çek durumu yalnızca çek/senette, devlet hakkı ödemesinde ruhsat+yıl zorunlu.</summary>
    public static Kayit TahsilatOnce(Kayit t)
    {
        // Cheque status is kept only for cheques and notes, defaulting to portfoyde. Other payment
        // kinds get it cleared, so they never count as open cheques in CariCek.
        if (t.Metin("odeme_turu") is "cek" or "senet")
        {
            if (t.Bos("cek_durum")) t["cek_durum"] = "portfoyde";
        }
        else t["cek_durum"] = null;
        if (t.Metin("odeme_konusu") == "devlet_hakki")
        {
            // Royalty entries must be payments, since DevletHakki sums only direction odeme.
            if (t.Metin("yon") != "odeme") throw new Hata("Devlet hakkı kaydı \"Ödeme\" yönünde olmalıdır.");
            // Ruhsat and declared year are required, because DevletHakki finds payments by them.
            if (t.Bos("ruhsat_id") || t.Bos("beyan_yili")) throw new Hata("Devlet hakkı ödemesinde ocak ve beyan yılı zorunludur.");
        }
        return t;
    }

    /// <summary>Tahsilat kaydı → ilgili cari faturalarını kapama.</summary>
    public static void TahsilatSonra(Kayit t, Kayit? eski, Uygulama app)
    {
        // As with invoices, both the old and the new customer are settled again when the customer
        // changes.
        CariKapama(app, t.Tam("cari_id"));
        if (eski != null && eski.Tam("cari_id") != t.Tam("cari_id")) CariKapama(app, eski.Tam("cari_id"));
    }

    // --------------------------------------------------------------- stok

    /// <summary>Stok fişi ön bağlamı: onaylanmış fiş yalnızca yönetici tarafından değişir; vardiya
    /// süresi ve verim denetimi, beslenen tüvenan tahmini, sayım farkı nedeni ve onay yetkisi.</summary>
    public static Kayit StokFisOnce(Kayit f, Kayit? eski, Uygulama app, IReadOnlyList<Kayit>? kalemler)
    {
        // A missing type is treated as a shift-production slip.
        var tur = f.MetinVeyaNull("tur") ?? "vardiya_uretim";
        var uyari = new List<string>();
        // An approved slip can be changed only by a manager.
        if (eski != null && eski.Metin("onay_durumu") == "onaylandi" && !Yonetici(app))
            throw new Hata("Onaylanmış stok fişini yalnızca yönetici değiştirebilir.");
        // The new date, and on edit the old date too, must lie outside a locked year, so a slip
        // cannot be moved into or out of a locked period.
        DonemKilidiDenetle(app, f["ruhsat_id"], f.MetinVeyaNull("tarih") ?? Tr.Bugun(), "stok fişi");
        if (eski != null) DonemKilidiDenetle(app, eski["ruhsat_id"], eski["tarih"], "stok fişi"); // eski dönem de denetlenir

        if (tur == "vardiya_uretim")
        {
            // Shift length in hours, 12 by default. Working time plus downtime may exceed it by at
            // most 0.001.
            var vardiya = AyarOndalik(app, "vardiya_saat", 12);
            if (f.Ondalik("calisma_saat") + f.Ondalik("durus_saat") > vardiya + 0.001m)
                throw new Hata("Çalışma ve duruş süresi toplamı vardiya süresini (" + Tr.SayiKisa(vardiya, 4) + " saat) aşamaz.");
            var urun = f.Ondalik("uretilen_toplam_ton");
            var verim = AyarOndalik(app, "varsayilan_verim", 95);
            // kendiVerimi marks a feed value that was estimated before and left untouched. Such a
            // value is estimated again from the new output instead of being kept.
            var kendiVerimi = eski != null && eski.Tam("tuvenan_tahmini") != 0 && Ayni(eski["tuvenan_beslenen_ton"], f["tuvenan_beslenen_ton"]);
            if ((f.Bos("tuvenan_beslenen_ton") || kendiVerimi) && urun > 0 && verim > 0)
            {
                // Feed is estimated as output divided by yield. For example, 95 tons at 95% yield
                // gives 100.000 tons.
                f["tuvenan_beslenen_ton"] = Yuvarla(urun / (verim / 100), 3);
                f["tuvenan_tahmini"] = 1;
            }
            else if (!kendiVerimi) f["tuvenan_tahmini"] = 0;
            // Yield checks use the final feed value, whether estimated or entered.
            var beslenen = f.Ondalik("tuvenan_beslenen_ton");
            if (beslenen > 0 && urun > 0)
            {
                var ver = urun / beslenen * 100;
                // A yield above 100%, or below min_verim (85 by default), only adds a warning; the
                // slip is still saved.
                if (ver > 100.0001m) uyari.Add("Verim %100'ün üstünde: beslenen tüvenanı kontrol edin");
                else if (ver < AyarOndalik(app, "min_verim", 85)) uyari.Add("Verim düşük (%" + Tr.SayiBicim(ver, 1) + ")");
            }
        }
        else
        {
            // Üretim dışı fişte beslenen tüvenan olmaz
            f["tuvenan_beslenen_ton"] = null;
            // Only shift-production slips carry a feed estimate.
            f["tuvenan_tahmini"] = 0;
        }

        // Tolerans üstü sayım farkı için neden zorunludur
        if (tur == "sayim" && kalemler is { Count: > 0 })
        {
            // Tolerance is a percentage of system stock, 5 by default.
            var tolerans = AyarOndalik(app, "sayim_tolerans", 5);
            foreach (var k in kalemler)
            {
                // Lines without a product are skipped.
                if (k.Bos("urun_id")) continue;
                // System stock is taken at the slip date, excluding this slip's stored version, so
                // its own count difference is not counted twice.
                var sistem = UrunStok(app, k.Tam("urun_id"), f.MetinVeyaNull("tarih") ?? Tr.Bugun(), null, eski?.Id);
                var olculen = k.Ondalik("olculen_ton");
                // The difference is a percentage of system stock. System 200 against 190 measured
                // gives −5, within a tolerance of 5. With zero system stock, any positive measure
                // counts as 100%.
                var fark = Math.Abs(sistem) > 0.001m ? (olculen - sistem) / Math.Abs(sistem) * 100 : (olculen > 0 ? 100 : 0);
                if (Math.Abs(fark) > tolerans && Metin(k["fark_nedeni"]).Length == 0)
                    throw new Hata(app.GorunumAdi("urun", k.Tam("urun_id")) + ": sayım farkı %" + Tr.SayiBicim(fark, 1) + " (tolerans %" + Tr.SayiKisa(tolerans, 4) + "); fark nedenini yazın.");
            }
        }

        // The approval rules below run only on the transition into onaylandi.
        if ((f.MetinVeyaNull("onay_durumu") ?? "taslak") == "onaylandi")
        {
            if (eski == null || eski.Metin("onay_durumu") != "onaylandi")
            {
                // Count, correction and opening slips need a manager to approve.
                if (tur != "vardiya_uretim" && !Yonetici(app))
                    throw new Hata("Sayım, fire / düzeltme ve açılış fişlerini yalnızca yönetici onaylayabilir; fişi \"Onay bekliyor\" olarak kaydedin.");
                // Shift-production slips may also be approved by the uretim role.
                if (tur == "vardiya_uretim" && !Yonetici(app) && app.Kimlik.Rol != "uretim")
                    throw new Hata("Vardiya üretim fişini üretim şefi ya da yönetici onaylar.");
                // The approver is the current user; a call with no user id keeps the existing
                // value.
                f["onaylayan"] = app.Kimlik.KullaniciId ?? f["onaylayan"];
            }
        }
        // Warnings are rebuilt on every save and joined with ' · '.
        f["uyarilar"] = uyari.Count > 0 ? string.Join(" · ", uyari) : null;
        return f;
    }

    /// <summary>Sayım fişi kaydedildikten sonra: kalem/fiş sistem stoğu, farkı ve fark TL maliyeti.</summary>
    public static void StokFisSonra(Kayit f, Uygulama app)
    {
        // Only count slips get system stock and differences written back.
        if (f.Metin("tur") != "sayim") return;
        decimal farkTon = 0, farkTl = 0;
        foreach (var k in app.Kalemler("stok_fis", f.Id))
        {
            if (k.Bos("urun_id")) continue;
            // System stock is read excluding this slip, so measured minus system is the count
            // difference that StokBilesenleri later reads back from fark_ton.
            var sistem = UrunStok(app, k.Tam("urun_id"), f.Metin("tarih"), null, f.Id);
            var fark = Yuvarla(k.Ondalik("olculen_ton") - sistem, 3);
            app.Db.Guncelle("stok_kalem", new Kayit { ["sistem_ton"] = Yuvarla(sistem, 3), ["fark_ton"] = fark }, k.Id);
            farkTon += fark;
            // The difference is valued at the product's average gate price over the last 30 days
            // before the slip date, or at its list price.
            farkTl += fark * OrtBirim(app, k.Tam("urun_id"), f.Metin("tarih"));
        }
        // The slip totals are rounded separately from the per-line differences.
        app.Db.Guncelle("stok_fis", new Kayit { ["fark_toplam_ton"] = Yuvarla(farkTon, 3), ["fark_tl"] = Yuvarla(farkTl, 2) }, f.Id);
    }

    /// <summary>Stok fişi silme ön bağlamı: onaylanmış fiş yalnızca yönetici tarafından silinir.</summary>
    public static void StokFisSilOnce(Kayit f, Uygulama app)
    {
        // An approved slip can be deleted only by a manager.
        if (f.Metin("onay_durumu") == "onaylandi" && !Yonetici(app)) throw new Hata("Onaylanmış stok fişini yalnızca yönetici silebilir.");
        // Deletion is also refused inside a locked year.
        DonemKilidiDenetle(app, f["ruhsat_id"], f["tarih"], "stok fişi");
    }

    /// <summary>Bir atımın patlayıcı türü başına net tüketimi (çıkış − iade) ve maliyeti.</summary>
    public static Dictionary<string, (decimal Miktar, decimal Maliyet)> PatlatmaTuketim(Uygulama app, long patlatmaId)
    {
        // Every explosive type starts at zero, so callers can index any key from Patlayici without
        // checking.
        var tum = Patlayici.Keys.ToDictionary(k => k, _ => (Miktar: 0m, Maliyet: 0m));
        // Id 0 means a blast not yet saved, which has no ledger rows.
        if (patlatmaId == 0) return tum;
        // Issues to the blast add and returns to the depot subtract. Ledger rows with a type not
        // in Patlayici are ignored.
        foreach (var s in app.Db.Satirlar("SELECT `patlayici_turu` AS pt, `tur`, COALESCE(SUM(`miktar`),0) AS m, COALESCE(SUM(`tutar`),0) AS t FROM `patlayici_hareket` WHERE `patlatma_id` = ? AND `tur` IN ('cikis_atim','iade_depoya') GROUP BY `patlayici_turu`, `tur`", patlatmaId))
            if (tum.TryGetValue(s.Metin("pt"), out var x))
            {
                var sign = s.Metin("tur") == "cikis_atim" ? 1m : -1m;
                tum[s.Metin("pt")] = (x.Miktar + sign * s.Ondalik("m"), x.Maliyet + sign * s.Ondalik("t"));
            }
        return tum;
    }

    /// <summary>Patlatma kaydet ön denetimi: tüketim defterden yazılır; özgül şarj, delik boyu ve kapsül
    /// uyarıları; kapatırken sonuç ve patlamayan delik notu zorunlu.</summary>
    public static Kayit PatlatmaOnce(Kayit p, Kayit? eski, Uygulama app)
    {
        // The locked-year check uses the blast time, or the current time when none is given.
        DonemKilidiDenetle(app, p["ruhsat_id"], p.MetinVeyaNull("tarih_saat") ?? Tr.Simdi(), "patlatma kaydı");
        // Consumption is read from the ledger, so these fields are overwritten on every save; a
        // blast not yet saved gets zeros.
        var mevcut = PatlatmaTuketim(app, eski?.Id ?? 0); // tüm patlayıcı grupları
        var anf = Yuvarla(mevcut["anfo"].Miktar, 2);
        // Emulsion, dynamite and booster are combined into one kg column.
        var emu = Yuvarla(mevcut["emulsiyon"].Miktar + mevcut["dinamit"].Miktar + mevcut["yemleme"].Miktar, 2);
        // Both detonator kinds are summed and rounded to whole pieces.
        var kap = (long)Yuvarla(mevcut["elektrikli_kapsul"].Miktar + mevcut["nonel_kapsul"].Miktar, 0);
        var patKg = Yuvarla(anf + emu, 2);
        p["anfo_kg"] = anf;
        p["emulsiyon_dinamit_kg"] = emu;
        p["kapsul_adet"] = kap;
        p["fitil_m"] = Yuvarla(mevcut["infilakli_fitil"].Miktar, 1);
        p["toplam_patlayici_kg"] = patKg;
        // Cost covers every type, including fuse and detonators.
        p["patlayici_maliyet"] = Yuvarla(mevcut.Values.Sum(x => x.Maliyet), 2);
        var uyari = new List<string>();
        var delik = p.Tam("delik_sayisi");
        // Rock volume is holes × burden × spacing × bench height; 40 × 3 × 3 × 10 = 3600 m³.
        var hacim = delik * p.Ondalik("dilim_kalinligi_m") * p.Ondalik("delikler_arasi_m") * p.Ondalik("basamak_yuksekligi_m");
        // A hole shorter than the bench height only warns.
        if (p.Ondalik("ortalama_delik_boyu_m") > 0 && p.Ondalik("ortalama_delik_boyu_m") < p.Ondalik("basamak_yuksekligi_m"))
            uyari.Add("Delik boyu basamak yüksekliğinden kısa (alt delme yok)");
        if (patKg > 0 && hacim > 0)
        {
            // Specific charge in kg/m³. For example, 1000 kg over 3600 m³ is about 0.278, inside
            // the default 0.20–0.60 band.
            var ozgul = patKg / hacim;
            var min = AyarOndalik(app, "ozgul_sarj_min", 0.20m);
            var max = AyarOndalik(app, "ozgul_sarj_max", 0.60m);
            if (ozgul < min || ozgul > max)
                uyari.Add("Özgül şarj " + Tr.SayiBicim(ozgul, 3) + " kg/m³ (beklenen " + Tr.SayiKisa(min, 4) + "–" + Tr.SayiKisa(max, 4) + ")");
        }
        // The detonator warning applies only when some detonators were issued.
        if (kap > 0 && kap < delik) uyari.Add("Kapsül sayısı delik sayısından az");
        // A negative net for any type means more was returned than issued.
        foreach (var (k, x) in mevcut)
            if (x.Miktar < -0.0001m) uyari.Add(Patlayici[k].Ad + ": iade çıkıştan fazla");

        // The closing checks run only on the transition into kapandi.
        if ((p.MetinVeyaNull("durum") ?? "plan") == "kapandi")
        {
            if (eski == null || eski.Metin("durum") != "kapandi")
            {
                if (p.Bos("sonuc")) throw new Hata("Atımı kapatmak için sonucu girin.");
                // Undetonated holes require a note when the blast is closed.
                if (p.Tam("patlamayan_delik_sayisi") > 0 && Metin(p["notlar"]).Length == 0)
                    throw new Hata("Patlamayan delik varsa kapanışta güvenlik notu (yapılan işlem) zorunludur.");
            }
        }
        // Warnings are rebuilt on every save.
        p["uyarilar"] = uyari.Count > 0 ? string.Join(" · ", uyari) : null;
        return p;
    }

    /// <summary>Patlatma silinmeden önce bağlı patlayıcı hareketi var mı denetlenir.</summary>
    public static void PatlatmaSilOnce(Kayit p, Uygulama app)
    {
        // Any linked ledger row blocks deletion, so ledger entries always keep their blast.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `patlayici_hareket` WHERE `patlatma_id` = ?", p.Id) > 0)
            throw new Hata("Patlayıcı defterinde hareketi olan atım silinemez.");
    }

    // --------------------------------------------------------------- patlayıcı / akaryakıt defteri

    /// <summary>Patlayıcı defteri stoğu; haricId satırı toplama girmez.</summary>
    public static decimal PatlayiciStok(Uygulama app, long? ruhsatId, string tur, long? haricId = null)
    {
        // The ruhsat filter applies only for a positive id; null or 0 gives a total over all
        // ruhsats.
        var f = ruhsatId != null && ruhsatId > 0 ? " AND `ruhsat_id` = ?" : string.Empty;
        var p = new List<object?> { tur };
        if (ruhsatId > 0) p.Add(ruhsatId);
        // When no id is given, 0 is used in the not-equal test.
        p.Add(haricId ?? 0L);
        // Receipts, returns and count corrections add; issues and destruction subtract. Count
        // corrections carry their own sign, so a negative correction lowers stock.
        return Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(CASE WHEN `tur` IN ('giris_alim','iade_depoya','sayim_duzeltme') THEN `miktar` WHEN `tur` IN ('cikis_atim','imha') THEN -`miktar` ELSE 0 END),0) FROM `patlayici_hareket` WHERE `patlayici_turu` = ?" + f + " AND `id` <> ?", [.. p]), 3);
    }

    public static decimal PatlayiciOrtMaliyet(Uygulama app, long? ruhsatId, string tur)
    {
        // Weighted average of purchase costs for the type and ruhsat; 100 kg at 10 plus 300 kg at
        // 12 gives 4600 / 400 = 11.50. A null ruhsat is queried as 0.
        var t = app.Db.Satir("SELECT COALESCE(SUM(`miktar` * `birim_maliyet`),0) AS t, COALESCE(SUM(`miktar`),0) AS m FROM `patlayici_hareket` WHERE `tur` = 'giris_alim' AND `patlayici_turu` = ? AND `ruhsat_id` = ?", tur, ruhsatId ?? 0);
        // With no purchases, the average is 0.
        return t != null && t.Ondalik("m") > 0 ? Yuvarla(t.Ondalik("t") / t.Ondalik("m"), 2) : 0;
    }

    /// <summary>Patlayıcı defteri ön denetimi: kayıtlar değiştirilemez (düzeltme = ters kayıt);
    /// stok, atım bağlantısı, ateşleyici belgesi, iade sınırı ve depo kapasitesi denetlenir.</summary>
    public static Kayit PatlayiciOnce(Kayit h, Kayit? eski, Uygulama app)
    {
        // On edit, only the listed fields are compared. When they are unchanged, the record is
        // returned without the checks that run for new entries.
        if (eski != null)
        {
            foreach (var k in new[] { "ruhsat_id", "tarih_saat", "tur", "patlayici_turu", "miktar", "patlatma_id", "teslim_alan_id" })
                if (!Ayni(eski[k], h[k])) throw new Hata("Patlayıcı defter kayıtları değiştirilemez; düzeltme için ters kayıt (iade ya da sayım düzeltmesi) girin.");
            return h;
        }
        // A missing type defaults to a purchase, and a missing explosive type to anfo.
        var tur = h.MetinVeyaNull("tur") ?? "giris_alim";
        var pt = h.MetinVeyaNull("patlayici_turu") ?? "anfo";
        var miktar = h.Ondalik("miktar");
        long? ruhsatId = h.Bos("ruhsat_id") ? null : h.Tam("ruhsat_id");
        var ad = PatlayiciAdi(pt);
        var birim = PatlayiciBirimi(pt);
        DonemKilidiDenetle(app, ruhsatId, h.MetinVeyaNull("tarih_saat") ?? Tr.Simdi(), "patlayıcı defter kaydı");
        // Only count corrections may be zero or negative.
        if (tur != "sayim_duzeltme" && miktar <= 0) throw new Hata("Miktar sıfırdan büyük olmalı.");
        // Stock before this entry, used for the sufficiency check and the after-stock value.
        var stok = PatlayiciStok(app, ruhsatId, pt);
        // The entry day, compared as text with the certificate expiry below.
        var gun = Gun(h.MetinVeyaNull("tarih_saat") ?? Tr.Simdi());
        var uyari = new List<string>();

        // Issues or destruction above stock are refused, with a tolerance of 0.0001.
        if (tur is "cikis_atim" or "imha" && miktar > stok + 0.0001m)
            throw new Hata($"Depoda yeterli {ad} yok (stok: {Tr.SayiKisa(stok, 4)} {birim}). Defter stoğu negatife düşemez.");
        // A correction may not take stock below zero.
        if (tur == "sayim_duzeltme" && stok + miktar < -0.0001m)
            throw new Hata("Sayım düzeltmesi stoğu negatife düşürüyor.");
        if (tur is "cikis_atim" or "iade_depoya")
        {
            var patlatma = !h.Bos("patlatma_id") ? app.Bul("patlatma", h.Tam("patlatma_id")) : null;
            // Issues and returns must name a blast.
            if (patlatma == null) throw new Hata("Atım çıkışı ve iadesi bir patlatma (atım) kaydına bağlanmalıdır.");
            // No movement is allowed on a closed blast.
            if (patlatma.Metin("durum") == "kapandi") throw new Hata("Kapanmış atıma patlayıcı çıkışı / iadesi yapılamaz.");
            if (tur == "cikis_atim")
            {
                // The receiving person must be a known staff record.
                var ates = !h.Bos("teslim_alan_id") ? app.Bul("personel", h.Tam("teslim_alan_id")) : null;
                if (ates == null) throw new Hata("Atım çıkışında teslim alan ateşleyici seçilmelidir.");
                // The certificate expiry must not be before the entry day; a blank expiry refuses
                // the issue.
                if (ates.Bos("atesleyici_belge_bitis") || string.CompareOrdinal(ates.Metin("atesleyici_belge_bitis"), gun) < 0)
                    throw new Hata(ates.Metin("ad_soyad") + " için geçerli ateşleyici yeterlilik belgesi yok; çıkış yapılamaz.");
            }
            else
            {
                // İade, bu atıma yapılan net çıkışı aşamaz
                var mevcut = PatlatmaTuketim(app, patlatma.Id);
                // An explosive type missing from the map counts as 0 issued.
                var net = mevcut.TryGetValue(pt, out var x) ? x.Miktar : 0;
                // A return may not exceed what was issued to this blast, less earlier returns,
                // with a tolerance of 0.0001.
                if (miktar > net + 0.0001m)
                    throw new Hata($"İade miktarı bu atıma yapılan net {ad} çıkışını ({Tr.SayiKisa(net, 4)} {birim}) aşamaz.");
            }
            // Birim maliyet boşsa alış ortalamasından
            if (h.Bos("birim_maliyet")) h["birim_maliyet"] = PatlayiciOrtMaliyet(app, ruhsatId, pt);
        }
        // The capacity warning applies only to kg-measured purchases with a ruhsat.
        if (tur == "giris_alim" && birim == "kg" && ruhsatId > 0)
        {
            var kap = app.Bul("ruhsat", (long)ruhsatId)?.Ondalik("patlayici_depo_kapasite_kg") ?? 0;
            // The total is the stock of every kg-measured type, not only this one.
            var toplam = Patlayici.Where(x => x.Value.Birim == "kg").Sum(x => PatlayiciStok(app, ruhsatId, x.Key));
            // Exceeding capacity only warns; the entry is still saved.
            if (kap > 0 && toplam + miktar > kap) uyari.Add("Depo kapasitesi aşılıyor: " + Tr.SayiKisa(toplam + miktar, 4) + " / " + Tr.SayiKisa(kap, 4) + " kg");
        }
        // The sign matches PatlayiciStok; for example, 100 kg issued from 250 leaves 150.000.
        var etki = tur is "cikis_atim" or "imha" ? -miktar : miktar;
        h["stok_sonrasi"] = Yuvarla(stok + etki, 3);
        h["uyari"] = uyari.Count > 0 ? string.Join(" · ", uyari) : null;
        return h;
    }

    /// <summary>Patlayıcı kaydı kaydedildikten sonra bağlı atım yeniden kaydedilir (tüketimi güncellenir).</summary>
    public static void PatlayiciSonra(Kayit h, Uygulama app)
    {
        // Saves the linked blast again with an empty record, so PatlatmaOnce recomputes its
        // consumption from the ledger. The save uses Sessiz and Denetim set as shown.
        if (!h.Bos("patlatma_id")) app.Kaydet("patlatma", new Kayit(), h.Tam("patlatma_id"), null, new KaydetSecenek { Sessiz = true, Denetim = false });
    }

    /// <summary>Akaryakıt tankı stoğu — tank dolumu +, tanktan ikmal −.
    /// haricId: düzenlenen satırın kendisi toplamdan düşülür.</summary>
    public static decimal TankStok(Uygulama app, long tankId, long? haricId = null)
    {
        // Fills are rows on the tank itself, while refuels point to it through kaynak_tank_id.
        var dolum = app.Db.DegerOndalik("SELECT COALESCE(SUM(`yakit_lt`),0) FROM `makine_kayit` WHERE `arac_id` = ? AND `tur` = 'tank_dolum' AND `id` <> ?", tankId, haricId ?? 0);
        var ikmal = app.Db.DegerOndalik("SELECT COALESCE(SUM(`yakit_lt`),0) FROM `makine_kayit` WHERE `kaynak_tank_id` = ? AND `tur` = 'yakit_ikmal' AND `id` <> ?", tankId, haricId ?? 0);
        // Rounded to 0.1 litre; 5000 filled and 3200 drawn gives 1800.0.
        return Yuvarla(dolum - ikmal, 1);
    }

    public static decimal TankOrtFiyat(Uygulama app, long tankId)
    {
        // The average covers every fill ever made to the tank, not only the fuel now in stock.
        var t = app.Db.Satir("SELECT COALESCE(SUM(`yakit_tutari`),0) AS t, COALESCE(SUM(`yakit_lt`),0) AS l FROM `makine_kayit` WHERE `arac_id` = ? AND `tur` = 'tank_dolum'", tankId);
        return t != null && t.Ondalik("l") > 0 ? Yuvarla(t.Ondalik("t") / t.Ondalik("l"), 2) : 0;
    }

    /// <summary>Makine kaydı ön denetimi: önceki sayaç ve çalışma saati, sayaç geri gitme ve günlük
    /// 24 saat sınırı, tank stoku ve kapasitesi, lt/saat sapması uyarısı.</summary>
    public static Kayit MakineOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // An unknown or missing vehicle id skips the checks that need a vehicle.
        var arac = !k.Bos("arac_id") ? app.Bul("arac", k.Tam("arac_id")) : null;
        var tur = k.MetinVeyaNull("tur") ?? "gunluk_puantaj";
        var ozId = eski?.Id ?? 0L;
        var tarih = k.MetinVeyaNull("tarih") ?? Tr.Bugun();
        var uyari = new List<string>();
        // Only a tank card can receive a fill.
        if (tur == "tank_dolum" && arac != null && arac.Metin("tur") != "akaryakit_tanki")
            throw new Hata("Tank dolumu yalnızca akaryakıt tankı kartına yapılır.");
        // Meter checks run only when there is both a vehicle and a meter reading, and never for
        // tank fills.
        if (arac != null && !Cevir.NullVeyaBos(k["sayac_degeri"]) && tur != "tank_dolum")
        {
            var sayac = k.Ondalik("sayac_degeri");
            // Önceki sayaç: bu tarihe kadarki en son sayaç (tarih, sonra giriş sırası), yoksa kaydın
            // önceki sayacı, yoksa araç kartındaki güncel sayaç (yeni değeri aşmıyorsa)
            var son = app.Db.Satir("SELECT `sayac_degeri`, `tarih` FROM `makine_kayit` WHERE `arac_id` = ? AND `id` <> ? AND `sayac_degeri` IS NOT NULL AND `tarih` <= ? ORDER BY `tarih` DESC, `id` DESC LIMIT 1", arac.Id, ozId, tarih);
            // The previous reading is taken from the latest earlier record. Failing that, the
            // record's own stored previous value is used, then the vehicle's current meter if it
            // does not exceed the new value; otherwise there is no previous reading.
            decimal? oncekiSayac = son != null ? son.Ondalik("sayac_degeri")
                : eski != null && eski["onceki_sayac"] != null ? eski.Ondalik("onceki_sayac")
                : arac.Ondalik("guncel_sayac") > 0 && arac.Ondalik("guncel_sayac") <= sayac ? arac.Ondalik("guncel_sayac") : (decimal?)null;
            // The previous reading is stored with the record.
            k["onceki_sayac"] = oncekiSayac;
            // With sayac_degisti set, no difference is computed and the entered working hours stay
            // as they are.
            if (k.Tam("sayac_degisti") == 0 && oncekiSayac.HasValue)
            {
                var degisim = Yuvarla(sayac - oncekiSayac.Value, 1);
                // A reading below the previous one is refused unless the meter change is marked.
                if (degisim < 0) throw new Hata("Sayaç önceki değerden (" + Tr.SayiKisa(oncekiSayac, 4) + ") küçük; sayaç değiştiyse \"Sayaç değişti\" işaretleyip çalışma süresini elle girin.");
                // The 24-hours-a-day ceiling applies to hour meters; a blank meter type counts as
                // hours.
                if ((arac.MetinVeyaNull("sayac_turu") ?? "saat") == "saat")
                {
                    // At least 1 day since the previous reading. A jump from 1000 to 1030 over one
                    // day is refused, while over two days it is allowed.
                    var gun = son != null ? Math.Max(1, GunFark(son["tarih"], tarih)) : 1;
                    if (degisim > 24 * gun) throw new Hata("Çalışma süresi " + Tr.SayiKisa(degisim, 4) + " saat; " + gun + " günde 24 saati aşamaz. Sayaç değerini kontrol edin.");
                }
                // Working hours are overwritten with the meter difference.
                k["calisma_saat"] = degisim;
            }
        }
        if (tur == "yakit_ikmal" && !k.Bos("kaynak_tank_id"))
        {
            // A refuel drawn from a tank is checked against that tank's stock.
            var tankId = k.Tam("kaynak_tank_id");
            // Kendi kaydı (düzenleme) stoktan düşülmeden ölçülür
            var stok = TankStok(app, tankId, eski?.Id);
            // Up to 0.01 litre above stock is tolerated.
            if (k.Ondalik("yakit_lt") > stok + 0.01m) throw new Hata("Tankta yeterli yakıt yok (" + Tr.SayiBicim(stok, 0) + " lt).");
            // A blank unit price takes the tank's average fill price.
            if (k.Bos("yakit_birim_fiyat")) k["yakit_birim_fiyat"] = TankOrtFiyat(app, tankId);
        }
        // Overfilling only warns, using stock that excludes this record's stored version.
        if (tur == "tank_dolum" && arac != null && arac.Ondalik("tank_kapasite_lt") > 0)
            if (TankStok(app, arac.Id, eski?.Id) + k.Ondalik("yakit_lt") > arac.Ondalik("tank_kapasite_lt")) uyari.Add("Tank kapasitesi aşılıyor");

        // Yakıt sapması: önceki ikmalden bu yana çalışma saatine göre lt/saat
        k["lt_saat"] = null;
        // Deviation fields are reset on every save and set again only for refuels.
        k["sapma"] = 0;
        if (tur == "yakit_ikmal" && arac != null && k.Ondalik("yakit_lt") > 0)
        {
            // The latest refuel strictly before this record's date; a refuel on the same day is
            // not taken as the previous one.
            var onceki = app.Db.DegerMetin("SELECT `tarih` FROM `makine_kayit` WHERE `arac_id` = ? AND `tur` = 'yakit_ikmal' AND `id` <> ? AND `tarih` < ? ORDER BY `tarih` DESC LIMIT 1", arac.Id, ozId, tarih);
            if (!string.IsNullOrEmpty(onceki))
            {
                // Hours worked after the previous refuel date, up to this date, plus this record's
                // own hours.
                var saat = app.Db.DegerOndalik("SELECT COALESCE(SUM(`calisma_saat`),0) FROM `makine_kayit` WHERE `arac_id` = ? AND `id` <> ? AND `tarih` > ? AND `tarih` <= ?", arac.Id, ozId, onceki, tarih) + k.Ondalik("calisma_saat");
                if (saat > 0)
                {
                    // Litres per hour is the refuel volume over those hours.
                    var ltSaat = Yuvarla(k.Ondalik("yakit_lt") / saat, 2);
                    k["lt_saat"] = ltSaat;
                    var norm = arac.Ondalik("normal_lt_saat");
                    // Flagged above the norm plus yakit_sapma percent; a norm of 20 with 25% flags
                    // anything above 25.00 lt/h.
                    if (norm > 0 && ltSaat > norm * (1 + AyarOndalik(app, "yakit_sapma", 25) / 100))
                    {
                        k["sapma"] = 1;
                        uyari.Add("Tüketim " + Tr.SayiBicim(ltSaat, 1) + " lt/saat; norm " + Tr.SayiKisa(norm, 4) + " lt/saat");
                    }
                }
            }
        }
        // Warnings are joined with ' · ', or cleared when there are none.
        k["uyari"] = uyari.Count > 0 ? string.Join(" · ", uyari) : null;
        return k;
    }

    /// <summary>Makine kaydı sonrası: araç kartındaki güncel sayaç ileri alınır (sayaç değişti
    /// işaretliyse geri de alınabilir); periyodik bakımda son bakım sayacı yazılır.</summary>
    public static void MakineSonra(Kayit k, Uygulama app)
    {
        // Only records with a meter reading that are not tank fills update the vehicle.
        if (k.Bos("arac_id") || k["sayac_degeri"] is null || k.Metin("tur") == "tank_dolum") return;
        var arac = app.Bul("arac", k.Tam("arac_id"));
        if (arac == null) return;
        var g = new Kayit();
        var sayac = k.Ondalik("sayac_degeri");
        // The meter only moves forward, unless sayac_degisti is set, which lets it go back after a
        // meter replacement.
        if (sayac > arac.Ondalik("guncel_sayac") || k.Tam("sayac_degisti") != 0) g["guncel_sayac"] = sayac;
        // Scheduled maintenance records its meter reading as the last service point.
        if (k.Metin("tur") == "bakim" && k.Metin("bakim_turu") == "periyodik") g["son_bakim_sayac"] = sayac;
        // The vehicle is saved only when a field changed.
        if (g.Count > 0) app.Kaydet("arac", g, arac.Id, null, new KaydetSecenek { Sessiz = true, Denetim = false });
    }

    // --------------------------------------------------------------- kantar (tartım) fişi

    /// <summary>Kantar fişi ön bağlamı: tamamlanmış fişte ağırlık/zaman/araç/hareket tipi değişmez;
    /// sabit dara izni/geçerliliği; net ağırlık; şüphe nedenleri; hareket tipine göre fiyat, nakliye,
    /// KDV, risk ve kilit — yönetici onayı olmadan kilit açılmaz.</summary>
    public static Kayit TartimOnce(Kayit t, Kayit? eski, Uygulama app)
    {
        // Role, manager flag and user id are read once and used by the checks below.
        var rol = app.Kimlik.Rol;
        var yonetici = Yonetici(app);
        var kullaniciId = app.Kimlik.KullaniciId;
        var hareket = t.MetinVeyaNull("hareket_tipi") ?? "satis";
        // A blank movement type is treated as a sale.
        if (hareket.Length == 0) hareket = "satis";
        var durum = t.MetinVeyaNull("durum") ?? "ilk_tartim";
        var onceki = eski?.MetinVeyaNull("durum");
        // tamamliydi is true when the stored ticket was completed or awaiting cancellation.
        var tamamliydi = onceki != null && Tamam.Contains(onceki);

        // A cancelled ticket is frozen: every incoming field the old record has is restored,
        // except the two note fields.
        if (eski != null && onceki == "iptal")
        {
            foreach (var k in t.Keys.ToList())
                if (k is not ("notlar" or "inceleme_notu") && eski.ContainsKey(k)) t[k] = eski[k];
            return t;
        }
        // Yeni fişte ve iptal durumuna geçişte dönem kilidi denetlenir
        if (eski == null || (durum is "iptal" or "iptal_talebi" && onceki != durum)) DonemKilidiDenetle(app, t["ruhsat_id"], t.MetinVeyaNull("ikinci_tartim_zamani") ?? t.MetinVeyaNull("ilk_tartim_zamani") ?? Tr.Simdi(), "kantar fişi");
        // Collects commercial fields changed on a completed ticket, for the checks and the
        // correction note.
        var ticariDegisti = new List<(string Alan, string Ad)>();
        // Weighing fields of a completed ticket must stay equal; a wrong weighing is handled by
        // cancelling and issuing a new ticket.
        if (tamamliydi)
        {
            // Tamamlanmış fişte ağırlık, zaman, araç ve hareket tipi DEĞİŞTİRİLEMEZ:
            // hatalı tartım iptal→yeni fiş akışıyla çözülür
            foreach (var k in new[] { "ilk_agirlik_kg", "ikinci_agirlik_kg", "dara_turu", "hareket_tipi", "ilk_kaynak", "ikinci_kaynak", "ilk_tartim_zamani", "ikinci_tartim_zamani", "arac_id", "plaka", "ruhsat_id" })
                if (!Ayni(eski![k], t[k])) throw new Hata("Tamamlanmış kantar fişinde tartım bilgileri (ağırlık, zaman, araç, hareket tipi) değiştirilemez. Hatalı fiş için iptal talebi açın.");
            // Commercial fields may change on a completed ticket, subject to the checks below.
            foreach (var (alan, ad) in new[] { ("cari_id", "müşteri"), ("santiye_id", "şantiye"), ("urun_id", "ürün"), ("teslim_sekli", "teslim şekli"), ("elle_fiyat", "fiyat"), ("nakliyeci_id", "nakliyeci") })
                if (!Ayni(eski![alan], t[alan])) ticariDegisti.Add((alan, ad));
            if (ticariDegisti.Count > 0)
            {
                // The weighbridge operator cannot change commercial fields once a ticket is
                // complete.
                if (rol == "kantarci") throw new Hata("Kantar operatörü tamamlanmış fişi değiştiremez; gerekirse iptal talebi açın.");
                // Faturaya bağlanmış satış müşteri/ürün/fiyat kalemleri fatura kanıtı olarak KORUNUR
                if (!eski!.Bos("fatura_id") || !eski.Bos("hakedis_fatura_id"))
                    throw new Hata("Faturaya bağlanmış fişin müşteri, ürün ve fiyat bilgileri değiştirilemez; önce faturayı iptal edin.");
            }
        }
        // Only other roles can change the review state of a suspicious ticket.
        if (rol == "kantarci" && eski != null && !Ayni(eski["supheli_inceleme"], t["supheli_inceleme"]))
            throw new Hata("Şüpheli tartım incelemesini kantar operatörü kapatamaz.");
        if (durum is "iptal_talebi" or "iptal")
        {
            // A new ticket can start in a cancellation state only on the sessionless system path.
            if (eski == null && !Sistem(app)) throw new Hata("Yeni fiş iptal durumunda açılamaz.");
            // Both cancellation states need a reason.
            if (Metin(t["iptal_gerekcesi"]).Length == 0) throw new Hata("İptal için gerekçe yazın.");
            if (durum == "iptal")
            {
                // Final cancellation needs a manager, while a request does not.
                if (!yonetici) throw new Hata("Fiş iptalini yalnızca yönetici onaylayabilir; iptal talebi açın.");
                // An invoiced ticket must be released from its invoice before it can be cancelled.
                if (!t.Bos("fatura_id") || !t.Bos("hakedis_fatura_id"))
                    throw new Hata("Faturaya bağlı fiş iptal edilemez; önce faturayı iptal edin ya da iade faturası düzenleyin.");
                // Records who approved the cancellation.
                t["iptal_onaylayan"] = kullaniciId;
            }
        }

        // Araç kartı yoksa plakadan bulunur; plaka boşsa karttan alınır
        var arac = !t.Bos("arac_id") ? app.Bul("arac", t.Tam("arac_id")) : null;
        // When no vehicle card is linked, the vehicle is looked up by exact plate, lowest id
        // first.
        if (arac == null && Metin(t["plaka"]).Length > 0)
        {
            var aracId = app.Db.DegerTam("SELECT `id` FROM `arac` WHERE `plaka` = ? ORDER BY `id` LIMIT 1", t["plaka"]);
            if (aracId != 0) { arac = app.Bul("arac", aracId); t["arac_id"] = aracId; }
        }
        // A blank plate is copied from the vehicle card.
        if (arac != null && Metin(t["plaka"]).Length == 0) t["plaka"] = arac["plaka"];

        // Any value other than kayitli becomes anlik, meaning two weighings.
        var dara = t.Metin("dara_turu") == "kayitli" ? "kayitli" : "anlik";
        t["dara_turu"] = dara;
        // Blank weights stay null rather than 0, so an empty entry is not taken as a weighing.
        var t1 = !Cevir.NullVeyaBos(t["ilk_agirlik_kg"]) ? t.Tam("ilk_agirlik_kg") : (long?)null;
        var t2 = !Cevir.NullVeyaBos(t["ikinci_agirlik_kg"]) ? t.Tam("ikinci_agirlik_kg") : (long?)null;
        // With stored tare, any second weighing entered is discarded.
        if (dara == "kayitli")
        {
            // Kayıtlı (sabit) darada ikinci tartım alınmaz
            t["ikinci_agirlik_kg"] = null;
            t["ikinci_kaynak"] = null;
            t2 = null;
        }
        // Complete means a positive first weight under stored tare, or a positive second weight
        // otherwise.
        var tamam = dara == "kayitli" ? t1 > 0 : t2 > 0;
        // Cancellation states are kept as they are; otherwise the state follows the weights.
        var yeniDurum = durum is "iptal_talebi" or "iptal" ? durum : tamam ? "tamamlandi" : "ilk_tartim";
        t["durum"] = yeniDurum;
        // True only on the save where the ticket first becomes complete.
        var tamamlandi = tamam && !tamamliydi && yeniDurum == "tamamlandi";
        // A ticket still at first weighing is treated as new, so suspicion codes and prices are
        // recalculated.
        var yeniFis = eski == null || onceki == "ilk_tartim";

        // Stored-tare rules apply on the completing save.
        if (dara == "kayitli" && tamamlandi)
        {
            // Stored tare can be switched off in settings.
            if (AyarTam(app, "sabit_dara_izni", 1) == 0) throw new Hata("Kayıtlı (sabit) dara kullanımı ayarlarda kapalı; iki tartım yapın.");
            // The vehicle must have a positive stored tare.
            if (arac == null || arac.Tam("sabit_dara_kg") <= 0) throw new Hata("Bu araç için kayıtlı sabit dara yok; iki tartım yapın.");
            // Tare age runs in days from its date to the first weighing; a missing date gives
            // 9999, so the tare is always too old.
            var yas = !arac.Bos("sabit_dara_tarihi") ? GunFark(arac["sabit_dara_tarihi"], t.MetinVeyaNull("ilk_tartim_zamani") ?? Tr.Bugun()) : 9999;
            // Validity in days, 30 by default.
            var gecerlilik = AyarTam(app, "dara_gecerlilik_gun", 30);
            if (yas > gecerlilik) throw new Hata($"Aracın kayıtlı darası {yas} günlük (geçerlilik {gecerlilik} gün); iki tartım yapın ya da boş araçla darayı yenileyin.");
        }
        // A missing first-weighing time is set to the current time.
        if (t.Bos("ilk_tartim_zamani")) t["ilk_tartim_zamani"] = Tr.Simdi();
        // With stored tare, the completion time equals the first weighing time.
        if (dara == "kayitli") t["ikinci_tartim_zamani"] = tamam ? t["ilk_tartim_zamani"] : null;
        else if (tamam && t.Bos("ikinci_tartim_zamani")) t["ikinci_tartim_zamani"] = Tr.Simdi();
        else if (!tamam) t["ikinci_tartim_zamani"] = null;

        // Gross and tare are settled below from the stored record, the fresh weights, or neither.
        long? brut, dr;
        if (tamamliydi)
        {
            // A ticket that was already complete keeps its stored weights, since its weighing
            // fields cannot change.
            brut = eski!["brut_kg"] is null ? null : eski.Tam("brut_kg");
            dr = eski["dara_kg"] is null ? null : eski.Tam("dara_kg");
        }
        else if (tamam)
        {
            // Incoming movements arrive loaded, so their first weight is gross; outgoing ones
            // arrive empty, so their first weight is tare. A sale weighed at 15000 and then 40000
            // kg has tare 15000 and gross 40000.
            if (dara == "kayitli") { brut = t1; dr = arac?.Tam("sabit_dara_kg") ?? 0; }
            else if (Giris.Contains(hareket)) { brut = t1; dr = t2; }
            else { dr = t1; brut = t2; }
        }
        else { brut = null; dr = null; }
        t["brut_kg"] = brut;
        t["dara_kg"] = dr;
        // Net is null until both weights exist.
        var net = brut != null && dr != null ? brut - dr : null;
        // Net ağırlık pozitif olmalı
        if (tamam && net is <= 0)
            throw new Hata($"Net ağırlık sıfır ya da negatif (brüt {Tr.SayiBicim(brut, 0)} kg, dara {Tr.SayiBicim(dr, 0)} kg). Hareket tipini (boş giriş / yüklü giriş) ve ağırlıkları kontrol edin.");
        // The net weight is stored in kg before its conversion to tons.
        t["net_kg"] = net;
        // 25000 kg becomes 25.000 tons.
        var netTon = net != null ? Yuvarla(net.Value / 1000m, 3) : (decimal?)null;
        t["net_ton"] = netTon;
        // The product supplies density, VAT rate and stock tracking.
        var urun = !t.Bos("urun_id") ? app.Bul("urun", t.Tam("urun_id")) : null;
        var yogunluk = urun?.Ondalik("yigin_yogunlugu") ?? 0m;
        // Volume follows from bulk density; 25.000 tons at 1.6 gives 15.63 m³. Without a density,
        // the volume is null.
        t["m3"] = net != null && yogunluk > 0 ? Yuvarla(netTon!.Value / yogunluk, 2) : null;

        // Elle girilen ağırlık gerekçe ve yetki ister
        var elleMi = t.Metin("ilk_kaynak") == "manuel" || dara == "anlik" && t2.HasValue && t.Metin("ikinci_kaynak") == "manuel";
        // Any manual weight needs a written reason.
        if (elleMi && Metin(t["manuel_gerekce"]).Length == 0) throw new Hata("Elle girilen ağırlık için gerekçe zorunludur (ör. indikatör arızası).");
        // The manual-entry setting is enforced only for new tickets and for non-managers.
        if (elleMi && yeniFis && !yonetici && AyarTam(app, "manuel_izni", 1) == 0)
            throw new Hata("Elle ağırlık girişi ayarlarda kapalı; yalnızca yönetici yapabilir.");

        // Earlier suspicion codes, used to keep the correction flag and to tell whether new codes
        // appeared.
        var nedenler = Nedenler(eski?["supheli_nedenleri"]);
        var uyari = new List<string>();
        var rt = !t.Bos("ruhsat_id") ? app.Bul("ruhsat", t.Tam("ruhsat_id")) : null;
        var santiye = !t.Bos("santiye_id") ? app.Bul("santiye", t.Tam("santiye_id")) : null;

        List<string> liste;
        // Automatic checks run for new tickets; other tickets keep their earlier codes and
        // warnings.
        if (yeniFis)
        {
            // Otomatik şüphe nedenleri yeniden hesaplanır; önceki fiş düzeltme işareti korunur
            liste = nedenler.Where(n => n == "fis_duzeltme").ToList();
            // Manual weights always mark the ticket as suspicious.
            if (elleMi) liste.Add("manuel_agirlik");
            // The flag that the scale did not return to zero passes straight into the codes.
            if (t.Tam("sifira_donmedi") != 0) { liste.Add("sifira_donmedi"); uyari.Add("Önceki tartımdan sonra kantar sıfıra dönmeden tartıldı"); }
            // Either weighing time outside working hours is enough; the loop stops at the first
            // match.
            foreach (var z in new[] { t.MetinVeyaNull("ilk_tartim_zamani"), tamam ? t.MetinVeyaNull("ikinci_tartim_zamani") : null })
                if (!string.IsNullOrEmpty(z) && MesaiDisi(app, z)) { liste.Add("mesai_disi"); break; }
            // The deviation and overload values are reset before the checks that may set them
            // again.
            t["dara_sapma_kg"] = null;
            t["asiri_yuk"] = 0;
            if (tamam)
            {
                // Dara sapması — aracın kayıtlı dara ortalamasıyla
                if (dara == "anlik" && arac != null && arac.Tam("son_dara_ort_kg") > 0)
                {
                    // The vehicle's average tare, as kept by TartimSonra.
                    var ort = arac.Tam("son_dara_ort_kg");
                    // Signed deviation: a positive value means this tare is heavier than the
                    // average.
                    var sapma = dr.GetValueOrDefault() - ort;
                    // The threshold is the larger of a fixed kg tolerance and a percentage of the
                    // average; an average of 15000 with 200 kg and 3% gives 450 kg.
                    var esik = Math.Max(AyarOndalik(app, "dara_tolerans_kg", 200), ort * AyarOndalik(app, "dara_tolerans_yuzde", 3) / 100);
                    t["dara_sapma_kg"] = sapma;
                    // Flags the deviation and warns with both figures.
                    if (Math.Abs(sapma) > esik) { liste.Add("dara_sapmasi"); uyari.Add("Dara, aracın son daralarının ortalamasından " + Tr.SayiBicim(sapma, 0) + " kg farklı (eşik " + Tr.SayiBicim(esik, 0) + " kg)"); }
                }
                // The fast-repeat and low-net checks apply only to sales.
                if (hareket == "satis")
                {
                    // Aynı plakanın önceki satış seferine göre çok hızlı tekrar
                    var onceSon = app.Db.DegerMetin("SELECT `ikinci_tartim_zamani` FROM `tartim` WHERE `plaka` = ? AND `hareket_tipi` = 'satis' AND `durum` IN ('tamamlandi','iptal_talebi') AND `ikinci_tartim_zamani` <= ? AND `id` <> ? ORDER BY `ikinci_tartim_zamani` DESC LIMIT 1", t.Metin("plaka"), t["ilk_tartim_zamani"], eski?.Id ?? 0L);
                    // Both times must be readable before the gap is measured.
                    if (!string.IsNullOrEmpty(onceSon) && Cevir.Tarih(t["ilk_tartim_zamani"]) is { } ilkZaman && Cevir.Tarih(onceSon) is { } oncekiZaman)
                    {
                        // Minutes between this first weighing and the same plate's previous
                        // completed sale.
                        var gecen = (decimal)(ilkZaman - oncekiZaman).TotalMinutes;
                        var mesafe = santiye?.Ondalik("mesafe_km") ?? 0;
                        // Expected turnaround is the round trip at average speed, in minutes,
                        // times 0.7; 20 km at 50 km/h gives 33.6 minutes. Without a site distance,
                        // the fixed minimum of 20 minutes is used by default.
                        var beklenen = mesafe > 0 ? mesafe * 2 / Math.Max(1, AyarOndalik(app, "ortalama_hiz_kmh", 50)) * 60 * 0.7m : AyarOndalik(app, "min_sefer_dk", 20);
                        // A negative gap, meaning the other ticket is later, is ignored.
                        if (gecen >= 0 && gecen < beklenen)
                        {
                            liste.Add("hizli_tekrar");
                            uyari.Add("Önceki seferden " + Yuvarla(gecen, 0).ToString("0", Inv) + " dk sonra yeniden tartıldı (beklenen en az " + Yuvarla(beklenen, 0).ToString("0", Inv) + " dk)");
                        }
                    }
                    // A net below the minimum, 1000 kg by default, is flagged.
                    if (net < AyarTam(app, "min_net_kg", 1000)) liste.Add("dusuk_net");
                }
                // Aşırı yük — araç azami yüklü ağırlığı ya da dingil sayısına göre
                var azami = AzamiAgirlik(app, arac);
                // Gross is compared with the limit plus a tolerance percentage, 0 by default.
                if (azami > 0 && brut > azami * (1 + AyarOndalik(app, "asiri_yuk_tolerans", 0) / 100))
                {
                    t["asiri_yuk"] = 1;
                    liste.Add("asiri_yuk");
                    uyari.Add("Aşırı yük: brüt " + Tr.SayiBicim(brut, 0) + " kg, azami " + Tr.SayiBicim(azami, 0) + " kg");
                }
                // Çıkış hareketinde sistem stoğu yetersizse işaretlenir
                if (Cikis.Contains(hareket) && urun != null && (urun["stoklu_mu"] == null || urun.Tam("stoklu_mu") != 0))
                {
                    // Stock excludes this ticket's stored version. A product whose stoklu_mu is
                    // null counts as stock-tracked.
                    var stok = UrunStok(app, urun.Id, null, eski?.Id); // düzenlemede eski etkisi dışarıda
                    // Insufficient stock only flags the ticket; it is not refused.
                    if (stok - (netTon ?? 0) < 0)
                    {
                        liste.Add("stok_yetersiz");
                        uyari.Add("Sistem stoğu yetersiz (" + Tr.SayiBicim(stok, 1) + " ton)");
                    }
                }
            }
            // Kantar ve öz mal araç muayene süreleri
            if (rt != null && !rt.Bos("kantar_muayene_bitis") && string.CompareOrdinal(rt.Metin("kantar_muayene_bitis"), Gun(t["ilk_tartim_zamani"])) < 0)
                uyari.Add("Kantar periyodik muayenesinin süresi dolmuş");
            // Expired inspections of the scale and of the operation's own truck only warn.
            if (arac != null && arac.Metin("tur") == "kamyon_ozmal" && !arac.Bos("muayene_bitis") && string.CompareOrdinal(arac.Metin("muayene_bitis"), Tr.Bugun()) < 0)
                uyari.Add("Öz mal aracın muayene süresi dolmuş");
        }
        else
        {
            // Tickets that are not new keep their earlier codes.
            liste = nedenler.ToList();
            // Earlier warnings are recovered by splitting the stored text on the same separator
            // used when saving.
            uyari = (eski?.Metin("uyarilar") ?? string.Empty).Split(" · ", StringSplitOptions.RemoveEmptyEntries).ToList();
        }
        // Any commercial change adds the correction code and a note with the changed fields and
        // the current time.
        if (ticariDegisti.Count > 0) { liste.Add("fis_duzeltme"); uyari.Add("Fiş düzeltildi (" + string.Join(", ", ticariDegisti.Select(d => d.Ad)) + ") " + Saat.Simdi.ToString("dd.MM.yyyy HH:mm", Inv)); }

        // Sales pricing is recalculated only for new tickets or when commercial fields changed, so
        // later saves keep the stored prices.
        var satis = hareket == "satis" && (yeniFis || ticariDegisti.Count > 0);
        // Movements other than sales carry no price, freight or risk values.
        if (hareket != "satis")
        {
            // Pricing fields are cleared to null and amounts set to 0 below.
            foreach (var k in new[] { "sozlesme_id", "fiyat_kaynagi", "fiyat_birimi", "birim_fiyat", "nakliye_birim", "nakliye_alis_birim", "risk_durumu" }) t[k] = null;
            foreach (var k in new[] { "mal_tutari", "nakliye_tutari", "kdv_tutari", "genel_toplam", "ocak_basi_tutar", "hakedis_tutari", "nakliye_dahil" }) t[k] = 0;
            t["kdv_orani"] = null;
        }
        else if (satis)
        {
            // Contract or list price is resolved for the ticket's customer, product, site and day.
            var fiyat = FiyatCoz(app, t, urun);
            t["sozlesme_id"] = fiyat.SozlesmeId;
            t["fiyat_birimi"] = fiyat.FiyatBirimi;
            t["birim_fiyat"] = fiyat.BirimFiyat;
            t["nakliye_birim"] = fiyat.NakliyeBirim;
            t["nakliye_dahil"] = fiyat.NakliyeDahil;
            t["fiyat_kaynagi"] = fiyat.Kaynak;
            // A list price applied instead of a contract is noted as a warning.
            if (fiyat.Kaynak == "liste") uyari.Add("Sözleşme bulunamadı, liste fiyatı uygulandı");
            // A positive manual price overrides the resolved price.
            var elle = t.Ondalik("elle_fiyat");
            if (elle > 0)
            {
                // An operator may keep the manual price but not change it.
                if (rol == "kantarci" && !Ayni(eski?["elle_fiyat"], elle)) throw new Hata("Kantar operatörü birim fiyatı değiştiremez.");
                t["birim_fiyat"] = elle;
                t["fiyat_kaynagi"] = "elle";
                // Changing the manual price marks the ticket as corrected.
                if (!Ayni(eski?["elle_fiyat"], elle) && !liste.Contains("fis_duzeltme")) liste.Add("fis_duzeltme");
            }
            // Sözleşme miktarı: bu fiş hariç sevkiyat + bu fiş, fiyat birimine göre (ton / m³)
            if (fiyat.SozlesmeId is > 0 && tamam)
            {
                // The contract quantity is checked only for a completed ticket linked to a
                // contract.
                var sozMiktar = app.Bul("sozlesme", fiyat.SozlesmeId.Value)?.Ondalik("sozlesme_miktar") ?? 0;
                if (sozMiktar > 0)
                {
                    // Other tickets shipped under the contract, excluding this ticket's stored
                    // version.
                    var sevk = SozlesmeSevk(app, fiyat.SozlesmeId.Value, eski?.Id);
                    var bu = t.Metin("fiyat_birimi") == "m3" ? t.Ondalik("m3") : t.Ondalik("net_ton");
                    // Exceeding the contract quantity only warns, showing what remains in the
                    // contract's unit.
                    if (sevk + bu > sozMiktar) uyari.Add("Sözleşme miktarı aşılıyor (kalan " + Tr.SayiBicim(Math.Max(0, sozMiktar - sevk), 1) + " " + (t.Metin("fiyat_birimi") == "m3" ? "m³" : "ton") + ")");
                }
            }
        }
        if (hareket == "satis" && tamam)
        {
            // Amounts are recomputed when pricing was refreshed or when the ticket was not
            // complete before.
            if (satis || !tamamliydi)
            {
                // The goods amount uses m³ or tons, matching the price unit.
                var mal = Yuvarla((t.Metin("fiyat_birimi") == "m3" ? t.Ondalik("m3") : t.Ondalik("net_ton")) * t.Ondalik("birim_fiyat"), 2);
                var nakliyeli = t.Metin("teslim_sekli") == "santiye_teslim";
                var fiyatDahil = t.Tam("nakliye_dahil") == 1;
                var nakliyeVarsayilan = t.Ondalik("nakliye_birim");
                // The freight price falls back to the site's selling freight rate when none was
                // priced.
                if (nakliyeli && !fiyatDahil && nakliyeVarsayilan <= 0) nakliyeVarsayilan = santiye?.Ondalik("nakliye_satis_ton") ?? 0;
                var nakTutar = nakliyeli && !fiyatDahil ? Yuvarla(t.Ondalik("net_ton") * nakliyeVarsayilan, 2) : 0;
                t["nakliye_birim"] = nakliyeli && !fiyatDahil ? nakliyeVarsayilan : null;
                // VAT rate comes from the product, otherwise from the setting, 20 by default.
                var kdv = urun != null && urun["kdv_orani"] != null ? urun.Ondalik("kdv_orani") : AyarOndalik(app, "kdv_orani", 20);
                t["kdv_orani"] = kdv;
                t["mal_tutari"] = mal;
                t["nakliye_tutari"] = nakTutar;
                // VAT covers goods plus freight: (1000 + 200) × 20% = 240.00.
                var kdvTutar = Yuvarla((mal + nakTutar) * kdv / 100, 2);
                t["kdv_tutari"] = kdvTutar;
                t["genel_toplam"] = Yuvarla(mal + nakTutar + kdvTutar, 2);
                // The site's purchase freight rate, used for the gate amount and the haulier's
                // settlement.
                var nalisBirim = santiye?.Ondalik("nakliye_alis_ton") ?? 0;
                // Without a site purchase rate, it is estimated as distance times the per-ton-km
                // rate, 3.5 by default; 20 km gives 70.00.
                if (nalisBirim <= 0 && santiye != null) nalisBirim = Yuvarla(santiye.Ondalik("mesafe_km") * AyarOndalik(app, "nakliye_ton_km", 3.5m), 2);
                var nalis = fiyatDahil && nakliyeli ? Yuvarla(t.Ondalik("net_ton") * nalisBirim, 2) : 0;
                // The gate amount deducts purchased freight only for freight-included site
                // deliveries, and never goes below 0.
                t["ocak_basi_tutar"] = Math.Max(0, Yuvarla(mal - nalis, 2));
                var aliyor = !t.Bos("nakliyeci_id") && nakliyeli;
                t["nakliye_alis_birim"] = aliyor && nalisBirim > 0 ? nalisBirim : null;
                // A haulier settlement amount is set only for site deliveries with a haulier and a
                // positive rate.
                t["hakedis_tutari"] = aliyor && nalisBirim > 0 ? Yuvarla(t.Ondalik("net_ton") * nalisBirim, 2) : 0;
            }
        }
        else if (hareket == "satis")
            foreach (var k in new[] { "mal_tutari", "nakliye_tutari", "kdv_tutari", "genel_toplam", "ocak_basi_tutar", "hakedis_tutari" }) t[k] = 0;

        // Risk yalnızca yeni ya da ticari bilgisi değişen satış fişinde yeniden hesaplanır
        if (hareket == "satis" && (yeniFis || ticariDegisti.Count > 0))
        {
            // An unknown customer gives a Risk that stays yesil.
            var cari = !t.Bos("cari_id") ? app.Bul("cari", t.Tam("cari_id")) : null;
            // Risk includes this ticket's total only once the ticket is complete; its stored
            // version is left out of the uninvoiced sum.
            var risk = CariRisk(app, cari, tamam ? t.Ondalik("genel_toplam") : 0, eski?.Id);
            t["risk_durumu"] = risk.Durum;
            if (risk.Neden.Length > 0) uyari.Add("Risk: " + risk.Neden);
            // A blacklisted vehicle forces the red state regardless of the customer.
            if (arac != null && arac.Tam("kara_liste") != 0) { t["risk_durumu"] = "kirmizi"; uyari.Add("Araç kara listede"); }
        }
        // Lock reasons are collected from the risk state and from overload.
        var kilit = new List<string>();
        if (t.Metin("risk_durumu") == "kirmizi") kilit.Add("Risk limiti / kara liste");
        // Overload locks only in mode engelle, the default.
        if (t.Tam("asiri_yuk") != 0 && AyarMetin(app, "asiri_yuk_modu", "engelle") == "engelle") kilit.Add("Aşırı yük");
        t["kilit_nedeni"] = kilit.Count > 0 ? string.Join(", ", kilit) : null;
        if (kilit.Count > 0)
        {
            // A lock that a manager already lifted with the same reason stays lifted without a new
            // manager check.
            var korunan = eski != null && eski.Tam("yonetici_onay") != 0 && eski["kilitli"] != null && eski.Tam("kilitli") == 0 && eski.MetinVeyaNull("kilit_nedeni") == t.MetinVeyaNull("kilit_nedeni");
            // The ticket stays unlocked only with a manager approval flag.
            if (t.Tam("yonetici_onay") != 0)
            {
                if (!korunan)
                {
                    // Lifting a new lock needs a manager and a reason.
                    if (!yonetici) throw new Hata("Risk / aşırı yük kilidini yalnızca yönetici açabilir.");
                    if (Metin(t["onay_gerekcesi"]).Length == 0) throw new Hata("Kilit onayı için gerekçe yazın.");
                    t["onaylayan"] = kullaniciId ?? t["onaylayan"];
                    t["onay_zamani"] = Tr.Simdi();
                }
                // Unlocked once approved; otherwise the ticket stays locked.
                t["kilitli"] = 0;
            }
            else t["kilitli"] = 1;
        }
        else t["kilitli"] = 0;

        // Outgoing movements need a dispatch note; incoming ones are marked as not needing one.
        if (Cikis.Contains(hareket))
        {
            // A dispatch number is assigned once, on the completing save, when none was entered.
            if (tamamlandi && Metin(t["irsaliye_no"]).Length == 0)
            {
                var ikinci = t.Metin("ikinci_tartim_zamani");
                // The year comes from the second-weighing time, or the current year when that is
                // shorter than four characters.
                t["irsaliye_no"] = IrsaliyeNo(app, t.TamVeyaNull("ruhsat_id"), ikinci.Length >= 4 ? ikinci[..4] : Saat.Simdi.Year.ToString(Inv));
                t["irsaliye_tarihi"] = t["ikinci_tartim_zamani"];
            }
            // A blank or gerekmiyor e-dispatch state becomes hazir.
            if (t.Bos("e_irsaliye_durum") || t.Metin("e_irsaliye_durum") == "gerekmiyor") t["e_irsaliye_durum"] = "hazir";
        }
        else t["e_irsaliye_durum"] = "gerekmiyor";

        // Duplicate codes are removed before storing.
        liste = liste.Distinct().ToList();
        t["supheli_nedenleri"] = liste.Count > 0 ? string.Join(",", liste) : null;
        t["supheli"] = liste.Count > 0 ? 1 : 0;
        // Review goes to bekliyor when the ticket has just become suspicious or has gained codes;
        // otherwise an existing review decision stays.
        if (liste.Count == 0) t["supheli_inceleme"] = "gerekmez";
        else if (t.MetinVeyaNull("supheli_inceleme") is null or "" or "gerekmez" || liste.Count > nedenler.Count) t["supheli_inceleme"] = "bekliyor";

        // A new ticket records the current user as operator when none is given.
        if (eski == null && t.Bos("kantarci_id")) t["kantarci_id"] = kullaniciId;
        // Warnings are de-duplicated and cut to 500 characters.
        var birlesik = string.Join(" · ", uyari.Distinct()); t["uyarilar"] = birlesik.Length > 0 ? Tr.AltMetin(birlesik, 0, 500) : null;
        return t;
    }

    /// <summary>Fiş kaydedildikten sonra: son on sapmasız tartımın dara ortalaması → araç kartı.</summary>
    public static void TartimSonra(Kayit t, Uygulama app)
    {
        // Only completed two-weighing tickets with a vehicle update the average.
        if (t.Bos("arac_id") || t.Metin("dara_turu") != "anlik" || !Tamam.Contains(t.Metin("durum"))) return;
        // The vehicle's last ten tares, leaving out tickets flagged for tare deviation, so those
        // values do not shift the average.
        var son = app.Db.Kolon("SELECT `dara_kg` FROM `tartim` WHERE `arac_id` = ? AND `dara_turu` = 'anlik' AND `durum` IN ('tamamlandi','iptal_talebi') AND `dara_kg` IS NOT NULL AND (`supheli_nedenleri` IS NULL OR `supheli_nedenleri` NOT LIKE ?) ORDER BY `ikinci_tartim_zamani` DESC LIMIT 10", t.Tam("arac_id"), "%dara_sapmasi%");
        // The average is rounded to whole kg and written to the vehicle card.
        if (son.Count > 0)
            app.Db.Guncelle("arac", new Kayit { ["son_dara_ort_kg"] = (long)Yuvarla(son.Sum(x => Cevir.Ondalik(x)) / son.Count) }, t.Tam("arac_id"));
    }

    /// <summary>Yalnızca ilk tartımdaki fiş silinebilir.</summary>
    public static void TartimSilOnce(Kayit t)
    {
        // Only tickets still at first weighing may be deleted.
        if (t.Metin("durum") != "ilk_tartim")
            throw new Hata("Tamamlanmış kantar fişi silinemez; iptal talebi açın (yönetici onaylar). Fiş numarası boşa düşmez, İPTAL damgasıyla listede kalır.");
    }

    // --------------------------------------------------------------- fiş kodu

    /// <summary>Kantar fişinin içerik imzası: fis_no, plaka, net, ikinci zaman ve kimliğin
    /// SHA-256 özetinin ilk 10 onaltılık hanesi.</summary>
    public static string FisKodu(Kayit t)
    {
        // Fields are joined with | and hashed as UTF-8, so a change to any of them changes the
        // code.
        var s = t.Metin("fis_no") + "|" + t.Metin("plaka") + "|" + t.Metin("net_kg") + "|" + t.Metin("ikinci_tartim_zamani") + "|" + t.Id.ToString(Inv);
        // The first ten characters of the upper-case hex SHA-256 digest.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s))).Substring(0, 10);
    }

    // --------------------------------------------------------------- küçük yardımcılar

    /// <summary>Ondalık yuvarlama (ortadaki değer sıfırdan uzağa).</summary>
    public static decimal Yuvarla(decimal x, int basamak = 0) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);

    /// <summary>Serinin ilk 10 hanesi — "yyyy-MM-dd HH:mm" biçimli zaman da gün olarak okunur.</summary>
    public static string Gun(object? s)
    {
        // Text shorter than ten characters is returned whole.
        var m = Cevir.Metin(s);
        return m.Length >= 10 ? m[..10] : m;
    }

    /// <summary>Kırpılmış metin; null ise boş.</summary>
    public static string Metin(object? x) => x is null ? string.Empty : Cevir.Metin(x).Trim();

    public static object? Ayar(Uygulama app, string k, object? varsayilan = null)
    {
        // An empty setting counts as unset and falls back to the default.
        var v = app.SektorAyar(k, varsayilan);
        return v is null or "" ? varsayilan : v;
    }

    /// <summary>
    /// Setting read as a decimal, with the default when unset.
    /// </summary>
    public static decimal AyarOndalik(Uygulama app, string k, decimal varsayilan) => Cevir.Ondalik(Ayar(app, k, varsayilan));

    public static long AyarTam(Uygulama app, string k, long varsayilan) => Cevir.Tam(Ayar(app, k, varsayilan));
    public static string AyarMetin(Uygulama app, string k, string? varsayilan) => Cevir.Metin(Ayar(app, k, varsayilan));

    /// <summary>Oturumsuz sistem yolu.</summary>
    public static bool Sistem(Uygulama app) => !app.Kimlik.Girisli;

    /// <summary>
    /// The system path counts as manager, so sessionless calls pass every manager check.
    /// </summary>
    public static bool Yonetici(Uygulama app) => Sistem(app) || app.Kimlik.Yonetici;

    /// <summary>Parayı gören roller (üretim şefi / kantar operatörü görmez) — sistem yolu görür.</summary>
    public static bool ParaGorur(Uygulama app) => Sistem(app) || app.Kimlik.Rol is "yonetici" or "ofis" || app.Kimlik.Yonetici;

    /// <summary>İki alan değeri aynı mı: ikisi de boşsa, sayısalsa 0,0001 toleransla, değilse kırpılmış metinle.</summary>
    public static bool Ayni(object? a, object? b)
    {
        // Two blank values are equal.
        if (Cevir.NullVeyaBos(a) && Cevir.NullVeyaBos(b)) return true;
        // Numeric values equal within 0.0001, so 5 and 5.00 match.
        if (Cevir.SayisalMi(a) && Cevir.SayisalMi(b)) return Math.Abs(Cevir.Ondalik(a) - Cevir.Ondalik(b)) < 0.0001m;
        // Otherwise the values are compared as trimmed text.
        return Cevir.Metin(a).Trim() == Cevir.Metin(b).Trim();
    }

    /// <summary>İki tarih/zaman arasındaki gün farkı (ilk 10 hane okunur); okunamazsa 0.</summary>
    public static int GunFark(object? a, object? b)
    {
        // Only the first ten characters of each value are parsed.
        var tarihA = Tr.TarihCoz(Gun(a));
        var tarihB = Tr.TarihCoz(Gun(b));
        // Day difference b − a, rounded; 0 when either side cannot be read.
        return tarihA is null || tarihB is null ? 0 : (int)Math.Round((tarihB.Value.Date - tarihA.Value.Date).TotalDays, MidpointRounding.AwayFromZero);
    }
    public static string Tarih(DateTime t) => t.ToString("yyyy-MM-dd", Inv);

    public static string TarihSaat(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    public static string GunEkle(int n) => Tarih(Saat.Bugun.AddDays(n));

    /// <summary>
    /// Splits on commas, trimming the entries and dropping empty ones.
    /// </summary>
    public static List<string> Nedenler(object? s) =>
        Cevir.Metin(s).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    public static string RiskEtiketi(string durum) => durum switch { "yesil" => "Yeşil", "sari" => "Sarı", "kirmizi" => "Kırmızı", _ => "—" };
    public static string RiskRengi(string durum) => durum is "yesil" or "sari" or "kirmizi" ? durum : "gri";

    /// <summary>İlk aktif ruhsat; yoksa null.</summary>
    public static long? IlkRuhsat(Uygulama app)
    {
        // Lowest id among active ruhsats.
        var id = app.Db.DegerTam("SELECT `id` FROM `ruhsat` WHERE `aktif` = 1 ORDER BY `id` LIMIT 1");
        return id == 0 ? null : id;
    }

    public static string PatlayiciAdi(string? tur) =>
        tur != null && Patlayici.TryGetValue(tur, out var p) ? p.Ad : tur ?? string.Empty;

    public static string PatlayiciBirimi(string? tur) =>
        tur != null && Patlayici.TryGetValue(tur, out var p) ? p.Birim : string.Empty;

    // --------------------------------------------------------------- stok bileşenleri / maliyet

    /// <summary>Ürün stoğunun bileşenleri: onaylı stok fişleri ve tamamlanmış tartımlar.</summary>
    public static StokBilesen StokBilesenleri(Uygulama app, long urunId, string? bas = null, string? bit = null, long? haricTartim = null, long? haricFis = null)
    {
        // Slip and ticket sums are kept apart, each with its own filter and parameter list.
        var db = app.Db;
        var b = new StokBilesen();
        var fisFiltre = string.Empty;
        var fp = new List<object?> { urunId };
        // The optional date bounds and excluded slip id apply to both slip queries, which share
        // fisFiltre and fp.
        if (!string.IsNullOrEmpty(bas)) { fisFiltre += " AND f.`tarih` >= ?"; fp.Add(bas); }
        if (!string.IsNullOrEmpty(bit)) { fisFiltre += " AND f.`tarih` <= ?"; fp.Add(bit); }
        if (haricFis > 0) { fisFiltre += " AND f.`id` <> ?"; fp.Add(haricFis); }
        // Only approved slips count. Count slips contribute their difference, not the measured
        // tons.
        foreach (var s in db.Satirlar("SELECT f.`tur` AS tur, COALESCE(SUM(k.`miktar_ton`),0) AS m, COALESCE(SUM(k.`fark_ton`),0) AS fk FROM `stok_kalem` k JOIN `stok_fis` f ON f.`id` = k.`stok_fis_id` WHERE k.`urun_id` = ? AND f.`onay_durumu` = 'onaylandi'" + fisFiltre + " GROUP BY f.`tur`", fp.ToArray()))
        {
            switch (s.Metin("tur"))
            {
                case "vardiya_uretim": b.Uretim += s.Ondalik("m"); break;
                case "acilis": b.Acilis += s.Ondalik("m"); break;
                case "fire_duzeltme": b.Duzeltme += s.Ondalik("m"); break;
                // Slip types not listed are ignored.
                case "sayim": b.Sayim += s.Ondalik("fk"); break;
            }
        }
        // Raw-material feed is charged to the tuvenan product named on shift slips, with the same
        // filter and parameters.
        b.TuvenanTuketim = db.DegerOndalik("SELECT COALESCE(SUM(f.`tuvenan_beslenen_ton`),0) FROM `stok_fis` f WHERE f.`tuvenan_urun_id` = ? AND f.`tur` = 'vardiya_uretim' AND f.`onay_durumu` = 'onaylandi'" + fisFiltre, fp.ToArray());
        var tartimFiltre = string.Empty;
        var tp = new List<object?> { urunId };
        // Date bounds are widened to the full day for the datetime column.
        if (!string.IsNullOrEmpty(bas)) { tartimFiltre += " AND `ikinci_tartim_zamani` >= ?"; tp.Add(bas + " 00:00:00"); }
        if (!string.IsNullOrEmpty(bit)) { tartimFiltre += " AND `ikinci_tartim_zamani` <= ?"; tp.Add(bit + " 23:59:59"); }
        if (haricTartim > 0) { tartimFiltre += " AND `id` <> ?"; tp.Add(haricTartim); }
        foreach (var s in db.Satirlar("SELECT `hareket_tipi` AS tip, COALESCE(SUM(`net_ton`),0) AS ton FROM `tartim` WHERE `urun_id` = ? AND `durum` IN ('tamamlandi','iptal_talebi')" + tartimFiltre + " GROUP BY `hareket_tipi`", tp.ToArray()))
        {
            var ton = s.Ondalik("ton");
            var tip = s.Metin("tip");
            // Movement types other than those listed are ignored.
            if (Giris.Contains(tip)) b.Giris += ton;
            else if (tip == "satis") b.Satis += ton;
            else if (tip == "ic_kullanim") b.IcKullanim += ton;
            else if (tip == "transfer_cikis") b.Transfer += ton;
        }
        return b;
    }

    /// <summary>
    /// Balance from the beginning up to the date; a null date takes every record.
    /// </summary>
    public static decimal UrunStok(Uygulama app, long urunId, string? tarih = null, long? haricTartim = null, long? haricFis = null) =>
        StokBilesenleri(app, urunId, null, tarih, haricTartim, haricFis).Net;

    /// <summary>Son 30 günün ocak başı ortalama satış birimi; satış yoksa ürün liste fiyatı.</summary>
    public static decimal OrtBirim(Uygulama app, long urunId, string? tarih = null)
    {
        // A blank date means today.
        tarih = string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih;
        // Gate price per sold ton over the 30 days up to the date.
        var s = app.Db.Satir("SELECT COALESCE(SUM(`ocak_basi_tutar`),0) AS t, COALESCE(SUM(`net_ton`),0) AS ton FROM `tartim` WHERE `urun_id` = ? AND `hareket_tipi` = 'satis' AND `durum` IN ('tamamlandi','iptal_talebi') AND `ikinci_tartim_zamani` >= ? AND `ikinci_tartim_zamani` <= ?", urunId, Tr.TarihEkle(tarih, -30, "day") + " 00:00:00", tarih + " 23:59:59");
        if (s != null && s.Ondalik("ton") > 0) return Yuvarla(s.Ondalik("t") / s.Ondalik("ton"), 2);
        // Without sales, the product's list price is used, or 0 for an unknown product.
        return app.Bul("urun", urunId)?.Ondalik("liste_fiyat_ton") ?? 0;
    }

    /// <summary>Cari bakiye: onaylı satış − diğer faturalar − tahsilat + ödeme.</summary>
    public static decimal CariBakiye(Uygulama app, long cariId)
    {
        var db = app.Db;
        decimal satis = 0, diger = 0;
        // Approved sales invoices raise the balance; every other approved type, returns included,
        // lowers it.
        foreach (var s in db.Satirlar("SELECT `tur`, COALESCE(SUM(`genel_toplam`),0) AS t FROM `fatura` WHERE `cari_id` = ? AND `durum` = 'onaylandi' GROUP BY `tur`", cariId))
        {
            if (s.Metin("tur") == "satis") satis += s.Ondalik("t");
            else diger += s.Ondalik("t");
        }
        // Collections leave out bounced and returned cheques, as in CariKapama.
        var tahsil = db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `cari_id` = ? AND `yon` = 'tahsilat' AND (`cek_durum` IS NULL OR `cek_durum` NOT IN ('karsiliksiz','iade'))", cariId);
        var odeme = db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `cari_id` = ? AND `yon` = 'odeme'", cariId);
        // A positive balance means the customer owes: 10000 in sales less 3000 collected gives
        // 7000.00.
        return Yuvarla(satis - diger - tahsil + odeme, 2);
    }

    /// <summary>Henüz onaylı faturaya bağlanmamış (faturasız ya da taslak faturalı) tamamlanmış satış fişlerinin toplamı.</summary>
    public static decimal CariFaturasiz(Uygulama app, long cariId, long? haricId = null) =>
        app.Db.DegerOndalik("SELECT COALESCE(SUM(`genel_toplam`),0) FROM `tartim` WHERE `cari_id` = ? AND `hareket_tipi` = 'satis' AND `durum` IN ('tamamlandi','iptal_talebi') AND (`fatura_id` IS NULL OR `fatura_id` NOT IN (SELECT `id` FROM `fatura` WHERE `durum` = 'onaylandi')) AND `id` <> ?", cariId, haricId ?? 0);

    /// <summary>Portföydeki / tahsildeki çek ve senetler.</summary>
    public static decimal CariCek(Uygulama app, long cariId) =>
        app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `cari_id` = ? AND `yon` = 'tahsilat' AND `odeme_turu` IN ('cek','senet') AND `cek_durum` IN ('portfoyde','tahsilde')", cariId);

    /// <summary>Cari risk durumu: kara liste, limit aşımı, limite yaklaşma ve gecikmiş bakiye.</summary>
    public static Risk CariRisk(Uygulama app, Kayit? cari, decimal ek = 0m, long? haricId = null)
    {
        // Without a customer, only the extra amount is reported and the state stays yesil.
        var r = new Risk { Ek = ek, Toplam = ek };
        if (cari == null) return r;
        var id = cari.Id;
        r.Bakiye = CariBakiye(app, id);
        r.Faturasiz = CariFaturasiz(app, id, haricId);
        // Open cheques count only when the customer is set to include them.
        r.Cek = cari.Tam("cekleri_riske_kat") != 0 ? CariCek(app, id) : 0;
        r.Toplam = Yuvarla(r.Bakiye + r.Faturasiz + r.Cek + ek, 2);
        // Advance-paying customers always have checks on, with a limit of 0, so any positive
        // exposure exceeds it.
        var avansli = cari.Metin("odeme_sekli") == "avansli";
        r.Kontrol = avansli || cari.Tam("risk_kontrolu") == 1;
        r.Limit = avansli ? 0 : cari.Ondalik("risk_limiti");
        var gecikme = (int)AyarTam(app, "gecikme_gun", 30);
        // Approved sales invoices with no due date, or due on or after today minus the grace days;
        // the rest of the balance counts as overdue.
        var vadesiGecmemis = app.Db.DegerOndalik("SELECT COALESCE(SUM(`genel_toplam`),0) FROM `fatura` WHERE `cari_id` = ? AND `tur` = 'satis' AND `durum` = 'onaylandi' AND (`vade_tarihi` IS NULL OR `vade_tarihi` >= ?)", id, Tr.TarihEkle(Tr.Bugun(), -gecikme, "day"));
        // Overdue never goes below 0.
        r.Gecikmis = Yuvarla(Math.Max(0, r.Bakiye - vadesiGecmemis), 2);
        var sariYuzde = AyarOndalik(app, "risk_sari_yuzde", 90);
        // Rules are checked in order and the first match wins: blacklist, over limit, near limit,
        // overdue.
        if (cari.Tam("kara_liste") != 0)
        {
            r.Durum = "kirmizi";
            r.Neden = "Kara listede";
        }
        else if (r.Kontrol && r.Toplam > r.Limit + 0.01m)
        {
            // Exceeding the limit by more than 0.01 turns the state red.
            r.Durum = "kirmizi";
            r.Neden = avansli ? "Avans bakiyesi yetersiz" : "Risk limiti aşılıyor";
        }
        else if (r.Kontrol && r.Limit > 0 && r.Toplam >= r.Limit * sariYuzde / 100)
        {
            // With a limit of 100000 and 90%, the state turns yellow from 90000 and red above
            // 100000.01.
            r.Durum = "sari";
            r.Neden = "Limitin %" + Tr.SayiKisa(sariYuzde, 4) + "'ına yaklaştı";
        }
        else if (r.Gecikmis > 0.01m)
        {
            // Overdue balance alone only turns the state yellow.
            r.Durum = "sari";
            r.Neden = "Vadesi " + gecikme.ToString(Inv) + " günü geçmiş açık bakiye var";
        }
        // Usage percent is set only when a positive limit is checked.
        if (r.Kontrol && r.Limit > 0) r.Kullanim = Yuvarla(r.Toplam / r.Limit * 100, 1);
        return r;
    }

    /// <summary>Sözleşmeye yapılan sevkiyat (fiyat birimine göre ton ya da m³).</summary>
    public static decimal SozlesmeSevk(Uygulama app, long sozlesmeId, long? haricId = null) =>
        Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(CASE WHEN `fiyat_birimi` = 'm3' THEN `m3` ELSE `net_ton` END),0) FROM `tartim` WHERE `sozlesme_id` = ? AND `durum` IN ('tamamlandi','iptal_talebi') AND `id` <> ?", sozlesmeId, haricId ?? 0), 3);

    /// <summary>Satış fişinin fiyatı: tarihte geçerli aktif sözleşme (şantiyeye özel olan önce), yoksa ürün liste fiyatı.</summary>
    public static Fiyat FiyatCoz(Uygulama app, Kayit t, Kayit? urun)
    {
        // The day comes from the second weighing, else the first, else today.
        var gun = Gun(t.MetinVeyaNull("ikinci_tartim_zamani") ?? t.MetinVeyaNull("ilk_tartim_zamani") ?? Tr.Bugun());
        // An empty result falls back to today.
        if (gun.Length == 0) gun = Tr.Bugun();
        if (!t.Bos("cari_id") && !t.Bos("urun_id"))
        {
            Kayit? secilen = null;
            var teslim = t.MetinVeyaNull("teslim_sekli") ?? "ocak_teslim";
            var kosul = new Kosul { ["durum"] = "aktif", ["cari_id"] = t.Tam("cari_id"), ["urun_id"] = t.Tam("urun_id"), ["teslim_sekli"] = teslim };
            // Newest contract first. A contract for this exact site wins at once; otherwise the
            // newest matching contract without a site is kept.
            foreach (var s in app.Listele("sozlesme", kosul, "id DESC"))
            {
                // Contracts not yet started on the ticket day are skipped.
                if (!s.Bos("baslangic") && string.CompareOrdinal(s.Metin("baslangic"), gun) > 0) continue;
                if (!s.Bos("bitis") && string.CompareOrdinal(s.Metin("bitis"), gun) < 0) continue;
                if (!s.Bos("santiye_id"))
                {
                    // A contract tied to a different site is skipped.
                    if (s.Tam("santiye_id") != t.Tam("santiye_id")) continue;
                    secilen = s;
                    break;
                }
                // Keeps the first contract without a site as a fallback.
                secilen ??= s;
            }
            if (secilen != null)
            {
                var birim = secilen.Metin("fiyat_birimi");
                // A blank unit defaults to ton, and a blank freight price stays null.
                return new Fiyat(secilen.Id, birim.Length > 0 ? birim : "ton", secilen.Ondalik("birim_fiyat"),
                    !Cevir.NullVeyaBos(secilen["nakliye_birim"]) ? secilen.Ondalik("nakliye_birim") : null,
                    (int)secilen.Tam("fiyata_nakliye_dahil"), "sozlesme");
            }
        }
        // m3 is used only when it is the product's default unit and a positive m³ list price
        // exists.
        var fiyatBirimi = urun?.Metin("varsayilan_fiyat_birimi") == "m3" && (urun?.Ondalik("liste_fiyat_m3") ?? 0) > 0 ? "m3" : "ton";
        return new Fiyat(null, fiyatBirimi, fiyatBirimi == "m3" ? urun!.Ondalik("liste_fiyat_m3") : urun?.Ondalik("liste_fiyat_ton") ?? 0, null, 0, "liste");
    }

    /// <summary>Aracın azami yüklü ağırlığı: kartta yoksa dingil sayısına göre ayardan (varsayılan tablo).</summary>
    public static long AzamiAgirlik(Uygulama app, Kayit? arac)
    {
        // Without a vehicle there is no limit, so the overload check is skipped.
        if (arac == null) return 0;
        if (arac.Tam("azami_yuklu_agirlik_kg") > 0) return arac.Tam("azami_yuklu_agirlik_kg");
        var dingil = arac.Tam("dingil_sayisi");
        // Single-axle or unknown vehicles get no limit.
        if (dingil <= 1) return 0;
        // Counts above 5 use the 5-axle setting.
        var n = Math.Min(dingil, 5);
        long varsayilan = n switch { 2 => 18000, 3 => 26000, 4 => 32000, _ => 40000 };
        // For example, 3 axles read dingil_3 with a default of 26000.
        return AyarTam(app, "dingil_" + n.ToString(Inv), varsayilan);
    }

    /// <summary>Zaman mesai dışında mı (pazar ve mesai saatleri ayardan).</summary>
    public static bool MesaiDisi(Uygulama app, string zaman)
    {
        // Unreadable times are never off-hours.
        var z = Cevir.Tarih(zaman);
        if (z == null) return false;
        // A day value of 7 is off-hours when pazar_mesai_disi is nonzero.
        if (Tr.IsoGun(z.Value) == 7 && AyarTam(app, "pazar_mesai_disi", 1) != 0) return true;
        // Hours as a decimal: 18:30 is 18.5, inside a 7–19 day, while 19:00 is outside.
        var saat = z.Value.Hour + z.Value.Minute / 60m;
        return saat < AyarOndalik(app, "mesai_bas", 7) || saat >= AyarOndalik(app, "mesai_bit", 19);
    }

    /// <summary>Sıradaki irsaliye numarası: 3 harfli seri (yoksa IRS) + yıl + 9 haneli sıra.</summary>
    public static string IrsaliyeNo(Uygulama app, long? ruhsatId, string yil)
    {
        // IRS is used unless the ruhsat has a three-letter series.
        var seri = "IRS";
        if (ruhsatId != null && ruhsatId > 0)
        {
            var r = app.Bul("ruhsat", ruhsatId.Value);
            // The stored series is normalized the same way as in RuhsatOnce.
            var s = Regex.Replace(r?.Metin("irsaliye_seri") ?? string.Empty, "[^A-Za-z]", string.Empty).ToUpperInvariant();
            if (s.Length == 3) seri = s;
        }
        var onek = seri + yil;
        // The highest existing number with the prefix, by text order, which follows numeric order
        // because the suffix is zero-padded.
        var son = app.Db.DegerMetin("SELECT `irsaliye_no` FROM `tartim` WHERE `irsaliye_no` LIKE ? ORDER BY `irsaliye_no` DESC LIMIT 1", onek + "%");
        // The next number is one above the last: ABC2024000000041 gives ABC2024000000042.
        var sira = !string.IsNullOrEmpty(son) ? Cevir.Tam(son[onek.Length..]) + 1 : 1;
        return onek + sira.ToString(Inv).PadLeft(9, '0');
    }

    // --------------------------------------------------------------- MAPEG dönem kilidi

    /// <summary>Ruhsat kapsamlı MAPEG dönem kilidi anahtarı: <c>mapeg_kilit_&lt;ruhsat&gt;_&lt;yıl&gt;</c>.</summary>
    static string KilitAnahtari(long ruhsatId, int yil) => "mapeg_kilit_" + ruhsatId.ToString(Inv) + "_" + yil.ToString(Inv);

    /// <summary>Bir ruhsat için yılın kilit kanıtı — kilitli değilse <c>null</c> döner.</summary>
    public static string? DonemKilidi(Uygulama app, long? ruhsatId, int yil)
    {
        // A missing or non-positive ruhsat or year is never locked.
        if (ruhsatId == null || ruhsatId <= 0 || yil <= 0) return null;
        var kayit = app.Ayar(KilitAnahtari(ruhsatId.Value, yil));
        // Any non-blank stored value means the year is locked.
        return !string.IsNullOrWhiteSpace(kayit) ? kayit : null;
    }

    /// <summary>Kilitli yıla kayıt/güncelleme/silmeyi engeller.</summary>
    public static void DonemKilidiDenetle(Uygulama app, object? ruhsatId, object? tarih, string ne)
    {
        // No lock applies without a positive ruhsat or a readable year in the first four
        // characters.
        var r = Cevir.TamVeyaNull(ruhsatId);
        var gun = Gun(tarih);
        // The year is parsed from the first four characters of the date.
        if (r == null || r <= 0 || gun.Length < 4 || !int.TryParse(gun[..4], System.Globalization.NumberStyles.Integer, Inv, out var yil)) return;
        if (DonemKilidi(app, r, yil) != null)
            throw new Hata(yil.ToString(Inv) + " yılı bu ocak için MAPEG faaliyet raporuna bildirildi ve dönem kilitlendi; " + ne + " girilemez ya da değiştirilemez. Gerekirse yönetici Devlet hakkı ve MAPEG ekranından kilidi açar.");
    }

    /// <summary>MAPEG dönemini kilitler (yalnızca yönetici); kilit kanıtı zaman ve kullanıcıdır.</summary>
    public static void DonemKilitle(Uygulama app, long ruhsatId, int yil)
    {
        if (!Yonetici(app)) throw new Hata("MAPEG dönemini yalnızca yönetici kilitleyebilir.");
        // The lock record is the time and the user, or Sistem on the sessionless path.
        var kim = app.Kimlik.Girisli ? app.Kimlik.KullaniciAdSoyad : "Sistem";
        // This is the value DonemKilidi later finds and treats as locked.
        app.AyarYaz(KilitAnahtari(ruhsatId, yil), Tr.TarihSaatBicim(Tr.Simdi()) + " · " + kim);
        app.KayitEkle("donem_kilit", "ruhsat", ruhsatId, yil.ToString(Inv) + " MAPEG dönemi kilitlendi");
    }

    /// <summary>MAPEG dönem kilidini açar (yalnızca yönetici) — dönem yeniden düzenlenebilir.</summary>
    public static void DonemKilidiAc(Uygulama app, long ruhsatId, int yil)
    {
        if (!Yonetici(app)) throw new Hata("MAPEG dönem kilidini yalnızca yönetici açabilir.");
        // Unlocking writes an empty value, which DonemKilidi reads as unlocked.
        app.AyarYaz(KilitAnahtari(ruhsatId, yil), string.Empty);
        app.KayitEkle("donem_kilit_ac", "ruhsat", ruhsatId, yil.ToString(Inv) + " MAPEG dönem kilidi açıldı");
    }
}
