using System;
using System.IO;
using System.Linq;
using ALMERO.Veri;

namespace OcakBasiPro;

/// <summary>Satış, fatura, tahsilat ve cari risk öz denetimleri (demo veritabanında, kuralın rolüyle).</summary>
public static partial class OcbTestler
{
    /// <summary>
    /// Adds every sales test to d. The order of registration here does not chain state between
    /// tests.
    /// </summary>
    static partial void SatisTestleri(Davranis d)
    {
        // Contract approval, then the shipped and remaining quantities and the list colours.
        d.Test("satis-sozlesme", app =>
        {
            Giris(app, "ofis");
            var id = app.Kaydet("sozlesme", new Kayit { ["cari_id"] = 2L, ["santiye_id"] = 1L, ["urun_id"] = 3L, ["fiyat_birimi"] = "ton", ["birim_fiyat"] = 300m, ["sozlesme_miktar"] = 100m });
            // An ofis user may create a contract but cannot set it to active.
            Dogrula(HataMesaji(() => app.Kaydet("sozlesme", new Kayit { ["durum"] = "aktif" }, id)).Contains("yönetici onayındadır"), "ofis sözleşmeyi aktifleştiremez");
            var yonetici = Giris(app, "yonetici");
            app.Kaydet("sozlesme", new Kayit { ["durum"] = "aktif" }, id);
            Dogrula(app.Bul("sozlesme", id)!.Tam("onaylayan") == yonetici, "aktifleştiren yönetici onaylayan olarak işlenir");
            // Sums the net tons of completed tickets on contract 1, rounded to three decimals.
            var sevk = Ocb.Yuvarla(app.Listele("tartim", new Kosul { ["sozlesme_id"] = 1L, ["durum"] = Ocb.Tamam }).Sum(t => t.Ondalik("net_ton")), 3);
            // Sets contract 1's quantity so the shipped amount is about 95% of it. For example,
            // 190 t shipped gives a quantity of 200 and a remainder of 10.0.
            app.Kaydet("sozlesme", new Kayit { ["sozlesme_miktar"] = Ocb.Yuvarla(sevk / 0.95m, 0) }, 1);
            app.Kaydet("sozlesme", new Kayit { ["durum"] = "iptal" }, 4);
            // The indexing below assumes the rows come back in id order 1, 2, 4.
            var s = app.ListeSatirlari("sozlesme", new Kosul { ["id"] = new[] { 1L, 2L, 4L } });
            Dogrula(sevk > 0 && s[0].Kayit.Ondalik("sevk_edilen") == sevk && s[0].Kayit.Ondalik("kalan") == Ocb.Yuvarla(Ocb.Yuvarla(sevk / 0.95m, 0) - sevk, 1), "sevk edilen ve kalan");
            // A remainder under 10% colours the row yellow, and a cancelled contract shows grey.
            Dogrula(s[0].Renk == "sari" && s[1].Renk == null && s[2].Renk == "gri", "%10 altı sarı, iptal gri");
        });

        // Balance visibility by role, and the risk state driven by limit and balance.
        d.Test("satis-cari-risk", app =>
        {
            Giris(app, "kantarci");
            var kara = app.ListeSatirlari("cari", new Kosul { ["id"] = 7L })[0];
            // Customer 7 is blacklisted. For the kantarci role the balance field is null, yet the
            // row is still red.
            Dogrula(kara.Kayit["bakiye"] == null && kara.Kayit.Metin("risk_durumu") == "kirmizi" && kara.Renk == "kirmizi", "kantarcı bakiyeyi görmez; kara liste kırmızı");
            app.Cikis();
            Giris(app, "ofis");
            var c = app.Kaydet("cari", new Kayit { ["unvan"] = "Risk Deneme", ["tur"] = "musteri", ["risk_limiti"] = 1000m });
            // A 1 000 net invoice at 20% KDV puts 1 200 on a 1 000 limit, which is over the limit.
            SatisFatura(app, c, Tr.Bugun(), 1000m, "onaylandi");
            var r = Ocb.CariRisk(app, app.Bul("cari", c));
            Dogrula(r.Bakiye == 1200m && r.Durum == "kirmizi" && r.Neden == "Risk limiti aşılıyor", "1 200 borç 1 000 limiti aşar");
            app.Kaydet("tahsilat", new Kayit { ["yon"] = "tahsilat", ["tarih"] = Tr.Bugun(), ["cari_id"] = c, ["odeme_turu"] = "havale_eft", ["tutar"] = 500m });
            var satir = app.ListeSatirlari("cari", new Kosul { ["id"] = c })[0];
            // A 500 collection leaves 1 200 − 500 = 700, so the state returns to green and the row
            // has no colour.
            Dogrula(satir.Kayit.Ondalik("bakiye") == 700m && satir.Kayit.Metin("risk_durumu") == "yesil" && satir.Renk == null, "tahsilat sonrası bakiye 700, yeşil");
        });

        // Invoice totals from line items, then the approval and cancellation rules.
        d.Test("satis-fatura-kaydet", app =>
        {
            Giris(app, "ofis");
            var id = app.Kaydet("fatura", new Kayit { ["tur"] = "satis", ["cari_id"] = 1L, ["fatura_tarihi"] = Tr.Bugun(), ["iskonto"] = 100m, ["tevkifat"] = "5_10" }, null,
                [new Kayit { ["aciklama"] = "Mıcır", ["miktar"] = 10.5m, ["birim"] = "ton", ["birim_fiyat"] = 333.33m }, new Kayit { ["aciklama"] = "Kum", ["miktar"] = 2m, ["birim"] = "ton", ["birim_fiyat"] = 50m }]);
            var f = app.Bul("fatura", id)!;
            // 10.5 × 333.33 + 2 × 50 = 3 599.97 before the 100 discount. KDV is 20% of 3 499.97 =
            // 699.99, the 5/10 withholding is 350, and 3 499.97 + 699.99 − 350 = 3 849.96.
            Dogrula(f.Ondalik("ara_toplam") == 3599.97m && f.Ondalik("kdv_tutari") == 699.99m && f.Ondalik("tevkifat_tutari") == 350m && f.Ondalik("genel_toplam") == 3849.96m, "kalemlerden toplamlar, 5/10 tevkifat");
            // The test expects customer 1's terms to give a 45-day due date and an e-invoice.
            Dogrula(f.Metin("vade_tarihi") == Tr.TarihEkle(Tr.Bugun(), 45) && f.Metin("belge_tipi") == "e_fatura", "45 gün vade, e-fatura mükellefi");
            app.Kaydet("fatura", new Kayit { ["durum"] = "onaylandi" }, id);
            Dogrula(app.Bul("fatura", id)!.Metin("e_belge_durum") == "aktarima_hazir", "onaylanan e-belge aktarımına hazır");
            // Once approved, the amounts are locked for ofis.
            Dogrula(HataMesaji(() => app.Kaydet("fatura", new Kayit { ["iskonto"] = 0m }, id)).Contains("yalnızca yönetici"), "ofis onaylı faturanın tutarını değiştiremez");
            app.Kaydet("fatura", new Kayit { ["durum"] = "iptal" }, id);
            // A cancelled invoice cannot be reopened.
            Dogrula(HataMesaji(() => app.Kaydet("fatura", new Kayit { ["durum"] = "taslak" }, id)).Contains("yeniden açılamaz"), "iptal fatura açılmaz");
        });

        // Collections settle the oldest invoice first.
        d.Test("satis-cari-kapama", app =>
        {
            Giris(app, "ofis");
            var c = app.Kaydet("cari", new Kayit { ["unvan"] = "Kapama Deneme", ["tur"] = "musteri" });
            // The newer invoice is created first, so settlement order is shown to follow invoice
            // date rather than insertion order.
            var yeni = SatisFatura(app, c, Tr.TarihEkle(Tr.Bugun(), -5), 800m, "onaylandi");
            var eski = SatisFatura(app, c, Tr.TarihEkle(Tr.Bugun(), -10), 1000m, "onaylandi");
            var t = app.Kaydet("tahsilat", new Kayit { ["yon"] = "tahsilat", ["tarih"] = Tr.Bugun(), ["cari_id"] = c, ["odeme_turu"] = "havale_eft", ["tutar"] = 1500m });
            // With 20% KDV the invoices are 960 and 1 200. Of the 1 500 collected, 1 200 closes
            // the older invoice and 300 partly pays the 960 one.
            Dogrula(SatisKapama(app, eski) == "1200.00 kapandi" && SatisKapama(app, yeni) == "300.00 kismi", "1 500 önce eski 1 200'ü, kalan 300 yeni faturayı kapatır");
            app.Sil("tahsilat", t);
            // Deleting the collection undoes both settlements.
            Dogrula(SatisKapama(app, eski) == "0.00 acik" && SatisKapama(app, yeni) == "0.00 acik", "tahsilat silinince faturalar açık");
        });

        // Bulk invoicing of uninvoiced tickets for one customer and site.
        d.Test("satis-toplu-fatura", app =>
        {
            Giris(app, "ofis");
            var bos = app.Listele("tartim", new Kosul { ["hareket_tipi"] = "satis", ["durum"] = "tamamlandi", ["fatura_id"] = null }, "ikinci_tartim_zamani ASC");
            // Picks the earliest ticket that has freight priced per ton. First would fail the test
            // if the demo had none.
            var ilk = bos.First(t => t.Ondalik("nakliye_tutari") > 0 && t.Metin("fiyat_birimi") == "ton");
            var fisler = bos.Where(t => t.Tam("cari_id") == ilk.Tam("cari_id") && t.Tam("santiye_id") == ilk.Tam("santiye_id")).ToList();
            // Runs inside app.Db.Islem so that creating the invoice and linking the tickets happen
            // as one database transaction.
            var id = app.Db.Islem(() => Ocb.SatisFaturasi(app, fisler, null, "taslak"));
            var k = app.Kalemler("fatura", id).ToList();
            // Single requires exactly one line without a product, which is the freight line.
            var nakliye = k.Single(x => x.Bos("urun_id"));
            // Apart from freight, one line is expected for each distinct product, unit and price.
            // For example, two tickets at 345 and one at 300 give two lines.
            Dogrula(k.Count - 1 == fisler.Select(t => t.Tam("urun_id") + "|" + t.Metin("fiyat_birimi") + "|" + t.Ondalik("birim_fiyat")).Distinct().Count(), "ürün, birim ve fiyat başına bir kalem");
            Dogrula(nakliye.Ondalik("miktar") == Ocb.Yuvarla(fisler.Where(t => t.Ondalik("nakliye_tutari") > 0).Sum(t => t.Ondalik("net_ton")), 3) && nakliye.Ondalik("birim_fiyat") == ilk.Ondalik("nakliye_birim"), "nakliye kalemi şantiye birimiyle");
            // Each ticket rounds on its own, so the invoice total may differ by up to 0.02 per
            // ticket.
            Dogrula(Math.Abs(app.Bul("fatura", id)!.Ondalik("genel_toplam") - fisler.Sum(t => t.Ondalik("genel_toplam"))) <= 0.02m * fisler.Count, "fatura toplamı fişlerinkine eşit (fiş başı yuvarlama farkıyla)");
            Dogrula(app.Say("tartim", new Kosul { ["fatura_id"] = id }) == fisler.Count, "fişler faturaya bağlandı");
            app.Kaydet("fatura", new Kayit { ["durum"] = "iptal" }, id);
            // Cancelling the invoice clears fatura_id on its tickets.
            Dogrula(app.Say("tartim", new Kosul { ["fatura_id"] = id }) == 0, "iptal fişleri serbest bırakır");
        });

        // Carrier claim invoice built from trips that have not yet been claimed.
        d.Test("satis-hakedis", app =>
        {
            Giris(app, "ofis");
            var bekleyen = app.Listele("tartim", new Kosul { ["durum"] = Ocb.Tamam, ["hakedis_fatura_id"] = null, ["hakedis_tutari >"] = 0, ["nakliyeci_id !="] = null }, "ikinci_tartim_zamani ASC");
            var nak = bekleyen[0].Tam("nakliyeci_id");
            // Groups by the carrier of the earliest waiting trip only.
            var seferler = bekleyen.Where(t => t.Tam("nakliyeci_id") == nak).ToList();
            var id = app.Db.Islem(() => Ocb.HakedisFaturasi(app, nak, seferler, null, "taslak"));
            var f = app.Bul("fatura", id)!;
            // The 2/10 withholding is 20% of the KDV, rounded to two decimals.
            Dogrula(f.Metin("tur") == "nakliye_hakedis" && f.Metin("tevkifat") == "2_10" && f.Ondalik("tevkifat_tutari") == Ocb.Yuvarla(f.Ondalik("kdv_tutari") * 0.2m, 2), "nakliyeci kartında tevkifat: 2/10");
            Dogrula(Math.Abs(f.Ondalik("ara_toplam") - seferler.Sum(t => t.Ondalik("hakedis_tutari"))) <= 0.005m * seferler.Count, "hakediş seferlerin toplamı (sefer başı yuvarlama farkıyla)");
            Dogrula(app.Say("tartim", new Kosul { ["hakedis_fatura_id"] = id }) == seferler.Count, "seferler hakedis_fatura_id ile bağlı");
        });

        // Royalty invoice for one month of licence 2, with permission and duplicate checks.
        d.Test("satis-rodovans", app =>
        {
            // The licence's first month with sales: the demo invoices only last month.
            var ay = Cevir.Tarih(app.Listele("tartim", new Kosul { ["ruhsat_id"] = 2L, ["hareket_tipi"] = "satis", ["durum"] = Ocb.Tamam }, "ikinci_tartim_zamani ASC", 1)[0]["ikinci_tartim_zamani"])!.Value;
            Giris(app, "kantarci");
            Dogrula(HataMesaji(() => DevletHakkiSayfasi.RodovansFaturasi(app, 2, ay.Year, ay.Month)).Contains("yetkiniz yok"), "kantarcı fatura oluşturamaz");
            app.Cikis();
            Giris(app, "ofis");
            var id = DevletHakkiSayfasi.RodovansFaturasi(app, 2, ay.Year, ay.Month);
            // The expected amount is taken from the same DevletHakki calculation for that month.
            var dh = Ocb.DevletHakki(app, 2, ay.Year).Aylar[ay.Month];
            var kalem = app.Kalemler("fatura", id).Single();
            // The single line's quantity is sales plus internal-use tons, and the subtotal equals
            // the month's royalty.
            Dogrula(kalem.Ondalik("miktar") == Ocb.Yuvarla(dh.SatisTon + dh.IcTon, 3) && app.Bul("fatura", id)!.Ondalik("ara_toplam") == dh.Rodovans && dh.Rodovans > 0, "ay tonu × 35 ₺");
            Dogrula(HataMesaji(() => DevletHakkiSayfasi.RodovansFaturasi(app, 2, ay.Year, ay.Month)).Contains("zaten var"), "ayda bir rödovans faturası");
        });

        // Cheque state follows the payment type, and state-royalty payments must be outgoing.
        d.Test("satis-tahsilat", app =>
        {
            Giris(app, "ofis");
            var cek = app.Kaydet("tahsilat", new Kayit { ["yon"] = "tahsilat", ["tarih"] = Tr.Bugun(), ["cari_id"] = 4L, ["odeme_turu"] = "cek", ["tutar"] = 1000m });
            Dogrula(app.Bul("tahsilat", cek)!.Metin("cek_durum") == "portfoyde", "çek portföyde başlar");
            app.Kaydet("tahsilat", new Kayit { ["odeme_turu"] = "havale_eft" }, cek);
            Dogrula(app.Bul("tahsilat", cek)!.Bos("cek_durum"), "havalede çek durumu temizlenir");
            // An incoming collection for devlet_hakki is refused with a message naming the Ödeme
            // direction.
            Dogrula(HataMesaji(() => app.Kaydet("tahsilat", new Kayit { ["yon"] = "tahsilat", ["cari_id"] = 13L, ["odeme_konusu"] = "devlet_hakki", ["tutar"] = 5m, ["ruhsat_id"] = 1L, ["beyan_yili"] = 2025L })).Contains("\"Ödeme\" yönünde"), "devlet hakkı ödeme yönünde");
        });

        // Printed documents for customer 4 and the rules that refuse printing.
        d.Test("satis-belgeler", app =>
        {
            Giris(app, "ofis");
            var ekstre = File.ReadAllText(app.BelgeYazdir("cari", 4, "cari-ekstre"));
            var mektup = File.ReadAllText(app.BelgeYazdir("cari", 4, "mutabakat-mektubu"));
            // Both documents must show the current balance in the host's money format.
            Dogrula(ekstre.Contains(Tr.ParaBicim(Ocb.CariBakiye(app, 4))) && mektup.Contains(Tr.ParaBicim(Ocb.CariBakiye(app, 4))), "ekstre ve mektup güncel bakiyeyi yazar");
            var sifir = app.Kaydet("cari", new Kayit { ["unvan"] = "Sıfır Bakiye", ["tur"] = "musteri" });
            Dogrula(HataMesaji(() => app.BelgeYazdir("cari", sifir, "mutabakat-mektubu")).Contains("yazdırılamaz"), "sıfır bakiyeye mektup yok");
            var t = app.Kaydet("tahsilat", new Kayit { ["yon"] = "tahsilat", ["tarih"] = Tr.Bugun(), ["cari_id"] = 4L, ["odeme_turu"] = "havale_eft", ["tutar"] = 250m });
            // Expects Turkish decimal formatting, with a comma.
            Dogrula(File.ReadAllText(app.BelgeYazdir("tahsilat", t, "tahsilat-makbuzu")).Contains("250,00"), "makbuz tutarı");
            var o = app.Kaydet("tahsilat", new Kayit { ["yon"] = "odeme", ["tarih"] = Tr.Bugun(), ["cari_id"] = 10L, ["odeme_turu"] = "havale_eft", ["tutar"] = 250m });
            Dogrula(HataMesaji(() => app.BelgeYazdir("tahsilat", o, "tahsilat-makbuzu")).Contains("yazdırılamaz"), "ödemeye makbuz yok");
        });
    }

    /// <summary>Tek kalemli satış faturası: net tutar %20 KDV ile.</summary>
    static long SatisFatura(Uygulama app, long cari, string tarih, decimal net, string durum) =>
        app.Kaydet("fatura", new Kayit { ["tur"] = "satis", ["cari_id"] = cari, ["fatura_tarihi"] = tarih, ["kdv_orani"] = 20m, ["durum"] = durum }, null,
            [new Kayit { ["aciklama"] = "Mıcır", ["miktar"] = 1m, ["birim"] = "ton", ["birim_fiyat"] = net }]);

    /// <summary>
    /// Returns the paid amount with two invariant decimals followed by the settlement state, for
    /// example "300.00 kismi", so a test can compare both in one string.
    /// </summary>
    static string SatisKapama(Uygulama app, long faturaId)
    {
        var f = app.Bul("fatura", faturaId)!;
        return f.Ondalik("odenen_tutar").ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + f.Metin("tahsil_durumu");
    }
}
