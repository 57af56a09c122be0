/*
 * Plugs a quarry and mining sector into the ALMERO interface framework. It supplies login-screen
 * texts and branding, then registers per-table hooks on the given Davranis object: computed
 * fields, before and after save or delete handlers, defaults, detail panels, row colours, document
 * conditions and writers, reports, dashboard panels and custom pages. Almost all of the work is
 * delegated to Ocb, OcbArayuz, OcbRaporlar and OcbBelgeler. EkranSenaryolari looks up sample
 * records in the application data and yields screen scenarios for the custom pages, emitting each
 * one only when its lookup finds a match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALMERO.Arayuz;
using ALMERO.Veri;

namespace OcakBasiPro;

/// <summary>Taş ocakları ve maden işletmeleri için sektör tanımı: davranışlar, raporlar, belgeler ve sayfalar.</summary>
public sealed class OcakBasiProSektoru : ArayuzSektoru
{
    public override string GirisBasligi => "Kantar, sevkiyat, üretim ve devlet hakkı tek ekranda.";

    public override string FirmaEtiketi => "İşletme";

    public override string FirmaOrnegi => "Örn. Kestel Agrega Madencilik A.Ş.";

    public override string DemoFirmaAdi => "Kestel Agrega Madencilik San. ve Tic. A.Ş.";

    /// <summary>
    /// Built once per instance by the property initializer. Each GirisMaddeleri entry is written as
    /// a key, a pipe and the text.
    /// </summary>
    public override Marka Marka { get; } = new Marka
    {
        Ad = "OcakBaşı Pro",
        AsciiAd = "OcakBasiPro",
        UrunKodu = "OBP",
        Sektor = "Taş Ocakları, Kum-Çakıl, Kırma-Eleme ve Maden İşletmeleri",
        Slogan = "Kantardan faturaya, üretimden devlet hakkına ocağın tüm işi",
        Renk = "#92400e",
        Ikon = "dag",
        Surum = "1.0.0",
        GirisMaddeleri = new[]
        {
            "terazi|İndikatörden canlı tartım, kayıtlı dara ve kantarda bekleyen araçlar",
            "kalkan|Dara güvenlik motoru, aşırı yük ve müşteri risk kilidi",
            "fis|Sevk irsaliyesi, toplu fatura, nakliye hakedişi ve e-belge hazır verisi",
            "alev|Patlatma karnesi ve dijital patlayıcı madde defteri",
            "hesap|Ruhsat bazında devlet hakkı ön hesabı ve MAPEG veri paketi"
        }
    };

    /// <summary>
    /// Each registration names a table, and for computed fields a column, then attaches a lambda
    /// that receives the record and the application. Within each SatirRengi lambda the checks run
    /// top to bottom, and the first colour returned wins.
    /// </summary>
    public override void Davranislar(Davranis d)
    {
        // Ruhsat ve ürün
        d.KaydetOnce("ruhsat", (k, eski, app, kalemler) => Ocb.RuhsatOnce(k, app));
        d.Sanal("urun", "stok_ton", (k, app) =>
        {
            // Products with stoklu_mu equal to zero get a null stock rather than 0, so they show
            // no stock at all.
            if (k.Tam("stoklu_mu") == 0L) return null;
            return Ocb.UrunStok(app, k.Id, null, null, null);
        });
        d.Sanal("urun", "stok_m3", (k, app) =>
        {
            // The negated comparison rejects a zero, negative or missing bulk density before
            // dividing, which avoids division by zero. Example: 150 t at density 1.5 gives 100 m3,
            // rounded to whole numbers.
            if (k.Tam("stoklu_mu") == 0L || !(k.Ondalik("yigin_yogunlugu") > 0m)) return null;
            return Ocb.Yuvarla(Ocb.UrunStok(app, k.Id, null, null, null) / k.Ondalik("yigin_yogunlugu"), 0);
        });
        d.SatirRengi("urun", (k, app) =>
        {
            // A null stok_ton, as produced for non-stocked products, skips the check. The
            // threshold must also be positive for the row to turn red.
            if (k.Ondalik("kritik_stok_ton") > 0m && k["stok_ton"] != null && k.Ondalik("stok_ton") < k.Ondalik("kritik_stok_ton")) return "kirmizi";
            return null;
        });

        // Cari
        d.Sanal("cari", "bakiye", (k, app) =>
        {
            // The balance is hidden (null) when Ocb.ParaGorur returns false for this application.
            if (!Ocb.ParaGorur(app)) return null;
            return Ocb.CariBakiye(app, k.Id);
        });
        d.Sanal("cari", "risk_durumu", (k, app) =>
        {
            // Risk is only computed for customers; the zero amount and null are passed to CariRisk
            // as given, and only its Durum is shown.
            if (k.Metin("tur") != "musteri") return null;
            return Ocb.CariRisk(app, k, 0m, null).Durum;
        });
        d.DetayEk("cari", (k, app) => OcbArayuz.CariOzeti(k, app));
        d.SatirRengi("cari", (k, app) => k.Tam("kara_liste") == 0L ? null : "kirmizi");

        // Sözleşme
        d.Sanal("sozlesme", "sevk_edilen", (k, app) => Ocb.SozlesmeSevk(app, k.Id, null));
        d.Sanal("sozlesme", "kalan", (k, app) =>
        {
            if (!(k.Ondalik("sozlesme_miktar") > 0m)) return null;
            // Remaining equals the contract quantity minus the shipped amount, rounded to one
            // decimal. Example: 1000 − 912.34 = 87.66, shown as 87.7.
            return Ocb.Yuvarla(k.Ondalik("sozlesme_miktar") - Ocb.SozlesmeSevk(app, k.Id, null), 1);
        });
        d.KaydetOnce("sozlesme", (k, eski, app, kalemler) => Ocb.SozlesmeOnce(k, eski, app));
        d.SatirRengi("sozlesme", (k, app) =>
        {
            // The row turns yellow when an active contract has at most 10% left. With a 1000
            // contract, 87.7 remaining is under 100, so it is yellow.
            if (k["kalan"] != null && k.Ondalik("sozlesme_miktar") > 0m && k.Ondalik("kalan") <= k.Ondalik("sozlesme_miktar") * 0.1m && k.Metin("durum") == "aktif") return "sari";
            if (k.Metin("durum") == "iptal") return "gri";
            return null;
        });

        // Araç
        d.Sanal("arac", "tank_stok_lt", (k, app) =>
        {
            // Tank stock only applies to vehicles of type akaryakit_tanki; every other vehicle
            // gets null.
            if (k.Metin("tur") != "akaryakit_tanki") return null;
            return Ocb.TankStok(app, k.Id, null);
        });
        d.KaydetOnce("arac", (k, eski, app, kalemler) => Ocb.AracOnce(k));
        d.DetayEk("arac", (k, app) => OcbArayuz.AracSeferleri(k, app));
        d.SatirRengi("arac", (k, app) =>
        {
            if (k.Tam("kara_liste") != 0L) return "kirmizi";
            // The negative check must come before the ≤ 25 check, otherwise overdue maintenance
            // would show yellow instead of red. The blacklist check outranks both.
            if (k.Ondalik("bakim_periyot") > 0m && k.Ondalik("bakima_kalan") < 0m) return "kirmizi";
            if (k.Ondalik("bakim_periyot") > 0m && k.Ondalik("bakima_kalan") <= 25m) return "sari";
            return null;
        });

        // Tartım
        d.Varsayilan("tartim", "ruhsat_id", app => Ocb.IlkRuhsat(app));
        // Weighings have both a before-save and an after-save hook, plus a before-delete guard.
        d.KaydetOnce("tartim", (k, eski, app, kalemler) => Ocb.TartimOnce(k, eski, app));
        d.KaydetSonra("tartim", (k, eski, app, kalemler) => Ocb.TartimSonra(k, app));
        d.SilOnce("tartim", (k, app) => Ocb.TartimSilOnce(k));
        d.DetayEk("tartim", (k, app) => OcbArayuz.TartimOzeti(k, app));
        // Action 0 on a weighing is only available while its status is ilk_tartim.
        d.IslemKosulu("tartim", 0, (k, app) => k.Metin("durum") == "ilk_tartim");
        d.SatirRengi("tartim", (k, app) =>
        {
            // Precedence runs cancelled (gray), then locked (red), then suspicious and still
            // pending review (yellow), then first weighing only (blue).
            if (k.Metin("durum") == "iptal") return "gri";
            if (k.Tam("kilitli") != 0L) return "kirmizi";
            if (k.Tam("supheli") != 0L && k.Metin("supheli_inceleme") == "bekliyor") return "sari";
            if (k.Metin("durum") == "ilk_tartim") return "mavi";
            return null;
        });

        // Fatura
        d.Varsayilan("fatura", "kdv_orani", app => Ocb.AyarOndalik(app, "kdv_orani", 20m));
        d.KaydetOnce("fatura", (k, eski, app, kalemler) => Ocb.FaturaOnce(k, eski, app));
        d.KaydetSonra("fatura", (k, eski, app, kalemler) => Ocb.FaturaSonra(k, eski, app));
        // After an invoice is deleted, Ocb.CariKapama runs for its cari_id; tahsilat deletion does
        // the same.
        d.SilSonra("fatura", (k, app) => Ocb.CariKapama(app, k.Tam("cari_id")));
        d.SilOnce("fatura", (k, app) => Ocb.FaturaSilOnce(k, app));
        d.SatirRengi("fatura", (k, app) =>
        {
            if (k.Metin("durum") == "iptal") return "gri";
            if (k.Metin("durum") == "taslak") return "sari";
            return null;
        });

        // Tahsilat
        d.KaydetOnce("tahsilat", (k, eski, app, kalemler) => Ocb.TahsilatOnce(k));
        d.KaydetSonra("tahsilat", (k, eski, app, kalemler) => Ocb.TahsilatSonra(k, eski, app));
        d.SilSonra("tahsilat", (k, app) => Ocb.CariKapama(app, k.Tam("cari_id")));
        // Only cheques marked karsiliksiz turn a collection row red.
        d.SatirRengi("tahsilat", (k, app) => k.Metin("cek_durum") == "karsiliksiz" ? "kirmizi" : null);

        // Stok fişi
        d.Varsayilan("stok_fis", "ruhsat_id", app => Ocb.IlkRuhsat(app));
        d.KaydetOnce("stok_fis", (k, eski, app, kalemler) => Ocb.StokFisOnce(k, eski, app, kalemler));
        d.KaydetSonra("stok_fis", (k, eski, app, kalemler) => Ocb.StokFisSonra(k, app));
        d.SilOnce("stok_fis", (k, app) => Ocb.StokFisSilOnce(k, app));
        d.SatirRengi("stok_fis", (k, app) =>
        {
            // An unapproved slip is yellow even when it has warnings. Orange applies only to
            // approved slips whose uyarilar field is not empty.
            if (k.Metin("onay_durumu") != "onaylandi") return "sari";
            if (!k.Bos("uyarilar")) return "turuncu";
            return null;
        });

        // Patlatma
        d.Varsayilan("patlatma", "ruhsat_id", app => Ocb.IlkRuhsat(app));
        d.KaydetOnce("patlatma", (k, eski, app, kalemler) => Ocb.PatlatmaOnce(k, eski, app));
        d.SilOnce("patlatma", (k, app) => Ocb.PatlatmaSilOnce(k, app));
        d.DetayEk("patlatma", (k, app) => OcbArayuz.PatlatmaTuketimi(k, app));
        d.SatirRengi("patlatma", (k, app) =>
        {
            // A blast with warnings stays yellow even after it is closed, because the warning
            // check comes first.
            if (!k.Bos("uyarilar")) return "sari";
            if (k.Metin("durum") == "kapandi") return "gri";
            return null;
        });

        // Patlayıcı madde hareketi
        d.Varsayilan("patlayici_hareket", "ruhsat_id", app => Ocb.IlkRuhsat(app));
        // The unit is not stored; it is derived from patlayici_turu each time the field is read.
        d.Sanal("patlayici_hareket", "birim", (k, app) => Ocb.PatlayiciBirimi(k.MetinVeyaNull("patlayici_turu")));
        d.KaydetOnce("patlayici_hareket", (k, eski, app, kalemler) => Ocb.PatlayiciOnce(k, eski, app));
        d.KaydetSonra("patlayici_hareket", (k, eski, app, kalemler) => Ocb.PatlayiciSonra(k, app));
        d.SatirRengi("patlayici_hareket", (k, app) =>
        {
            if (!k.Bos("uyari")) return "sari";
            if (k.Metin("tur") == "imha") return "kirmizi";
            return null;
        });

        // Makine kaydı
        d.KaydetOnce("makine_kayit", (k, eski, app, kalemler) => Ocb.MakineOnce(k, eski, app));
        d.KaydetSonra("makine_kayit", (k, eski, app, kalemler) => Ocb.MakineSonra(k, app));
        d.SatirRengi("makine_kayit", (k, app) =>
        {
            // A nonzero sapma turns the row red, outranking an open fault, which shows yellow.
            if (k.Tam("sapma") != 0L) return "kirmizi";
            if (k.Metin("tur") == "ariza" && k.Metin("ariza_durumu") == "acik") return "sari";
            return null;
        });

        // Pano ve raporlar
        d.PanoOzel(7, OcbArayuz.PanoStok);
        d.PanoOzel(8, OcbArayuz.PanoRisk);
        d.PanoOzel(9, OcbArayuz.PanoSaha);
        d.Rapor("supheli-tartim", OcbRaporlar.Supheli);
        d.Rapor("risk-alacak", OcbRaporlar.Risk);
        d.Rapor("patlayici-defter", OcbRaporlar.Patlayici);
        d.Rapor("ton-basi-maliyet", OcbRaporlar.TonMaliyet);

        // Belgeler
        d.BelgeKosulu("kantar-fisi", (k, app) => Ocb.Tamam.Contains(k.Metin("durum")) && k.Tam("kilitli") == 0L);
        d.BelgeKosulu("sevk-irsaliyesi", (k, app) => Ocb.Tamam.Contains(k.Metin("durum")) && k.Tam("kilitli") == 0L && Ocb.Cikis.Contains(k.Metin("hareket_tipi")));
        // The reconciliation letter requires money visibility and an absolute balance of at least
        // 0.01. A balance of −0.004 therefore does not qualify.
        d.BelgeKosulu("mutabakat-mektubu", (k, app) => Ocb.ParaGorur(app) && Math.Abs(Ocb.CariBakiye(app, k.Id)) >= 0.01m);
        d.BelgeKosulu("tahsilat-makbuzu", (k, app) => k.Metin("yon") == "tahsilat" && k.Ondalik("tutar") > 0m);
        // Of the five writers registered here, only cari-ekstre has no condition set in this
        // method.
        ArayuzUzantilari.BelgeYaz(d, "kantar-fisi", OcbBelgeler.KantarFisi);
        ArayuzUzantilari.BelgeYaz(d, "sevk-irsaliyesi", OcbBelgeler.SevkIrsaliyesi);
        ArayuzUzantilari.BelgeYaz(d, "cari-ekstre", OcbBelgeler.CariEkstre);
        ArayuzUzantilari.BelgeYaz(d, "mutabakat-mektubu", OcbBelgeler.MutabakatMektubu);
        ArayuzUzantilari.BelgeYaz(d, "tahsilat-makbuzu", OcbBelgeler.TahsilatMakbuzu);

        // Sayfalar
        d.Sayfa("kantar", KantarSayfasi.Ciz);
        d.Sayfa("toplu-fatura", TopluFaturaSayfasi.Ciz);
        d.Sayfa("mutabakat", MutabakatSayfasi.Ciz);
        d.Sayfa("devlet-hakki", DevletHakkiSayfasi.Ciz);

        // Gives display names to the two period-lock action keys.
        d.IslemAdi("donem_kilit", "MAPEG dönemi kilitlendi");
        d.IslemAdi("donem_kilit_ac", "MAPEG dönem kilidi açıldı");
        d.Demo(OcbDemo.Yukle);
        OcbTestler.Kaydet(d);
    }

    /// <summary>
    /// This is an iterator, so each query below runs only when the caller enumerates up to that
    /// scenario.
    /// </summary>
    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        // Picks the oldest weighing still waiting for its second weighing (one row, offset 0) to
        // open the exit view of the kantar page.
        Kayit? ilkTartim = app.Listele("tartim", new Kosul { ["durum"] = "ilk_tartim" }, "ilk_tartim_zamani ASC", 1, 0).FirstOrDefault();
        if (ilkTartim != null)
            yield return new EkranSenaryosu("sayfa-kantar-cikis", "s:kantar", new { id = ilkTartim.Id });

        // Picks the most recently completed sale weighing and passes both its id and its vehicle
        // id.
        Kayit? sonTartim = app.Listele("tartim", new Kosul { ["durum"] = "tamamlandi", ["hareket_tipi"] = "satis" }, "ikinci_tartim_zamani DESC", 1, 0).FirstOrDefault();
        if (sonTartim != null)
            yield return new EkranSenaryosu("sayfa-kantar-son", "s:kantar", new { son = sonTartim.Id, arac = sonTartim.Tam("arac_id") });

        yield return new EkranSenaryosu("sayfa-toplu-fatura-hakedis", "s:toplu-fatura", new { sekme = "hakedis" });

        // Picks the newest carrier with unbilled, positive haulage earnings. DegerTam's 0L result
        // is treated as no match.
        long nakliyeci = app.Db.DegerTam("SELECT `nakliyeci_id` FROM `tartim` WHERE `nakliyeci_id` IS NOT NULL AND `hakedis_fatura_id` IS NULL AND `hakedis_tutari` > 0 ORDER BY `id` DESC LIMIT 1");
        if (nakliyeci != 0L)
            yield return new EkranSenaryosu("sayfa-toplu-fatura-nakliyeci", "s:toplu-fatura", new { sekme = "hakedis", nakliyeci });

        // Each reconciliation tab (stok, ocak, dara) gets a scenario covering the last 60 days up
        // to today.
        string bas = Ocb.GunEkle(-60);
        foreach (string tur in new[] { "stok", "ocak", "dara" })
            yield return new EkranSenaryosu("sayfa-mutabakat-" + tur, "s:mutabakat", new { sekme = tur, bas, bit = Tr.Bugun() });

        // The first licence with isletme_sekli rodovans by id, where 0L again means none exists.
        long rodovans = app.Db.DegerTam("SELECT `id` FROM `ruhsat` WHERE `isletme_sekli` = 'rodovans' ORDER BY `id` LIMIT 1");
        if (rodovans != 0L)
            yield return new EkranSenaryosu("sayfa-devlet-hakki-rodovans", "s:devlet-hakki", new { ruhsat = rodovans });

        // IlkRuhsat returns a nullable id, and the MAPEG tab scenario is skipped when it has no
        // value.
        long? ilkRuhsat = Ocb.IlkRuhsat(app);
        if (ilkRuhsat.HasValue)
            yield return new EkranSenaryosu("sayfa-devlet-hakki-mapeg", "s:devlet-hakki", new { sekme = "mapeg", ruhsat = ilkRuhsat.Value });
    }
}
