/*
 * Builds the state royalty page for one licence and one year. It reads the licence list, resolves
 * the licence id, year and tab from the page parameters, and then shows either a monthly royalty
 * pre-calculation or the MAPEG report data package. Every tab switch, recalculation and lock
 * change reloads the page either through Yenile alone or after YenileKart rewrites the ruhsat, yil
 * and sekme parameters. The calculation view takes all its figures from a single Ocb.DevletHakki
 * result and reuses that result for the Excel export and for the rödovans card. The rödovans card
 * can create draft lease invoices through RodovansFaturasi.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CY.Arayuz;
using CY.Veri;

namespace OcakBasiPro
{
    /// <summary>Devlet hakkı / MAPEG raporu: ruhsat/yıl seçimi, aylık hesap, MAPEG veri paketi ve dönem kilidi.</summary>
    public static class DevletHakkiSayfasi
    {
        /// <summary>
        /// Invariant culture is used wherever ids and years are parsed or formatted, so parameter
        /// values and export file names do not change with the user's regional settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Returns either page content or, when no licence exists, a card whose button creates a
        /// licence and refreshes the page only if a record was actually saved.
        /// </summary>
        public static object Ciz(Uygulama app, SayfaBaglami b)
        {
            var ruhsatlar = app.Listele("ruhsat", new Kosul(), "aktif DESC, ad ASC");
            if (ruhsatlar.Count == 0)
                return Ui.Kart(Ui.Bos("Önce bir ruhsat / ocak kartı ekleyin.", "sertifika", Ui.Buton("Yeni ruhsat", "ana", "ekle", () => { if (Gezgin.YeniKayit("ruhsat") != null) b.Yenile(); })));
            // The licence id comes from the ruhsat parameter only when that value is numeric;
            // anything else gives 0, so the fallbacks below take over.
            var rid = Cevir.SayisalMi(Ocb.Metin(b.Al("ruhsat"))) ? Cevir.Tam(Ocb.Metin(b.Al("ruhsat"))) : 0;
            // When the page was opened from a licence record (v is "ruhsat") and no explicit
            // licence was given, the record id of the page context is used.
            if (rid == 0 && Ocb.Metin(b.Al("v")) == "ruhsat" && b.Id is { } bid) rid = bid;
            // Any id that is not in the list, including 0, falls back to the first row in
            // aktif-descending, name-ascending order. This guarantees that the First lookup
            // further down finds a match.
            if (ruhsatlar.All(r => r.Id != rid)) rid = ruhsatlar[0].Id;
            // Only years from 2000 to 2100 are accepted. For example, "1999" or "abc" falls back
            // to the current year taken from Saat.Bugun.
            var yil = int.TryParse(Ocb.Metin(b.Al("yil")), NumberStyles.Integer, Inv, out var yy) && yy is >= 2000 and <= 2100 ? yy : Saat.Bugun.Year;
            // Every sekme value other than "mapeg", including a missing one, selects the
            // calculation tab.
            var sekme = Ocb.Metin(b.Al("sekme")) == "mapeg" ? "mapeg" : "hesap";
            SecimAlani ruhsatSecim;
            // The parameters are cleared before the three keys are written, so stale keys such as
            // v disappear. After the first reload, the record-context fallback above no longer
            // applies.
            void YenileKart(long r, int y, string s) { b.Parametreler.Clear(); b.Parametreler["ruhsat"] = r.ToString(Inv); b.Parametreler["yil"] = y.ToString(Inv); b.Parametreler["sekme"] = s; b.Yenile(); }
            var yilKutu = Ui.Metin(null, yil.ToString(Inv), "Yıl", false, null);
            yilKutu.Width = 90;
            Button hesapla;
            // Clicking Hesapla reads the selected licence and the typed year and keeps the current
            // tab. A typed year that is out of range or not a number keeps the year already shown.
            var girdi = OcbArayuz.FiltreCubugu(OcbArayuz.Etiket("Ruhsat"),
                ruhsatSecim = Ui.Secim(null, ruhsatlar.Select(r => new SecimOgesi(r.Id.ToString(Inv), r.Metin("ad"))), rid.ToString(Inv)),
                OcbArayuz.Etiket("Yıl"),
                yilKutu,
                hesapla = Ui.Buton("Hesapla", "ikincil", "hesap", () => YenileKart(Cevir.Tam(ruhsatSecim.SeciliDeger), int.TryParse(Ocb.Metin(yilKutu.Deger), NumberStyles.Integer, Inv, out var y) && y is >= 2000 and <= 2100 ? y : yil, sekme)));
            ruhsatSecim.Width = 320;
            // Pressing Enter in the year box raises the button's Click event, so typing a year and
            // pressing Enter runs the same reload as clicking. Handled stops the key from being
            // processed further.
            yilKutu.Kutu.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                hesapla.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            };
            var govde = Ui.Dikey(16);
            govde.Children.Add(Ui.Uyari(
                "Bu bir ön hesaptır; resmi beyan öncesi daimi nezaretçi ve mali müşavir kontrolü gerekir. Oranlar, ek pay ve asgari birim fiyat ruhsat kartından / ayarlardan gelir ve yürürlükteki mevzuata göre teyit edilmelidir.", "uyari"));
            govde.Children.Add(Ui.Kart(girdi));
            govde.Children.Add(Ui.Segment(("Devlet hakkı ön hesabı", sekme == "hesap", () => YenileKart(rid, yil, "hesap")), ("MAPEG faaliyet raporu veri paketi", sekme == "mapeg", () => YenileKart(rid, yil, "mapeg"))));
            // The licence name is read here because the MAPEG view and the table title both need
            // it.
            var ruhsatAdi = ruhsatlar.First(r => r.Id == rid).Metin("ad");
            // The MAPEG tab returns early, so the royalty calculation is not run for that tab.
            if (sekme == "mapeg") return Mapeg(app, b, govde, rid, yil, ruhsatAdi);
            // All figures, monthly rows, the Excel export and the rödovans card use this one
            // result, so they always describe the same licence and year.
            var d = Ocb.DevletHakki(app, rid, yil);
            var ruhsat = d.Ruhsat;
            // Amounts are shown to users for whom Ocb.ParaGorur is true and to the nezaretci role.
            // For everyone else P returns a dash, while ton quantities stay visible.
            var paraGorur = Ocb.ParaGorur(app) || app.Kimlik.Rol == "nezaretci";
            string P(decimal x) => paraGorur ? Tr.ParaBicim(x, "₺") : "—";
            // The average-unit card turns red when the average is below the minimum unit. The
            // remaining-balance card stays green up to 0.01, so a rounding remainder under one
            // kuruş does not show as a debt.
            govde.Children.Add(Ui.Izgara(new UIElement[]
            {
                Ui.Istatistik("Satış / iç kullanım", Tr.SayiBicim(d.Toplam.SatisTon, 0) + " ton", "terazi", "mavi", "İç kullanım " + Tr.SayiBicim(d.Toplam.IcTon, 0) + " ton"),
                Ui.Istatistik("Ortalama ocak başı birim", P(d.OrtBirim), "yuzde", d.OrtBirim < d.Asgari ? "kirmizi" : "yesil", "Asgari " + P(d.Asgari) + (d.AsgariTahmini ? " (tahmini)" : string.Empty)),
                Ui.Istatistik("Matrah", P(d.Matrah), "hesap", "mor", "Birim " + P(d.MatrahBirim) + "/ton"),
                Ui.Istatistik("Devlet hakkı + ek pay", P(d.Odenecek), "para", "turuncu", "%" + Tr.SayiKisa(d.Oran, 4) + " + ek pay %" + Tr.SayiKisa(d.EkOran, 4)),
                Ui.Istatistik("Kalan (ödenen sonrası)", P(d.Kalan), "cuzdan", d.Kalan > 0.01m ? "kirmizi" : "yesil", "Ödenen " + P(d.Odenen) + " · son tarih " + (ruhsat.Bos("devlet_hakki_odeme_son") ? "—" : Tr.TarihBicim(ruhsat["devlet_hakki_odeme_son"]))),
            }, 5, 16, 190));
            // Each row holds twelve cells in the same order as the columns below.
            var rows = new List<object[]>();
            for (var i = 1; i <= 12; i++)
            {
                var r = d.Aylar[i];
                // A month with neither sales nor internal use still shows its cumulative value, so
                // the running total stays readable across empty months.
                if (r.SatisTon <= 0 && r.IcTon <= 0)
                    rows.Add(new object[] { Ocb.AyAdlari[i], "—", null, null, null, null, null, null, null, null, null, P(r.Kumulatif) });
                else
                {
                    var ad = Ui.Yatay(4, Ui.Kalin(Ocb.AyAdlari[i]));
                    // Badges mark months priced below the minimum and months that had
                    // delivery-included tonnage deducted.
                    if (r.AsgariAlti) ad.Children.Add(Ui.Rozet("Asgari altı", "sari"));
                    if (r.DahilTon > 0) ad.Children.Add(Ui.Rozet("Nakliye dahil " + Tr.SayiBicim(r.DahilTon, 0) + " t", "turkuaz"));
                    rows.Add(new object[]
                    {
                        ad, Tr.SayiBicim(r.SatisTon, 1), P(r.Mal), P(r.Mal - r.Ocak), P(r.Ocak), P(r.Ort), P(r.MatrahBirim),
                        r.IcTon > 0 ? Ui.IkiSatir(Tr.SayiBicim(r.IcTon, 1), P(r.IcMatrah)) : Tr.SayiBicim(r.IcTon, 1),
                        P(r.Matrah), P(r.Dh), P(r.Ek), Ui.Kalin(P(r.Kumulatif))
                    });
                }
            }
            var t = d.Toplam;
            // The totals row uses the yearly averages and yearly base from the result rather than
            // sums of the month cells, so the yearly base can differ from the sum of the monthly
            // Matrah values.
            var totals = new object[] { Ui.Kalin("Yıllık"), Ui.Kalin(Tr.SayiBicim(t.SatisTon, 1)), P(t.Mal), P(t.Mal - t.Ocak), P(t.Ocak), P(d.OrtBirim), P(d.MatrahBirim), Tr.SayiBicim(t.IcTon, 1), Ui.Kalin(P(d.Matrah)), Ui.Kalin(P(d.DevletHakki)), Ui.Kalin(P(d.EkPay)), Ui.Kalin(P(d.Odenecek)) };
            // The twelve column definitions must stay in the same order as the row and totals
            // arrays.
            var cols = new[] { new TabloSutunu("Ay", false, "1.6*", 150, false), new TabloSutunu("Satış (ton)", true, "Auto", 0, false), new TabloSutunu("Mal (KDV hariç)", true, "Auto", 0, false), new TabloSutunu("Nakliye payı", true, "Auto", 0, false), new TabloSutunu("Ocak başı tutar", true, "Auto", 0, false), new TabloSutunu("Ort. birim", true, "Auto", 0, false), new TabloSutunu("Matrah birimi", true, "Auto", 0, false), new TabloSutunu("İç kullanım (ton)", true, "Auto", 0, false), new TabloSutunu("Matrah", true, "Auto", 0, false), new TabloSutunu("Devlet hakkı", true, "Auto", 0, false), new TabloSutunu("Ek pay", true, "Auto", 0, false), new TabloSutunu("Kümülatif", true, "Auto", 0, false) };
            govde.Children.Add(Ui.Kart(
                Ui.GenisTablo(Ui.Tablo(cols, rows, totals), 1400),
                ruhsatAdi + " — " + yil.ToString(Inv) + " aylık devlet hakkı karşılığı",
                Ui.Buton("Excel'e aktar", "ikincil", "excel", () => HesapAktar(app, d, ruhsatAdi, paraGorur))));
            govde.Children.Add(Ui.Ipucu("Matrah birimi = max(ocak başı ortalama birim, asgari birim). Ocak başı tutar KDV ve nakliye hariçtir; nakliye dahil fiyatlı satışlarda şantiyenin nakliyeci birim fiyatı (yoksa mesafe × ₺/ton-km) düşülür. İç kullanım max(emsal, asgari) bedelle matraha eklenir. Aylık satırlar karşılık takibi içindir; yıllık matrah yıllık ortalamayla hesaplanır."));
            // devlet hakkı ödemeleri + son tarihler
            var payments = app.Listele("tahsilat", new Kosul { ["yon"] = "odeme", ["odeme_konusu"] = "devlet_hakki", ["ruhsat_id"] = rid, ["beyan_yili"] = yil.ToString(Inv) }, "tarih ASC")
                .Select(x => new object[] { Ui.Baglanti(x.Metin("belge_no"), () => Gezgin.Ac("tahsilat", x.Id)), Tr.TarihBicim(x["tarih"]), x.Metin("aciklama"), P(x.Ondalik("tutar")) })
                .ToList();
            // The payment button is created only for users who can write tahsilat records;
            // otherwise the card gets a null action.
            Button odemeButonu = null;
            // The new payment is prefilled with the same yon, odeme_konusu, ruhsat_id and
            // beyan_yili that the payment list filters on, so a saved payment appears after the
            // refresh.
            if (app.Kimlik.Izin("tahsilat", "yaz"))
                odemeButonu = Ui.Buton("Ödeme kaydet", "ikincil", "ekle", () => { if (Gezgin.YeniKayit("tahsilat", new { yon = "odeme", odeme_konusu = "devlet_hakki", ruhsat_id = rid, beyan_yili = yil.ToString(Inv) }) != null) b.Yenile(); });
            // Each date shows a dash when its licence field is empty. The lock row shows the value
            // returned by Ocb.DonemKilidi, or "Açık" when that value is null.
            var tarihler = Ui.TanimListesi(
                ("Devlet hakkı ödeme son tarihi", ruhsat.Bos("devlet_hakki_odeme_son") ? "—" : Tr.TarihBicim(ruhsat["devlet_hakki_odeme_son"])),
                ("MAPEG faaliyet raporu son tarihi", ruhsat.Bos("mapeg_rapor_son") ? "—" : Tr.TarihBicim(ruhsat["mapeg_rapor_son"])),
                ("Ruhsat / işletme izni bitişi", (ruhsat.Bos("ruhsat_bitis") ? "—" : Tr.TarihBicim(ruhsat["ruhsat_bitis"])) + " / " + (ruhsat.Bos("isletme_izni_bitis") ? "—" : Tr.TarihBicim(ruhsat["isletme_izni_bitis"]))),
                ("Maden grubu / alan", app.Goster("ruhsat", "maden_grubu", ruhsat["maden_grubu"]) + " · " + app.Goster("ruhsat", "alan_durumu", ruhsat["alan_durumu"])),
                ("MAPEG dönem kilidi", (Ocb.DonemKilidi(app, rid, yil) is { } k ? "Kilitli (" + k + ")" : "Açık")));
            govde.Children.Add(Ui.Izgara(new UIElement[]
            {
                Ui.Kart(Ui.Tablo(
                    new[] { new TabloSutunu("Belge", false, "Auto", 0, false), new TabloSutunu("Tarih", false, "Auto", 0, false), new TabloSutunu("Açıklama", false, "2*", 0, false), new TabloSutunu("Tutar", true, "Auto", 0, false) }, payments,
                    boşMetin: yil.ToString(Inv) + " yılı için devlet hakkı ödemesi kaydı yok."),
                    yil.ToString(Inv) + " devlet hakkı ödemeleri", action: odemeButonu),
                Ui.Kart(tarihler, "Son tarihler"),
            }, 2, 16, 380));
            // The rödovans card is added only for licences whose operating form is rödovans.
            if (ruhsat.Metin("isletme_sekli") == "rodovans")
                govde.Children.Add(Rodovans(app, b, d, rid, yil, P));
            // The header action switches to the MAPEG tab for the same licence and year.
            return new SayfaIcerigi(govde) { Aksiyonlar = { Ui.Buton("MAPEG veri paketi", "hayalet", "arsiv", () => YenileKart(rid, yil, "mapeg")) } };
        }

        /// <summary>
        /// Builds the lease card. It lists the months that have tonnage, matches each month to an
        /// existing lease invoice and offers to draft invoices for the months that have none.
        /// </summary>
        private static UIElement Rodovans(Uygulama app, SayfaBaglami b, Ocb.DhSonuc d, long rid, int yil, Func<decimal, string> p)
        {
            var ruhsat = d.Ruhsat;
            var faturalar = new Dictionary<string, Kayit>();
            // Non-cancelled lease invoices are keyed by the first seven characters of donem_bas,
            // which turns a yyyy-03-01 start into yyyy-03. A later invoice for the same month
            // overwrites an earlier one in the dictionary.
            foreach (var f in app.Listele("fatura", new Kosul { ["tur"] = "rodovans", ["ruhsat_id"] = rid, ["durum !="] = "iptal" }))
                if (!f.Bos("donem_bas")) faturalar[f.Metin("donem_bas").Substring(0, 7)] = f;
            var aySecenek = new List<SecimOgesi>();
            var rows = new List<object[]>();
            for (var i = 1; i <= 12; i++)
            {
                var r = d.Aylar[i];
                // Months with zero combined tonnage get no row and cannot be chosen for an
                // invoice.
                if (r.SatisTon + r.IcTon <= 0) continue;
                // The key is the year plus the two-digit month, so month 3 looks up yyyy-03. This
                // matches the dictionary keys and ignores invoices from other years.
                faturalar.TryGetValue(yil.ToString(Inv) + "-" + i.ToString("00", Inv), out var f);
                if (f == null) aySecenek.Add(new SecimOgesi(i.ToString(Inv), Ocb.AyAdlari[i]));
                rows.Add(new object[]
                {
                    Ocb.AyAdlari[i], Tr.SayiBicim(r.SatisTon + r.IcTon, 1), p(r.Rodovans),
                    f == null ? Ui.Rozet("Faturasız", "sari") :
                        Ui.Yatay(6, Ui.Baglanti(f.Metin("no"), () => Gezgin.Ac("fatura", f.Id)), Ui.SecimRozeti(app, "fatura", "durum", f["durum"]))
                });
            }
            var govde = Ui.Dikey(12,
                Ui.Izgara(new UIElement[]
                {
                    Ui.Istatistik("Yıllık rödovans (ton × birim)", p(d.Rodovans), "hesap", "turkuaz", Tr.ParaBicim(ruhsat["rodovans_birim_ton"], "₺") + "/ton"),
                    Ui.Istatistik("Yıllık asgari garanti", p(ruhsat.Ondalik("rodovans_asgari_yillik")), "kalkan", "mor"),
                    Ui.Istatistik("Asgariye kalan fark", p(d.RodovansFark), "uyari", d.RodovansFark > 0 ? "turuncu" : "yesil", "Yıl sonunda fark faturası"),
                }, 3, 16, 200),
                Ui.Tablo(
                    new[] { new TabloSutunu("Ay", false, "*", 0, false), new TabloSutunu("Ton", true, "Auto", 0, false), new TabloSutunu("Rödovans", true, "Auto", 0, false), new TabloSutunu("Fatura", false, "2*", 0, false) }, rows,
                    boşMetin: "Bu yıl satış yok."));
            // The draft picker appears only when at least one month has no invoice and the user
            // can write invoices. Its default is the last uninvoiced month in the list.
            if (aySecenek.Count > 0 && app.Kimlik.Izin("fatura", "yaz"))
            {
                var aySecim = Ui.Secim(null, aySecenek, aySecenek[^1].Deger);
                aySecim.Width = 160;
                govde.Children.Add(Ui.Yatay(8, aySecim, Ui.Buton("Rödovans faturası taslağı oluştur", "ikincil", "fis", () =>
                {
                    long fid = 0;
                    // fid is set inside the Dene callback. The invoice is announced and opened
                    // only when Dene reports success.
                    if (KayitIslemleri.Dene(app, () => fid = RodovansFaturasi(app, rid, yil, (int)Cevir.Tam(aySecim.SeciliDeger)))) { KayitIslemleri.Duyur("fatura"); Gezgin.Ac("fatura", fid); }
                })));
            }
            // The card title shows the licence owner's display name, or a dash when no owner is
            // set.
            return Ui.Kart(govde, "Rödovans — ruhsat sahibi: " + (ruhsat.Bos("ruhsat_sahibi_cari_id") ? "—" : app.GorunumAdi("cari", ruhsat.Tam("ruhsat_sahibi_cari_id"))));
        }

        /// <summary>Ruhsat sahibine taslak rödovans faturası (ay satışı × birim, KDV hariç).</summary>
        public static long RodovansFaturasi(Uygulama app, long rid, int yil, int ay)
        {
            // The permission check is repeated here because the method is public and can be called
            // from places other than the button.
            var ruhsat = app.Bul("ruhsat", rid);
            if (!app.Kimlik.Izin("fatura", "yaz")) throw new Hata("Fatura oluşturma yetkiniz yok.");
            // Creation requires the rödovans operating form, an owner account and a positive
            // per-ton lease price.
            if (ruhsat is null || ruhsat.Metin("isletme_sekli") != "rodovans" || ruhsat.Bos("ruhsat_sahibi_cari_id") || ruhsat.Ondalik("rodovans_birim_ton") <= 0)
                throw new Hata("Ruhsat kartında rödovans işletme şekli, ruhsat sahibi ve ton başı rödovans bedeli tanımlı olmalı.");
            if (ay is < 1 or > 12) throw new Hata("Ay seçin.");
            var bas = new DateTime(yil, ay, 1);
            var basStr = Ocb.Tarih(bas);
            // The period end is the first day of the next month minus one day, so February ends on
            // the 29th in a leap year.
            var bitStr = Ocb.Tarih(bas.AddMonths(1).AddDays(-1));
            var donemAd = Ocb.AyAdlari[ay] + " " + yil.ToString(Inv);
            // A cancelled invoice for the same start date does not block a new one; any other
            // invoice for that start date does.
            if (app.Say("fatura", new Kosul { ["tur"] = "rodovans", ["ruhsat_id"] = rid, ["donem_bas"] = basStr, ["durum !="] = "iptal" }) > 0)
                throw new Hata(donemAd + " için rödovans faturası zaten var.");
            // The whole year's calculation is rerun and only the requested month's row is used.
            var d = Ocb.DevletHakki(app, rid, yil).Aylar[ay];
            // The quantity is sales plus internal use, rounded to three decimals, so a month with
            // only internal use is still billed.
            var ton = Ocb.Yuvarla(d.SatisTon + d.IcTon, 3);
            if (ton <= 0) throw new Hata(donemAd + " ayında satış / iç kullanım yok.");
            // The invoice date is whichever of today and three days after the period end sorts
            // first under ordinal string comparison.
            var fatTarih = new[] { Tr.Bugun(), Tr.TarihEkle(bitStr, 3, "day") }.Min(StringComparer.Ordinal);
            // The header and its single line are saved together. The VAT rate comes from settings
            // and defaults to 20 when no setting exists.
            var id = app.Kaydet("fatura", new Kayit
            {
                ["tur"] = "rodovans",
                ["cari_id"] = ruhsat.Tam("ruhsat_sahibi_cari_id"),
                ["ruhsat_id"] = rid,
                ["donem_bas"] = basStr,
                ["donem_bit"] = bitStr,
                ["fatura_tarihi"] = fatTarih,
                ["kdv_orani"] = Ocb.AyarOndalik(app, "kdv_orani", 20),
                ["durum"] = "taslak",
                ["notlar"] = "Rödovans: satış + iç kullanım " + Tr.SayiBicim(ton, 3) + " ton × " + Tr.ParaBicim(ruhsat["rodovans_birim_ton"], "₺") + " (kantar fişlerinden).",
            }, null, new[]
            {
                new Kayit
                {
                    // The line amount is the tonnage times the per-ton lease price, before VAT.
                    ["aciklama"] = "Rödovans bedeli — " + donemAd + " (" + ruhsat.Metin("ad") + ")",
                    ["miktar"] = ton,
                    ["birim"] = "ton",
                    ["birim_fiyat"] = ruhsat.Ondalik("rodovans_birim_ton"),
                },
            });
            app.Bildir("basari", donemAd + " rödovans faturası taslağı oluşturuldu; ruhsat sahibinden gelecek faturayla karşılaştırıp onaylayın.");
            // The returned id is what the rödovans card opens after a successful save.
            return id;
        }

        /// <summary>Devlet hakkı ön hesabını tüm aylar ve yıllık toplamla (rödovans dahil) Excel'e verir.</summary>
        private static void HesapAktar(Uygulama app, Ocb.DhSonuc d, string ruhsatAdi, bool paraGorur)
        {
            // Unlike the screen, the export writes raw decimals rather than formatted text. A dash
            // replaces amounts only for users who cannot see money.
            object P(decimal x) => paraGorur ? x : "—";
            // Each row has fourteen cells, in the same order as the header list passed to
            // DisaAktar.Tablo.
            var rows = new List<IReadOnlyList<object>>();
            for (var i = 1; i <= 12; i++)
            {
                var r = d.Aylar[i];
                // The export keeps raw decimal values; only the unit and base fields are rounded
                // to 2 decimals, and amounts are a dash for users who see them so on screen. The
                // lease column is included here even though the screen table leaves it out.
                rows.Add(new object[] { Ocb.AyAdlari[i], r.SatisTon, P(r.Mal), P(r.Mal - r.Ocak), P(r.Ocak), P(Ocb.Yuvarla(r.Ort, 2)), P(Ocb.Yuvarla(r.MatrahBirim, 2)), r.IcTon, P(Ocb.Yuvarla(r.IcMatrah, 2)), P(r.Matrah), P(r.Dh), P(r.Ek), P(r.Kumulatif), P(r.Rodovans) });
            }
            var t = d.Toplam;
            // The totals row uses the yearly averages, base and payable from the result. Only the
            // internal-use base is rounded here.
            rows.Add(new object[] { "Yıllık (ön hesap)", t.SatisTon, P(t.Mal), P(t.Mal - t.Ocak), P(t.Ocak), P(d.OrtBirim), P(d.MatrahBirim), t.IcTon, P(Ocb.Yuvarla(t.IcMatrah, 2)), P(d.Matrah), P(d.DevletHakki), P(d.EkPay), P(d.Odenecek), P(d.Rodovans) });
            // The file name combines the short form of the licence name and the year.
            DisaAktar.Tablo(app, "devlet-hakki-on-hesap-" + Tr.KisaAdYap(ruhsatAdi) + "-" + d.Yil.ToString(Inv), "Devlet hakkı " + d.Yil.ToString(Inv),
                new List<string> { "Ay", "Satış (ton)", "Mal tutarı (KDV hariç)", "Nakliye payı", "Ocak başı tutar", "Ortalama birim", "Matrah birimi", "İç kullanım (ton)", "İç kullanım matrahı", "Matrah", "Devlet hakkı", "Ek pay", "Kümülatif", "Rödovans" },
                rows);
        }

        /// <summary>MAPEG yıllık işletme faaliyet raporu için veri paketi: e-Maden'e elle girilen alanların tek yerde toplanması; belge üretim yardımı, sistemden gönderim değil.</summary>
        private static object Mapeg(Uygulama app, SayfaBaglami b, Panel govde, long rid, int yil, string ruhsatAdi)
        {
            // The first row of the package is the header and every following row has four cells.
            // The third cell is shown in bold.
            var paket = Ocb.MapegPaketi(app, rid, yil);
            var baslik = paket[0];
            var rows = paket.Skip(1).Select(s => new object[] { s[0], s[1], Ui.Kalin(s[2]), s[3] }).ToList();
            // The Excel export writes the package rows exactly as they are, without the bold
            // formatting used on screen.
            var excel = Ui.Buton("Excel'e aktar", "ikincil", "excel", () =>
                DisaAktar.Tablo(app, "mapeg-veri-paketi-" + Tr.KisaAdYap(ruhsatAdi) + "-" + yil.ToString(Inv), "MAPEG " + yil.ToString(Inv), baslik, paket.Skip(1).Select(s => (IReadOnlyList<object>)s.Cast<object>().ToArray())));
            // A non-null lock value means the year is locked, and that value is shown in the
            // notice.
            var kilit = Ocb.DonemKilidi(app, rid, yil);
            if (kilit != null)
                govde.Children.Add(Ui.Uyari(yil.ToString(Inv) + " dönemi kilitli (" + kilit + "): bu ocağın " + yil.ToString(Inv) + " yılına kantar fişi, stok fişi, patlatma ve patlayıcı kaydı girilemez.", "bilgi"));
            govde.Children.Add(Ui.Kart(
                Ui.Tablo(new[] { new TabloSutunu(baslik[0], false, "*", 0, false), new TabloSutunu(baslik[1], false, "2*", 0, false), new TabloSutunu(baslik[2], true, "Auto", 0, false), new TabloSutunu(baslik[3], false, "Auto", 0, false) }, rows, boşMetin: "Kayıt bulunamadı."),
                "MAPEG yıllık işletme faaliyet raporu — " + ruhsatAdi + " · " + yil.ToString(Inv), excel));
            // Lock controls appear only when Ocb.Yonetici returns true for the current user.
            if (Ocb.Yonetici(app))
            {
                // Both buttons are declared, but only the one matching the current lock state is
                // added.
                Button kilitle = null, ac = null;
                kilitle = Ui.Buton(yil.ToString(Inv) + " dönemini kilitle (e-Maden'e girildi)", "tehlike", "kilit", () =>
                {
                    // Cancelling the confirmation dialog does nothing. On success the page
                    // reloads, so the lock notice and the button swap.
                    if (!Ileti.Sor(ruhsatAdi + " için " + yil.ToString(Inv) + " yılı kilitlenecek; bu yıla tarihli kantar fişi, stok fişi, patlatma ve patlayıcı kaydı girilemeyecek. Emin misiniz?", "Dönem kilidi", "Kilitle", "Vazgeç")) return;
                    if (KayitIslemleri.Dene(app, () => Ocb.DonemKilitle(app, rid, yil))) { app.Bildir("basari", yil.ToString(Inv) + " MAPEG dönemi kilitlendi."); b.Yenile(); }
                });
                ac = Ui.Buton("Dönem kilidini aç", "ikincil", "anahtar", () =>
                {
                    if (!Ileti.Sor(yil.ToString(Inv) + " dönem kilidi açılsın mı? Değişiklik yapılırsa e-Maden kaydını da güncellemeniz gerekir.", "Dönem kilidi", "Kilidi aç", "Vazgeç")) return;
                    // Unlocking also asks for confirmation and reloads the page only when Dene
                    // reports success.
                    if (KayitIslemleri.Dene(app, () => Ocb.DonemKilidiAc(app, rid, yil))) { app.Bildir("basari", yil.ToString(Inv) + " dönem kilidi açıldı."); b.Yenile(); }
                });
                govde.Children.Add(Ui.Yatay(8, kilit == null ? kilitle : ac));
            }
            govde.Children.Add(Ui.Ipucu("MAPEG e-Maden sistemine doğrudan aktarım yoktur: bu paket, nezaretçinin e-Maden ekranına elle gireceği verileri tek yerde toplar. Üretim onaylı vardiya fişlerinden, satış ve iç kullanım kantar fişlerinden, patlayıcı tüketimi patlatma karnesinden, yakıt makine kayıtlarından gelir. Veriler girildikten sonra yönetici dönemi kilitler."));
            // In the MAPEG view the header action opens the licence record instead of switching
            // tabs.
            return new SayfaIcerigi(govde) { Aksiyonlar = { Ui.Buton("Ruhsat kartı", "hayalet", "sertifika", () => Gezgin.Ac("ruhsat", rid)) } };
        }
    }
}
