/*
 * Registers the production-side self-checks: licences, stock slips and counts, product stock,
 * machine counters and fuel, blasting and the explosives ledger, the MAPEG period lock and state
 * royalty. Each test logs in with the role under check, saves through the host, and compares
 * derived fields, list colours or refusal texts. UretimId looks up demo rows by a field value
 * instead of a fixed id. UretimRet wraps the common pattern of expecting an error message
 * containing a given phrase.
 */
using System;
using System.Linq;
using ALMERO.Veri;

namespace OcakBasiPro;

/// <summary>Üretim, stok, makine, patlatma, patlayıcı defteri, MAPEG dönem kilidi ve devlet hakkı öz denetimleri.</summary>
public static partial class OcbTestler
{
    /// <summary>
    /// Adds every production test to d.
    /// </summary>
    static partial void UretimTestleri(Davranis d)
    {
        // Defaults a new licence takes from settings, and normalisation of its fields.
        d.Test("uretim-ruhsat", app =>
        {
            Giris(app, "yonetici");
            app.AyarYaz("sektor_devlet_hakki_varsayilan", "3.5");
            var r = app.Bul("ruhsat", app.Kaydet("ruhsat", new Kayit { ["ad"] = "Öz denetim ocağı", ["alan_durumu"] = "mera", ["irsaliye_seri"] = "ab-c9dz", ["isletme_sekli"] = "ruhsat_sahibi", ["ruhsat_sahibi_cari_id"] = 1 }))!;
            // Empty rates take the 3.5 default set above. A mera area gives a 30% additional
            // share.
            Dogrula(r.Ondalik("devlet_hakki_orani") == 3.5m && r.Ondalik("ek_pay_orani") == 30m, "boş oranlar ayardan ve mera alanından gelir");
            // The series is expected as three uppercase letters. Owner is cleared because the
            // operating mode is not royalty.
            Dogrula(r.Metin("irsaliye_seri") == "ABC" && r.Bos("ruhsat_sahibi_cari_id"), "seri üç harfe kısalır, rödovans dışında sahip temizlenir");
        });

        // Shift slip, approval, and a stock count with its difference.
        d.Test("uretim-stok-fisi", app =>
        {
            Giris(app, "uretim");
            long kk = UretimId(app, "urun", "urun_kodu", "KK05"), m1 = UretimId(app, "urun", "urun_kodu", "MC1");
            var id = app.Kaydet("stok_fis", new Kayit { ["tarih"] = Tr.Bugun(), ["calisma_saat"] = 9, ["durus_saat"] = 3 }, null,
                new[] { new Kayit { ["urun_id"] = kk, ["miktar_ton"] = 570 }, new Kayit { ["urun_id"] = m1, ["miktar_ton"] = 380 } });
            var f = app.Bul("stok_fis", id)!;
            // Output is 570 + 380 = 950 t. At the 95% yield the test expects, 950 / 0.95 = 1 000 t
            // of raw feed, marked as an estimate.
            Dogrula(f.Ondalik("uretilen_toplam_ton") == 950m && f.Ondalik("tuvenan_beslenen_ton") == 1000m && f.Tam("tuvenan_tahmini") == 1, "950 t çıktı %95 verimle 1000 t beslenen tahmini");
            app.Kaydet("stok_fis", new Kayit { ["onay_durumu"] = "onaylandi" }, id);
            Dogrula(app.Bul("stok_fis", id)!.Tam("onaylayan") == app.Kimlik.KullaniciId, "üretim şefi vardiya fişini onaylar");
            // Once approved, the slip can only be changed by yönetici.
            UretimRet(() => app.Kaydet("stok_fis", new Kayit { ["notlar"] = "düzeltme" }, id), "yalnızca yönetici değiştirebilir");
            var stok = Ocb.UrunStok(app, kk);
            // Counting 100 t below system stock should record a −100 t difference.
            var s = app.Kaydet("stok_fis", new Kayit { ["tur"] = "sayim", ["tarih"] = Tr.Bugun(), ["onay_durumu"] = "onay_bekliyor" }, null,
                new[] { new Kayit { ["urun_id"] = kk, ["olculen_ton"] = stok - 100, ["fark_nedeni"] = "Yağmur kaybı" } });
            var k = app.Kalemler("stok_fis", s).Single();
            Dogrula(Math.Abs(k.Ondalik("sistem_ton") - stok) < 0.001m && k.Ondalik("fark_ton") == -100m, "sayım kalemi sistem stoğu ve farkı");
            // The value of the difference is −100 × the average unit cost for today, rounded to
            // two decimals.
            Dogrula(app.Bul("stok_fis", s)!.Ondalik("fark_tl") == Ocb.Yuvarla(-100 * Ocb.OrtBirim(app, kk, Tr.Bugun()), 2), "sayım farkının TL değeri");
        });

        // Stock columns and the critical-level colour on the product list.
        d.Test("uretim-urun-stogu", app =>
        {
            Giris(app, "yonetici");
            var yok = app.Kaydet("urun", new Kayit { ["ad"] = "Öz hizmet", ["stoklu_mu"] = 0, ["kritik_stok_ton"] = 10 });
            var u = app.Kaydet("urun", new Kayit { ["ad"] = "Öz mıcır", ["yigin_yogunlugu"] = 1.6m, ["kritik_stok_ton"] = 200 });
            app.Kaydet("stok_fis", new Kayit { ["tur"] = "acilis", ["tarih"] = Tr.Bugun(), ["onay_durumu"] = "onaylandi" }, null, new[] { new Kayit { ["urun_id"] = u, ["miktar_ton"] = 160 } });
            // The draft opening slip of 1 000 t must not count toward stock.
            app.Kaydet("stok_fis", new Kayit { ["tur"] = "acilis", ["tarih"] = Tr.Bugun(), ["onay_durumu"] = "taslak" }, null, new[] { new Kayit { ["urun_id"] = u, ["miktar_ton"] = 1000 } });
            // Internal use of 24 000 − 14 000 = 10 000 kg removes 10 t.
            app.Kaydet("tartim", new Kayit { ["hareket_tipi"] = "ic_kullanim", ["urun_id"] = u, ["plaka"] = "16 KES 101", ["ilk_agirlik_kg"] = 14000, ["ikinci_agirlik_kg"] = 24000 });
            var satir = app.ListeSatirlari("urun", new Kosul { ["id"] = new[] { yok, u } });
            Dogrula(satir[0].Kayit["stok_ton"] == null && satir[0].Kayit["stok_m3"] == null && satir[0].Renk == null, "stoksuz üründe stok boş, renk yok");
            // 160 − 10 = 150 t. At density 1.6 that is 150 / 1.6 = 93.75, shown as 94 m³. 150 is
            // below the critical 200, so the row is red.
            Dogrula(satir[1].Kayit.Ondalik("stok_ton") == 150m && satir[1].Kayit.Ondalik("stok_m3") == 94m && satir[1].Renk == "kirmizi", "onaylı açılış − iç kullanım = 150 t, 94 m³, kritik altı kırmızı");
        });

        // Fuel refill, counter and maintenance, with the effect on tank stock.
        d.Test("uretim-makine", app =>
        {
            Giris(app, "uretim");
            var tank = UretimId(app, "arac", "tur", "akaryakit_tanki");
            var tankStok = Ocb.TankStok(app, tank);
            var m = app.Kaydet("arac", new Kayit { ["tur"] = "loder", ["marka_model"] = "Öz loder", ["guncel_sayac"] = 1000, ["bakim_periyot"] = 100, ["son_bakim_sayac"] = 930 });
            var k = app.Bul("makine_kayit", app.Kaydet("makine_kayit", new Kayit { ["arac_id"] = m, ["tur"] = "yakit_ikmal", ["tarih"] = Tr.Bugun(), ["sayac_degeri"] = 1010, ["yakit_lt"] = 150, ["kaynak_tank_id"] = tank }))!;
            // Moving from counter 1 000 to 1 010 gives 10 working hours. The unit price is taken
            // from the tank's average.
            Dogrula(k.Ondalik("onceki_sayac") == 1000m && k.Ondalik("calisma_saat") == 10m && k.Ondalik("yakit_birim_fiyat") == Ocb.TankOrtFiyat(app, tank), "önceki sayaç, çalışma saati ve tank ortalama fiyatı");
            // A reading of 1 005 is below the new 1 010 and is refused.
            UretimRet(() => app.Kaydet("makine_kayit", new Kayit { ["arac_id"] = m, ["tarih"] = Tr.Bugun(), ["sayac_degeri"] = 1005 }), "Sayaç önceki değerden");
            var satir = app.ListeSatirlari("arac", new Kosul { ["id"] = new[] { tank, m } });
            // Last maintenance at 930 with a period of 100 means the next is due at 1 030, leaving
            // 20 hours and a yellow row.
            Dogrula(satir[1].Kayit.Ondalik("guncel_sayac") == 1010m && satir[1].Kayit.Ondalik("bakima_kalan") == 20m && satir[1].Renk == "sari", "sayaç ilerler, bakıma 20 saat kala sarı");
            Dogrula(satir[0].Kayit.Ondalik("tank_stok_lt") == tankStok - 150, "tank stoğu ikmal kadar düşer");
        });

        // Blast linked to an explosives issue, its cost, and the closing rules.
        d.Test("uretim-patlatma", app =>
        {
            Giris(app, "nezaretci");
            var p = app.Kaydet("patlatma", new Kayit { ["tarih_saat"] = Tr.Simdi(), ["durum"] = "atim_yapildi", ["delik_sayisi"] = 20, ["ortalama_delik_boyu_m"] = 11, ["basamak_yuksekligi_m"] = 10, ["dilim_kalinligi_m"] = 3, ["delikler_arasi_m"] = 3.5m });
            app.Kaydet("patlayici_hareket", new Kayit { ["tarih_saat"] = Tr.Simdi(), ["tur"] = "cikis_atim", ["patlayici_turu"] = "anfo", ["miktar"] = 500, ["patlatma_id"] = p, ["teslim_alan_id"] = UretimId(app, "personel", "ad_soyad", "Cemal Öztürk") });
            var b = app.Bul("patlatma", p)!;
            // The blast's ANFO quantity and cost come from the linked ledger entry: 500 × the
            // average cost, rounded to two decimals.
            Dogrula(b.Ondalik("anfo_kg") == 500m && b.Ondalik("patlayici_maliyet") == Ocb.Yuvarla(500 * Ocb.PatlayiciOrtMaliyet(app, 1, "anfo"), 2) && b.Bos("uyarilar"), "defterden 500 kg ANFO ve maliyeti, uyarı yok");
            UretimRet(() => app.Sil("patlatma", p), "hareketi olan atım silinemez");
            // Closing without a result is refused.
            UretimRet(() => app.Kaydet("patlatma", new Kayit { ["durum"] = "kapandi" }, p), "sonucu girin");
            app.Kaydet("patlatma", new Kayit { ["durum"] = "kapandi", ["sonuc"] = "normal" }, p);
            Dogrula(app.ListeSatirlari("patlatma", new Kosul { ["id"] = p })[0].Renk == "gri", "kapanan atım gri");
        });

        // Explosives ledger: certificate check, purchase, immutability and average-cost issue.
        d.Test("uretim-patlayici-defteri", app =>
        {
            Giris(app, "nezaretci");
            var acik = app.Kaydet("patlatma", new Kayit { ["tarih_saat"] = Tr.Simdi(), ["durum"] = "atim_yapildi" });
            var stok = Ocb.PatlayiciStok(app, 1, "anfo");
            // Issuing to someone without a valid blaster certificate is refused.
            UretimRet(() => app.Kaydet("patlayici_hareket", new Kayit { ["tur"] = "cikis_atim", ["miktar"] = 10, ["patlatma_id"] = acik, ["teslim_alan_id"] = UretimId(app, "personel", "ad_soyad", "Yusuf Kılıç") }), "geçerli ateşleyici yeterlilik belgesi yok");
            var g = app.Bul("patlayici_hareket", app.Kaydet("patlayici_hareket", new Kayit { ["tarih_saat"] = Tr.Simdi(), ["tur"] = "giris_alim", ["miktar"] = 4000, ["birim_maliyet"] = 40 }))!;
            // A 4 000 purchase is expected to trigger the storage-capacity warning.
            Dogrula(g.Ondalik("stok_sonrasi") == stok + 4000 && g.Metin("uyari").Contains("Depo kapasitesi aşılıyor"), "alım stoğu artırır, depo kapasitesi uyarısı");
            // Ledger entries cannot be edited once saved.
            UretimRet(() => app.Kaydet("patlayici_hareket", new Kayit { ["miktar"] = 3000 }, g.Id), "değiştirilemez");
            var c = app.Bul("patlayici_hareket", app.Kaydet("patlayici_hareket", new Kayit { ["tarih_saat"] = Tr.Simdi(), ["tur"] = "cikis_atim", ["miktar"] = 100, ["patlatma_id"] = acik, ["teslim_alan_id"] = UretimId(app, "personel", "ad_soyad", "Cemal Öztürk") }))!;
            // After +4 000 and −100, the stock ends at the starting stock + 3 900.
            Dogrula(c.Ondalik("birim_maliyet") == Ocb.PatlayiciOrtMaliyet(app, 1, "anfo") && c.Ondalik("stok_sonrasi") == stok + 3900, "çıkış alış ortalamasıyla, stok sonrası");
            // The open blast's ANFO total follows the 100 issued against it.
            Dogrula(app.Bul("patlatma", acik)!.Ondalik("anfo_kg") == 100m, "atım toplamı defterle güncellenir");
        });

        // MAPEG period lock for licence 1 in the current year. The lock is set and released by
        // yönetici, and the uretim role tries to save the same slip before and after.
        d.Test("uretim-donem-kilidi", app =>
        {
            var yil = Saat.Bugun.Year;
            var fis = new Kayit { ["ruhsat_id"] = 1, ["tarih"] = Tr.Bugun(), ["calisma_saat"] = 8 };
            Giris(app, "uretim");
            UretimRet(() => Ocb.DonemKilitle(app, 1, yil), "yalnızca yönetici kilitleyebilir");
            Giris(app, "yonetici");
            Ocb.DonemKilitle(app, 1, yil);
            // Both the lock value and a named entry in the licence's audit trail are checked.
            Dogrula(Ocb.DonemKilidi(app, 1, yil) != null && app.IslemKayitlari("ruhsat", 1).Last().Metin("ad") == "MAPEG dönemi kilitlendi", "kilit ayarı ve adlı işlem kaydı");
            Giris(app, "uretim");
            UretimRet(() => app.Kaydet("stok_fis", fis), "dönem kilitlendi");
            Giris(app, "yonetici");
            Ocb.DonemKilidiAc(app, 1, yil);
            Giris(app, "uretim");
            Dogrula(app.Kaydet("stok_fis", fis) > 0 && app.IslemKayitlari("ruhsat", 1).Last().Metin("ad") == "MAPEG dönem kilidi açıldı", "kilit açılınca fiş girilir");
        });

        // State royalty calculation, then a payment and the outputs that use it.
        d.Test("uretim-devlet-hakki", app =>
        {
            var gun = Saat.Bugun.AddDays(-7); // demo satışı olan son hafta: yılbaşında da geçen yıl
            var yil = gun.Year;
            var dh = Ocb.DevletHakki(app, 1, yil);
            // The unit base never falls below the minimum. The amount due is the royalty plus a
            // 30% additional share.
            Dogrula(dh.Matrah > 0 && dh.MatrahBirim >= dh.Asgari && dh.Odenecek == dh.DevletHakki + dh.EkPay && dh.EkPay == Ocb.Yuvarla(dh.DevletHakki * 0.3m, 2), "matrah asgariden düşük olmaz, %30 ek pay");
            // December's cumulative total must agree with the year figure within 1.
            Dogrula(Math.Abs(dh.Aylar[12].Kumulatif - dh.Odenecek) < 1m, "aylık kümülatif yıl sonu ön hesabıyla uyuşur");
            Giris(app, "ofis");
            app.Kaydet("tahsilat", new Kayit { ["yon"] = "odeme", ["tarih"] = Tr.Bugun(), ["cari_id"] = UretimId(app, "cari", "unvan", "MAPEG — Devlet hakkı ve ruhsat harçları"), ["odeme_turu"] = "havale_eft", ["tutar"] = 1000, ["odeme_konusu"] = "devlet_hakki", ["ruhsat_id"] = 1, ["beyan_yili"] = yil });
            var sonra = Ocb.DevletHakki(app, 1, yil);
            // A 1 000 payment raises the paid amount and lowers the remaining amount by the same
            // figure.
            Dogrula(sonra.Odenen == dh.Odenen + 1000 && sonra.Kalan == dh.Kalan - 1000, "ödeme kalanı düşürür");
            // The package writes the base with a comma decimal separator.
            Dogrula(Ocb.MapegPaketi(app, 1, yil).Any(s => s[1] == "Matrah" && s[2] == dh.Matrah.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',')), "MAPEG paketinde matrah");
            var ay = gun.ToString("yyyy-MM");
            // The month's cost row must carry that month's royalty total.
            Dogrula(Ocb.TonMaliyet(app, 1, ay, ay).Single().DevletHakki == sonra.Aylar[gun.Month].Toplam, "ton maliyetinde ayın devlet hakkı");
        });
    }

    /// <summary>
    /// Returns the id of the first row whose field equals the given value.
    /// </summary>
    static long UretimId(Uygulama app, string tablo, string alan, object deger) => app.Listele(tablo, new Kosul { [alan] = deger })[0].Id;

    /// <summary>
    /// Passes only when the action's error message contains the given phrase.
    /// </summary>
    static void UretimRet(Action a, string parca) => Dogrula(HataMesaji(a).Contains(parca), "\"" + parca + "\" reddi beklenirdi");
}
