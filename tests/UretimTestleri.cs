/*
 * Exercises production-side business rules through the application's public save, find and list
 * calls, each test on its own fresh demo or empty environment, so no state is shared between
 * tests. A test switches the acting role with Rol, saves records (optionally with line items) and
 * then checks computed fields, warning texts, list row colours or rejection messages. The helpers
 * below keep that pattern short: Ret matches a rejection by a distinctive fragment, Id finds seed
 * records by a field value, and Kaydet saves and re-reads a record so that values filled in during
 * the save can be asserted.
 */
using System.Reflection;
using ClosedXML.Excel;
using OcakBasiPro;

using static OcakBasiPro.Testler.Ortam;

namespace OcakBasiPro.Testler;

/// <summary>Üretim, stok, makine, patlatma, patlayıcı defteri, MAPEG dönem kilidi ve devlet hakkı kuralları.</summary>
public class UretimTestleri
{
    /// <summary>
    /// Passes when the text Red returns for the action contains the fragment, so rules are pinned
    /// by a short substring rather than by their full message.
    /// </summary>
    static void Ret(Action a, string parca) => Assert.Contains(parca, Red(a));

    /// <summary>
    /// Takes the first listed match, so it assumes the environment holds at least one record with
    /// that field value; an empty result makes indexing throw.
    /// </summary>
    static long Id(Uygulama app, string tablo, string alan, object deger) => app.Listele(tablo, new Kosul { [alan] = deger })[0].Id;

    /// <summary>
    /// Shorthand for Ocb.GunEkle, used with 0 for the test day and with negative offsets for
    /// earlier days.
    /// </summary>
    static string Gun(int n) => Ocb.GunEkle(n);

    /// <summary>
    /// Re-reads the saved record so computed fields become visible; when no items are given it
    /// passes null rather than an empty array, and the null-forgiving operator assumes the record
    /// was stored.
    /// </summary>
    static Kayit Kaydet(Uygulama app, string tablo, Kayit k, long? id = null, params Kayit[] kalemler) =>
        app.Bul(tablo, app.Kaydet(tablo, k, id, kalemler.Length > 0 ? kalemler : null))!;

    /// <summary>
    /// Builds one slip line; the same builder serves produced tonnage (miktar_ton) and counted
    /// tonnage (olculen_ton), and fark_nedeni is written even when it is null.
    /// </summary>
    static Kayit Kalem(long urun, string alan, decimal ton, string? neden = null) => new() { ["urun_id"] = urun, [alan] = ton, ["fark_nedeni"] = neden };

    [Fact]
    public void RuhsatVarsayilanlari()
    {
        var app = Ortam.Demo();
        Rol(app, "yonetici");
        // Under rodovans the owner account 3 is kept, and the invoice series "k-1" is expected to
        // end up empty.
        var r = Kaydet(app, "ruhsat", new Kayit { ["ad"] = "A", ["irsaliye_seri"] = "k-1", ["isletme_sekli"] = "rodovans", ["ruhsat_sahibi_cari_id"] = 3 });
        // With no rates given, the royalty rate defaults to 4 and the extra share to 0.
        Assert.Equal((4m, 0m), (r.Ondalik("devlet_hakki_orani"), r.Ondalik("ek_pay_orani")));
        Assert.True(r.Bos("irsaliye_seri"));
        Assert.Equal(3, r.Tam("ruhsat_sahibi_cari_id"));
        // The sector setting is what fills the blank extra share on the next save, because the
        // area is marked as treasury land.
        app.AyarYaz("sektor_ek_pay_kamu", "20");
        r = Kaydet(app, "ruhsat", new Kayit { ["alan_durumu"] = "hazine", ["ek_pay_orani"] = "", ["devlet_hakki_orani"] = 2, ["irsaliye_seri"] = "gdkx", ["isletme_sekli"] = "ruhsat_sahibi" }, r.Id);
        // The explicit rate 2 is kept, the blank extra share becomes the 20 from the setting, and
        // "gdkx" is expected to be stored as "GDK".
        Assert.Equal((2m, 20m, "GDK"), (r.Ondalik("devlet_hakki_orani"), r.Ondalik("ek_pay_orani"), r.Metin("irsaliye_seri")));
        // Switching the operating form to ruhsat_sahibi clears the owner account that rodovans
        // needed.
        Assert.True(r.Bos("ruhsat_sahibi_cari_id"));
    }

    [Fact]
    public void VardiyaFisi_SureTahminVerim()
    {
        var app = Ortam.Demo();
        Rol(app, "uretim");
        var kk = Id(app, "urun", "urun_kodu", "KK05");
        // 10 working plus 2.5 idle hours is 12.5 and exceeds the 12-hour shift; the next save,
        // with 2 idle hours, totals exactly 12 and is accepted.
        Ret(() => app.Kaydet("stok_fis", new Kayit { ["tarih"] = Gun(0), ["calisma_saat"] = 10, ["durus_saat"] = 2.5m }), "vardiya süresini (12 saat) aşamaz");
        var f = Kaydet(app, "stok_fis", new Kayit { ["tarih"] = Gun(0), ["calisma_saat"] = 10, ["durus_saat"] = 2 }, null, Kalem(kk, "miktar_ton", 950));
        // With no fed tonnage given, 950 t of product yields an estimated 1000 t fed and sets the
        // estimate flag; 950 / 1000 is 95 %.
        Assert.Equal((1000m, 1L), (f.Ondalik("tuvenan_beslenen_ton"), f.Tam("tuvenan_tahmini")));
        f = Kaydet(app, "stok_fis", new Kayit(), f.Id, Kalem(kk, "miktar_ton", 800));
        // Changing only the item to 800 t re-estimates the fed tonnage: 800 / 0.95 = 842.105 at
        // three decimals, with the flag still set.
        Assert.Equal((842.105m, 1L), (f.Ondalik("tuvenan_beslenen_ton"), f.Tam("tuvenan_tahmini")));
        f = Kaydet(app, "stok_fis", new Kayit { ["tuvenan_beslenen_ton"] = 780 }, f.Id);
        // An explicit fed tonnage clears the estimate flag; 800 t out of 780 t fed is above 100 %,
        // which produces a warning and a yellow row.
        Assert.Equal((780m, 0L), (f.Ondalik("tuvenan_beslenen_ton"), f.Tam("tuvenan_tahmini")));
        Assert.Contains("Verim %100'ün üstünde", f.Metin("uyarilar"));
        Assert.Equal("sari", app.ListeSatirlari("stok_fis", new Kosul { ["id"] = f.Id })[0].Renk);
        // Approval and a new fed tonnage go in the same save; 800 / 1000 = 80 % replaces the
        // earlier warning with the low-yield one and turns the row orange.
        f = Kaydet(app, "stok_fis", new Kayit { ["tuvenan_beslenen_ton"] = 1000, ["onay_durumu"] = "onaylandi" }, f.Id);
        Assert.Equal("Verim düşük (%80,0)", f.Metin("uyarilar"));
        Assert.Equal("turuncu", app.ListeSatirlari("stok_fis", new Kosul { ["id"] = f.Id })[0].Renk);
    }

    [Fact]
    public void StokFisi_OnayYetkisi()
    {
        var app = Ortam.Demo();
        var kk = Id(app, "urun", "urun_kodu", "KK05");
        Rol(app, "uretim");
        // Created as pending by the production role, so the following steps can test who may
        // approve it and what approval locks.
        var bekleyen = app.Kaydet("stok_fis", new Kayit { ["tarih"] = Gun(0), ["onay_durumu"] = "onay_bekliyor" }, null, [Kalem(kk, "miktar_ton", 600)]);
        Rol(app, "ofis");
        Ret(() => app.Kaydet("stok_fis", new Kayit { ["onay_durumu"] = "onaylandi" }, bekleyen), "üretim şefi ya da yönetici onaylar");
        Rol(app, "uretim");
        // A waste correction with a negative line cannot be approved by the production chief even
        // at creation; the fragment says only a manager may approve it.
        Ret(() => app.Kaydet("stok_fis", new Kayit { ["tur"] = "fire_duzeltme", ["tarih"] = Gun(0), ["onay_durumu"] = "onaylandi" }, null, [Kalem(kk, "miktar_ton", -5)]), "yalnızca yönetici onaylayabilir");
        // The production role may approve an ordinary pending slip; from then on, both editing and
        // deleting are reserved for the manager.
        app.Kaydet("stok_fis", new Kayit { ["onay_durumu"] = "onaylandi" }, bekleyen);
        Ret(() => app.Kaydet("stok_fis", new Kayit { ["calisma_saat"] = 5 }, bekleyen), "yalnızca yönetici değiştirebilir");
        Ret(() => app.Sil("stok_fis", bekleyen), "yalnızca yönetici silebilir");
        Rol(app, "yonetici");
        // The manager can still edit and then delete the approved slip.
        Assert.Equal(5m, Kaydet(app, "stok_fis", new Kayit { ["calisma_saat"] = 5 }, bekleyen).Ondalik("calisma_saat"));
        app.Sil("stok_fis", bekleyen);
        Assert.Null(app.Bul("stok_fis", bekleyen));
    }

    [Fact]
    public void Sayim_ToleransFarkVeStok()
    {
        var app = Ortam.Demo();
        long kk = Id(app, "urun", "urun_kodu", "KK05"), m1 = Id(app, "urun", "urun_kodu", "MC1");
        // Stock levels are read before anything changes, as the baseline for the count
        // differences.
        decimal sk = Ocb.UrunStok(app, kk), sm = Ocb.UrunStok(app, m1);
        Rol(app, "uretim");
        var fis = new Kayit { ["tur"] = "sayim", ["tarih"] = Gun(0), ["onay_durumu"] = "onay_bekliyor" };
        // Measuring 94 % of system stock is a 6 % gap, and without a reason the slip is rejected.
        Ret(() => app.Kaydet("stok_fis", fis, null, [Kalem(kk, "olculen_ton", sk * 0.94m)]), "fark nedenini yazın");
        // The same fis object is reused; the −100 t line carries a reason, while the +20 t line on
        // the second product is accepted without one.
        var f = Kaydet(app, "stok_fis", fis, null, Kalem(kk, "olculen_ton", sk - 100, "Yağmur kaybı"), Kalem(m1, "olculen_ton", sm + 20));
        var k = app.Kalemler("stok_fis", f.Id).ToList();
        // Each line snapshots the current system stock and stores measured minus system as the
        // difference.
        Assert.Equal((sk, -100m, sm, 20m), (k[0].Ondalik("sistem_ton"), k[0].Ondalik("fark_ton"), k[1].Ondalik("sistem_ton"), k[1].Ondalik("fark_ton")));
        // The slip total adds the line differences: −100 + 20 = −80.
        Assert.Equal(-80m, f.Ondalik("fark_toplam_ton"));
        // The money difference is each line's tonnage difference times that product's average unit
        // cost on the date, summed and rounded to 2 decimals.
        Assert.Equal(Ocb.Yuvarla(-100 * Ocb.OrtBirim(app, kk, Gun(0)) + 20 * Ocb.OrtBirim(app, m1, Gun(0)), 2), f.Ondalik("fark_tl"));
        // While the count is pending, stock stays unchanged; only the manager's approval below
        // moves both products to their measured values.
        Assert.Equal(sk, Ocb.UrunStok(app, kk));
        Rol(app, "yonetici");
        app.Kaydet("stok_fis", new Kayit { ["onay_durumu"] = "onaylandi" }, f.Id);
        Assert.Equal((sk - 100, sm + 20), (Ocb.UrunStok(app, kk), Ocb.UrunStok(app, m1)));
    }

    [Fact]
    public void UrunStogu_SanalAlanlarVeRenk()
    {
        var app = Ortam.Demo();
        long yok = app.Kaydet("urun", new Kayit { ["ad"] = "Hizmet", ["stoklu_mu"] = 0, ["kritik_stok_ton"] = 10 });
        long u = app.Kaydet("urun", new Kayit { ["ad"] = "Mıcır", ["yigin_yogunlugu"] = 1.6m, ["kritik_stok_ton"] = 100 });
        long yogunluksuz = app.Kaydet("urun", new Kayit { ["ad"] = "Blok", ["kritik_stok_ton"] = 0 });
        // Only approved opening slips count toward stock: 160 t counts here, while the pending
        // 1000 t on the next line is ignored.
        app.Kaydet("stok_fis", new Kayit { ["tur"] = "acilis", ["tarih"] = Gun(0), ["onay_durumu"] = "onaylandi" }, null, [Kalem(u, "miktar_ton", 160), Kalem(yogunluksuz, "miktar_ton", 5)]);
        app.Kaydet("stok_fis", new Kayit { ["tur"] = "acilis", ["tarih"] = Gun(0), ["onay_durumu"] = "onay_bekliyor" }, null, [Kalem(u, "miktar_ton", 1000)]);
        // An internal-use weighing of 24000 − 14000 kg takes 10 t out, leaving 150 t.
        app.Kaydet("tartim", new Kayit { ["hareket_tipi"] = "ic_kullanim", ["urun_id"] = u, ["plaka"] = "16 KES 101", ["ilk_agirlik_kg"] = 14000, ["ikinci_agirlik_kg"] = 24000 });
        var s = app.ListeSatirlari("urun", new Kosul { ["id"] = new[] { yok, u, yogunluksuz } });
        // A non-stock product has no stock values and no colour, even with a critical level set.
        Assert.True(s[0].Kayit["stok_ton"] == null && s[0].Kayit["stok_m3"] == null && s[0].Renk == null);
        // 150 t at a bulk density of 1.6 is 93.75 m³, expected as 94; 150 t is above the critical
        // 100 t, so there is no colour.
        Assert.Equal((150m, 94m, (string?)null), (s[1].Kayit.Ondalik("stok_ton"), s[1].Kayit.Ondalik("stok_m3"), s[1].Renk));
        // Without a density, the volume stays null, and a critical level of 0 gives no colour.
        Assert.True(s[2].Kayit.Ondalik("stok_ton") == 5m && s[2].Kayit["stok_m3"] == null && s[2].Renk == null);
        // Raising the critical level to 200 t, above the 150 t in stock, turns the row red.
        app.Kaydet("urun", new Kayit { ["kritik_stok_ton"] = 200 }, u);
        Assert.Equal("kirmizi", app.ListeSatirlari("urun", new Kosul { ["id"] = u })[0].Renk);
    }

    [Fact]
    public void Makine_Retler()
    {
        var app = Ortam.Demo();
        Rol(app, "uretim");
        var m = app.Kaydet("arac", new Kayit { ["tur"] = "loder", ["marka_model"] = "L", ["guncel_sayac"] = 1000 });
        var tank = Id(app, "arac", "tur", "akaryakit_tanki");
        // A tank fill is only allowed on a vehicle of the fuel-tank type.
        Ret(() => app.Kaydet("makine_kayit", new Kayit { ["arac_id"] = m, ["tur"] = "tank_dolum", ["yakit_lt"] = 10 }), "yalnızca akaryakıt tankı");
        app.Kaydet("makine_kayit", new Kayit { ["arac_id"] = m, ["tarih"] = Gun(-2), ["sayac_degeri"] = 1010 });
        // The previous reading is 1010, taken two days earlier; 1059 is a 49-hour gap and is
        // refused, while 1058 gives the 48 hours asserted next.
        Ret(() => app.Kaydet("makine_kayit", new Kayit { ["arac_id"] = m, ["tarih"] = Gun(0), ["sayac_degeri"] = 1059 }), "2 günde 24 saati aşamaz");
        Assert.Equal(48m, Kaydet(app, "makine_kayit", new Kayit { ["arac_id"] = m, ["tarih"] = Gun(0), ["sayac_degeri"] = 1058 }).Ondalik("calisma_saat"));
        // A reading below the last one (1058) is refused unless the meter-change flag is set.
        Ret(() => app.Kaydet("makine_kayit", new Kayit { ["arac_id"] = m, ["tarih"] = Gun(0), ["sayac_degeri"] = 1050 }), "Sayaç önceki değerden (1.058) küçük");
        // With sayac_degisti, the lower reading 5 is accepted: the previous reading stays 1058,
        // the hours come from the entered 3, and the vehicle's current meter becomes 5.
        var d = Kaydet(app, "makine_kayit", new Kayit { ["arac_id"] = m, ["tarih"] = Gun(0), ["sayac_degeri"] = 5, ["sayac_degisti"] = 1, ["calisma_saat"] = 3 });
        Assert.Equal((1058m, 3m, 5m), (d.Ondalik("onceki_sayac"), d.Ondalik("calisma_saat"), app.Bul("arac", m)!.Ondalik("guncel_sayac")));
        var kamyon = Id(app, "arac", "plaka", "16 KES 101");
        app.Kaydet("makine_kayit", new Kayit { ["arac_id"] = kamyon, ["tarih"] = Gun(0), ["sayac_degeri"] = 5000 });
        // On a single day the truck is allowed a difference of 5900 − 5000 = 900, so the daily
        // limit seen for the loader does not stop this vehicle.
        Assert.Equal(900m, Kaydet(app, "makine_kayit", new Kayit { ["arac_id"] = kamyon, ["tarih"] = Gun(0), ["sayac_degeri"] = 5900 }).Ondalik("calisma_saat"));
        // Issuing one litre more than the tank holds is refused.
        Ret(() => app.Kaydet("makine_kayit", new Kayit { ["arac_id"] = m, ["tur"] = "yakit_ikmal", ["yakit_lt"] = Ocb.TankStok(app, tank) + 1, ["kaynak_tank_id"] = tank }), "Tankta yeterli yakıt yok");
    }

    [Fact]
    public void Makine_SayacDegistiktenSonraSonOkumaEsasAlinir()
    {
        var app = Ortam.Demo();
        Rol(app, "uretim");
        var jen = Id(app, "arac", "tur", "jenerator");
        app.Kaydet("makine_kayit", new Kayit { ["arac_id"] = jen, ["tarih"] = Gun(0), ["sayac_degeri"] = 3410 });
        app.Kaydet("makine_kayit", new Kayit { ["arac_id"] = jen, ["tarih"] = Gun(1), ["sayac_degeri"] = 6, ["sayac_degisti"] = 1, ["calisma_saat"] = 4 });
        // After a meter change the next difference is taken from the new reading: 18 − 6 = 12, not
        // from the old 3410.
        var k = Kaydet(app, "makine_kayit", new Kayit { ["arac_id"] = jen, ["tarih"] = Gun(2), ["sayac_degeri"] = 18 });
        Assert.Equal((6m, 12m), (k.Ondalik("onceki_sayac"), k.Ondalik("calisma_saat")));
    }

    [Fact]
    public void Makine_YakitBakimRenk()
    {
        var app = Ortam.Demo();
        Rol(app, "uretim");
        var tank = app.Kaydet("arac", new Kayit { ["tur"] = "akaryakit_tanki", ["marka_model"] = "T", ["tank_kapasite_lt"] = 1000 });
        foreach (var (lt, fiyat) in new[] { (800m, 30m), (200m, 40m) })
            Assert.True(Kaydet(app, "makine_kayit", new Kayit { ["arac_id"] = tank, ["tur"] = "tank_dolum", ["yakit_lt"] = lt, ["yakit_birim_fiyat"] = fiyat }).Bos("uyari"));
        // 100 L more exceeds capacity; the record is still saved with a warning, and the tank
        // later shows 900 L after its issues.
        Assert.Equal("Tank kapasitesi aşılıyor", Kaydet(app, "makine_kayit", new Kayit { ["arac_id"] = tank, ["tur"] = "tank_dolum", ["yakit_lt"] = 100, ["yakit_birim_fiyat"] = 32 }).Metin("uyari"));
        var m = app.Kaydet("arac", new Kayit { ["tur"] = "loder", ["marka_model"] = "L", ["guncel_sayac"] = 1000, ["normal_lt_saat"] = 10, ["bakim_periyot"] = 100, ["son_bakim_sayac"] = 930 });
        var ilk = Kaydet(app, "makine_kayit", new Kayit { ["arac_id"] = m, ["tur"] = "yakit_ikmal", ["tarih"] = Gun(-2), ["sayac_degeri"] = 1005, ["yakit_lt"] = 50, ["kaynak_tank_id"] = tank });
        // 50 L at 32 gives 1600; the first issue has no consumption rate.
        Assert.Equal((32m, 1600m, (object?)null), (ilk.Ondalik("yakit_birim_fiyat"), ilk.Ondalik("yakit_tutari"), ilk["lt_saat"]));
        var k = Kaydet(app, "makine_kayit", new Kayit { ["arac_id"] = m, ["tur"] = "yakit_ikmal", ["tarih"] = Gun(0), ["sayac_degeri"] = 1015, ["yakit_lt"] = 150, ["kaynak_tank_id"] = tank });
        // 150 L over 1015 − 1005 = 10 hours is 15 L/h against a norm of 10, which sets the
        // deviation flag and the text.
        Assert.Equal((15m, 1L, "Tüketim 15,0 lt/saat; norm 10 lt/saat"), (k.Ondalik("lt_saat"), k.Tam("sapma"), k.Metin("uyari")));
        Assert.Equal("kirmizi", app.ListeSatirlari("makine_kayit", new Kosul { ["id"] = k.Id })[0].Renk);
        var ariza = app.Kaydet("makine_kayit", new Kayit { ["arac_id"] = m, ["tur"] = "ariza", ["tarih"] = Gun(0), ["ariza_durumu"] = "acik" });
        // An open fault record is listed in yellow.
        Assert.Equal("sari", app.ListeSatirlari("makine_kayit", new Kosul { ["id"] = ariza })[0].Renk);
        var s = app.ListeSatirlari("arac", new Kosul { ["id"] = new[] { tank, m } });
        // The tank holds 1100 − 50 − 150 = 900 L; maintenance is due at 930 + 100 = 1030, so 15
        // hours remain at 1015, which shows as yellow.
        Assert.Equal((900m, 15m, "sari"), (s[0].Kayit.Ondalik("tank_stok_lt"), s[1].Kayit.Ondalik("bakima_kalan"), s[1].Renk));
        app.Kaydet("makine_kayit", new Kayit { ["arac_id"] = m, ["tarih"] = Gun(0), ["sayac_degeri"] = 1035 });
        // Reading 1035 passes the 1030 due point, and the vehicle turns red.
        Assert.Equal("kirmizi", app.ListeSatirlari("arac", new Kosul { ["id"] = m })[0].Renk);
        app.Kaydet("makine_kayit", new Kayit { ["arac_id"] = m, ["tur"] = "bakim", ["bakim_turu"] = "periyodik", ["tarih"] = Gun(0), ["sayac_degeri"] = 1036 });
        var a = app.ListeSatirlari("arac", new Kosul { ["id"] = m })[0];
        // A periodic maintenance record at 1036 becomes the new last-maintenance reading, so a
        // full 100 hours remain and the colour clears.
        Assert.Equal((1036m, 100m, (string?)null), (a.Kayit.Ondalik("son_bakim_sayac"), a.Kayit.Ondalik("bakima_kalan"), a.Renk));
    }

    [Fact]
    public void Patlatma_UyariKapanisSilme()
    {
        var app = Ortam.Demo();
        Rol(app, "nezaretci");
        var cemal = Id(app, "personel", "ad_soyad", "Cemal Öztürk");
        var p = app.Kaydet("patlatma", new Kayit { ["tarih_saat"] = Tr.Simdi(), ["durum"] = "atim_yapildi", ["delik_sayisi"] = 20, ["ortalama_delik_boyu_m"] = 9, ["basamak_yuksekligi_m"] = 10, ["dilim_kalinligi_m"] = 3, ["delikler_arasi_m"] = 3.5m });
        foreach (var (tur, miktar) in new[] { ("anfo", 200m), ("nonel_kapsul", 10m) })
            app.Kaydet("patlayici_hareket", new Kayit { ["tarih_saat"] = Tr.Simdi(), ["tur"] = "cikis_atim", ["patlayici_turu"] = tur, ["miktar"] = miktar, ["patlatma_id"] = p, ["teslim_alan_id"] = cemal });
        var b = app.Bul("patlatma", p)!;
        // The blast totals come from its ledger issues: 200 kg of ANFO and 10 nonel detonators.
        Assert.Equal((200m, 10L), (b.Ondalik("toplam_patlayici_kg"), b.Tam("kapsul_adet")));
        // The 9 m holes are shorter than the 10 m bench; 20 holes × 3 m × 3.5 m × 10 m = 2100 m³,
        // and 200 / 2100 ≈ 0.095 kg/m³; 10 detonators for 20 holes is too few.
        Assert.Equal("Delik boyu basamak yüksekliğinden kısa (alt delme yok) · Özgül şarj 0,095 kg/m³ (beklenen 0,2–0,6) · Kapsül sayısı delik sayısından az", b.Metin("uyarilar"));
        Ret(() => app.Kaydet("patlatma", new Kayit { ["durum"] = "kapandi" }, p), "sonucu girin");
        // A misfire result needs a safety note before closing; the notes in the next save supply
        // it.
        Ret(() => app.Kaydet("patlatma", new Kayit { ["durum"] = "kapandi", ["sonuc"] = "patlamayan_delik", ["patlamayan_delik_sayisi"] = 1 }, p), "güvenlik notu");
        app.Kaydet("patlatma", new Kayit { ["durum"] = "kapandi", ["sonuc"] = "patlamayan_delik", ["patlamayan_delik_sayisi"] = 1, ["notlar"] = "Yeniden ateşlendi." }, p);
        // A blast closed with a misfire is listed in yellow.
        Assert.Equal("sari", app.ListeSatirlari("patlatma", new Kosul { ["id"] = p })[0].Renk);
        Ret(() => app.Kaydet("patlayici_hareket", new Kayit { ["tarih_saat"] = Tr.Simdi(), ["tur"] = "iade_depoya", ["miktar"] = 10, ["patlatma_id"] = p }), "Kapanmış atıma");
        // A blast with ledger movements cannot be deleted, while one without them, created next,
        // can.
        Ret(() => app.Sil("patlatma", p), "hareketi olan atım silinemez");
        var bos = app.Kaydet("patlatma", new Kayit { ["tarih_saat"] = Tr.Simdi(), ["delik_sayisi"] = 5 });
        app.Sil("patlatma", bos);
        Assert.Null(app.Bul("patlatma", bos));
    }

    [Fact]
    public void PatlayiciDefteri_Retler()
    {
        var app = Ortam.Demo();
        // A certificate ending today still counts as valid; one that ended yesterday does not.
        var gecerli = app.Kaydet("personel", new Kayit { ["ad_soyad"] = "Geçerli", ["atesleyici_belge_bitis"] = Gun(0) });
        var suresiGecmis = app.Kaydet("personel", new Kayit { ["ad_soyad"] = "Geçmiş", ["atesleyici_belge_bitis"] = Gun(-1) });
        Rol(app, "nezaretci");
        var acik = app.Kaydet("patlatma", new Kayit { ["tarih_saat"] = Tr.Simdi(), ["durum"] = "atim_yapildi" });
        // Baseline ANFO stock of licence 1; the movements below carry no explosive type, yet the
        // messages name ANFO.
        var stok = Ocb.PatlayiciStok(app, 1, "anfo");
        Kayit H(string tur, decimal miktar, long? atim = null, long? alan = null) =>
            new() { ["tarih_saat"] = Tr.Simdi(), ["tur"] = tur, ["miktar"] = miktar, ["patlatma_id"] = atim, ["teslim_alan_id"] = alan };
        // An existing ledger movement (id 1) cannot be edited.
        Ret(() => app.Kaydet("patlayici_hareket", new Kayit { ["miktar"] = 1 }, 1), "değiştirilemez");
        Ret(() => app.Kaydet("patlayici_hareket", H("giris_alim", 0)), "sıfırdan büyük");
        Ret(() => app.Kaydet("patlayici_hareket", H("cikis_atim", stok + 1, acik, gecerli)), "Depoda yeterli ANFO yok");
        Ret(() => app.Kaydet("patlayici_hareket", H("imha", stok + 1)), "negatife düşemez");
        // A count correction may be negative, but not below zero stock.
        Ret(() => app.Kaydet("patlayici_hareket", H("sayim_duzeltme", -stok - 1)), "Sayım düzeltmesi stoğu negatife");
        Ret(() => app.Kaydet("patlayici_hareket", H("cikis_atim", 1, null, gecerli)), "patlatma (atım) kaydına bağlanmalıdır");
        Ret(() => app.Kaydet("patlayici_hareket", H("iade_depoya", 1)), "patlatma (atım) kaydına bağlanmalıdır");
        Ret(() => app.Kaydet("patlayici_hareket", H("cikis_atim", 1, Id(app, "patlatma", "durum", "kapandi"), gecerli)), "Kapanmış atıma");
        Ret(() => app.Kaydet("patlayici_hareket", H("cikis_atim", 1, acik)), "teslim alan ateşleyici");
        Ret(() => app.Kaydet("patlayici_hareket", H("cikis_atim", 1, acik, suresiGecmis)), "Geçmiş için geçerli ateşleyici");
        // A valid issue stores the stock left after it, which is 10 less than the baseline.
        Assert.Equal(stok - 10, Kaydet(app, "patlayici_hareket", H("cikis_atim", 10, acik, gecerli)).Ondalik("stok_sonrasi"));
        // Returns to the depot are limited to the net quantity issued to that blast, here 10 kg.
        Ret(() => app.Kaydet("patlayici_hareket", H("iade_depoya", 11, acik)), "net ANFO çıkışını (10 kg) aşamaz");
    }

    [Fact]
    public void PatlayiciDefteri_MaliyetStokKapasite()
    {
        var app = Ortam.Demo();
        var r = app.Kaydet("ruhsat", new Kayit { ["ad"] = "Depolu", ["patlayici_depo_kapasite_kg"] = 300 });
        Rol(app, "nezaretci");
        Kayit H(string tur, string pt, decimal miktar, decimal? fiyat = null, long? atim = null) => Kaydet(app, "patlayici_hareket", new Kayit
        {
            ["ruhsat_id"] = r, ["tarih_saat"] = Tr.Simdi(), ["tur"] = tur, ["patlayici_turu"] = pt, ["miktar"] = miktar, ["birim_maliyet"] = fiyat,
            ["patlatma_id"] = atim, ["teslim_alan_id"] = atim == null ? null : Id(app, "personel", "ad_soyad", "Cemal Öztürk")
        });
        // The first dynamite receipt is 100 at 50; the second, at 70, brings stock to 200.
        Assert.Equal(100m, H("giris_alim", "dinamit", 100, 50).Ondalik("stok_sonrasi"));
        Assert.Equal(200m, H("giris_alim", "dinamit", 100, 70).Ondalik("stok_sonrasi"));
        // 1000 detonators raise no capacity warning, so they are not added to the kg total.
        Assert.True(H("giris_alim", "nonel_kapsul", 1000, 5).Bos("uyari"));
        var fazla = H("giris_alim", "anfo", 150, 40);
        // 200 kg of dynamite plus 150 kg of ANFO is 350 kg against the 300 kg depot; the receipt
        // is saved with a warning and shown in yellow.
        Assert.Equal("Depo kapasitesi aşılıyor: 350 / 300 kg", fazla.Metin("uyari"));
        Assert.Equal("sari", app.ListeSatirlari("patlayici_hareket", new Kosul { ["id"] = fazla.Id })[0].Renk);
        var p = app.Kaydet("patlatma", new Kayit { ["ruhsat_id"] = r, ["tarih_saat"] = Tr.Simdi(), ["durum"] = "atim_yapildi" });
        var c = H("cikis_atim", "dinamit", 150, null, p);
        // The issue cost is the weighted average (100 × 50 + 100 × 70) / 200 = 60, so 150 kg costs
        // 9000 and leaves 50 kg.
        Assert.Equal((60m, 9000m, 50m), (c.Ondalik("birim_maliyet"), c.Ondalik("tutar"), c.Ondalik("stok_sonrasi")));
        Assert.Equal(100m, H("iade_depoya", "dinamit", 50, null, p).Ondalik("stok_sonrasi"));
        var b = app.Bul("patlatma", p)!;
        // After the 50 kg return the blast holds a net 100 kg, costed at 100 × 60 = 6000.
        Assert.Equal((100m, 100m, 6000m), (b.Ondalik("emulsiyon_dinamit_kg"), b.Ondalik("toplam_patlayici_kg"), b.Ondalik("patlayici_maliyet")));
        // A destruction entry is listed in red.
        Assert.Equal("kirmizi", app.ListeSatirlari("patlayici_hareket", new Kosul { ["id"] = H("imha", "nonel_kapsul", 5).Id })[0].Renk);
    }

    [Fact]
    public void DonemKilidi_YetkiVeKayitlar()
    {
        var app = Ortam.Demo();
        var yil = Saat.Bugun.Year;
        Rol(app, "uretim");
        // This pending slip and open blast are created before the lock, to check that the lock
        // also stops edits and deletes of existing records.
        var bekleyen = app.Kaydet("stok_fis", new Kayit { ["tarih"] = Gun(0), ["onay_durumu"] = "onay_bekliyor" });
        var acik = app.Kaydet("patlatma", new Kayit { ["tarih_saat"] = Tr.Simdi() });
        Ret(() => Ocb.DonemKilitle(app, 1, yil), "yalnızca yönetici kilitleyebilir");
        Rol(app, "yonetici");
        Ocb.DonemKilitle(app, 1, yil);
        // The lock is stored as a setting keyed by licence and year, and its value includes the
        // name of the user who locked it.
        Assert.Contains("Yönetici", app.Ayar("mapeg_kilit_1_" + yil));
        Rol(app, "kantarci");
        Ret(() => app.Kaydet("tartim", new Kayit { ["ruhsat_id"] = 1, ["plaka"] = "16 KES 101", ["ilk_agirlik_kg"] = 14000 }), yil + " yılı bu ocak için MAPEG");
        Rol(app, "uretim");
        Ret(() => Ocb.DonemKilidiAc(app, 1, yil), "yalnızca yönetici açabilir");
        Ret(() => app.Kaydet("stok_fis", new Kayit { ["tarih"] = Gun(0) }), "stok fişi girilemez");
        // Moving the pending slip into next year is still refused, so the lock also applies to the
        // date already stored.
        Ret(() => app.Kaydet("stok_fis", new Kayit { ["tarih"] = (yil + 1) + "-01-05" }, bekleyen), "stok fişi girilemez");
        Ret(() => app.Sil("stok_fis", bekleyen), "stok fişi girilemez");
        Ret(() => app.Kaydet("patlatma", new Kayit { ["notlar"] = "x" }, acik), "patlatma kaydı girilemez");
        Ret(() => app.Kaydet("patlayici_hareket", new Kayit { ["tarih_saat"] = Tr.Simdi(), ["miktar"] = 5 }), "patlayıcı defter kaydı girilemez");
        // A slip on licence 2 and a ledger entry dated next year are outside the lock and succeed.
        app.Kaydet("stok_fis", new Kayit { ["ruhsat_id"] = 2, ["tarih"] = Gun(0) });
        app.Kaydet("patlayici_hareket", new Kayit { ["tarih_saat"] = (yil + 1) + "-01-05 10:00:00", ["miktar"] = 5 });
        Rol(app, "yonetici");
        Ocb.DonemKilidiAc(app, 1, yil);
        Assert.Null(Ocb.DonemKilidi(app, 1, yil));
        // The audit trail of licence 1 is expected to read two lock entries followed by one
        // unlock.
        Assert.Equal(new[] { "MAPEG dönemi kilitlendi", "MAPEG dönemi kilitlendi", "MAPEG dönem kilidi açıldı" }, app.IslemKayitlari("ruhsat", 1).Select(k => k.Metin("ad")));
        Rol(app, "uretim");
        app.Kaydet("stok_fis", new Kayit { ["notlar"] = "Kilit açıldı" }, bekleyen);
        app.Kaydet("patlatma", new Kayit { ["notlar"] = "Kilit açıldı" }, acik);
    }

    [Fact]
    public void DevletHakki_MapegVeTonMaliyet()
    {
        var app = Ortam.Bos();
        var yil = Saat.Bugun.Year;
        var cari = app.Kaydet("cari", new Kayit { ["unvan"] = "Müşteri", ["tur"] = "musteri" });
        // The royalty rate is 4 %, the extra share 30 % and the minimum price 100 for this year;
        // rodovans is 5 per ton with a yearly minimum of 1000.
        var r = app.Kaydet("ruhsat", new Kayit { ["ad"] = "R", ["isletme_sekli"] = "rodovans", ["ruhsat_sahibi_cari_id"] = cari, ["devlet_hakki_orani"] = 4, ["ek_pay_orani"] = 30, ["asgari_birim_fiyat"] = 100, ["asgari_yil"] = yil, ["rodovans_birim_ton"] = 5, ["rodovans_asgari_yillik"] = 1000 });
        var u = app.Kaydet("urun", new Kayit { ["ad"] = "Mıcır", ["ruhsat_id"] = r, ["liste_fiyat_ton"] = 90, ["emsal_birim_fiyat"] = 120 });
        var arac = app.Kaydet("arac", new Kayit { ["tur"] = "kamyon_musteri", ["plaka"] = "16 X 1" });
        // Net weights are 25000 − 15000 = 10 t sold and 20000 − 15000 = 5 t used internally.
        foreach (var (tip, ikinci) in new[] { ("satis", 25000), ("ic_kullanim", 20000) })
            app.Kaydet("tartim", new Kayit { ["ruhsat_id"] = r, ["hareket_tipi"] = tip, ["cari_id"] = cari, ["urun_id"] = u, ["arac_id"] = arac, ["ilk_agirlik_kg"] = 15000, ["ikinci_agirlik_kg"] = ikinci });
        app.Kaydet("tahsilat", new Kayit { ["yon"] = "odeme", ["tarih"] = Gun(0), ["cari_id"] = cari, ["odeme_turu"] = "havale_eft", ["tutar"] = 50, ["odeme_konusu"] = "devlet_hakki", ["ruhsat_id"] = r, ["beyan_yili"] = yil });
        var d = Ocb.DevletHakki(app, r, yil);
        // 10 t satış 90 TL/t ortalamayla asgari 100'e çıkar, 5 t iç kullanım emsal 120 ile: matrah 1 600
        Assert.Equal((90m, 100m, 1600m, 64m, 19.2m, 83.2m), (d.OrtBirim, d.MatrahBirim, d.Matrah, d.DevletHakki, d.EkPay, d.Odenecek));
        // The remaining amount is 83.2 − 50 paid = 33.2; rodovans is 15 t × 5 = 75, which is 925
        // short of the 1000 minimum.
        Assert.Equal((50m, 33.2m, 75m, 925m), (d.Odenen, d.Kalan, d.Rodovans, d.RodovansFark));
        var ay = d.Aylar[Saat.Bugun.Month];
        // Internal use is valued at the 120 reference price: 5 × 120 = 600; the month is flagged
        // as below the minimum because its 90 average is under 100.
        Assert.Equal((10m, 5m, 600m, 83.2m, true), (ay.SatisTon, ay.IcTon, ay.IcMatrah, ay.Toplam, ay.AsgariAlti));
        app.Kaydet("ruhsat", new Kayit { ["asgari_yil"] = yil - 2, ["isletme_sekli"] = "ruhsat_sahibi" }, r);
        d = Ocb.DevletHakki(app, r, yil);
        // With the minimum-price year two years back, the minimum becomes an estimated 156.25, and
        // under ruhsat_sahibi there is no rodovans difference.
        Assert.Equal((156.25m, true, 0m), (d.Asgari, d.AsgariTahmini, d.RodovansFark));
        var paket = Ocb.MapegPaketi(app, r, yil).ToDictionary(s => s[1], s => s[2]);
        // Tons use three decimals and money two, both with a comma; year-end stock is −15 because
        // nothing was produced; sales are 10 × 90 = 900.
        Assert.Equal(("10,000", "5,000", "900,00", "-15,000"), (paket["Satış miktarı"], paket["İç kullanım miktarı"], paket["Ocak başı satış tutarı"], paket["Yıl sonu stok"]));
        // The base becomes 15 t × 156.25 = 2343.75.
        Assert.Equal(("156,25", "2343,75", "50,00"), (paket["Asgari ocak başı birim fiyat (tahmini)"], paket["Matrah"], paket["Ödenen"]));
        app.Kaydet("stok_fis", new Kayit { ["ruhsat_id"] = r, ["tarih"] = Gun(0), ["onay_durumu"] = "onaylandi", ["elektrik_kwh"] = 100 }, null, [Kalem(u, "miktar_ton", 50)]);
        var m = Ocb.TonMaliyet(app, r, Saat.Bugun.ToString("yyyy-MM"), Saat.Bugun.ToString("yyyy-MM")).Single();
        // The month's cost takes the 50 t produced, the electricity cost for the 100 kWh entered,
        // the month's royalty total and the 90 sales price.
        Assert.Equal((50m, 320m, d.Aylar[Saat.Bugun.Month].Toplam, 90m), (m.Uretilen, m.Elektrik, m.DevletHakki, m.SatisBirim));
        // Cost per ton is (electricity + royalty) / tons produced, rounded to 2 decimals.
        Assert.Equal(Ocb.Yuvarla((320m + m.DevletHakki) / 50, 2), m.TonBasi);
        // Parayı görmeyen kullanıcının Excel'e aktardığı ön hesapta tutarlar ekrandaki gibi tiredir
        app.KullaniciOlustur("Kantarcı", "kantarci@demo.local", "Demo1234", "kantarci");
        Rol(app, "kantarci");
        // The private static export method is invoked by name through reflection, so renaming it
        // or changing its parameters breaks this test.
        typeof(DevletHakkiSayfasi).GetMethod("HesapAktar", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [app, d, "R", Ocb.ParaGorur(app)]);
        // Single() expects exactly one workbook in the application folder after the export.
        using var kitap = new XLWorkbook(Directory.GetFiles(app.Klasor, "*.xlsx").Single());
        var yillik = kitap.Worksheets.First().Row(14);
        Assert.Equal((10m, "—", "—"), (yillik.Cell(2).GetValue<decimal>(), yillik.Cell(3).GetString(), yillik.Cell(10).GetString()));
    }
}
