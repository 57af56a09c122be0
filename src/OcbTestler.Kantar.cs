/*
 * Registers the weighbridge and vehicle self-checks with the Davranis runner. Each d.Test lambda
 * logs in under a role with Giris, then drives the tartim and arac tables through Kaydet, Bul, Sil
 * and BelgeYazdir. It checks stored fields with Dogrula, or checks the text of a rejected call
 * through HataMesaji. A weighing is opened with KantarGiris, which builds the entry form's fields,
 * and finished with KantarCikis, which saves the second weight on the same id. Expected numbers
 * rely on demo rows (vehicles, customers, products, contracts) addressed by fixed ids.
 */
using System;
using System.IO;
using System.Linq;
using ALMERO.Veri;

namespace OcakBasiPro;

/// <summary>Kantar ve araç işlerinin öz denetimleri: her biri kantar sayfasının gönderdiği alanlarla host üzerinden çalışır.</summary>
public static partial class OcbTestler
{
    /// <summary>
    /// Partial method body that adds every weighbridge test to d. The tests are only registered
    /// here; the runner decides when each one executes.
    /// </summary>
    static partial void KantarTestleri(Davranis d)
    {
        // Basic two-step sale. For a sale, the entry weight is the tare and the exit weight is the
        // gross.
        d.Test("kantar-giris-cikis", app =>
        {
            Giris(app, "kantarci");
            var id = app.Kaydet("tartim", KantarGiris(9, 4, 4, 13720)); // 16 BA 450, Bursa Asfalt, 12-19 mıcır (1,42 t/m³)
            var t = app.Bul("tartim", id)!;
            Dogrula(t.Metin("durum") == "ilk_tartim" && t.Metin("fis_no").StartsWith("KF", StringComparison.Ordinal) && t.Bos("net_kg"), "giriş tartımı ikinciyi bekler, fiş no host'tan");
            Dogrula(app.ListeSatirlari("tartim", new Kosul { ["durum"] = "ilk_tartim" }).Any(s => s.Kayit.Id == id), "araç bekleyenler listesinde");
            // Second weighing of 29 700 kg against the 13 720 kg entry gives 29 700 − 13 720 = 15
            // 980 kg net.
            KantarCikis(app, id, 29700);
            t = app.Bul("tartim", id)!;
            Dogrula(t.Metin("durum") == "tamamlandi" && t.Tam("brut_kg") == 29700 && t.Tam("dara_kg") == 13720 && t.Tam("net_kg") == 15980, "satışta giriş dara, çıkış brüt");
            // 15 980 kg becomes 15.98 t, and 15.98 / 1.42 ≈ 11.2535, which the test expects
            // rounded to 11.25 m³.
            Dogrula(t.Ondalik("net_ton") == 15.98m && t.Ondalik("m3") == 11.25m && !t.Bos("ikinci_tartim_zamani"), "net ton, m³ ve ikinci tartım zamanı");
        });

        // With dara "kayitli", the tare comes from the vehicle card, so a single saved entry is
        // expected to complete at once.
        d.Test("kantar-kayitli-dara", app =>
        {
            Giris(app, "kantarci");
            var id = app.Kaydet("tartim", KantarGiris(1, 4, 4, 30000, "kayitli")); // 16 KES 101: 13 420 kg, 10 günlük
            var t = app.Bul("tartim", id)!;
            // 30 000 − 13 420 = 16 580 kg net. Both weighing times are equal because no second
            // weighing happens.
            Dogrula(t.Metin("durum") == "tamamlandi" && t.Tam("dara_kg") == 13420 && t.Tam("net_kg") == 16580 && t.Metin("ikinci_tartim_zamani") == t.Metin("ilk_tartim_zamani"), "kayıtlı darayla tek tartım");
            // Vehicle 2 is expected to fail because its recorded tare is older than the allowed
            // validity.
            Dogrula(HataMesaji(() => app.Kaydet("tartim", KantarGiris(2, 4, 4, 30000, "kayitli"))).Contains("45 günlük (geçerlilik 30 gün)"), "süresi geçmiş dara reddedilir");
        });

        // Price resolution for a site delivery with a carrier. All amounts below follow from 25
        // 000 − 11 240 = 13 760 kg, which is 13.76 t.
        d.Test("kantar-fiyat", app =>
        {
            Giris(app, "ofis");
            var g = KantarGiris(4, 2, 6, 11240); // Nilüfer Yapı, Görükle şantiyesi, PMT; nakliyeci Yılmaz
            // These overrides turn the default ocak_teslim entry into a site delivery for site 1
            // with carrier 8.
            g["santiye_id"] = 1L; g["teslim_sekli"] = "santiye_teslim"; g["nakliyeci_id"] = 8L;
            var id = app.Kaydet("tartim", g);
            KantarCikis(app, id, 25000);
            var t = app.Bul("tartim", id)!; // 13,76 t × 250 (şantiyeye özel sözleşme) + 13,76 × 85 nakliye, %20 KDV; nakliyeciye 70/t
            Dogrula(t.Metin("fiyat_kaynagi") == "sozlesme" && t.Ondalik("birim_fiyat") == 250m && t.Ondalik("mal_tutari") == 3440m && t.Ondalik("nakliye_tutari") == 1169.6m, "sözleşme fiyatı ve şantiye nakliyesi");
            // KDV is 20% of 3 440 + 1 169.6 = 4 609.6, giving 921.92 and a total of 5 531.52. The
            // quarry-side amount is the goods only. The carrier's claim is 13.76 × 70 = 963.2.
            Dogrula(t.Ondalik("kdv_tutari") == 921.92m && t.Ondalik("genel_toplam") == 5531.52m && t.Ondalik("ocak_basi_tutar") == 3440m && t.Ondalik("hakedis_tutari") == 963.2m, "KDV, genel toplam, ocak başı ve hakediş");
        });

        // Several suspicion rules are triggered at once, so the test checks that their reasons
        // accumulate rather than stopping at the first one.
        d.Test("kantar-supheli", app =>
        {
            Giris(app, "kantarci");
            var g = KantarGiris(9, 4, 4, 14700); // dara ortalaması 13 720 kg
            // The manual source, a missing zero return and 05:00 timestamps each feed one expected
            // reason.
            g["ilk_kaynak"] = "manuel"; g["manuel_gerekce"] = "indikatör arızası"; g["sifira_donmedi"] = 1; g["ilk_tartim_zamani"] = Tr.Bugun() + " 05:00:00";
            var id = app.Kaydet("tartim", g);
            KantarCikis(app, id, 15200, Tr.Bugun() + " 05:20:00");
            var t = app.Bul("tartim", id)!;
            var n = Ocb.Nedenler(t["supheli_nedenleri"]);
            // The tare of 14 700 sits 980 kg above the 13 720 average. The net of 15 200 − 14 700
            // = 500 kg is expected to count as low.
            Dogrula(new[] { "manuel_agirlik", "sifira_donmedi", "mesai_disi", "dara_sapmasi", "dusuk_net" }.All(n.Contains) && t.Tam("dara_sapma_kg") == 980, "şüphe nedenleri: " + string.Join(",", n));
            // A flagged weighing waits for review, and the kantarci role is refused when trying to
            // close it.
            Dogrula(t.Metin("supheli_inceleme") == "bekliyor" && HataMesaji(() => app.Kaydet("tartim", new Kayit { ["supheli_inceleme"] = "sorun_yok" }, id)).Contains("kantar operatörü kapatamaz"), "inceleme bekler, kantarcı kapatamaz");
            Giris(app, "ofis");
            // The same review update is accepted once the role is ofis.
            app.Kaydet("tartim", new Kayit { ["supheli_inceleme"] = "sorun_yok", ["inceleme_notu"] = "indikatör servis kaydı görüldü" }, id);
            Dogrula(app.Bul("tartim", id)!.Metin("supheli_inceleme") == "sorun_yok", "ofis incelemeyi kapatır");
        });

        // No Giris call precedes the entry here, so the weighing is saved under whatever identity
        // the session already has.
        d.Test("kantar-kilit", app =>
        {
            var id = app.Kaydet("tartim", KantarGiris(11, 7, 5, 11100)); // Erdem Yapı kara listede
            KantarCikis(app, id, 25000);
            var t = app.Bul("tartim", id)!;
            // The test expects customer 7's red risk state to lock the ticket at completion, with
            // a fixed reason text.
            Dogrula(t.Tam("kilitli") == 1 && t.Metin("risk_durumu") == "kirmizi" && t.Metin("kilit_nedeni") == "Risk limiti / kara liste", "kırmızı risk fişi kilitler");
            Giris(app, "ofis");
            var onay = new Kayit { ["yonetici_onay"] = 1, ["onay_gerekcesi"] = "peşin ödeme alındı" };
            // The ofis role cannot lift the lock, so the same approval record is first rejected
            // and then saved as yönetici.
            Dogrula(HataMesaji(() => app.Kaydet("tartim", onay, id)).Contains("yalnızca yönetici"), "ofis kilidi açamaz");
            var yonetici = Giris(app, "yonetici");
            app.Kaydet("tartim", onay, id);
            Giris(app, "ofis");
            // A later ofis edit that leaves the lock reason unchanged is expected to keep the
            // approval, so the ticket stays unlocked.
            app.Kaydet("tartim", new Kayit { ["notlar"] = "teslim edildi" }, id);
            t = app.Bul("tartim", id)!;
            Dogrula(t.Tam("kilitli") == 0 && t.Tam("onaylayan") == yonetici && !t.Bos("onay_zamani"), "yönetici onayı, kilit nedeni aynı kaldıkça geçerli");
        });

        // Checks dispatch-note numbering and that inbound movements get no dispatch note.
        d.Test("kantar-irsaliye", app =>
        {
            Giris(app, "kantarci");
            var onek = "KKO" + Saat.Simdi.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Reads the current highest number with this year's prefix before saving, so the
            // expectation follows whatever the database already holds.
            var son = app.Db.DegerMetin("SELECT MAX(`irsaliye_no`) FROM `tartim` WHERE `irsaliye_no` LIKE ?", onek + "%");
            var id = app.Kaydet("tartim", KantarGiris(9, 4, 4, 13720));
            KantarCikis(app, id, 29700);
            var t = app.Bul("tartim", id)!;
            // The expected number is the highest suffix plus one, written as nine digits. For
            // example, suffix 000000041 gives 000000042.
            Dogrula(t.Metin("irsaliye_no") == onek + (Cevir.Tam(son?[onek.Length..]) + 1).ToString("D9", System.Globalization.CultureInfo.InvariantCulture), "sıradaki irsaliye no: " + t.Metin("irsaliye_no"));
            Dogrula(t.Metin("irsaliye_tarihi") == t.Metin("ikinci_tartim_zamani") && t.Metin("e_irsaliye_durum") == "hazir", "irsaliye tarihi ve e-irsaliye hazır");
            // For an inbound tuvenan entry there is no customer. Its first weight of 30 000 is the
            // gross, so the roles are reversed compared with a sale.
            var g = app.Kaydet("tartim", KantarGiris(1, null, 1, 30000, hareket: "tuvenan_giris"));
            KantarCikis(app, g, 13420);
            t = app.Bul("tartim", g)!;
            Dogrula(t.Bos("irsaliye_no") && t.Metin("e_irsaliye_durum") == "gerekmiyor" && t.Tam("brut_kg") == 30000, "giriş hareketinde irsaliye yok");
        });

        // Shows which edits a completed ticket still allows, and how cancellation freezes it.
        d.Test("kantar-tamamlanmis", app =>
        {
            Giris(app, "kantarci");
            var id = app.Kaydet("tartim", KantarGiris(9, 4, 4, 13720));
            KantarCikis(app, id, 29700);
            // Weights of a completed ticket are expected to be rejected, and so is deleting it.
            Dogrula(HataMesaji(() => app.Kaydet("tartim", new Kayit { ["ikinci_agirlik_kg"] = 29000L }, id)).Contains("tartım bilgileri"), "ağırlık değişmez");
            Dogrula(HataMesaji(() => app.Sil("tartim", id)).Contains("silinemez"), "tamamlanmış fiş silinmez");
            // The kantarci role can still request cancellation, with a reason.
            app.Kaydet("tartim", new Kayit { ["durum"] = "iptal_talebi", ["iptal_gerekcesi"] = "yanlış müşteri" }, id);
            Giris(app, "ofis");
            app.Kaydet("tartim", new Kayit { ["cari_id"] = 1L }, id);
            var t = app.Bul("tartim", id)!;
            // Changing the customer as ofis adds fis_duzeltme to the suspicion reasons and
            // re-resolves the price, which the test expects to be 345 for customer 1.
            Dogrula(t.Metin("durum") == "iptal_talebi" && Ocb.Nedenler(t["supheli_nedenleri"]).Contains("fis_duzeltme") && t.Ondalik("birim_fiyat") == 345m, "ticari düzeltme işaretlenir, fiyat yeniden çözülür");
            var yonetici = Giris(app, "yonetici");
            app.Kaydet("tartim", new Kayit { ["durum"] = "iptal" }, id);
            // After yönetici cancels, this mixed update is expected to apply only the notes.
            // Customer and status keep their cancelled values.
            app.Kaydet("tartim", new Kayit { ["cari_id"] = 2L, ["durum"] = "tamamlandi", ["notlar"] = "iptal edildi" }, id);
            t = app.Bul("tartim", id)!;
            Dogrula(t.Metin("durum") == "iptal" && t.Tam("cari_id") == 1 && t.Metin("notlar") == "iptal edildi" && t.Tam("iptal_onaylayan") == yonetici, "iptal edilen fiş donar");
        });

        // Vehicle card rules, and the way weighings feed back into the vehicle card.
        d.Test("kantar-arac", app =>
        {
            Giris(app, "kantarci");
            Dogrula(HataMesaji(() => app.Kaydet("arac", new Kayit { ["tur"] = "kamyon_musteri", ["marka_model"] = "MAN TGS" })).Contains("plaka zorunludur"), "kamyonda plaka zorunlu");
            // A fuel tank is saved with sayac_turu "saat", and the test expects it stored as
            // "yok".
            var tank = app.Kaydet("arac", new Kayit { ["tur"] = "akaryakit_tanki", ["sayac_turu"] = "saat" });
            Dogrula(app.Bul("arac", tank)!.Metin("sayac_turu") == "yok", "akaryakıt tankında sayaç yok");
            var id = app.Kaydet("tartim", KantarGiris(9, 4, 4, 13900)); // önceki dokuz dara 13 720 kg
            KantarCikis(app, id, 29700);
            // Nine earlier tares of 13 720 plus this 13 900 average to (9 × 13 720 + 13 900) / 10
            // = 13 738.
            Dogrula(app.Bul("arac", 9)!.Tam("son_dara_ort_kg") == 13738, "son on daranın ortalaması araç kartına");
            // Renewing the fixed tare with today's date makes the next recorded-tare weighing use
            // 13 650.
            app.Kaydet("arac", new Kayit { ["sabit_dara_kg"] = 13650L, ["sabit_dara_tarihi"] = Tr.Bugun() }, 9); // boş araçla dara yenileme
            var k = app.Bul("tartim", app.Kaydet("tartim", KantarGiris(9, 4, 4, 29000, "kayitli")))!;
            Dogrula(k.Metin("durum") == "tamamlandi" && k.Tam("dara_kg") == 13650, "yenilenen sabit dara kullanılır");
        });

        // Printing rules: a print is refused before completion and for inbound movements, and the
        // printed HTML carries the verification code and the dispatch number.
        d.Test("kantar-belgeler", app =>
        {
            Giris(app, "kantarci");
            var id = app.Kaydet("tartim", KantarGiris(9, 4, 4, 13720));
            Dogrula(HataMesaji(() => app.BelgeYazdir("tartim", id, "kantar-fisi")).Contains("yazdırılamaz"), "ilk tartımdaki fiş basılmaz");
            KantarCikis(app, id, 29700);
            var t = app.Bul("tartim", id)!;
            var fis = app.BelgeYazdir("tartim", id, "kantar-fisi");
            // The output file is named after the template and the record id. The code printed in
            // it must match Ocb.FisKodu for the stored row.
            Dogrula(Path.GetFileName(fis) == "kantar-fisi-" + id + ".html" && File.ReadAllText(fis).Contains("Doğrulama kodu: <b>" + Ocb.FisKodu(t) + "</b>"), "kantar fişi doğrulama koduyla");
            Dogrula(File.ReadAllText(app.BelgeYazdir("tartim", id, "sevk-irsaliyesi")).Contains(t.Metin("irsaliye_no")), "sevk irsaliyesi irsaliye numarasıyla");
            // Takes one completed tuvenan_giris from the existing data, so this line needs at
            // least one such row to exist.
            var giris = app.Listele("tartim", new Kosul { ["hareket_tipi"] = "tuvenan_giris", ["durum"] = "tamamlandi" }, null, 1)[0];
            Dogrula(HataMesaji(() => app.BelgeYazdir("tartim", giris.Id, "sevk-irsaliyesi")).Contains("yazdırılamaz"), "giriş hareketine irsaliye basılmaz");
        });

        // Exercises the serial indicator parser on its own, with no database access.
        d.Test("kantar-indikator", app =>
        {
            var s = new SeriIndikator();
            foreach (var satir in new[] { "ST,GS,+012345kg", "ST,GS,+012350kg", "ST,GS,+012352kg", "ST,GS,+012360kg" }) s.SatirIsle(satir);
            // After four readings the last one is kept, but the test expects the ticket not yet to
            // be stable.
            Dogrula(s.SonAgirlik == 12360m && !s.Kararli, "20 kg bölünüme yuvarlanır; pencere dolmadan kararsız");
            s.SatirIsle("ST,GS,+012340kg");
            Dogrula(s.SonAgirlik == 12340m && s.Kararli, "beş okuma bir bölünüm içinde: kararlı");
            // A 60 kg reading is expected to count as a return to zero and to clear stability.
            s.SatirIsle("ST,GS,+000060kg");
            Dogrula(s.SifirGoruldu && !s.Kararli, "sıfıra dönüş görüldü");
            s.TartimYapildi();
            // "([" is not a valid regular expression. The next assertion expects the parser to
            // fall back to reading a plain number, so 15013,5 rounds to 15 020.
            s.Desen = "([";
            s.SatirIsle("ST,GS,+015013,5");
            Dogrula(!s.SifirGoruldu && s.SonAgirlik == 15020m, "bozuk desende düz sayı okunur");
            // Passes on Windows unconditionally. Elsewhere it requires the port list to be empty.
            Dogrula(OperatingSystem.IsWindows() || SeriIndikator.Portlar().Count == 0, "Windows dışında seri port yok");
        });
    }

    /// <summary>Kantar sayfasının giriş formunun gönderdiği alanlar (GirisFormu).</summary>
    static Kayit KantarGiris(long aracId, long? cariId, long urunId, long agirlik, string dara = "anlik", string hareket = "satis") => new()
    {
        ["hareket_tipi"] = hareket, ["arac_id"] = aracId, ["cari_id"] = cariId, ["urun_id"] = urunId, ["teslim_sekli"] = "ocak_teslim",
        ["dara_turu"] = dara, ["ruhsat_id"] = 1L, ["kantar_no"] = "k1", ["ilk_agirlik_kg"] = agirlik, ["ilk_kaynak"] = "indikator",
        ["ilk_tartim_zamani"] = Tr.Simdi(), ["manuel_gerekce"] = null, ["sifira_donmedi"] = 0
    };

    /// <summary>Çıkış formunun gönderdiği alanlarla ikinci tartım (CikisFormu).</summary>
    static void KantarCikis(Uygulama app, long id, long agirlik, string? zaman = null) =>
        app.Kaydet("tartim", new Kayit { ["ikinci_agirlik_kg"] = agirlik, ["ikinci_kaynak"] = "indikator", ["ikinci_tartim_zamani"] = zaman ?? Tr.Simdi() }, id);
}
