/*
 * Builds a four-tab reconciliation page for weighings, dispatch notes, invoices, stock, quarry
 * balance and tare checks. Ciz reads the tab, the licence filter and the period from the page
 * context, then builds the tab strip and the period bar. It then calls exactly one tab method,
 * which appends cards to the shared vertical panel. Each tab method queries records through app
 * and reduces them into totals, exception rows or monthly buckets. Zincir alone returns an extra
 * header action. Buttons inside the tabs save through app.Kaydet and then call b.Yenile so the
 * page is drawn again from the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;
using static OcakBasiPro.OcbArayuz;

namespace OcakBasiPro;

/// <summary>
/// Kantar–sevk–fatura mutabakatı. Dört sekme: Tartım–irsaliye–fatura zinciri, Üretim–satış–stok,
/// Ocak dengesi (patlatılan–beslenen–üretilen) ve Dara güvenliği.
/// </summary>
public static class MutabakatSayfasi
{
    /// <summary>
    /// Used wherever ids and month keys are turned into text, so the values compare and parse the
    /// same way under any UI culture.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// The keys are the values stored in the "sekme" page parameter, and the array order is the
    /// order of the segment buttons.
    /// </summary>
    static readonly (string Anahtar, string Etiket)[] Sekmeler =
    [("zincir", "Tartım – irsaliye – fatura"), ("stok", "Üretim – satış – stok"), ("ocak", "Ocak dengesi"),
     ("dara", "Dara güvenliği")];

    /// <summary>
    /// Returns the page content with the report button, plus the download button from Zincir, as
    /// header actions.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        string sekme = Ocb.Metin(b.Al("sekme"));
        // Any unknown value, including an empty one, falls back to "zincir". Because of this, the
        // switch default below only ever receives "dara".
        if (Sekmeler.All(s => s.Anahtar != sekme))
        {
            sekme = "zincir";
        }
        // A missing or non-numeric parameter gives 0, which every tab treats as "all licences": no
        // ruhsat_id condition is added.
        var ruhsatF = Cevir.SayisalMi(Ocb.Metin(b.Al("ruhsat"))) ? Cevir.Tam(Ocb.Metin(b.Al("ruhsat"))) : 0L;

        var simdi = Saat.Bugun;
        // The fallback period start is day 1 of the previous month. AddMonths(-1) rolls the year
        // back when the current month is January.
        var (bas, bit) = OcbArayuz.Donem(b, Ocb.Tarih(new DateTime(simdi.Year, simdi.Month, 1).AddMonths(-1)));

        // A segment click stores the chosen tab together with the current bas and bit, so the
        // period survives a tab switch before Yenile redraws.
        var sekmeSecim = Ui.Segment(Sekmeler.Select(s => (s.Etiket, s.Anahtar == sekme, (Action?)(() =>
        {
            b.Parametreler["sekme"] = s.Anahtar;
            b.Parametreler["bas"] = bas;
            b.Parametreler["bit"] = bit;
            b.Yenile();
        }))));

        // Option values are invariant id strings. The preselected value is formatted the same way,
        // so the active filter shows as selected; null leaves the "Tüm ocaklar" placeholder.
        var ruhsatSecim = Ui.Secim(null, app.Listele("ruhsat", new Kosul(), "ad ASC").Select(r => new SecimOgesi(r.Id.ToString(Inv), r.Metin("ad"))),
            ruhsatF != 0 ? ruhsatF.ToString(Inv) : null, "Tüm ocaklar");
        ruhsatSecim.Width = 300;
        // The period bar callback adds the current tab and the chosen licence to the parameters.
        // An empty selection is stored as null, which clears the filter.
        var cubuk = DonemCubugu(b, bas, bit, "Göster", p => { p["sekme"] = sekme; p["ruhsat"] = string.IsNullOrEmpty(ruhsatSecim.SeciliDeger) ? null : ruhsatSecim.SeciliDeger; }, ruhsatSecim);

        var icerik = Ui.Dikey(16, sekmeSecim, Ui.Kart(cubuk));

        // Covers whole days by second-weighing time, from the start of bas to the last second of
        // bit. Zincir, Dara and EIrsaliyeVerisi all share this condition.
        var zKosul = new Kosul { ["ikinci_tartim_zamani >="] = bas + " 00:00:00", ["ikinci_tartim_zamani <="] = bit + " 23:59:59" };
        if (ruhsatF != 0) zKosul["ruhsat_id"] = ruhsatF;

        var supheliRaporu = Ui.Buton("Şüpheli tartım raporu", "hayalet", "uyari", () => Gezgin.Rapor("supheli-tartim", new { bas, bit }));
        var eylemler = new List<UIElement> { supheliRaporu };
        // Only Zincir returns an element. Inserting it at index 0 puts the e-İrsaliye download
        // before the report button.
        switch (sekme)
        {
            case "zincir": eylemler.Insert(0, Zincir(app, b, icerik, zKosul, ruhsatF, bas, bit)); break;
            case "stok": Stok(app, icerik, ruhsatF, bas, bit); break;
            case "ocak": Ocak(app, icerik, ruhsatF, bas, bit); break;
            default: Dara(app, b, icerik, zKosul, ruhsatF, bas, bit); break;
        }
        var icerikKapsayici = new SayfaIcerigi(icerik);
        icerikKapsayici.Aksiyonlar.AddRange(eylemler);
        return icerikKapsayici;
    }

    /// <summary>
    /// Shared link cell: the slip number, which opens that weighing record.
    /// </summary>
    static UIElement FisBag(Kayit t) => Ui.Baglanti(t.Metin("fis_no"), () => Gezgin.Ac("tartim", t.Id));

    static UIElement Zincir(Uygulama app, SayfaBaglami b, Panel govde, Kosul zKosul, long ruhsatF, string bas, string bit)
    {
        // For example, 45 over 60 gives 75 after the "%" sign. A zero or negative denominator
        // shows a dash instead of dividing.
        string Oran(decimal on, decimal or) => or > 0 ? "%" + Tr.SayiBicim(on / or * 100, 1) : "—";

        var tartimlar = app.Listele("tartim", Kosul.Birlestir(new Kosul { ["hareket_tipi"] = Ocb.Cikis, ["durum"] = Ocb.Tamam }, zKosul), "ikinci_tartim_zamani ASC");
        var T = 0; var I = 0; var E = 0; var F = 0; var H = 0;
        decimal Ton = 0, Irs = 0, Eirs = 0, Fat = 0, Sat = 0;
        var istisnalar = new List<object[]>();
        // Ids of weighings whose e-İrsaliye is "hazir" or "reddedildi". The list feeds the waiting
        // count on the E card and the bulk-mark button.
        var hazir = new List<long>();

        void Istisna(string tur, string renk, UIElement belge, string tarih, string cari, string aciklama)
            => istisnalar.Add(new object[]
            {
                Ui.Rozet(tur, renk, true),
                belge, tarih, cari, aciklama,
            });

        // Satış faturası yaşı için VUK ayarı (fatura_kesim_gun); varsayılan 7 gün.
        var vukGun = (int)Ocb.AyarTam(app, "fatura_kesim_gun", 7);
        // Cut-off day for uninvoiced sales: today minus the configured number of days. An older
        // dispatch day is compared against it at the invoice check below.
        var faturaSiniri = Tr.TarihEkle(Tr.Bugun(), -vukGun, "day");

        foreach (var tt in tartimlar)
        {
            var ton = tt.Ondalik("net_ton");
            T++; Ton += ton;
            // With no customer, the column shows the movement-type label from Ocb.Hareket, or
            // empty if the type is not in it. Otherwise it shows the customer name shortened to
            // 30.
            var karsi = tt.Bos("cari_id") ? Ocb.Hareket.GetValueOrDefault(tt.Metin("hareket_tipi"), string.Empty) : Tr.Kisalt(app.GorunumAdi("cari", tt.Tam("cari_id")), 30);
            var saat = Tr.TarihSaatBicim(tt["ikinci_tartim_zamani"]);

            // Any non-empty dispatch number counts. A missing one is a red exception for every
            // exit type, not just sales.
            if (Ocb.Metin(tt["irsaliye_no"]).Length > 0) { I++; Irs += ton; }
            else Istisna("İrsaliyesiz", "kirmizi", FisBag(tt), saat, karsi, "Tamamlanmış çıkış tartımının irsaliyesi yok.");

            var eIrsaliye = tt.Metin("e_irsaliye_durum");
            // Sent or approved statuses count toward E. A rejected one is flagged and also queued,
            // so it can be re-marked. "hazir" is queued but flagged only once the shipping day is
            // before today. Any other status, empty included, is neither counted nor flagged.
            if (eIrsaliye is "aktarildi" or "onaylandi") { E++; Eirs += ton; }
            else if (eIrsaliye == "reddedildi")
            {
                Istisna("e-İrsaliye reddedildi", "kirmizi", FisBag(tt), saat, karsi, "GİB / entegratör reddetti; düzeltip yeniden gönderin.");
                hazir.Add(tt.Id);
            }
            else if (eIrsaliye == "hazir")
            {
                hazir.Add(tt.Id);
                if (string.CompareOrdinal(Ocb.Gun(tt["ikinci_tartim_zamani"]), Tr.Bugun()) < 0) Istisna("e-İrsaliye aktarılmadı", "turuncu", FisBag(tt), saat, karsi, "Sevk günü geçti, e-İrsaliye entegratöre aktarılmadı.");
            }

            // Invoice and lock checks apply only to sales, so other exit types raise T but never
            // H.
            if (tt.Metin("hareket_tipi") == "satis")
            {
                H++; Sat += ton;
                if (!tt.Bos("fatura_id")) { F++; Fat += ton; }
                else
                {
                    var irsTarihi = tt.MetinVeyaNull("irsaliye_tarihi");
                    // Uses the dispatch date when present, otherwise the second-weighing time. It
                    // is flagged when that day is older than the cut-off. The message counts days
                    // from the weighing day to today.
                    if (string.CompareOrdinal(Ocb.Gun(irsTarihi is { Length: > 0 } ? irsTarihi : tt.Metin("ikinci_tartim_zamani")), faturaSiniri) < 0)
                        Istisna("Faturasız irsaliye", "kirmizi", FisBag(tt), saat, karsi, Ocb.GunFark(Ocb.Gun(tt["ikinci_tartim_zamani"]), Tr.Bugun()) + " gündür faturalanmadı (VUK " + vukGun + " gün).");
                }
                if (tt.Tam("kilitli") != 0) Istisna("Kilitli fiş", "turuncu", FisBag(tt), saat, karsi, "Basım kilidi: " + tt.Metin("kilit_nedeni") + " — yönetici onayı bekliyor.");
            }
            if (tt.Metin("durum") == "iptal_talebi") Istisna("İptal talebi", "sari", FisBag(tt), saat, karsi, "Yönetici onayı bekliyor: " + Tr.Kisalt(tt.Metin("iptal_gerekcesi"), 80));
        }
        // A separate query over the same period for cancelled weighings that still have a
        // fatura_id. No movement-type filter is applied here.
        foreach (var ti in app.Listele("tartim", Kosul.Birlestir(new Kosul { ["durum"] = "iptal", ["fatura_id !="] = null }, zKosul)))
            Istisna("İptal fişe bağlı fatura", "kirmizi", FisBag(ti), Tr.TarihSaatBicim(ti["ikinci_tartim_zamani"]), ti.Bos("cari_id") ? string.Empty : app.GorunumAdi("cari", ti.Tam("cari_id")), "İptal edilen fiş bir faturaya bağlı.");

        // Invoices are selected by invoice date, not by weighing time. An invoice in the period
        // can therefore link weighings made outside it.
        var fKosul = new Kosul { ["tur"] = "satis", ["durum !="] = "iptal", ["fatura_tarihi >="] = bas, ["fatura_tarihi <="] = bit };
        if (ruhsatF != 0) fKosul["ruhsat_id"] = ruhsatF;
        foreach (var f in app.Listele("fatura", fKosul, "fatura_tarihi ASC"))
        {
            var bagli = app.Listele("tartim", new Kosul { ["fatura_id"] = f.Id });
            // Each linked weighing counts in the invoice's pricing unit: its m3 value when
            // fiyat_birimi is "m3", otherwise net tonnes.
            var tartimGercek = bagli.Sum(t => t.Metin("fiyat_birimi") == "m3" ? t.Ondalik("m3") : t.Ondalik("net_ton"));
            // Only items with a product and unit "ton" or "m3" are summed, so service or other
            // lines do not affect the comparison.
            var kalemMiktar = app.Kalemler("fatura", f.Id).Where(k => !k.Bos("urun_id") && k.Metin("birim") is "ton" or "m3").Sum(k => k.Ondalik("miktar"));
            var baglanti = Ui.Baglanti(f.Metin("no"), () => Gezgin.Ac("fatura", f.Id));
            // With no linked weighing the invoice is marked purple. Otherwise the difference must
            // exceed 0.01. For example, items of 25.000 against weighings of 24.980 differ by
            // 0.020 and are flagged.
            if (bagli.Count == 0) Istisna("Tartımsız fatura", "mor", baglanti, Tr.TarihBicim(f["fatura_tarihi"]), app.GorunumAdi("cari", f.Tam("cari_id")), "Satış faturasına bağlı kantar fişi yok.");
            else if (Math.Abs(tartimGercek - kalemMiktar) > 0.01m) Istisna("Fatura – tartım farkı", "kirmizi", baglanti, Tr.TarihBicim(f["fatura_tarihi"]), app.GorunumAdi("cari", f.Tam("cari_id")), "Kalem miktarı " + Tr.SayiBicim(kalemMiktar, 3) + ", bağlı tartımlar " + Tr.SayiBicim(tartimGercek, 3) + " (fark " + Tr.SayiBicim(kalemMiktar - tartimGercek, 3) + ").");
        }

        govde.Children.Add(Ui.DengeliIzgara(new UIElement[]
        {
            Ui.Istatistik("Tartım (T)", Tr.SayiBicim(Ton, 1) + " ton", "terazi", "mavi", T + " çıkış seferi"),
            Ui.Istatistik("İrsaliyeli (İ)", Tr.SayiBicim(Irs, 1) + " ton", "belge", I == T ? "yesil" : "kirmizi", "T − İ = " + Tr.SayiBicim(Ton - Irs, 1) + " ton"),
            Ui.Istatistik("e-İrsaliye aktarılmış (E)", Tr.SayiBicim(Eirs, 1) + " ton", "gonder", E == T ? "yesil" : "turuncu", Oran(Eirs, Ton) + " · " + hazir.Count + " irsaliye bekliyor"),
            Ui.Istatistik("Faturalı satış (F)", Tr.SayiBicim(Fat, 1) + " ton", "fis", H == F ? "yesil" : "sari", "Satış " + Tr.SayiBicim(Sat, 1) + " ton · faturasız " + Tr.SayiBicim(Sat - Fat, 1)),
        }, 4, 16, 220));

        var hazirSecici = new List<UIElement>();
        // Offered only when something is queued and the user has write permission on weighings.
        if (hazir.Count > 0 && app.Kimlik.Izin("tartim", "yaz")) hazirSecici.Add(Ui.Buton(hazir.Count + " irsaliyeyi \"aktarıldı\" işaretle", "ikincil", "onay", () =>
        {
            int n = 0;
            // Inside one transaction each queued id is read again. Only records still "hazir" or
            // "reddedildi" are set to "aktarildi", so records changed since the page was drawn are
            // skipped; n counts the real updates. If Dene reports failure, nothing is announced
            // and the page is not refreshed.
            if (!KayitIslemleri.Dene(app, () => app.Db.Islem(() =>
            {
                foreach (var id in hazir)
                {
                    var fis = app.Bul("tartim", id);
                    if (fis is not null && fis.Metin("e_irsaliye_durum") is "hazir" or "reddedildi")
                    {
                        app.Kaydet("tartim", new Kayit { ["e_irsaliye_durum"] = "aktarildi" }, id, null, KaydetSecenek.SessizSecenek);
                        n++;
                    }
                }
            }))) return;
            KayitIslemleri.Duyur("tartim");
            // The message depends on n, so a click that found nothing left to mark gives a warning
            // instead of success.
            app.Bildir(n > 0 ? "basari" : "uyari", n > 0 ? n + " irsaliye \"Entegratöre aktarıldı\" olarak işaretlendi. ETTN ve GİB onayını fiş üzerinden işleyin." : "İşaretlenecek hazır irsaliye yok.");
            b.Yenile();
        }));

        var sutunlar = new[] { new TabloSutunu("Tür"), new TabloSutunu("Belge"), new TabloSutunu("Tarih"), new TabloSutunu("Cari", Genis: "1.4*"), new TabloSutunu("Açıklama", Genis: "2.4*", Wrap: true) };
        // Shows at most the first 200 rows, but the card title shows the full exception count.
        govde.Children.Add(Ui.Kart(Ui.Tablo(sutunlar, istisnalar.Take(200), boşMetin: "Bu dönemde zincirde istisna yok: her tartımın irsaliyesi, e-İrsaliyesi ve faturası tamam."), "İstisnalar (" + istisnalar.Count + ")", hazirSecici.Count > 0 ? hazirSecici[0] : null));

        govde.Children.Add(Ui.Ipucu("e-İrsaliye ve e-Fatura doğrudan GİB'e gönderilmez: hazır veri entegratörün toplu yükleme ekranına aktarılır, ardından fişler \"aktarıldı\" işaretlenir ve ETTN fişe işlenir."));
        // Handed back to Ciz as a header action rather than being placed in the panel.
        return Ui.Buton("e-İrsaliye hazır verisi", "hayalet", "indir", () => EIrsaliyeVerisi(app, zKosul, bas, bit));
    }

    /// <summary>
    /// Dönemdeki hazır ve reddedilmiş irsaliyeleri entegratörün toplu yükleme ekranı için tablo olarak dışa aktarır.
    /// </summary>
    static void EIrsaliyeVerisi(Uygulama app, Kosul zKosul, string bas, string bit)
    {
        // Builds one row per completed exit weighing in the period whose e-İrsaliye status is one
        // of the two listed. These are the same statuses Zincir queues.
        var satirlar = new List<IReadOnlyList<object>>();
        foreach (var t in app.Listele("tartim", Kosul.Birlestir(new Kosul { ["hareket_tipi"] = Ocb.Cikis, ["durum"] = Ocb.Tamam, ["e_irsaliye_durum"] = new[] { "hazir", "reddedildi" } }, zKosul), "ikinci_tartim_zamani ASC"))
        {
            var cari = t.Bos("cari_id") ? null : app.Bul("cari", t.Tam("cari_id"));
            var santiye = t.Bos("santiye_id") ? null : app.Bul("santiye", t.Tam("santiye_id"));
            var urun = t.Bos("urun_id") ? null : app.Bul("urun", t.Tam("urun_id"));
            // The raw second-weighing text. Characters 11 to 15 are the hour and minute after the
            // date and space, and shorter values give an empty time.
            var saat = t.Metin("ikinci_tartim_zamani");
            // Row order must match the 19 headers of the export below. Without a customer, the
            // title falls back to the firma_adi setting. A site's name and address replace the
            // customer address, and the site's district and province fall back to the customer's.
            satirlar.Add(new object[]
            {
                t.Metin("irsaliye_no"), Tr.TarihBicim(t.MetinVeyaNull("irsaliye_tarihi") is { Length: > 0 } itar ? itar : saat),
                Tr.TarihBicim(saat), saat.Length >= 16 ? saat.Substring(11, 5) : string.Empty,
                cari?.Metin("vkn_tckn") ?? string.Empty, cari?.Metin("unvan") ?? app.Ayar("firma_adi") ?? string.Empty,
                cari?.Metin("vergi_dairesi") ?? string.Empty,
                santiye is null ? cari?.Metin("adres") ?? string.Empty : (santiye.Metin("ad") + " " + santiye.Metin("adres")).Trim(),
                santiye?.MetinVeyaNull("ilce") ?? cari?.Metin("ilce") ?? string.Empty, santiye?.MetinVeyaNull("il") ?? cari?.Metin("il") ?? string.Empty,
                t.Metin("plaka"), t.Metin("sofor_adi"), t.Bos("nakliyeci_id") ? string.Empty : app.GorunumAdi("cari", t.Tam("nakliyeci_id")),
                urun?.Metin("urun_kodu") ?? string.Empty, urun?.Metin("ad") ?? string.Empty,
                t.Ondalik("net_ton"), "TNE", t.Ondalik("m3"), t.Metin("fis_no"),
            });
        }

        // When nothing qualifies, no file is produced and an info notice is shown instead.
        if (satirlar.Count == 0) { app.Bildir("bilgi", "Bu dönemde entegratöre aktarılacak hazır irsaliye yok."); return; }
        // The file name carries both period bounds, so exports of different periods do not share a
        // name.
        DisaAktar.Tablo(app, "e-irsaliye-hazir-veri-" + bas + "-" + bit, "e-İrsaliye hazır veri", ["İrsaliye no", "Düzenleme tarihi", "Sevk tarihi", "Sevk saati", "Alıcı VKN/TCKN", "Alıcı ünvan", "Vergi dairesi", "Sevk adresi", "İlçe", "İl", "Plaka", "Şoför", "Taşıyan", "Ürün kodu", "Ürün", "Miktar", "Birim kodu", "Hacim (m3)", "Kantar fişi"], satirlar);
    }

    /// <summary>
    /// Üretim–satış–stok sekmesi: ürün bazında beklenen = dönem başı + üretim/açılış + giriş + düzeltme − tüketim − satış −
    /// iç kullanım − transfer; dönem sonu = beklenen + sayım farkı. Ölçülen stokla tutmayan ürün işaretlenir.
    /// </summary>
    static void Stok(Uygulama app, Panel govde, long ruhsatF, string bas, string bit)
    {
        string S1(decimal v) => Tr.SayiBicim(v, 1);
        // Opening stock is read at the day before bas, so movements dated on bas itself fall
        // inside the period.
        string oncekiGun = Tr.TarihEkle(bas, -1, "day");
        bool para = Ocb.ParaGorur(app);
        // Percentage limit for the count-difference badge, 5 unless set.
        decimal tol = Ocb.AyarOndalik(app, "sayim_tolerans", 5m);
        var satirlar = new List<object[]>();
        // Twelve running totals, in the same order as toplamlarYeni and as the indexes used in
        // toplamSatiri.
        var toplamlar = new decimal[12];
        var kosul = new Kosul { ["stoklu_mu"] = 1 };
        if (ruhsatF != 0) kosul["ruhsat_id"] = ruhsatF;
        foreach (var u in app.Listele("urun", kosul, "ruhsat_id ASC, siralama ASC"))
        {
            var acilis = Ocb.UrunStok(app, u.Id, oncekiGun);
            var hareketler = Ocb.StokBilesenleri(app, u.Id, bas, bit);
            // Example: opening 100, production 50 and sales 30 give an expected 120. A count
            // difference of −2 then gives a closing 118.
            var beklenen = acilis + hareketler.Acilis + hareketler.Uretim + hareketler.Giris + hareketler.Duzeltme - hareketler.TuvenanTuketim - hareketler.Satis - hareketler.IcKullanim - hareketler.Transfer;
            var beklenenKapanis = beklenen + hareketler.Sayim;
            // The count difference as a percentage of the expected stock, for example −2 over 120
            // ≈ −1.67. It is left at 0 when the expected value is near zero, to avoid dividing by
            // it.
            var pay = Math.Abs(beklenen) > 0.001m ? hareketler.Sayim / Math.Abs(beklenen) * 100 : 0;
            var farkTl = hareketler.Sayim * Ocb.OrtBirim(app, u.Id, bit);
            // Compares stock read at bit with the computed closing. A gap of 0.01 or more adds the
            // "Kontrol farkı" badge next to the product name.
            bool tutarli = Math.Abs(Ocb.UrunStok(app, u.Id, bit) - beklenenKapanis) < 0.01m;
            var toplamlarYeni = new[]
            {
                acilis, hareketler.Uretim + hareketler.Acilis, hareketler.Giris,
                hareketler.Duzeltme, hareketler.TuvenanTuketim, hareketler.Satis, hareketler.IcKullanim,
                hareketler.Transfer, beklenen, hareketler.Sayim, farkTl, beklenenKapanis,
            };
            for (int i = 0; i < toplamlar.Length; i++) toplamlar[i] += toplamlarYeni[i];
            var yogunluk = u.Ondalik("yigin_yogunlugu");
            UIElement adBicimi = !tutarli
                ? Ui.Yatay(6, Ui.Baglanti(u.Metin("ad"), () => Gezgin.Ac("urun", u.Id)), Ui.Rozet("Kontrol farkı", "kirmizi", true))
                : Ui.Baglanti(u.Metin("ad"), () => Gezgin.Ac("urun", u.Id));
            satirlar.Add(new object[]
            {
                adBicimi, S1(acilis), S1(hareketler.Uretim + hareketler.Acilis), S1(hareketler.Giris),
                S1(hareketler.Duzeltme), S1(hareketler.TuvenanTuketim), S1(hareketler.Satis),
                S1(hareketler.IcKullanim), S1(hareketler.Transfer),
                Ui.Kalin(S1(beklenen)),
                Math.Abs(hareketler.Sayim) > 0.001m
                    ? Ui.Yatay(4, Ui.Yazi(S1(hareketler.Sayim), false, 13, false, false), Ui.Rozet("%" + Tr.SayiBicim(pay, 1), Math.Abs(pay) > tol ? "kirmizi" : "gri", true))
                    : "—",
                para ? Tr.ParaBicim(farkTl) : "—", Ui.Kalin(S1(beklenenKapanis)),
                yogunluk > 0 ? Tr.SayiBicim(beklenenKapanis / yogunluk, 0) : "—",
            });
        }
        var sutunlar = new[] { new TabloSutunu("Ürün", false, "2*", 170), new TabloSutunu("Dönem başı", true), new TabloSutunu("Üretim / açılış", true),
                               new TabloSutunu("Giriş (alış, iade, tüvenan)", true), new TabloSutunu("Düzeltme", true),
                               new TabloSutunu("Tüvenan tüketimi", true), new TabloSutunu("Satış", true), new TabloSutunu("İç kullanım", true),
                               new TabloSutunu("Transfer", true), new TabloSutunu("Beklenen", true),
                               new TabloSutunu("Sayım farkı", true), new TabloSutunu("Fark (TL)", true), new TabloSutunu("Dönem sonu", true),
                               new TabloSutunu("m³", true) };
        // Totals follow the column order. Money appears only for users who may see prices, and the
        // m³ total is left empty.
        var toplamSatiri = new object[] { Ui.Kalin("Toplam (ton)"), S1(toplamlar[0]), S1(toplamlar[1]), S1(toplamlar[2]), S1(toplamlar[3]), S1(toplamlar[4]), S1(toplamlar[5]), S1(toplamlar[6]), S1(toplamlar[7]), Ui.Kalin(S1(toplamlar[8])), S1(toplamlar[9]), para ? Tr.ParaBicim(toplamlar[10]) : "—", Ui.Kalin(S1(toplamlar[11])), null };
        govde.Children.Add(Ui.Kart(Ui.GenisTablo(Ui.Tablo(sutunlar, satirlar, toplamSatiri, boşMetin: "Stoklu ürün yok."), 1500),
            "Ürün bazında stok hareketi (ton) — " + Tr.TarihBicim(bas) + " / " + Tr.TarihBicim(bit)));
        govde.Children.Add(Ui.Ipucu("Stok ton esaslıdır; m³ yığın yoğunluğuyla hesaplanır. Yalnızca onaylı stok fişleri ve tamamlanmış (iptal edilmemiş) tartımlar sayılır. Sayım farkının TL karşılığı son 30 günün ortalama ocak başı ton fiyatıyladır. Tolerans %" + Tr.SayiKisa(tol, 4) + "."));
    }

    /// <summary>
    /// Ocak dengesi: aylık patlatılan, kırıcıya beslenen, üretilen ve sevk edilen tonların karşılaştırması. Patlatılan ton
    /// atım kartındaki delik planından hesaplanan tahmindir.
    /// </summary>
    static void Ocak(Uygulama app, Panel govde, long ruhsatF, string bas, string bit)
    {
        // With a licence filter, each query gets one more placeholder, and S appends ruhsatF as
        // the last parameter so the parameter count matches.
        var ruhsatKosul = ruhsatF != 0 ? " AND `ruhsat_id` = ?" : string.Empty;
        object[] S(params object[] p) => ruhsatF == 0 ? p : p.Append(ruhsatF).ToArray();

        var ay = new Dictionary<string, AyDenge>();
        // Pre-creates one bucket per month, from bas's month through bit's, keyed "yyyy-MM". For
        // example, month 11 through month 2 of the next year gives four keys. The ordinal
        // comparison works because the keys sort as text.
        for (var d = OcbArayuz.TarihT(bas[..7] + "-01"); string.CompareOrdinal(d.ToString("yyyy-MM", Inv), bit[..7]) <= 0; d = d.AddMonths(1)) ay[d.ToString("yyyy-MM", Inv)] = new AyDenge();

        var f = app.Db.AyIfadesi("`tarih_saat`");
        // Blasts in any state other than 'plan': estimated tonnes and the number of blasts per
        // month. A row whose month text matches no pre-built key is dropped.
        foreach (var r in app.Db.Satirlar("SELECT " + f + " AS ay, COALESCE(SUM(`tahmini_ton`),0) AS t, COUNT(*) AS n FROM `patlatma` WHERE `durum` <> 'plan' AND `tarih_saat` >= ? AND `tarih_saat` <= ?" + ruhsatKosul + " GROUP BY " + f, S(bas + " 00:00:00", bit + " 23:59:59")))
            if (ay.TryGetValue(r.Metin("ay"), out var d)) { d.Patlatma += r.Ondalik("t"); d.Atim += r.Tam("n"); }

        f = app.Db.AyIfadesi("`tarih`");
        // Only approved shift-production slips supply the fed tuvenan and produced tonnes.
        foreach (var r in app.Db.Satirlar("SELECT " + f + " AS ay, COALESCE(SUM(`tuvenan_beslenen_ton`),0) AS b, COALESCE(SUM(`uretilen_toplam_ton`),0) AS u FROM `stok_fis` WHERE `tur` = 'vardiya_uretim' AND `onay_durumu` = 'onaylandi' AND `tarih` >= ? AND `tarih` <= ?" + ruhsatKosul + " GROUP BY " + f, S(bas, bit)))
            if (ay.TryGetValue(r.Metin("ay"), out var d)) { d.Beslenen += r.Ondalik("b"); d.Uretilen += r.Ondalik("u"); }

        f = app.Db.AyIfadesi("`ikinci_tartim_zamani`");
        // Weighings that are completed or awaiting cancellation, split by movement type. Given the
        // IN list, every row that is neither satis nor ic_kullanim is tuvenan_giris.
        foreach (var r in app.Db.Satirlar("SELECT " + f + " AS ay, `hareket_tipi` AS tip, COALESCE(SUM(`net_ton`),0) AS t FROM `tartim` WHERE `durum` IN ('tamamlandi','iptal_talebi') AND `hareket_tipi` IN ('satis','ic_kullanim','tuvenan_giris') AND `ikinci_tartim_zamani` >= ? AND `ikinci_tartim_zamani` <= ?" + ruhsatKosul + " GROUP BY " + f + ", `hareket_tipi`", S(bas + " 00:00:00", bit + " 23:59:59")))
            if (ay.TryGetValue(r.Metin("ay"), out var d))
            {
                var k = r.Ondalik("t");
                var anahtar = r.Metin("tip");
                if (anahtar == "satis") d.Satis += k;
                else if (anahtar == "ic_kullanim") d.Ic += k;
                else d.TuvenanGiris += k;
            }

        // Minimum yield, 85 unless set. A monthly yield below it is red, above 100 is purple,
        // otherwise green; for example, 920 produced from 1000 fed gives 92, which is green.
        var esik = Ocb.AyarOndalik(app, "min_verim", 85m);
        var satirlar = new List<object[]>();
        var grafik = new List<(string, double)>();
        foreach (var (ayAnahtari, d) in ay)
        {
            var verim = d.Beslenen > 0 ? (decimal?)(d.Uretilen / d.Beslenen * 100) : null;
            // The label is built from the month number after the dash and the four-digit year.
            var etiket = Tr.AyAdi(int.Parse(ayAnahtari[5..], Inv)) + " " + ayAnahtari[..4];
            grafik.Add((etiket, (double)Ocb.Yuvarla(d.Uretilen, 0)));
            satirlar.Add(new object[]
            {
                etiket,
                d.Atim <= 0 ? Tr.SayiBicim(d.Patlatma, 0)
                            : Ui.IkiSatir(Tr.SayiBicim(d.Patlatma, 0), d.Atim + " atım"),
                Tr.SayiBicim(d.TuvenanGiris, 1), Tr.SayiBicim(d.Beslenen, 1), Tr.SayiBicim(d.Uretilen, 1),
                verim.HasValue ? Ui.Rozet("%" + Tr.SayiBicim(verim.Value, 1),
                                          verim.Value < esik ? "kirmizi" : verim.Value > 100 ? "mor" : "yesil", true)
                               : "—",
                Tr.SayiBicim(d.Satis, 1), Tr.SayiBicim(d.Ic, 1), Tr.SayiBicim(d.Uretilen - d.Satis - d.Ic, 1),
            });
        }

        var patlatma = ay.Values.Sum(d => d.Patlatma);
        var atim = ay.Values.Sum(d => d.Atim);
        var beslenen = ay.Values.Sum(d => d.Beslenen);
        var uretilen = ay.Values.Sum(d => d.Uretilen);
        var satis = ay.Values.Sum(d => d.Satis);
        var ic = ay.Values.Sum(d => d.Ic);
        // The overall yield comes from the summed tonnes, not from an average of the monthly
        // percentages. It is 0 when nothing was fed.
        var verimToplam = beslenen > 0 ? uretilen / beslenen * 100 : 0;

        var tuvenanKosul = new Kosul { ["urun_turu"] = "tuvenan", ["stoklu_mu"] = 1 };
        if (ruhsatF != 0) tuvenanKosul["ruhsat_id"] = ruhsatF;
        // Stock of all stocked tuvenan products at bit, limited to the selected licence when one
        // is chosen.
        var tuvenanStok = app.Listele("urun", tuvenanKosul).Sum(u => Ocb.UrunStok(app, u.Id, bit));

        govde.Children.Add(Ui.DengeliIzgara(new UIElement[]
        {
            Ui.Istatistik("Patlatılan (tahmini)", Tr.SayiBicim(patlatma, 0) + " ton", "alev", "turuncu", atim + " atım · delik planından"),
            Ui.Istatistik("Kırıcıya beslenen", Tr.SayiBicim(beslenen, 0) + " ton", "fabrika", "mavi", "Tüvenan stoğu: " + Tr.SayiBicim(tuvenanStok, 0) + " ton"),
            Ui.Istatistik("Üretilen", Tr.SayiBicim(uretilen, 0) + " ton", "katman", "yesil", "Ortalama verim %" + Tr.SayiBicim(verimToplam, 1)),
            Ui.Istatistik("Satılan + iç kullanım", Tr.SayiBicim(satis + ic, 0) + " ton", "kamyon", "mor", "Üretim − sevk = " + Tr.SayiBicim(uretilen - satis - ic, 0) + " ton"),
        }, 4, 16, 220));
        govde.Children.Add(Ui.Kart(Ui.CubukGrafik(grafik, "sayi", 180, "ana"), "Aylık üretim (ton)"));

        var sutunlar = new[] { new TabloSutunu("Ay", Genis: "1.3*"), new TabloSutunu("Patlatılan (ton)", true), new TabloSutunu("Tüvenan girişi", true),
                               new TabloSutunu("Beslenen", true), new TabloSutunu("Üretilen", true), new TabloSutunu("Verim"),
                               new TabloSutunu("Satış", true), new TabloSutunu("İç kullanım", true), new TabloSutunu("Üretim − sevk", true) };
        govde.Children.Add(Ui.Kart(Ui.Tablo(sutunlar, satirlar, boşMetin: "Dönemde kayıt yok.", vurgu: true), "Ocak dengesi"));
        govde.Children.Add(Ui.Ipucu("Patlatılan ton, atım kartındaki delik planından (delik × dilim × aralık × basamak × kaya yoğunluğu) hesaplanan tahmindir. Beslenen tüvenan girilmeyen vardiyalarda varsayılan verimle tahmin edilir."));
    }

    static void Dara(Uygulama app, SayfaBaglami b, Panel govde, Kosul zKosul, long ruhsatF, string bas, string bit)
    {
        bool para = Ocb.ParaGorur(app);
        // İnceleme bekleyenler önce, sonra en yeni fişler.
        var fisler = app.Listele("tartim", Kosul.Birlestir(new Kosul { ["supheli"] = 1, ["durum"] = Ocb.Tamam }, zKosul), "ikinci_tartim_zamani DESC", 300)
            .OrderBy(t => t.Metin("supheli_inceleme") != "bekliyor" ? 1 : 0)
            .ThenByDescending(t => t.Metin("ikinci_tartim_zamani"), StringComparer.Ordinal)
            .ToList();
        // Pre-seeded so the stat cards can read these three keys even when no slip has them. Any
        // other status found is added by the counting step.
        var inceleme = new Dictionary<string, int> { ["bekliyor"] = 0, ["sorun_yok"] = 0, ["kayip_tespit"] = 0 };
        decimal olasiKayip = 0m;
        // Reviewers need write permission and a role other than "kantarci", so the weighing
        // operator cannot close a review.
        bool inceleyen = app.Kimlik.Izin("tartim", "yaz") && app.Kimlik.Rol != "kantarci";
        // Olası kayıp yalnız dara sapması nedenli fişlerde hesaplanır.
        var satirlar = new List<object[]>();
        foreach (var t in fisler)
        {
            var incelemeDurumu = t.Metin("supheli_inceleme");
            inceleme[incelemeDurumu] = inceleme.GetValueOrDefault(incelemeDurumu) + 1;
            decimal k = 0m;
            // Example: a 400 kg deviation on a 25-tonne slip worth 10000 gives 0.4 × 10000 / 25 =
            // 160. The calculation also requires positive tonnes and amount, which avoids dividing
            // by zero.
            if (t.Metin("supheli_nedenleri").Contains("dara_sapmasi", StringComparison.Ordinal) && t.Ondalik("net_ton") > 0 && t.Ondalik("mal_tutari") > 0)
            {
                k = Math.Abs(t.Ondalik("dara_sapma_kg")) / 1000m * t.Ondalik("mal_tutari") / t.Ondalik("net_ton");
                olasiKayip += k;
            }
            UIElement incHucre;
            // An editable result, note and close button appear only for pending reviews seen by a
            // reviewer. Everyone else sees the status and note.
            if (incelemeDurumu == "bekliyor" && inceleyen)
            {
                var sonuc = Ui.Secim(null, [new SecimOgesi("sorun_yok", "Sorun yok"), new SecimOgesi("kayip_tespit", "Kayıp tespit")], "sorun_yok");
                sonuc.Width = 130;
                var notKutusu = Ui.Metin(null, null, "İnceleme notu", false, null, null, 250);
                notKutusu.Width = 170;
                var tid = t.Id;
                var fis = t.Metin("fis_no");
                var kapat = Ui.Buton("Kapat", "ikincil", "onay", () =>
                {
                    var gelen = sonuc.SeciliDeger ?? string.Empty;
                    var gelNot = Ocb.Metin(notKutusu.Deger);
                    // The validation runs inside Dene. The slip is read again and must still be
                    // suspicious, a result must be chosen and the note must not be empty. Any
                    // failure stops before the save, announce and refresh steps.
                    if (!KayitIslemleri.Dene(app, () =>
                    {
                        var fisTrh = app.Bul("tartim", tid);
                        if (fisTrh is null || fisTrh.Tam("supheli") == 0) throw new Hata("İncelenecek şüpheli fiş bulunamadı.");
                        if (gelen is not ("sorun_yok" or "kayip_tespit")) throw new Hata("İnceleme sonucunu seçin.");
                        if (gelNot.Length == 0) throw new Hata("İnceleme notu yazın (ne kontrol edildi, sonuç ne).");
                        app.Kaydet("tartim", new Kayit { ["supheli_inceleme"] = gelen, ["inceleme_notu"] = Tr.AltMetin(gelNot, 0, 250) }, tid);
                    })) return;
                    KayitIslemleri.Duyur("tartim");
                    app.Bildir("basari", fis + " incelemesi kapatıldı: " + (gelen == "sorun_yok" ? "sorun yok" : "kayıp tespit edildi") + ".");
                    b.Yenile();
                });
                incHucre = Ui.Yatay(6, sonuc, notKutusu, kapat);
            }
            else
                incHucre = t.Bos("inceleme_notu")
                    ? Ui.SecimRozeti(app, "tartim", "supheli_inceleme", incelemeDurumu)
                    : Ui.IkiSatir(app.Goster("tartim", "supheli_inceleme", incelemeDurumu), Tr.Kisalt(t.Metin("inceleme_notu"), 90), false);
            satirlar.Add(new object[]
            {
                FisBag(t), Tr.TarihSaatBicim(t["ikinci_tartim_zamani"]), Ui.Kalin(t.Metin("plaka")),
                t.Bos("kantarci_id") ? "—" : app.KullaniciAdi(t.Tam("kantarci_id")),
                OcbArayuz.NedenRozetleri(t["supheli_nedenleri"]),
                t["dara_sapma_kg"] != null ? Tr.SayiBicim(t["dara_sapma_kg"], 0) : "—",
                para ? (k > 0 ? Tr.ParaBicim(k) : "—") : "—", incHucre,
            });
        }

        // The 30-day window comes from this condition string rather than from bas and bit, so the
        // vehicle table ignores the page period.
        var aracKosul = new Kosul { ["dara_sapma_kg !="] = null, ["durum"] = Ocb.Tamam, ["ikinci_tartim_zamani >="] = ":-30gun" };
        if (ruhsatF != 0) aracKosul["ruhsat_id"] = ruhsatF;
        // Groups by plate. For each plate it computes the row count, the mean absolute deviation,
        // the largest absolute deviation truncated to whole kg, and how many rows carry the
        // dara_sapmasi reason. The 10 plates with the largest deviation are kept.
        var tablo = app.Listele("tartim", aracKosul)
            .GroupBy(t => t.Metin("plaka"))
            .Select(g => (Plaka: g.Key, N: g.Count(), Ort: g.Sum(t => Math.Abs(t.Ondalik("dara_sapma_kg"))) / Math.Max(1, g.Count()),
                          En: g.Max(t => (long)Math.Abs(t.Ondalik("dara_sapma_kg"))),
                          Sup: g.Count(t => t.Metin("supheli_nedenleri").Contains("dara_sapmasi", StringComparison.Ordinal))))
            .OrderByDescending(x => x.En)
            .Take(10)
            .Select(d => new object[]
            {
                Ui.Kalin(d.Plaka), d.N.ToString(Inv), Tr.SayiBicim(d.Ort, 0), Tr.SayiBicim(d.En, 0),
                d.Sup > 0 ? Ui.Rozet(d.Sup + " bayrak", "kirmizi", true) : Ui.Rozet("Temiz", "yesil", true),
            })
            .ToList();

        govde.Children.Add(Ui.DengeliIzgara(new UIElement[]
        {
            Ui.Istatistik("Şüpheli fiş", fisler.Count.ToString(Inv), "uyari", fisler.Count > 0 ? "kirmizi" : "yesil", Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(bit)),
            Ui.Istatistik("İnceleme bekleyen", inceleme["bekliyor"].ToString(Inv), "saat", inceleme["bekliyor"] > 0 ? "turuncu" : "yesil"),
            Ui.Istatistik("Kayıp tespit edilen", inceleme["kayip_tespit"].ToString(Inv), "kalkan", inceleme["kayip_tespit"] > 0 ? "mor" : "gri", inceleme["sorun_yok"] + " fiş sorun yok"),
            Ui.Istatistik("Olası kayıp (dara sapması)", para ? Tr.ParaBicim(olasiKayip) : "—", "para", "turuncu", "Sapma × fişin ton fiyatı"),
        }, 4, 16, 220));

        var sutunlar = new[] { new TabloSutunu("Fiş"), new TabloSutunu("Zaman"), new TabloSutunu("Plaka"), new TabloSutunu("Kantarcı", false, "*", 100),
                               new TabloSutunu("Nedenler", false, "1.6*", 150),
                               new TabloSutunu("Sapma (kg)", true), new TabloSutunu("Olası kayıp", true), new TabloSutunu("İnceleme") };
        govde.Children.Add(Ui.Kart(Ui.GenisTablo(Ui.Tablo(sutunlar, satirlar, boşMetin: "Bu dönemde şüpheli tartım yok."), 1250),
            "Şüpheli tartımlar (önce inceleme bekleyenler)"));
        govde.Children.Add(Ui.Kart(Ui.Tablo([new TabloSutunu("Plaka", false, "*", 0), new TabloSutunu("Anlık dara", true), new TabloSutunu("Ort. sapma (kg)", true), new TabloSutunu("En büyük sapma (kg)", true), new TabloSutunu("Bayrak")], tablo, boşMetin: "Son 30 günde dara karşılaştırması yapılan araç yok."), "Son 30 günde dara sapması en yüksek araçlar"));
        govde.Children.Add(Ui.Ipucu("Dara güvenlik motoru her çıkış tartımında aracın şüpheli olmayan son 10 anlık darasının ortalamasıyla karşılaştırır; eşik ayarlardan (kg / %) gelir. Şüpheli fişi kantar operatörü kapatamaz; kapatma notu fişin işlem kaydına düşer."));
    }

    /// <summary>
    /// Per-month accumulators for Ocak. All fields start at zero, so months with no rows show
    /// zeros.
    /// </summary>
    sealed class AyDenge
    {
        public decimal Patlatma;
        public decimal TuvenanGiris;
        public decimal Beslenen;
        public decimal Uretilen;
        public decimal Satis;
        public decimal Ic;
        public long Atim;
    }
}
