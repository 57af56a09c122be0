/*
 * Runs the weighing (tartim) and vehicle rules through the application's Kaydet, Bul and
 * BelgeYazdir calls and checks each rejection by its message through Ortam.Red. Each test gets its
 * own copy of the demo database from Ortam.Demo, so settings and records one test changes never
 * reach another, and the role is set with Ortam.Rol before the calls that depend on it. Giris
 * builds a first-weighing record, Tart saves it and then the second weight onto the same id, and
 * Nedenler reads back the suspicion reasons. The last test feeds raw indicator lines straight into
 * SeriIndikator, with no database.
 */
using static OcakBasiPro.Testler.Ortam;

namespace OcakBasiPro.Testler;

/// <summary>Kantar ve araç işlerinin kuralları ve ret yolları: kantar sayfasının gönderdiği alanlarla, host üzerinden.</summary>
public class KantarTestleri
{
    /// <summary>
    /// Only the weight, vehicle, cari, product, tare kind, movement and time vary; ruhsat 1, kantar
    /// k1, an indicator source and sifira_donmedi 0 are fixed. cari may be null, which stores a
    /// null cari_id, and the time falls back to Tr.Simdi() when zaman is null.
    /// </summary>
    static Kayit Giris(long arac, long? cari, long urun, long agirlik, string dara = "anlik", string hareket = "satis", string? zaman = null) => new()
    {
        ["hareket_tipi"] = hareket, ["arac_id"] = arac, ["cari_id"] = cari, ["urun_id"] = urun, ["teslim_sekli"] = "ocak_teslim", ["dara_turu"] = dara,
        ["ruhsat_id"] = 1L, ["kantar_no"] = "k1", ["ilk_agirlik_kg"] = agirlik, ["ilk_kaynak"] = "indikator", ["ilk_tartim_zamani"] = zaman ?? Tr.Simdi(), ["sifira_donmedi"] = 0
    };

    /// <summary>
    /// The second weighing is saved as an update to the id returned by the first save, so the two
    /// saves happen in the same order as a two-step weighing. A null ikinci leaves the record
    /// waiting for its second weight. The id is returned in both cases.
    /// </summary>
    static long Tart(Uygulama app, Kayit giris, long? ikinci, string? zaman = null)
    {
        var id = app.Kaydet("tartim", giris);
        if (ikinci != null) app.Kaydet("tartim", new Kayit { ["ikinci_agirlik_kg"] = ikinci, ["ikinci_kaynak"] = "indikator", ["ikinci_tartim_zamani"] = zaman ?? Tr.Simdi() }, id);
        return id;
    }

    /// <summary>
    /// The record must exist, as the ! assumes. Its supheli_nedenleri value goes to Ocb.Nedenler,
    /// and the tests search the resulting list for reason codes.
    /// </summary>
    static List<string> Nedenler(Uygulama app, long id) => Ocb.Nedenler(app.Bul("tartim", id)!["supheli_nedenleri"]);

    [Fact]
    public void AgirliklarHareketTipineVeDaraTuruneGore()
    {
        var app = Ortam.Demo();
        Rol(app, "kantarci");
        var t = app.Bul("tartim", Tart(app, Giris(1, null, 1, 30000, hareket: "tuvenan_giris"), 13420))!;
        // Worked: gross 30000, tare 13420, net 30000 − 13420 = 16580.
        Assert.Equal((30000L, 13420L, 16580L), (t.Tam("brut_kg"), t.Tam("dara_kg"), t.Tam("net_kg"))); // girişte ilk tartım yüklü araç
        // For the default satis movement the test expects the first weight, 13720, to be the tare.
        // A second weight of 13700 would then give a net of −20 kg, and the save is refused.
        var id = Tart(app, Giris(9, 4, 4, 13720), null);
        Assert.Contains("Net ağırlık sıfır ya da negatif", Red(() => app.Kaydet("tartim", new Kayit { ["ikinci_agirlik_kg"] = 13700L }, id)));
        // Vehicle 1 with kayitli tare uses its stored tare. The 5000 kg passed as a second weight
        // is expected to be dropped, and the net is the same 16580 as the tuvenan_giris case
        // above, that is 30000 − 13420.
        var k = Giris(1, 4, 4, 30000, "kayitli");
        k["ikinci_agirlik_kg"] = 5000L;
        t = app.Bul("tartim", app.Kaydet("tartim", k))!;
        Assert.True(t.Bos("ikinci_agirlik_kg") && t.Tam("net_kg") == 16580); // kayıtlı darada ikinci tartım alınmaz
    }

    [Fact]
    public void KayitliDaraIzinVeAracDarasiIster()
    {
        var app = Ortam.Demo();
        Rol(app, "kantarci");
        // Vehicle 3 has no stored tare, so kayitli is refused for it. Vehicle 1 does have one, and
        // it is refused only after sektor_sabit_dara_izni is set to 0.
        Assert.Contains("kayıtlı sabit dara yok", Red(() => app.Kaydet("tartim", Giris(3, 4, 4, 30000, "kayitli"))));
        app.AyarYaz("sektor_sabit_dara_izni", "0");
        Assert.Contains("ayarlarda kapalı", Red(() => app.Kaydet("tartim", Giris(1, 4, 4, 30000, "kayitli"))));
        // With the setting still off, an anlik weighing is unaffected: it saves and waits in durum
        // ilk_tartim.
        Assert.Equal("ilk_tartim", app.Bul("tartim", app.Kaydet("tartim", Giris(1, 4, 4, 13420)))!.Metin("durum"));
    }

    [Fact]
    public void FiyatSantiyeSozlesmesiListeVeElle()
    {
        var app = Ortam.Demo();
        // This is a general contract for cari 2 and product 6, with no santiye_id, priced at 240
        // per ton. It is valid from −5 to +30 days around Tr.Bugun().
        var genel = app.Kaydet("sozlesme", new Kayit { ["cari_id"] = 2L, ["urun_id"] = 6L, ["teslim_sekli"] = "santiye_teslim", ["durum"] = "aktif", ["fiyat_birimi"] = "ton", ["birim_fiyat"] = 240m, ["baslangic"] = Tr.TarihEkle(Tr.Bugun(), -5), ["bitis"] = Tr.TarihEkle(Tr.Bugun(), 30) });
        Rol(app, "ofis");
        // Weighs vehicle 4 for cari 2 and product 6 to the given site, 11240 then 25000 kg, and
        // returns the contract id the pricing chose.
        long Santiye(long santiye)
        {
            var g = Giris(4, 2, 6, 11240);
            g["santiye_id"] = santiye; g["teslim_sekli"] = "santiye_teslim";
            return app.Bul("tartim", Tart(app, g, 25000))!.Tam("sozlesme_id");
        }
        Assert.Equal(4, Santiye(1)); // şantiyeye özel sözleşme, daha yeni genel sözleşmeden önce
        // Site 2 has no contract of its own, so the general contract saved above is expected.
        Assert.Equal(genel, Santiye(2));
        var t = app.Bul("tartim", Tart(app, Giris(9, 4, 9, 13720), 30000))!; // yıkanmış kum: sözleşme yok, liste fiyatı m³
        // Worked: net 30000 − 13720 = 16280 kg. The expected goods amount of 6825 at 650 per m³
        // means 6825 / 650 = 10.5 m³ was billed.
        Assert.Equal(("liste", "m3", 650m, 6825m), (t.Metin("fiyat_kaynagi"), t.Metin("fiyat_birimi"), t.Ondalik("birim_fiyat"), t.Ondalik("mal_tutari")));
        Assert.Contains("liste fiyatı uygulandı", t.Metin("uyarilar"));
        var e = Giris(9, 4, 4, 13720);
        // A manual price set by ofis wins over both the contract and the list price and is
        // recorded as fiyat_kaynagi elle.
        e["elle_fiyat"] = 300m;
        t = app.Bul("tartim", Tart(app, e, 30000))!;
        Assert.Equal(("elle", 300m), (t.Metin("fiyat_kaynagi"), t.Ondalik("birim_fiyat")));
        Rol(app, "kantarci");
        // The same Kayit e still carries elle_fiyat. Saved again as a new weighing by kantarci, it
        // is refused.
        Assert.Contains("birim fiyatı değiştiremez", Red(() => app.Kaydet("tartim", e)));
    }

    [Fact]
    public void OfisinElleFiyatiKantarciCikisindaKalir()
    {
        var app = Ortam.Demo();
        Rol(app, "kantarci");
        // The price is set by ofis while the weighing is still at its first weight.
        var id = app.Kaydet("tartim", Giris(9, 4, 4, 13720));
        Rol(app, "ofis");
        app.Kaydet("tartim", new Kayit { ["elle_fiyat"] = 255m }, id);
        Rol(app, "kantarci");
        // The operator cannot change a price that ofis has set.
        Assert.Contains("birim fiyatı değiştiremez", Red(() => app.Kaydet("tartim", new Kayit { ["elle_fiyat"] = 260m }, id)));
        // The operator's second-weighing save leaves elle_fiyat out, so the 255 set by ofis is
        // expected to survive completion.
        app.Kaydet("tartim", new Kayit { ["ikinci_agirlik_kg"] = 30000L, ["ikinci_kaynak"] = "indikator", ["ikinci_tartim_zamani"] = Tr.Simdi() }, id);
        var t = app.Bul("tartim", id)!;
        Assert.Equal(("tamamlandi", "elle", 255m), (t.Metin("durum"), t.Metin("fiyat_kaynagi"), t.Ondalik("birim_fiyat")));
    }

    [Fact]
    public void NakliyeDahilFiyattaOcakBasiVeSozlesmeMiktari()
    {
        var app = Ortam.Demo();
        // Contract 7's quantity is cut to 20, and the last weighing of this test is expected to
        // warn that a contract quantity is exceeded.
        app.Kaydet("sozlesme", new Kayit { ["sozlesme_miktar"] = 20m }, 7);
        Rol(app, "ofis");
        var g = Giris(5, 3, 6, 13540); // Demirtaş yolu: 330 ₺/t nakliye dahil, nakliyeciye 48 ₺/t
        g["santiye_id"] = 3L; g["teslim_sekli"] = "santiye_teslim"; g["nakliyeci_id"] = 9L;
        var t = app.Bul("tartim", Tart(app, g, 30000))!; // 16,46 t
        // Worked: 16.46 t × 330 = 5431.8 as goods amount with freight included, so nakliye_tutari
        // is 0. The grand total is 5431.8 × 1.2 = 6518.16.
        Assert.Equal((5431.8m, 0m, 6518.16m), (t.Ondalik("mal_tutari"), t.Ondalik("nakliye_tutari"), t.Ondalik("genel_toplam")));
        // Worked: the carrier's share is 16.46 × 48 = 790.08. The quarry-side amount is the rest,
        // 5431.8 − 790.08 = 4641.72.
        Assert.Equal((4641.72m, 790.08m), (t.Ondalik("ocak_basi_tutar"), t.Ondalik("hakedis_tutari")));
        t = app.Bul("tartim", Tart(app, Giris(9, 4, 4, 13720), 30000))!;
        Assert.Contains("Sözleşme miktarı aşılıyor", t.Metin("uyarilar"));
    }

    [Fact]
    public void SupheNedenleriVeElleTartimIzni()
    {
        var app = Ortam.Demo();
        // A product created just now, which the stock check at the end of this test sells.
        var urun = app.Kaydet("urun", new Kayit { ["ad"] = "Yeni ürün", ["liste_fiyat_ton"] = 100m, ["stoklu_mu"] = 1, ["yigin_yogunlugu"] = 1.5m });
        var elle = Giris(9, 4, 4, 13720);
        elle["ilk_kaynak"] = "manuel";
        Rol(app, "kantarci");
        // A manual source with no manuel_gerekce is refused before the setting is looked at.
        Assert.Contains("gerekçe zorunludur", Red(() => app.Kaydet("tartim", elle)));
        elle["manuel_gerekce"] = "indikatör arızası";
        app.AyarYaz("sektor_manuel_izni", "0");
        // Even with a reason, a manual weight is refused once sektor_manuel_izni is 0.
        Assert.Contains("ayarlarda kapalı", Red(() => app.Kaydet("tartim", elle)));
        // After Cikis no user is logged in. The same record then saves despite the setting, and it
        // is flagged manuel_agirlik.
        app.Cikis();
        Assert.Contains("manuel_agirlik", Nedenler(app, app.Kaydet("tartim", elle)));
        Rol(app, "kantarci");
        var yarin = Tr.TarihEkle(Tr.Bugun(), 1);
        // Both weighings of vehicle 8 fall on the day after Tr.Bugun(). The second starts at
        // 10:25, five minutes after the first ended at 10:20, and is expected to be flagged
        // hizli_tekrar.
        Tart(app, Giris(8, 4, 4, 13640, zaman: yarin + " 10:00:00"), 30000, yarin + " 10:20:00");
        Assert.Contains("hizli_tekrar", Nedenler(app, Tart(app, Giris(8, 4, 4, 13640, zaman: yarin + " 10:25:00"), 30000, yarin + " 10:45:00")));
        // A sale of 16280 kg of the new product is expected to raise both the stok_yetersiz reason
        // and a stock warning.
        var s = Tart(app, Giris(9, 4, urun, 13720), 30000);
        Assert.Contains("stok_yetersiz", Nedenler(app, s));
        Assert.Contains("Sistem stoğu yetersiz", app.Bul("tartim", s)!.Metin("uyarilar"));
    }

    [Fact]
    public void AsiriYukKilidiVeYoneticiOnayi()
    {
        var app = Ortam.Demo();
        Rol(app, "kantarci");
        var id = Tart(app, Giris(10, 4, 4, 10980), 30000); // 3 dingil: azami 26 000 kg
        var t = app.Bul("tartim", id)!;
        // Gross 30000 is above the 26000 limit noted above, so in the default mode the record is
        // both marked and locked.
        Assert.Equal((1L, 1L, "Aşırı yük"), (t.Tam("asiri_yuk"), t.Tam("kilitli"), t.Metin("kilit_nedeni")));
        // Only a manager may approve, and a manager must also give onay_gerekcesi; the same
        // approval with a reason then clears kilitli.
        Assert.Contains("yalnızca yönetici", Red(() => app.Kaydet("tartim", new Kayit { ["yonetici_onay"] = 1, ["onay_gerekcesi"] = "x" }, id)));
        Rol(app, "yonetici");
        Assert.Contains("gerekçe yazın", Red(() => app.Kaydet("tartim", new Kayit { ["yonetici_onay"] = 1 }, id)));
        app.Kaydet("tartim", new Kayit { ["yonetici_onay"] = 1, ["onay_gerekcesi"] = "fazla yük indirildi" }, id);
        Assert.Equal(0, app.Bul("tartim", id)!.Tam("kilitli"));
        Rol(app, "ofis");
        Assert.Contains("yalnızca yönetici", Red(() => app.Kaydet("tartim", new Kayit { ["cari_id"] = 7L }, id))); // kara liste: yeni kilit nedeni
        // In uyar mode the same overload is still marked asiri_yuk, but kilitli stays 0.
        app.AyarYaz("sektor_asiri_yuk_modu", "uyar");
        t = app.Bul("tartim", Tart(app, Giris(10, 4, 4, 10980), 30000))!;
        Assert.Equal((1L, 0L), (t.Tam("asiri_yuk"), t.Tam("kilitli")));
    }

    [Fact]
    public void IrsaliyeSerisizRuhsattaIrsVeNumaraKorunur()
    {
        var app = Ortam.Demo();
        // The licence is given irsaliye_seri "ab". The numbers below are still expected as IRS,
        // the year and a nine-digit counter starting at 1.
        var ruhsat = app.Kaydet("ruhsat", new Kayit { ["ad"] = "Serisiz ocak", ["aktif"] = 1, ["irsaliye_seri"] = "ab" });
        Rol(app, "kantarci");
        string Transfer()
        {
            var g = Giris(2, null, 6, 13180, hareket: "transfer_cikis");
            g["ruhsat_id"] = ruhsat;
            return app.Bul("tartim", Tart(app, g, 25000))!.Metin("irsaliye_no");
        }
        // The year is formatted with the invariant culture so that the expected string uses ASCII
        // digits.
        var yil = Saat.Simdi.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Assert.Equal("IRS" + yil + "000000001", Transfer());
        var ikinci = Transfer();
        Assert.Equal("IRS" + yil + "000000002", ikinci);
        Rol(app, "ofis");
        var id = app.Listele("tartim", new Kosul { ["irsaliye_no"] = ikinci })[0].Id;
        // Changing e_irsaliye_durum and the notes later keeps the number that was already given.
        app.Kaydet("tartim", new Kayit { ["e_irsaliye_durum"] = "aktarildi", ["notlar"] = "entegratöre yüklendi" }, id);
        var t = app.Bul("tartim", id)!;
        Assert.Equal((ikinci, "aktarildi"), (t.Metin("irsaliye_no"), t.Metin("e_irsaliye_durum")));
    }

    [Fact]
    public void TamamlanmisVeFaturaliFisRetleri()
    {
        var app = Ortam.Demo();
        Rol(app, "kantarci");
        var id = Tart(app, Giris(9, 4, 4, 13720), 29700);
        // After both weights the fiş is tamamlandi, and the operator can no longer change its
        // cari.
        Assert.Contains("Kantar operatörü tamamlanmış fişi değiştiremez", Red(() => app.Kaydet("tartim", new Kayit { ["cari_id"] = 1L }, id)));
        Assert.Contains("İptal için gerekçe", Red(() => app.Kaydet("tartim", new Kayit { ["durum"] = "iptal_talebi" }, id)));
        // A new record cannot be created already in the iptal state.
        Assert.Contains("Yeni fiş iptal durumunda açılamaz", Red(() => app.Kaydet("tartim", new Kayit { ["durum"] = "iptal", ["iptal_gerekcesi"] = "x", ["ilk_agirlik_kg"] = 13720L })));
        // The demo must hold at least one weighing waiting at ilk_tartim, as [0] requires, and the
        // operator may delete it.
        var bekleyen = app.Listele("tartim", new Kosul { ["durum"] = "ilk_tartim" })[0].Id;
        app.Sil("tartim", bekleyen);
        Assert.Null(app.Bul("tartim", bekleyen));
        Rol(app, "ofis");
        // Cancelling directly, even with a reason, is refused for ofis.
        Assert.Contains("yalnızca yönetici onaylayabilir", Red(() => app.Kaydet("tartim", new Kayit { ["durum"] = "iptal", ["iptal_gerekcesi"] = "x" }, id)));
        // The first weighing that is linked to an invoice, fetched with a limit of 1.
        var faturali = app.Listele("tartim", new Kosul { ["fatura_id !="] = null }, null, 1)[0].Id;
        Assert.Contains("Faturaya bağlanmış fişin", Red(() => app.Kaydet("tartim", new Kayit { ["urun_id"] = 2L }, faturali)));
        Rol(app, "yonetici");
        Ocb.DonemKilidiAc(app, 1, Saat.Bugun.Year - 1); // demo geçen yılı kilitler; fatura yılbaşından önceki fişte olabilir
        Assert.Contains("Faturaya bağlı fiş iptal edilemez", Red(() => app.Kaydet("tartim", new Kayit { ["durum"] = "iptal", ["iptal_gerekcesi"] = "x" }, faturali)));
    }

    [Fact]
    public void AracPlakasiVeSapmaliDaraOrtalamayaGirmez()
    {
        var app = Ortam.Demo();
        Rol(app, "kantarci");
        Assert.Contains("plaka zorunludur", Red(() => app.Kaydet("arac", new Kayit { ["tur"] = "cekici_dorse", ["plaka"] = "  " })));
        Assert.True(app.Bul("arac", app.Kaydet("arac", new Kayit { ["tur"] = "loder", ["marka_model"] = "CAT 980" }))!.Bos("plaka"));
        // Worked: 14700 − 13720 = 980 kg over the vehicle's average tare.
        var id = Tart(app, Giris(9, 4, 4, 14700), 30000); // ortalama 13 720 kg'dan 980 kg sapma
        Assert.Contains("dara_sapmasi", Nedenler(app, id));
        // The deviating 14700 is left out of the vehicle's tare average, which stays 13720.
        Assert.Equal(13720, app.Bul("arac", 9)!.Tam("son_dara_ort_kg"));
    }

    [Fact]
    public void BelgeKilitliFisteBasilmazFiyatYalnizParaGorene()
    {
        var app = Ortam.Demo();
        // With sektor_fiste_fiyat on, whether the slip shows prices depends on the role, as the
        // checks below show.
        app.AyarYaz("sektor_fiste_fiyat", "1");
        Rol(app, "kantarci");
        // The same overloaded weighing as in the overload test, which is locked, so neither
        // document prints.
        var kilitli = Tart(app, Giris(10, 4, 4, 10980), 30000);
        Assert.Contains("yazdırılamaz", Red(() => app.BelgeYazdir("tartim", kilitli, "kantar-fisi")));
        Assert.Contains("yazdırılamaz", Red(() => app.BelgeYazdir("tartim", kilitli, "sevk-irsaliyesi")));
        var id = Tart(app, Giris(9, 4, 4, 13720), 29700);
        // The operator's slip has no Genel toplam line, while the ofis user's slip for the same id
        // does.
        Assert.DoesNotContain("Genel toplam", File.ReadAllText(app.BelgeYazdir("tartim", id, "kantar-fisi")));
        Rol(app, "ofis");
        Assert.Contains("Genel toplam", File.ReadAllText(app.BelgeYazdir("tartim", id, "kantar-fisi")));
        var t = app.Bul("tartim", id)!;
        // FisKodu is ten upper-case hex characters. Changing net_kg by 1 kg on a copy gives a
        // different code.
        var k = t.Kopya();
        k["net_kg"] = t.Tam("net_kg") + 1;
        Assert.Matches("^[0-9A-F]{10}$", Ocb.FisKodu(t));
        Assert.NotEqual(Ocb.FisKodu(t), Ocb.FisKodu(k));
    }

    [Fact]
    public void IndikatorKararlilikDeseniPencereVeBolunum()
    {
        // Readings count as stable only on lines matching ^ST, over a window of 2 readings, and
        // weights are stepped to 10 kg.
        var s = new SeriIndikator { KararliDesen = "^ST", OkumaSayisi = 2, Bolunu = 10 };
        s.SatirIsle("US,GS,+1000kg");
        s.SatirIsle("US,GS,+1000kg");
        Assert.False(s.Kararli); // teraziden kararlı bayrağı gelmedi
        s.SatirIsle("ST,GS,+1004kg");
        Assert.True(s.Kararli);
        // 1004 stepped to 10 kg gives 1000, which matches the previous 1000 reading.
        Assert.Equal(1000m, s.SonAgirlik);
        s.SatirIsle("ST,GS,+1030kg");
        Assert.False(s.Kararli); // iki okumalık pencerede 26 kg fark
        s.SatirIsle("ST 15000");
        Assert.Equal(1030m, s.SonAgirlik); // "kg" desenine uymayan satır okunmaz
        var z = new SeriIndikator { Bolunu = 0 };
        z.SatirIsle("12,6 kg");
        Assert.Equal(13m, z.SonAgirlik);
    }
}
