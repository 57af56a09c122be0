/*
 * Checks the sales-side rules on a fresh demo copy per test: contracts, customer risk, invoices
 * and how payments settle them, batch and haulage invoices, lease invoices, collections and
 * customer documents. Ofis returns that copy logged in as ofis. Cari, Fatura and Tahsilat create a
 * customer, a one-line invoice and a money movement with few fields. Kapama reads an invoice's
 * paid amount and settlement state as one string, such as "660 kismi", so a single assertion
 * checks both. Rejections are checked by message through Ortam.Red.
 */
using static OcakBasiPro.Testler.Ortam;

namespace OcakBasiPro.Testler;

/// <summary>Sözleşme, cari risk, fatura, kapama, toplu fatura, hakediş, rödovans, tahsilat ve cari belgelerinin kuralları.</summary>
public class SatisTestleri
{
    static Uygulama Ofis()
    {
        var app = Ortam.Demo();
        Rol(app, "ofis");
        return app;
    }

    /// <summary>
    /// The defaults are title Deneme and tur musteri. Any key in ek overrides or adds a field, so
    /// passing tur tedarikci makes a supplier.
    /// </summary>
    static long Cari(Uygulama app, Kayit ek)
    {
        var k = new Kayit { ["unvan"] = "Deneme", ["tur"] = "musteri" };
        foreach (var (a, v) in ek) k[a] = v;
        return app.Kaydet("cari", k);
    }

    /// <summary>Tek kalemli fatura; net tutara %20 KDV eklenir.</summary>
    static long Fatura(Uygulama app, long cari, int gun, decimal net, string durum = "onaylandi", string tur = "satis") =>
        app.Kaydet("fatura", new Kayit { ["tur"] = tur, ["cari_id"] = cari, ["fatura_tarihi"] = Tr.TarihEkle(Tr.Bugun(), gun), ["kdv_orani"] = 20m, ["durum"] = durum }, null,
            [new Kayit { ["aciklama"] = "Mıcır", ["miktar"] = 1m, ["birim"] = "ton", ["birim_fiyat"] = net }]);

    /// <summary>
    /// The date is Tr.Bugun(). yon picks the direction (tahsilat or odeme), and tur picks the
    /// payment kind, which is havale_eft by default.
    /// </summary>
    static long Tahsilat(Uygulama app, long cari, decimal tutar, string yon = "tahsilat", string tur = "havale_eft") =>
        app.Kaydet("tahsilat", new Kayit { ["yon"] = yon, ["tarih"] = Tr.Bugun(), ["cari_id"] = cari, ["odeme_turu"] = tur, ["tutar"] = tutar });

    /// <summary>
    /// The 0.## format with the invariant culture drops trailing zeros and uses a dot, so 1200.00
    /// prints as 1200 and 660.50 as 660.5. The record is read twice, but both reads see the same
    /// saved state.
    /// </summary>
    static string Kapama(Uygulama app, long id) =>
        app.Bul("fatura", id)!.Ondalik("odenen_tutar").ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + app.Bul("fatura", id)!.Metin("tahsil_durumu");

    [Fact]
    public void SozlesmeTarihSantiyeVeAktifFiyatReddedilir()
    {
        var app = Ofis();
        // A bitis earlier than baslangic is refused.
        Assert.Contains("Bitiş tarihi", Red(() => app.Kaydet("sozlesme", new Kayit { ["cari_id"] = 1L, ["baslangic"] = "2026-03-10", ["bitis"] = "2026-03-01" })));
        // Site 1 does not belong to cari 1, so the contract is refused.
        Assert.Contains("bu müşteriye ait değil", Red(() => app.Kaydet("sozlesme", new Kayit { ["cari_id"] = 1L, ["santiye_id"] = 1L })));
        // Price, freight and unit of an active contract are each a re-pricing; other fields are not.
        foreach (var degisim in new[] { new Kayit { ["birim_fiyat"] = 1m }, new Kayit { ["nakliye_birim"] = 1m }, new Kayit { ["fiyat_birimi"] = "m3" } })
            Assert.Contains("yönetici onayındadır", Red(() => app.Kaydet("sozlesme", degisim, 1)));
        // Notes and quantity are not a re-pricing. They save on the active contract without
        // approval and leave onaylayan empty.
        app.Kaydet("sozlesme", new Kayit { ["notlar"] = "Ek protokol", ["sozlesme_miktar"] = 7000m }, 1);
        Assert.Equal(7000m, app.Bul("sozlesme", 1)!.Ondalik("sozlesme_miktar"));
        Assert.True(app.Bul("sozlesme", 1)!.Bos("onaylayan"));
    }

    [Fact]
    public void SozlesmeRengiYalnizcaAktifVeAzKalandaSari()
    {
        var app = Ortam.Demo();
        var sevk1 = Ocb.SozlesmeSevk(app, 1);
        var sevk2 = Ocb.SozlesmeSevk(app, 2);
        // Worked: if contract 1 has shipped 850, its quantity becomes 850 / 0.85 = 1000, leaving
        // 15 %. If contract 2 has shipped 950, its quantity becomes 1000, leaving 5 %, but that
        // contract is cancelled.
        app.Kaydet("sozlesme", new Kayit { ["sozlesme_miktar"] = Ocb.Yuvarla(sevk1 / 0.85m, 0) }, 1);
        app.Kaydet("sozlesme", new Kayit { ["sozlesme_miktar"] = Ocb.Yuvarla(sevk2 / 0.95m, 0), ["durum"] = "iptal" }, 2);
        app.Kaydet("sozlesme", new Kayit { ["sozlesme_miktar"] = null }, 3);
        // The rows are expected in id order 1, 2, 3. A 15 % remainder gets no colour, the
        // cancelled contract is gri, and a contract with no quantity has neither kalan nor a
        // colour.
        var s = app.ListeSatirlari("sozlesme", new Kosul { ["id"] = new[] { 1L, 2L, 3L } });
        Assert.Null(s[0].Renk);
        Assert.Equal("gri", s[1].Renk);
        Assert.Null(s[2].Kayit["kalan"]);
        Assert.Null(s[2].Renk);
    }

    [Fact]
    public void RiskDurumuSirasi()
    {
        var app = Ofis();
        // The invoice below is 500 net, which is 600 with 20 % VAT, against a limit of 1000.
        var c = Cari(app, new Kayit { ["risk_limiti"] = 1000m });
        string Durum() { var r = Ocb.CariRisk(app, app.Bul("cari", c)); return r.Durum + " " + r.Neden; }
        Fatura(app, c, 0, 500m);
        // The reason is empty here, so the expected string ends with a space.
        Assert.Equal("yesil ", Durum());
        app.AyarYaz("sektor_risk_sari_yuzde", "50");
        // At a 50 % threshold, 600 of 1000 is enough to turn yellow.
        Assert.Equal("sari Limitin %50'ına yaklaştı", Durum());
        // A second invoice, 2400 gross, would take the customer past the limit, but with
        // risk_kontrolu 0 the state stays green.
        Fatura(app, c, 0, 2000m);
        app.Kaydet("cari", new Kayit { ["risk_kontrolu"] = 0L }, c);
        Assert.Equal("yesil ", Durum());
        // A prepaid customer has a limit of 0 whatever the card says, and the check is on.
        app.Kaydet("cari", new Kayit { ["odeme_sekli"] = "avansli", ["risk_limiti"] = 1000000m }, c);
        Assert.Equal("kirmizi Avans bakiyesi yetersiz", Durum());
        // Blacklisting takes precedence over the prepaid reason on the same customer.
        app.Kaydet("cari", new Kayit { ["kara_liste"] = 1L }, c);
        Assert.Equal("kirmizi Kara listede", Durum());

        // Risk control is off for this customer, yet an overdue balance still turns it yellow.
        var g = Cari(app, new Kayit { ["risk_kontrolu"] = 0L, ["vade_gun"] = 30L });
        // The invoice has a day offset of −100 and a 30-day term, and its 500 net makes 600
        // overdue.
        Fatura(app, g, -100, 500m);
        var gec = Ocb.CariRisk(app, app.Bul("cari", g));
        Assert.Equal(600m, gec.Gecikmis);
        Assert.Equal("sari Vadesi 30 günü geçmiş açık bakiye var", gec.Durum + " " + gec.Neden);
        // With sektor_gecikme_gun raised to 90, the same invoice no longer counts as late, and the
        // state returns to green.
        app.AyarYaz("sektor_gecikme_gun", "90");
        Assert.Equal("yesil", Ocb.CariRisk(app, app.Bul("cari", g)).Durum);
    }

    [Fact]
    public void CeklerYalnizcaCariIsterseRiske()
    {
        var app = Ofis();
        // By default customer 2's cheques add nothing to its risk.
        Assert.Equal(0m, Ocb.CariRisk(app, app.Bul("cari", 2)).Cek);
        app.Kaydet("cari", new Kayit { ["cekleri_riske_kat"] = 1L }, 2);
        // The demo must hold some cheques of customer 2 that are still portfoyde or tahsilde, as
        // the Count > 0 check requires. Their sum is the expected Cek.
        var elde = app.Listele("tahsilat", new Kosul { ["cari_id"] = 2L, ["cek_durum"] = new[] { "portfoyde", "tahsilde" } });
        var r = Ocb.CariRisk(app, app.Bul("cari", 2));
        Assert.True(elde.Count > 0);
        Assert.Equal(elde.Sum(t => t.Ondalik("tutar")), r.Cek);
        // The total is balance plus unbilled amount plus cheques, rounded to 2 decimals.
        Assert.Equal(Ocb.Yuvarla(r.Bakiye + r.Faturasiz + r.Cek, 2), r.Toplam);
        // A cheque marked karsiliksiz drops out of the cheque risk by its own amount.
        app.Kaydet("tahsilat", new Kayit { ["cek_durum"] = "karsiliksiz" }, elde[0].Id);
        Assert.Equal(r.Cek - elde[0].Ondalik("tutar"), Ocb.CariRisk(app, app.Bul("cari", 2)).Cek);
    }

    [Fact]
    public void OnayliFaturaYalnizcaYoneticiyleDegisir()
    {
        var app = Ofis();
        var a = Cari(app, new Kayit());
        var b = Cari(app, new Kayit());
        Tahsilat(app, a, 1200m);
        // Each invoice is 1000 net, 1200 gross. The 1200 paid in advance is expected to settle the
        // older f in full.
        var f = Fatura(app, a, -10, 1000m);
        var g = Fatura(app, a, 0, 1000m);
        Assert.Equal("1200 kapandi", Kapama(app, f));
        // Under ofis, changing the lines or the customer of an approved invoice is refused, while
        // a notes change goes through.
        Assert.Contains("yalnızca yönetici", Red(() => app.Kaydet("fatura", new Kayit(), f, [new Kayit { ["miktar"] = 2m, ["birim_fiyat"] = 1000m }])));
        Assert.Contains("yalnızca yönetici", Red(() => app.Kaydet("fatura", new Kayit { ["cari_id"] = b }, f)));
        app.Kaydet("fatura", new Kayit { ["notlar"] = "Sevk adresi düzeltildi" }, f);

        app.Cikis();
        Rol(app, "yonetici");
        // The manager moves f to b and sets 2 × 1000 = 2000 net, which is 2400 with VAT.
        app.Kaydet("fatura", new Kayit { ["cari_id"] = b }, f, [new Kayit { ["miktar"] = 2m, ["birim_fiyat"] = 1000m }]);
        // Both customers are settled again: the moved invoice is open at b, a's collection now pays g.
        Assert.Equal(2400m, app.Bul("fatura", f)!.Ondalik("genel_toplam"));
        Assert.Equal("0 acik", Kapama(app, f));
        Assert.Equal("1200 kapandi", Kapama(app, g));
    }

    [Fact]
    public void FaturaVarsayilanlari()
    {
        var app = Ofis();
        // No kdv_orani is given below, so the invoice takes 10 % from this setting.
        app.AyarYaz("sektor_kdv_orani", "10");
        var id = app.Kaydet("fatura", new Kayit { ["tur"] = "satis", ["cari_id"] = 5L, ["fatura_tarihi"] = "2026-03-02", ["tevkifat"] = "3_10" }, null,
            [new Kayit { ["miktar"] = 3m, ["birim_fiyat"] = 100m }]);
        var f = app.Bul("fatura", id)!;
        // When no values are given, belge_tipi defaults to e_arsiv and the due date is the invoice
        // date.
        Assert.Equal(("e_arsiv", "2026-03-02"), (f.Metin("belge_tipi"), f.Metin("vade_tarihi")));
        // Worked: 3 × 100 = 300 net, 10 % gives 30 VAT, for 330 in total. The 3_10 tevkifat is
        // expected to withhold nothing on this invoice.
        Assert.Equal((10m, 30m, 0m, 330m), (f.Ondalik("kdv_orani"), f.Ondalik("kdv_tutari"), f.Ondalik("tevkifat_tutari"), f.Ondalik("genel_toplam")));
        Assert.True(f.Bos("e_belge_durum"));
        // Values passed in explicitly are kept instead of the defaults.
        var verilen = app.Kaydet("fatura", new Kayit { ["tur"] = "satis", ["cari_id"] = 5L, ["fatura_tarihi"] = "2026-03-02", ["vade_tarihi"] = "2026-04-30", ["belge_tipi"] = "e_fatura" });
        Assert.Equal(("e_fatura", "2026-04-30"), (app.Bul("fatura", verilen)!.Metin("belge_tipi"), app.Bul("fatura", verilen)!.Metin("vade_tarihi")));
        // An invoice already confirmed by the integrator keeps that state on a later save.
        app.Kaydet("fatura", new Kayit { ["notlar"] = "x" }, 1);
        Assert.Equal("onaylandi", app.Bul("fatura", 1)!.Metin("e_belge_durum"));
    }

    [Fact]
    public void SatisFaturalariTahsilatVeIadeyleKapanir()
    {
        var app = Ofis();
        var c = Cari(app, new Kayit());
        // The draft is the oldest invoice, yet it is never settled. The approved one is 1200
        // gross.
        var taslak = Fatura(app, c, -20, 1000m, "taslak");
        var eski = Fatura(app, c, -10, 1000m);
        var cek = Tahsilat(app, c, 660m, tur: "cek");
        // A 660 cheque pays the approved invoice in part.
        Assert.Equal("660 kismi", Kapama(app, eski));
        // Once the cheque is karsiliksiz it no longer counts as paid, so the invoice is open
        // again.
        app.Kaydet("tahsilat", new Kayit { ["cek_durum"] = "karsiliksiz" }, cek);
        Assert.Equal("0 acik", Kapama(app, eski));
        // A 200 net return, 240 with VAT, is applied to the open invoice. The return itself shows
        // 0 paid and kapandi.
        var iade = Fatura(app, c, -1, 200m, tur: "iade");
        Assert.Equal("240 kismi", Kapama(app, eski));
        Assert.Equal("0 kapandi", Kapama(app, iade));
        Assert.Equal("0 acik", Kapama(app, taslak));
        // Worked: the balance is 1200 − 240 = 960. The draft and the bounced cheque are not
        // counted.
        Assert.Equal(960m, Ocb.CariBakiye(app, c));
    }

    [Fact]
    public void GiderFaturalariOdemeyleKapanirTasinanTahsilatEskiCariyiAcar()
    {
        var app = Ofis();
        var ted = Cari(app, new Kayit { ["tur"] = "tedarikci" });
        var alis = Fatura(app, ted, -3, 1000m, tur: "alis");
        // Money received from the supplier, 5000, does not settle a purchase invoice; only the 500
        // odeme counts, which pays it in part.
        Tahsilat(app, ted, 5000m);
        Assert.Equal("0 acik", Kapama(app, alis));
        Tahsilat(app, ted, 500m, "odeme");
        Assert.Equal("500 kismi", Kapama(app, alis));

        var c = Cari(app, new Kayit());
        var f = Fatura(app, c, -3, 1000m);
        var t = Tahsilat(app, c, 1200m);
        Assert.Equal("1200 kapandi", Kapama(app, f));
        // Moving the 1200 collection to the supplier reopens the customer's invoice.
        app.Kaydet("tahsilat", new Kayit { ["cari_id"] = ted }, t);
        Assert.Equal("0 acik", Kapama(app, f));
    }

    [Fact]
    public void TopluFaturaKalemKdvVeDonem()
    {
        var app = Ofis();
        // An empty list is refused before anything is written.
        Assert.Contains("Faturalanacak tartım yok", Red(() => Ocb.SatisFaturasi(app, [])));
        // These are completed, unbilled satis weighings with no separate freight, oldest second
        // weighing first. The first customer with at least three supplies the three used below.
        var fisler = app.Listele("tartim", new Kosul { ["hareket_tipi"] = "satis", ["durum"] = "tamamlandi", ["fatura_id"] = null, ["nakliye_tutari"] = 0 }, "ikinci_tartim_zamani ASC")
            .GroupBy(t => t.Tam("cari_id")).First(g => g.Count() >= 3).Take(3).ToList();
        // Same product for all three; the second at another price and priced per m³, the first at 10 % VAT.
        foreach (var t in fisler) { t["urun_id"] = fisler[0]["urun_id"]; t["fiyat_birimi"] = "ton"; t["birim_fiyat"] = 300m; }
        fisler[1]["fiyat_birimi"] = "m3";
        fisler[1]["birim_fiyat"] = 310m;
        fisler[0]["kdv_orani"] = 10m;
        var cari = app.Bul("cari", fisler[0].Tam("cari_id"));
        // Creating the draft is expected to leave the customer's risk total unchanged.
        var risk = Ocb.CariRisk(app, cari).Toplam;
        var id = Ocb.SatisFaturasi(app, fisler);
        Assert.Equal(risk, Ocb.CariRisk(app, cari).Toplam); // taslak faturadaki fişler onaylanana dek faturasız sayılır
        var f = app.Bul("fatura", id)!;
        var k = app.Kalemler("fatura", id).ToList();
        // Weighings 0 and 2 share product, ton and 300, so they merge into one line. Weighing 1 in
        // m³ at 310 is a second line. The 10 % VAT on weighing 0 does not split a line, and the
        // invoice is expected at 20 %.
        Assert.Equal(2, k.Count);
        Assert.Equal(("ton", Ocb.Yuvarla(fisler[0].Ondalik("net_ton") + fisler[2].Ondalik("net_ton"), 3)), (k[0].Metin("birim"), k[0].Ondalik("miktar")));
        Assert.Equal(("m3", Ocb.Yuvarla(fisler[1].Ondalik("m3"), 3), 310m), (k[1].Metin("birim"), k[1].Ondalik("miktar"), k[1].Ondalik("birim_fiyat")));
        Assert.Equal(20m, f.Ondalik("kdv_orani"));
        // The period bounds are expected to be the first and last of the three second-weighing
        // days in ordinal order.
        var gunler = fisler.Select(t => Ocb.Gun(t["ikinci_tartim_zamani"])).Order(StringComparer.Ordinal).ToList();
        Assert.Equal((gunler[0], gunler[^1], 3L), (f.Metin("donem_bas"), f.Metin("donem_bit"), f.Tam("tartim_sayisi")));
    }

    [Fact]
    public void FaturaSilmeYollari()
    {
        var app = Ofis();
        // An approved invoice cannot be deleted.
        Assert.Contains("Onaylanmış fatura silinemez", Red(() => app.Sil("fatura", 1)));
        // A draft invoice that carries weighings.
        var taslak = app.Listele("fatura", new Kosul { ["tur"] = "satis", ["durum"] = "taslak", ["tartim_sayisi >"] = 0 })[0];
        var t = Tahsilat(app, taslak.Tam("cari_id"), 10m);
        // Linking a payment to the draft blocks its deletion, and the failed attempt leaves its
        // weighings still linked.
        app.Kaydet("tahsilat", new Kayit { ["fatura_id"] = taslak.Id }, t);
        Assert.Contains("bağlı tahsilat", Red(() => app.Sil("fatura", taslak.Id)));
        Assert.Equal(taslak.Tam("tartim_sayisi"), app.Say("tartim", new Kosul { ["fatura_id"] = taslak.Id }));
        // Once the payment is unlinked, the draft deletes, and no weighing points to it any more.
        app.Kaydet("tahsilat", new Kayit { ["fatura_id"] = null }, t);
        app.Sil("fatura", taslak.Id);
        Assert.Null(app.Bul("fatura", taslak.Id));
        Assert.Equal(0, app.Say("tartim", new Kosul { ["fatura_id"] = taslak.Id }));
    }

    [Fact]
    public void HakedisTevkifatiNakliyeciKartinaGore()
    {
        var app = Ofis();
        // An empty trip list is refused.
        Assert.Contains("Hakedişe girecek sefer yok", Red(() => Ocb.HakedisFaturasi(app, 8, [])));
        // These are the completed trips of carrier n that have a positive hakedis and are not yet
        // on a haulage invoice.
        List<Kayit> Seferler(long n) => app.Listele("tartim", new Kosul { ["nakliyeci_id"] = n, ["hakedis_fatura_id"] = null, ["hakedis_tutari >"] = 0, ["durum"] = Ocb.Tamam });
        // With carrier 9's card set not to apply withholding, its invoice has tevkifat yok and 0
        // withheld.
        app.Kaydet("cari", new Kayit { ["nakliye_tevkifat_uygula"] = 0L }, 9);
        var yok = app.Bul("fatura", Ocb.HakedisFaturasi(app, 9, Seferler(9)))!;
        Assert.Equal(("yok", 0m), (yok.Metin("tevkifat"), yok.Ondalik("tevkifat_tutari")));
        // Under the 4_10 setting, carrier 8's invoice withholds 40 % of its VAT. For example, 1000
        // VAT gives 400, rounded to 2 decimals.
        app.AyarYaz("sektor_nakliye_tevkifat", "4_10");
        var seferler = Seferler(8);
        var id = Ocb.HakedisFaturasi(app, 8, seferler);
        var f = app.Bul("fatura", id)!;
        Assert.Equal(("4_10", Ocb.Yuvarla(f.Ondalik("kdv_tutari") * 0.4m, 2)), (f.Metin("tevkifat"), f.Ondalik("tevkifat_tutari")));
        // The invoice is expected to have one line per distinct pair of site and carrier buy price
        // among the trips.
        Assert.Equal(seferler.Select(t => t.Tam("santiye_id") + "|" + t.Ondalik("nakliye_alis_birim")).Distinct().Count(), app.Kalemler("fatura", id).Count());
    }

    [Fact]
    public void RodovansFaturasiReddiVeTarihi()
    {
        var app = Ofis();
        // This is the date of the earliest completed sale on licence 2, so the year before it has
        // no sales.
        var ilk = Cevir.Tarih(app.Listele("tartim", new Kosul { ["ruhsat_id"] = 2L, ["hareket_tipi"] = "satis", ["durum"] = Ocb.Tamam }, "ikinci_tartim_zamani ASC", 1)[0]["ikinci_tartim_zamani"])!.Value;
        // Licence 1 is refused because it is not in lease mode. Month 13 and a year with no sales
        // are refused too.
        Assert.Contains("rödovans işletme şekli", Red(() => DevletHakkiSayfasi.RodovansFaturasi(app, 1, ilk.Year, ilk.Month)));
        Assert.Contains("Ay seçin", Red(() => DevletHakkiSayfasi.RodovansFaturasi(app, 2, ilk.Year, 13)));
        Assert.Contains("satış / iç kullanım yok", Red(() => DevletHakkiSayfasi.RodovansFaturasi(app, 2, ilk.Year - 1, ilk.Month)));
        var id = DevletHakkiSayfasi.RodovansFaturasi(app, 2, ilk.Year, ilk.Month);
        // The first day of the month, plus one month, minus one day gives the month's last day.
        var son = Ocb.Tarih(new DateTime(ilk.Year, ilk.Month, 1).AddMonths(1).AddDays(-1));
        var f = app.Bul("fatura", id)!;
        // The draft goes to cari 14, dated the earlier of Tr.Bugun() and three days after the
        // month's end, compared as strings by ordinal order.
        Assert.Equal((14L, "taslak", new[] { Tr.Bugun(), Tr.TarihEkle(son, 3) }.Min(StringComparer.Ordinal)), (f.Tam("cari_id"), f.Metin("durum"), f.Metin("fatura_tarihi")));
        // A cancelled lease invoice does not block a new draft for the month.
        app.Kaydet("fatura", new Kayit { ["durum"] = "iptal" }, id);
        Assert.NotEqual(id, DevletHakkiSayfasi.RodovansFaturasi(app, 2, ilk.Year, ilk.Month));
    }

    [Fact]
    public void TahsilatCekDurumuVeDevletHakki()
    {
        var app = Ofis();
        // A senet keeps the cek_durum it was given, while a havale_eft drops it and stores it
        // empty.
        var senet = app.Kaydet("tahsilat", new Kayit { ["yon"] = "tahsilat", ["cari_id"] = 4L, ["odeme_turu"] = "senet", ["cek_durum"] = "tahsilde", ["tutar"] = 10m });
        Assert.Equal("tahsilde", app.Bul("tahsilat", senet)!.Metin("cek_durum"));
        var havale = app.Kaydet("tahsilat", new Kayit { ["yon"] = "tahsilat", ["cari_id"] = 4L, ["odeme_turu"] = "havale_eft", ["cek_durum"] = "portfoyde", ["tutar"] = 10m });
        Assert.True(app.Bul("tahsilat", havale)!.Bos("cek_durum"));
        // A devlet_hakki payment needs both ruhsat_id and beyan_yili. Each copy below nulls one of
        // them and is refused.
        var dh = new Kayit { ["yon"] = "odeme", ["cari_id"] = 13L, ["odeme_konusu"] = "devlet_hakki", ["odeme_turu"] = "havale_eft", ["tutar"] = 5m, ["ruhsat_id"] = 1L, ["beyan_yili"] = 2025L };
        Assert.Contains("ocak ve beyan yılı zorunludur", Red(() => app.Kaydet("tahsilat", new Kayit(dh) { ["beyan_yili"] = null })));
        Assert.Contains("ocak ve beyan yılı zorunludur", Red(() => app.Kaydet("tahsilat", new Kayit(dh) { ["ruhsat_id"] = null })));
        Assert.Equal(2025L, app.Bul("tahsilat", app.Kaydet("tahsilat", dh))!.Tam("beyan_yili"));
    }

    [Fact]
    public void CariBelgeleriKosulVeIcerik()
    {
        var app = Ofis();
        // Customer 5's letter states an alacak balance in bold.
        Assert.Contains("<b>alacak</b> bakiyesi", File.ReadAllText(app.BelgeYazdir("cari", 5, "mutabakat-mektubu")));
        // Customer 7's statement notes an item that does not count toward the balance. Its last
        // row shows Ocb.CariBakiye, formatted by Tr.ParaBicim, under the HTML-escaped heading.
        var ekstre = File.ReadAllText(app.BelgeYazdir("cari", 7, "cari-ekstre"));
        Assert.Contains("bakiyeye sayılmaz", ekstre);
        Assert.Contains("<tr class=\"son\"><th>G&#252;ncel bakiye</th><td>" + Tr.ParaBicim(Ocb.CariBakiye(app, 7)) + "</td>", ekstre);
        // A receipt for a zero amount cannot be printed.
        var sifir = Tahsilat(app, 4, 0m);
        Assert.Contains("yazdırılamaz", Red(() => app.BelgeYazdir("tahsilat", sifir, "tahsilat-makbuzu")));
        // The operator role may not print the reconciliation letter.
        app.Cikis();
        Rol(app, "kantarci");
        Assert.Contains("yazdırılamaz", Red(() => app.BelgeYazdir("cari", 4, "mutabakat-mektubu")));
    }
}
