/*
 * Builds four report pages, each one a static method that takes the application and the page
 * context. Each method queries records through app.Listele with a Kosul filter, aggregates them in
 * memory and returns a UI tree of cards, stat tiles and tables. Supheli counts suspicious
 * completed weigh tickets per operator, reason and plate. Risk ages open customer balances into
 * overdue buckets. Patlayici lists explosive movements in time order beside current stock, and
 * TonMaliyet shows monthly cost per ton for one license. Risk, Patlayici and TonMaliyet return a
 * SayfaIcerigi with an Excel button whose closure reuses the rows built for the screen, and Risk
 * and TonMaliyet return only a warning when Ocb.ParaGorur is false.
 */
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace OcakBasiPro;

/// <summary>
/// Raporlar: şüpheli işlem, risk/alacak yaşlandırma, patlayıcı defteri ve
/// aylık ton başı maliyet.
/// </summary>
public static class OcbRaporlar
{
    /// <summary>
    /// Formats counts and ids with no culture-specific digits or separators, including the id
    /// strings that the license selector uses as its values.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // =====================================================================
    // Şüpheli işlem
    // =====================================================================

    public static object Supheli(Uygulama app, SayfaBaglami b)
    {
        // The period defaults to 30 days back. The date strings get start and end times appended
        // so that records from the whole final day are included.
        var (bas, bit) = OcbArayuz.Donem(b, Ocb.GunEkle(-30));
        // Only tickets with status Ocb.Tamam are read, filtered on the second weighing time with
        // both ends inclusive, newest first.
        var fisler = app.Listele("tartim", new Kosul { ["durum"] = Ocb.Tamam, ["ikinci_tartim_zamani >="] = bas + " 00:00:00",
            ["ikinci_tartim_zamani <="] = bit + " 23:59:59" }, "ikinci_tartim_zamani DESC");

        // A list of tuples keeps operators in first-seen order, which is newest-ticket order. The
        // tuples are immutable, so every count change replaces the element at index k.
        var kantarci = new List<(string Ad, int Fis, int Supheli)>();
        var neden = new Dictionary<string, int>();
        var plaka = new Dictionary<string, int>();
        decimal darakayip = 0;
        foreach (var r in fisler)
        {
            // Tickets with no operator are pooled under one "Belirsiz" row.
            string ad = r.Bos("kantarci_id") ? "Belirsiz" : app.KullaniciAdi(r.Tam("kantarci_id"));
            int k = kantarci.FindIndex(x => x.Ad == ad);
            if (k < 0) { kantarci.Add((ad, 0, 0)); k = kantarci.Count - 1; }
            kantarci[k] = (ad, kantarci[k].Fis + 1, kantarci[k].Supheli);
            if (r.Tam("supheli") != 0)
            {
                kantarci[k] = (ad, kantarci[k].Fis, kantarci[k].Supheli + 1);
                // A ticket with several reasons is counted once under each reason, so the reason
                // counts can add up to more than the number of suspicious tickets.
                foreach (var n in Ocb.Nedenler(r["supheli_nedenleri"]))
                    neden[n] = neden.GetValueOrDefault(n) + 1;
                plaka[r.Metin("plaka")] = plaka.GetValueOrDefault(r.Metin("plaka")) + 1;
                // The loss is estimated only for flagged tickets whose reason text contains
                // dara_sapmasi as a substring. A positive net tonnage is required because the unit
                // price below divides by it.
                if (r.Metin("supheli_nedenleri").Contains("dara_sapmasi", StringComparison.Ordinal)
                    && r.Ondalik("net_ton") > 0)
                {
                    // The ticket's own price per ton, or zero when it has no goods amount. For
                    // example, 12000 over 30 tons gives 400.
                    decimal birim = r.Ondalik("mal_tutari") > 0 ? r.Ondalik("mal_tutari") / r.Ondalik("net_ton") : 0;
                    // The deviation is taken as an absolute value in kg and converted to tons. For
                    // example, -250 kg gives 0.25 t × 400 = 100 added to the loss.
                    darakayip += Math.Abs(r.Ondalik("dara_sapma_kg")) / 1000 * birim;
                }
            }
        }
        var kantarciSatirlari = kantarci.Select(d =>
        {
            // Suspicious share as a percentage, colored red above 10, yellow above 5 and green
            // otherwise. For example, 3 of 40 tickets gives 7.5 and yellow; exactly 10 stays
            // yellow and exactly 5 stays green.
            decimal oran = d.Fis > 0 ? (decimal)d.Supheli / d.Fis * 100 : 0;
            return (object[])[d.Ad, d.Fis.ToString(Inv), d.Supheli.ToString(Inv),
                Ui.Rozet("%" + Tr.SayiBicim(oran, 1), oran > 10 ? "kirmizi" : oran > 5 ? "sari" : "yesil")];
        }).ToList();
        // Reason codes are mapped to labels through Ocb.Supheli, and codes with no label are shown
        // as they are.
        var nedenler = neden.OrderByDescending(x => x.Value)
            .Select(x => (object[])[Ocb.Supheli.GetValueOrDefault(x.Key, x.Key), x.Value.ToString(Inv)]).ToList();
        var plakalar = plaka.OrderByDescending(x => x.Value).Take(10)
            .Select(x => (object[])[x.Key, x.Value.ToString(Inv)]).ToList();
        // Counts suspicious tickets, not reasons, because each ticket added at most one to its
        // operator's Supheli.
        int toplam = kantarci.Sum(x => x.Supheli);

        // The share hint on the suspicious tile is null when there are no tickets, which avoids
        // dividing by zero. The loss figure is replaced by a dash for users who may not see money.
        return Ui.Dikey(16,
            Ui.Kart(OcbArayuz.DonemCubugu(b, bas, bit)),
            Ui.Izgara([
                Ui.Istatistik("Tamamlanan fiş", fisler.Count.ToString(Inv), "terazi"),
                Ui.Istatistik("Şüpheli fiş", toplam.ToString(Inv), "uyari",
                    toplam > 0 ? "kirmizi" : "yesil", fisler.Count > 0 ? "%" + Tr.SayiBicim((decimal)toplam / fisler.Count * 100, 1) : null),
                Ui.Istatistik("Olası kayıp (dara sapması)", Ocb.ParaGorur(app) ? Tr.ParaBicim(darakayip, "₺") : "—",
                    "para", "turuncu", "Sapma × fişin ton fiyatı")], 3, 16, 200),
            Ui.Izgara([
                Ui.Kart(Ui.Tablo(
                    [new("Kantarcı", false, "2*"), new("Fiş", true), new("Şüpheli", true), new("Oran")],
                    kantarciSatirlari, boşMetin: "Kayıt yok."), "Kantarcı bazında"),
                Ui.Kart(Ui.Tablo([new("Neden", false, "*"), new("Adet", true)], nedenler, boşMetin: "Şüpheli fiş yok."), "Neden bazında"),
                Ui.Kart(Ui.Tablo([new("Plaka", false, "*"), new("Şüpheli", true)], plakalar, boşMetin: "Şüpheli fiş yok."),
                    "En çok işaretlenen plakalar")], 3, 16, 300));
    }

    // =====================================================================
    // Risk ve alacak yaşlandırma
    // =====================================================================

    public static object Risk(Uygulama app, SayfaBaglami b)
    {
        // Money-visibility gate: without it the page returns only a warning, and no query runs.
        if (!Ocb.ParaGorur(app))
            return Ui.Uyari("Bu rapor yalnızca yönetici ve ofis tarafından görüntülenebilir.");

        var satirlar = new List<object[]>();
        var excel = new List<IReadOnlyList<object>>();
        // Column totals for the footer row. y0 to y3 accumulate the four aging buckets across all
        // customers.
        decimal tBakiye = 0, tFaturasiz = 0, tToplam = 0, tPortfoy = 0;
        decimal y0 = 0, y1 = 0, y2 = 0, y3 = 0;
        var bugun = Tr.Bugun();
        // Only customer accounts are read, ordered by title.
        foreach (var c in app.Listele("cari", new Kosul { ["tur"] = "musteri" }, "unvan ASC"))
        {
            var risk = Ocb.CariRisk(app, c);
            decimal portfoy = Ocb.CariCek(app, c.Id);
            // Skips customers whose balance, unbilled amount and portfolio cheques are all below
            // one cent. The balance is checked by absolute value, so credit balances are also
            // shown.
            if (Math.Abs(risk.Bakiye) < 0.01m && risk.Faturasiz < 0.01m && portfoy < 0.01m)
                continue;
            // Yaşlandırma: açık bakiye vadesi en yeni faturadan başlayarak kovalanır.
            decimal kalan = Math.Max(0, risk.Bakiye);
            // Per-customer aging buckets. The remaining amount starts from the positive balance
            // only, so a credit balance ages into nothing.
            decimal g0 = 0, g1 = 0, g2 = 0, g3 = 0;
            // Approved sales invoices are walked from newest to oldest, so the open balance is
            // assigned to the most recent invoices first. For example, a balance of 15000 against
            // a newest invoice of 10000 due 20 days ago and then 8000 due 75 days ago puts 10000
            // in 0-30 and 5000 in 61-90, and the loop then stops.
            foreach (var f in app.Listele("fatura", new Kosul { ["cari_id"] = c.Id, ["tur"] = "satis", ["durum"] = "onaylandi" },
                "fatura_tarihi DESC"))
            {
                // Once the balance is used up, older invoices are ignored. If the balance exceeds
                // all invoices, the excess lands in no bucket.
                if (kalan <= 0) break;
                decimal pay = Math.Min(kalan, f.Ondalik("genel_toplam"));
                kalan -= pay;
                // An invoice with no due date counts as zero days late. The bounds are inclusive:
                // 30 goes in 0-30, 31 in 31-60, 90 in 61-90 and 91 in 90+.
                int gecikme = f.Bos("vade_tarihi") ? 0 : Ocb.GunFark(f["vade_tarihi"], bugun);
                if (gecikme <= 30) g0 += pay;
                else if (gecikme <= 60) g1 += pay;
                else if (gecikme <= 90) g2 += pay;
                else g3 += pay;
            }
            tBakiye += risk.Bakiye; tFaturasiz += risk.Faturasiz; tPortfoy += portfoy;
            tToplam += risk.Toplam; y0 += g0; y1 += g1; y2 += g2; y3 += g3;
            // The screen row holds formatted strings, a link that opens the account, a limit only
            // when limit control is on, and a usage percentage only when one exists.
            satirlar.Add([Ui.Baglanti(Tr.Kisalt(c.Metin("unvan")), () => Gezgin.Ac("cari", c.Id)),
                Tr.ParaBicim(risk.Bakiye), Tr.ParaBicim(risk.Faturasiz), Tr.ParaBicim(portfoy),
                Ui.Kalin(Tr.ParaBicim(risk.Toplam)), risk.Kontrol ? Tr.ParaBicim(risk.Limit) : "—",
                risk.Kullanim is decimal u ? "%" + Tr.SayiBicim(u) : "—",
                Tr.ParaBicim(g0), Tr.ParaBicim(g1), Tr.ParaBicim(g2), Tr.ParaBicim(g3),
                OcbArayuz.RiskRozeti(risk.Durum)]);
            // The export row keeps raw decimals and null values, so the spreadsheet receives
            // numbers rather than formatted text.
            excel.Add([c.Metin("unvan"), risk.Bakiye, risk.Faturasiz, portfoy, risk.Toplam,
                risk.Kontrol ? risk.Limit : null, risk.Kullanim, g0, g1, g2, g3, Ocb.RiskEtiketi(risk.Durum)]);
        }

        var sutunlar = new[]
        {
            new TabloSutunu("Müşteri", false, "2*", 160), new TabloSutunu("Bakiye", true), new TabloSutunu("Faturasız", true),
            new TabloSutunu("Portföy çek", true), new TabloSutunu("Toplam risk", true), new TabloSutunu("Limit", true),
            new TabloSutunu("Kullanım", true), new TabloSutunu("0-30 gün", true), new TabloSutunu("31-60", true),
            new TabloSutunu("61-90", true), new TabloSutunu("90+", true), new TabloSutunu("Durum")
        };
        // The footer leaves limit, usage and status empty because those columns do not add up;
        // null! only silences nullable warnings.
        object[] toplam = [Ui.Kalin("Toplam"), Ui.Kalin(Tr.ParaBicim(tBakiye)), Tr.ParaBicim(tFaturasiz), Tr.ParaBicim(tPortfoy),
            Ui.Kalin(Tr.ParaBicim(tToplam)), null!, null!, Tr.ParaBicim(y0), Tr.ParaBicim(y1), Tr.ParaBicim(y2), Tr.ParaBicim(y3), null!];

        // A minimum width of 1250 keeps the twelve columns readable, with horizontal scrolling
        // when space is short.
        Yigin ic = Ui.Dikey(16, Ui.Kart(Ui.GenisTablo(
            Ui.Tablo(sutunlar, satirlar, toplam, boşMetin: "Açık bakiyeli müşteri yok."), 1250d),
            "Risk ve alacak yaşlandırma"));

        // The 20 most recent bounced cheques across all accounts; this card is added only when
        // there is at least one.
        var karsiliksiz = app.Listele("tahsilat", new Kosul { ["cek_durum"] = "karsiliksiz" }, "tarih DESC", 20);
        if (karsiliksiz.Count > 0)
            ic.Children.Add(Ui.Kart(Ui.Tablo(
                [new TabloSutunu("Tarih"), new TabloSutunu("Cari", false, "2*"), new TabloSutunu("Çek no"), new TabloSutunu("Tutar", true)],
                karsiliksiz.Select(t => (object[])[Tr.TarihBicim(t["tarih"]), app.GorunumAdi("cari", t.Tam("cari_id")),
                    t.Metin("cek_no"), Tr.ParaBicim(t["tutar"])]).ToList()), "Karşılıksız çekler"));

        // Reads the 40 newest approved tickets, then keeps those with a justification and an
        // approval time, up to 15. Because the filter runs after the 40-row limit, fewer than 15
        // may appear even when more exist.
        var onaylar = app.Listele("tartim", new Kosul { ["yonetici_onay"] = 1 }, "onay_zamani DESC", 40)
            .Where(t => Ocb.Metin(t["onay_gerekcesi"]).Length > 0 && !t.Bos("onay_zamani")).Take(15).ToList();
        if (onaylar.Count > 0)
            ic.Children.Add(Ui.Kart(Ui.Tablo(
                [new TabloSutunu("Fiş"), new TabloSutunu("Zaman"), new TabloSutunu("Kilit", false, "*"),
                 new TabloSutunu("Onaylayan", false, "*"), new TabloSutunu("Gerekçe", false, "2*", 0, true)],
                onaylar.Select(t => (object[])[
                    Ui.Baglanti(t.Metin("fis_no"), () => Gezgin.Ac("tartim", t.Id)), Tr.TarihSaatBicim(t["onay_zamani"]),
                    t.Metin("kilit_nedeni"), t.Bos("onaylayan") ? "Yönetici" : app.KullaniciAdi(t.Tam("onaylayan")), t.Metin("onay_gerekcesi")]).ToList()),
                "Kilit aşım onayları"));

        // The click handler captures the excel list and the date, so the export matches what was
        // on screen when the page was built.
        var disa = Ui.Buton("Excel'e aktar", variant: "hayalet", ikon: "excel", tikla: () =>
            DisaAktar.Tablo(app, "risk-alacak-" + bugun, "Risk ve alacak",
                ["Müşteri", "Bakiye", "Faturasız", "Portföy çek", "Toplam risk", "Limit", "Kullanım %",
                 "0-30 gün", "31-60", "61-90", "90+", "Durum"], excel));
        return new SayfaIcerigi(ic) { Aksiyonlar = { disa } };
    }

    // =====================================================================
    // Patlayıcı defteri (kronolojik hareket dökümü + güncel stok)
    // =====================================================================

    public static object Patlayici(Uygulama app, SayfaBaglami b)
    {
        // The default start is the first day of the month two months back; for example, during
        // month 5 it is day 1 of month 3.
        var varsayilanBas = Ocb.Tarih(new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1).AddMonths(-2));
        // The period start chosen on the page replaces the default.
        var (bas, bit) = OcbArayuz.Donem(b, varsayilanBas);

        // One tile per explosive type showing current depot stock. The stock is queried
        // independently of the chosen period, and the icon depends on the type's group.
        var kartlar = Ocb.Patlayici.Select(x => Ui.Istatistik(x.Value.Ad,
            Tr.SayiKisa(Ocb.PatlayiciStok(app, null, x.Key)) + " " + x.Value.Birim,
            x.Value.Grup == "patlayici" ? "alev" : x.Value.Grup == "kapsul" ? "simsek" : "olcu", "turuncu", "Depo stoğu")).ToList();

        // Labels for movement types; an unknown type code is shown as it is.
        var turAd = new Dictionary<string, string>
        {
            ["giris_alim"] = "Giriş (alım)", ["cikis_atim"] = "Atım çıkışı", ["iade_depoya"] = "Depoya iade",
            ["imha"] = "İmha", ["sayim_duzeltme"] = "Sayım düzeltme"
        };
        // Sorting by time and then by id keeps entries with the same timestamp in insertion order,
        // so the stok_sonrasi column reads as a running balance.
        var hareketler = app.Listele("patlayici_hareket",
            new Kosul { ["tarih_saat >="] = bas + " 00:00:00", ["tarih_saat <="] = bit + " 23:59:59" }, "tarih_saat ASC, id ASC");
        // Each row links to its movement. Blast and personnel references stay blank when they are
        // absent.
        var satirlar = hareketler.Select(x => (object[])[
            Ui.Baglanti(x.Metin("hareket_no"), () => Gezgin.Ac("patlayici_hareket", x.Id)),
            Tr.TarihSaatBicim(x["tarih_saat"]), turAd.GetValueOrDefault(x.Metin("tur"), x.Metin("tur")),
            Ocb.PatlayiciAdi(x.Metin("patlayici_turu")), x.Metin("lot_seri_no"),
            Tr.SayiKisa(x["miktar"]) + " " + Ocb.PatlayiciBirimi(x.Metin("patlayici_turu")),
            x.Bos("patlatma_id") ? "" : app.GorunumAdi("patlatma", x.Tam("patlatma_id")),
            x.Bos("teslim_eden_id") ? "" : app.GorunumAdi("personel", x.Tam("teslim_eden_id")),
            x.Bos("teslim_alan_id") ? "" : app.GorunumAdi("personel", x.Tam("teslim_alan_id")),
            Tr.SayiKisa(x["stok_sonrasi"])]).ToList();

        var sutunlar = new[]
        {
            new TabloSutunu("No"), new TabloSutunu("Tarih"), new TabloSutunu("Hareket"), new TabloSutunu("Tür", false, "*"),
            new TabloSutunu("Lot / seri", false, "*"), new TabloSutunu("Miktar", true), new TabloSutunu("Atım"),
            new TabloSutunu("Teslim eden", false, "*"), new TabloSutunu("Teslim alan", false, "*"), new TabloSutunu("Sonraki stok", true)
        };

        Yigin ic = Ui.Dikey(16,
            Ui.Kart(OcbArayuz.DonemCubugu(b, bas, bit)),
            Ui.DengeliIzgara(kartlar),
            Ui.Kart(Ui.GenisTablo(Ui.Tablo(sutunlar, satirlar, boşMetin: "Bu dönemde defter hareketi yok."), 1150),
                "Giriş-çıkış defteri (kronolojik)"),
            Ui.Ipucu("Bu döküm yardımcı dijital defterdir; resmi / onaylı patlayıcı madde defterinin yerine geçmez."));

        // The export repeats the screen mapping but keeps quantity and stock as raw decimals, with
        // the unit in its own column. The file name carries the period bounds.
        var disa = Ui.Buton("Excel'e aktar", variant: "hayalet", ikon: "excel", tikla: () =>
            DisaAktar.Tablo(app, "patlayici-defter-" + bas + "-" + bit, "Patlayıcı defteri",
                ["No", "Tarih", "Hareket", "Tür", "Lot / seri", "Miktar", "Birim", "Atım", "Teslim eden", "Teslim alan", "Sonraki stok"],
                hareketler.Select(x => (IReadOnlyList<object>)[x.Metin("hareket_no"), Tr.TarihSaatBicim(x["tarih_saat"]),
                    turAd.GetValueOrDefault(x.Metin("tur"), x.Metin("tur")), Ocb.PatlayiciAdi(x.Metin("patlayici_turu")), x.Metin("lot_seri_no"),
                    x.Ondalik("miktar"), Ocb.PatlayiciBirimi(x.Metin("patlayici_turu")),
                    x.Bos("patlatma_id") ? "" : app.GorunumAdi("patlatma", x.Tam("patlatma_id")),
                    x.Bos("teslim_eden_id") ? "" : app.GorunumAdi("personel", x.Tam("teslim_eden_id")),
                    x.Bos("teslim_alan_id") ? "" : app.GorunumAdi("personel", x.Tam("teslim_alan_id")), x.Ondalik("stok_sonrasi")]).ToList()));
        return new SayfaIcerigi(ic) { Aksiyonlar = { disa } };
    }

    // =====================================================================
    // Aylık ton başı maliyet
    // =====================================================================

    public static object TonMaliyet(Uygulama app, SayfaBaglami b)
    {
        // Same money-visibility gate as Risk.
        if (!Ocb.ParaGorur(app))
            return Ui.Uyari("Bu rapor yalnızca yönetici ve ofis tarafından görüntülenebilir.");

        // All licenses are listed with active ones first, which also decides the fallback
        // selection below.
        var ruhsatlar = app.Listele("ruhsat", new Kosul(), "aktif DESC, ad ASC");
        if (ruhsatlar.Count == 0)
            return Ui.Kart(Ui.Bos("Önce bir ruhsat / ocak kartı ekleyin.", "sertifika"));
        // The license comes from the page parameter, and any value that is not numeric becomes 0.
        long rid = Cevir.SayisalMi(Ocb.Metin(b.Al("ruhsat"))) ? Cevir.Tam(Ocb.Metin(b.Al("ruhsat"))) : 0;
        // An id missing from the list, including 0, falls back to Ocb.IlkRuhsat, or else to the
        // first listed license.
        if (ruhsatlar.All(r => r.Id != rid))
            rid = Ocb.IlkRuhsat(app) ?? ruhsatlar[0].Id;
        // The default start is the first day of the month three months back.
        var (bas, bit) = OcbArayuz.Donem(b, Ocb.Tarih(new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1).AddMonths(-3)));
        var secim = Ui.Secim(null,
            ruhsatlar.Select(r => new SecimOgesi(r.Id.ToString(Inv), r.Metin("ad"))), rid.ToString(Inv));
        secim.Width = 300;
        // The Hesapla button writes the chosen license into the page parameters, so the
        // recalculated page opens on that selection.
        var cubuk = OcbArayuz.DonemCubugu(b, bas, bit, "Hesapla",
            p => p["ruhsat"] = secim.SeciliDeger, secim);

        // Months are passed as the first seven characters of the period bounds, the year-month
        // prefix of the date strings.
        var aylar = Ocb.TonMaliyet(app, rid, bas[..7], bit[..7]);
        // Shows a dash for values that could not be derived, such as a per-ton figure in a month
        // with no production.
        string Para(decimal? x) => x is decimal d ? Tr.ParaBicim(d) : "—";

        // The Ay value splits at fixed positions: from index 5 comes the month number that indexes
        // AyAdlari, and the first four characters give the year.
        var satirlar = aylar.Select(m => (object[])[Ui.Kalin(Ocb.AyAdlari[int.Parse(m.Ay[5..], Inv)] + " " + m.Ay[..4]),
            Tr.SayiBicim(m.Uretilen), Tr.ParaBicim(m.Yakit), Tr.ParaBicim(m.Bakim), Tr.ParaBicim(m.Patlatma),
            Tr.ParaBicim(m.Elektrik), Tr.ParaBicim(m.Personel), Tr.ParaBicim(m.Rodovans), Tr.ParaBicim(m.DevletHakki),
            Ui.Kalin(Tr.ParaBicim(m.Toplam)), Para(m.TonBasi), Para(m.SatisBirim),
            m.BirimKar is decimal k ? Ui.Rozet(Tr.ParaBicim(k), k >= 0 ? "yesil" : "kirmizi") : "—"]).ToList();

        decimal uretilen = aylar.Sum(m => m.Uretilen), gider = aylar.Sum(m => m.Toplam),
            satilanTon = aylar.Sum(m => m.SatisTon), tutar = aylar.Sum(m => m.OcakBasi);
        // Period averages are weighted by tonnage rather than averaged per month. For example,
        // 1000 t costing 50000 and 3000 t costing 90000 give 140000 / 4000 = 35, not the mean 40
        // of 50 and 30. The result is null when nothing was produced.
        decimal? ortMaliyet = uretilen > 0 ? Ocb.Yuvarla(gider / uretilen, 2) : null;
        decimal? ortSatis = satilanTon > 0 ? Ocb.Yuvarla(tutar / satilanTon, 2) : null;
        // Unit profit exists only when both a cost and a sales average exist.
        decimal? kar = ortMaliyet is decimal a && ortSatis is decimal s ? s - a : null;

        object[] toplam =
        [
            Ui.Kalin("Dönem"), Tr.SayiBicim(uretilen), Tr.ParaBicim(aylar.Sum(m => m.Yakit)), Tr.ParaBicim(aylar.Sum(m => m.Bakim)),
            Tr.ParaBicim(aylar.Sum(m => m.Patlatma)), Tr.ParaBicim(aylar.Sum(m => m.Elektrik)), Tr.ParaBicim(aylar.Sum(m => m.Personel)),
            Tr.ParaBicim(aylar.Sum(m => m.Rodovans)), Tr.ParaBicim(aylar.Sum(m => m.DevletHakki)), Ui.Kalin(Tr.ParaBicim(gider)),
            Para(ortMaliyet), Para(ortSatis), Para(kar)
        ];

        var sutunlar = new[]
        {
            new TabloSutunu("Ay"), new TabloSutunu("Üretilen (ton)", true), new TabloSutunu("Yakıt", true),
            new TabloSutunu("Bakım / parça", true), new TabloSutunu("Patlatma", true), new TabloSutunu("Elektrik", true),
            new TabloSutunu("Personel", true), new TabloSutunu("Rödovans", true), new TabloSutunu("Devlet hakkı", true),
            new TabloSutunu("Toplam gider", true), new TabloSutunu("Ton başı maliyet", true), new TabloSutunu("Ocak başı satış", true),
            new TabloSutunu("Birim kâr", true)
        };

        // The profit tile turns red only for a negative profit; a missing profit shows a dash in
        // green.
        Yigin ic = Ui.Dikey(16,
            Ui.Kart(cubuk),
            Ui.DengeliIzgara([
                Ui.Istatistik("Üretilen", Tr.SayiBicim(uretilen) + " ton", "katman", "mavi", "Onaylı vardiya fişleri"),
                Ui.Istatistik("Toplam gider", Tr.ParaBicim(gider), "hesap", "turuncu"),
                Ui.Istatistik("Ton başı maliyet", Para(ortMaliyet), "terazi", "mor"),
                Ui.Istatistik("Birim kâr", Para(kar), "artis",
                    kar is decimal c && c < 0 ? "kirmizi" : "yesil",
                    ortSatis is decimal ortalama ? "Ort. ocak başı satış " + Tr.ParaBicim(ortalama) : "Satış yok")], 4, 16, 270),
            Ui.Kart(Ui.GenisTablo(Ui.Tablo(sutunlar, satirlar, toplam, boşMetin: "Dönemde kayıt yok."), 1300), "Aylık ton başı maliyet"),
            Ui.Ipucu("Yakıt: saha tankından yapılan ikmallerin tutarı; bakım: bakım ve arıza kayıtlarındaki parça + işçilik; patlatma: " +
                "atım karnesindeki toplam maliyet (patlayıcı + delgi + hizmet); elektrik: vardiya fişlerindeki kWh × ayardaki birim fiyat; personel: ayardaki aylık gider; " +
                "rödovans: onaylı rödovans faturaları (KDV hariç); devlet hakkı: aylık ön hesap karşılığı. Satış birimi KDV ve nakliye hariç ocak başı tutar / satılan ton."));

        // The export writes the month key and raw values, including null for per-ton figures that
        // could not be derived.
        var disa = Ui.Buton("Excel'e aktar", variant: "hayalet", ikon: "excel", tikla: () =>
            DisaAktar.Tablo(app, "ton-basi-maliyet-" + bas + "-" + bit, "Ton başı maliyet",
                ["Ay", "Üretilen (ton)", "Yakıt", "Bakım / parça", "Patlatma", "Elektrik", "Personel", "Rödovans", "Devlet hakkı",
                 "Toplam gider", "Ton başı maliyet", "Ocak başı satış", "Birim kâr"],
                aylar.Select(m => (IReadOnlyList<object>)[m.Ay, m.Uretilen, m.Yakit, m.Bakim, m.Patlatma, m.Elektrik, m.Personel,
                    m.Rodovans, m.DevletHakki, m.Toplam, m.TonBasi, m.SatisBirim, m.BirimKar]).ToList()));
        return new SayfaIcerigi(ic) { Aksiyonlar = { disa } };
    }
}
