/*
 * Builds a two-tab batch invoicing page and an e-invoice data export. Ciz reads the "sekme"
 * parameter, draws a segment switch whose actions rewrite the page parameters and reload, and
 * hands one shared vertical panel to either Satis or Hakedis, which append their cards to it.
 * Satis groups uninvoiced, completed sales weighings by customer and site, and creates a draft
 * sales invoice for each ticked group. Hakedis either summarizes pending trips per hauler or, once
 * a hauler is filtered, lists that hauler's trips and creates one draft settlement invoice from
 * the ticked ones. The export button is added on both tabs and writes one row per line item of
 * approved sales and return invoices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace OcakBasiPro;

/// <summary>
/// Toplu fatura: iki sekme (satış faturaları / nakliye hakedişi). Satış tarafında müşteri + şantiye
/// başına bir taslak fatura üretilir; hakediş tarafında seçili nakliyeci seferleri için hakediş
/// taslağı oluşturulur. Entegratöre aktarılacak e-Fatura verisi dışa aktarılır.
/// </summary>
public static class TopluFaturaSayfasi
{
    /// <summary>
    /// Formats ids and counts in a fixed culture, so group keys, page parameters and labels do not
    /// change with the machine's regional settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Any value other than "hakedis", including a missing one, selects the sales tab.
        var sekme = Ocb.Metin(b.Al("sekme", null)) == "hakedis" ? "hakedis" : "satis";
        // The period comes from the page context; GunEkle(-60) is passed as the fallback start
        // value.
        var (bas, bit) = OcbArayuz.Donem(b, Ocb.GunEkle(-60));
        // The export does not use the period or the selected tab; it always reads every qualifying
        // invoice.
        var eBelge = Ui.Buton("e-Fatura hazır verisi", "hayalet", "indir", () => EFaturaVerisi(app),
            "Onaylanmış, entegratöre henüz aktarılmamış satış ve iade faturaları");

        // The segment control is the first child; Satis or Hakedis then append filter, statistics
        // and table cards below it in that order.
        var govde = Ui.Dikey(16,
            Ui.Segment(new[]
            {
                ("Satış faturaları", sekme == "satis", new Action(() => Git(b, "satis"))),
                ("Nakliye hakedişi", sekme == "hakedis", new Action(() => Git(b, "hakedis"))),
            }));
        if (sekme == "satis")
        {
            Satis(app, b, govde, bas, bit);
        }
        else
        {
            Hakedis(app, b, govde, bas, bit);
        }

        var sayfa = new SayfaIcerigi(govde);
        sayfa.Aksiyonlar.Add(eBelge);
        return sayfa;
    }

    private static void Git(SayfaBaglami b, string sekme)
    {
        // Clearing first drops cari, nakliyeci, gecikmis and the period bounds, so switching tabs
        // also resets every filter before Yenile redraws the page.
        b.Parametreler.Clear();
        b.Parametreler["sekme"] = sekme;
        b.Yenile();
    }

    // --- Satış ---
    private static void Satis(Uygulama app, SayfaBaglami b, Panel govde, string bas, string bit)
    {
        // Deadline in days, with a default of 7. A group turns red at Gun >= kesim and yellow at
        // Gun >= kesim - 2, and the "gecikmis" filter uses the same lower bound.
        var kesim = (int)Ocb.AyarTam(app, "fatura_kesim_gun", 7);
        // A missing or non-numeric "cari" parameter becomes 0, which means no customer filter.
        var cariFiltre = Cevir.SayisalMi(Ocb.Metin(b.Al("cari"))) ? Cevir.Tam(Ocb.Metin(b.Al("cari"))) : 0L;
        var gecikmisFlag = Ocb.Metin(b.Al("gecikmis")) == "1";

        // Faturasız satış tartımları → müşteri × şantiye grupları.
        var kosul = new Kosul
        {
            ["hareket_tipi"] = "satis", ["durum"] = "tamamlandi", ["fatura_id"] = null,
            ["ikinci_tartim_zamani >="] = bas + " 00:00:00",
            ["ikinci_tartim_zamani <="] = bit + " 23:59:59",
        };
        if (cariFiltre != 0)
        {
            kosul["cari_id"] = cariFiltre;
        }

        // Ascending order by second weighing time means each group's first weighing is its oldest,
        // and groups keep the order of their oldest weighing.
        var tartimlar = app.Listele("tartim", kosul, "ikinci_tartim_zamani ASC");
        var gruplar = new List<Grup>();
        foreach (var t in tartimlar)
        {
            // Weighings without a customer never join a group, so they cannot be invoiced from
            // this page.
            if (t.Bos("cari_id"))
            {
                continue;
            }
            // Key is customer id and site id joined by a dash, e.g. customer 12 at site 5 gives
            // "12-5". A site id of 0 is shown below as delivery at the quarry.
            var anahtar = t.Tam("cari_id").ToString(Inv) + "-" + t.Tam("santiye_id").ToString(Inv);
            var g = gruplar.FirstOrDefault(x => x.Anahtar == anahtar);
            if (g == null)
            {
                // A group is created only when its first weighing arrives, so Tartimlar is never
                // empty and index 0 below is always valid.
                g = new Grup { Anahtar = anahtar, CariId = t.Tam("cari_id"), SantiyeId = t.Tam("santiye_id") };
                gruplar.Add(g);
            }
            g.Tartimlar.Add(t);
        }
        foreach (var g in gruplar)
        {
            var ilk = g.Tartimlar[0];
            var irsaliyeTarihi = ilk.MetinVeyaNull("irsaliye_tarihi");
            // The delivery note date wins when present; otherwise the second weighing time of the
            // oldest weighing is the reference for the day count.
            var referans = !string.IsNullOrEmpty(irsaliyeTarihi) ? irsaliyeTarihi : ilk.Metin("ikinci_tartim_zamani");
            g.Gun = Ocb.GunFark(Ocb.Gun(referans), Tr.Bugun());
            g.NetTon = g.Tartimlar.Sum(t => t.Ondalik("net_ton"));
            g.M3 = g.Tartimlar.Sum(t => t.Ondalik("m3"));
            g.Mal = g.Tartimlar.Sum(t => t.Ondalik("mal_tutari"));
            g.Nakliye = g.Tartimlar.Sum(t => t.Ondalik("nakliye_tutari"));
            g.Kdv = g.Tartimlar.Sum(t => t.Ondalik("kdv_tutari"));
            g.Genel = g.Tartimlar.Sum(t => t.Ondalik("genel_toplam"));
        }
        // Example with kesim 7: groups with Gun 5 or more remain, and groups of 0 to 4 days are
        // dropped before the statistics and totals are computed.
        if (gecikmisFlag)
        {
            // İrsaliye gününden bu yana geçen gün >= kesim-2: süresi dolan / dolmak üzere olanlar.
            gruplar = gruplar.Where(g => g.Gun >= kesim - 2).ToList();
        }

        var cariler = app.Listele("cari", new Kosul { ["tur"] = "musteri" }, "unvan ASC");
        var cariSecim = Ui.Secim(null,
            cariler.Select(c => new SecimOgesi(c.Id.ToString(Inv), c.Metin("unvan"))),
            cariFiltre != 0 ? cariFiltre.ToString(Inv) : null, "Tüm müşteriler");
        cariSecim.Width = 280;
        var gecikmisKutu = new CheckBox { Content = "Yalnızca süresi dolan / dolmak üzere olanlar", IsChecked = gecikmisFlag, VerticalAlignment = VerticalAlignment.Center };

        // The lambda fills the parameters when Listele is pressed. It sets "sekme" so the reload
        // stays on this tab, and it sets empty selections to null so the filters clear.
        govde.Children.Add(Ui.Kart(OcbArayuz.DonemCubugu(b, bas, bit, "Listele", p =>
        {
            p["sekme"] = "satis";
            p["cari"] = string.IsNullOrEmpty(cariSecim.SeciliDeger) ? null : cariSecim.SeciliDeger;
            p["gecikmis"] = gecikmisKutu.IsChecked == true ? "1" : null;
        }, cariSecim, gecikmisKutu)));

        // With no groups, the page ends after the filter card, with no statistics, table or create
        // button.
        if (gruplar.Count == 0)
        {
            govde.Children.Add(Ui.Kart(Ui.Bos("Bu dönemde faturalanmamış satış tartımı yok.", "fis")));
            return;
        }

        // Pairs each checkbox with its group. The create button reads the checkbox states at click
        // time, not when the rows are drawn.
        var secimler = new List<(CheckBox Kutu, Grup G)>();
        // ToList runs the projection at once, so secimler is fully filled and in the same order as
        // the rows before any click can happen.
        var satirlar = gruplar.Select(g =>
        {
            var cari = app.Bul("cari", g.CariId);
            // Weighings with a nonzero "kilitli" only change the customer cell to a warning
            // instead of a link; the group stays selectable.
            var kilitli = g.Tartimlar.Count(t => t.Tam("kilitli") != 0);
            // Groups at least one day old start ticked; same-day groups start unticked.
            var kutu = new CheckBox { IsChecked = g.Gun >= 1, ToolTip = "Seç" };
            secimler.Add((kutu, g));
            return new object?[]
            {
                kutu,
                kilitli > 0
                    ? Ui.IkiSatir(Tr.Kisalt(cari?.Metin("unvan") ?? string.Empty, 34),
                        kilitli.ToString(Inv) + " fiş kilitli (onaysız)", false, "WarnBrush")
                    : Ui.Baglanti(Tr.Kisalt(cari?.Metin("unvan") ?? string.Empty, 34), () => Gezgin.Ac("cari", g.CariId)),
                g.SantiyeId != 0 ? app.GorunumAdi("santiye", g.SantiyeId) : "Ocak teslim",
                g.Tartimlar.Count.ToString(Inv),
                Tr.SayiBicim(g.NetTon, 1),
                Tr.SayiBicim(g.M3, 0),
                Tr.ParaBicim(g.Mal),
                Tr.ParaBicim(g.Nakliye),
                Ui.Kalin(Tr.ParaBicim(g.Genel)),
                Ui.Rozet(g.Gun.ToString(Inv) + " gün", g.Gun >= kesim ? "kirmizi" : g.Gun >= kesim - 2 ? "sari" : "gri", true),
                OcbArayuz.RiskRozeti(Ocb.CariRisk(app, cari).Durum),
            };
        }).ToList();

        // Counts trips only in the displayed groups, so it reflects the "gecikmis" filter, as do
        // all totals below.
        var toplamSefer = gruplar.Sum(g => g.Tartimlar.Count);
        govde.Children.Add(Ui.DengeliIzgara(new UIElement[]
        {
            Ui.Istatistik("Faturasız sefer", toplamSefer.ToString(Inv), "kamyon", "mavi"),
            Ui.Istatistik("Ton", Tr.SayiBicim(gruplar.Sum(g => g.NetTon), 1), "terazi", "mor",
                Tr.SayiBicim(gruplar.Sum(g => g.M3), 0) + " m³"),
            Ui.Istatistik("Faturalanacak (KDV dahil)", Tr.ParaBicim(gruplar.Sum(g => g.Genel)), "para", "yesil"),
            Ui.Istatistik("Süresi dolan grup", gruplar.Count(g => g.Gun >= kesim).ToString(Inv), "saat", "kirmizi",
                "VUK " + kesim.ToString(Inv) + " gün"),
        }, minGenislik: 220));
        var sutunlar = new[]
        {
            new TabloSutunu(string.Empty, false, "34"),
            new TabloSutunu("Müşteri", false, "2*", 150),
            new TabloSutunu("Şantiye", false, "1.6*", 120),
            new TabloSutunu("Sefer", true), new TabloSutunu("Ton", true),
            new TabloSutunu("m³", true), new TabloSutunu("Mal", true),
            new TabloSutunu("Nakliye", true), new TabloSutunu("KDV dahil", true),
            new TabloSutunu("En eski irsaliye"), new TabloSutunu("Risk"),
        };
        // Eleven cells, one per column; the checkbox, site, date and risk columns get null.
        var toplamlar = new object?[] { null, Ui.Kalin("Toplam"), null, toplamSefer.ToString(Inv),
            Tr.SayiBicim(gruplar.Sum(g => g.NetTon), 1), Tr.SayiBicim(gruplar.Sum(g => g.M3), 0),
            Tr.ParaBicim(gruplar.Sum(g => g.Mal)), Tr.ParaBicim(gruplar.Sum(g => g.Nakliye)),
            Ui.Kalin(Tr.ParaBicim(gruplar.Sum(g => g.Genel))), null, null };
        var secili = Ui.Buton("Seçili gruplar için taslak fatura oluştur", "ana", "onay", () =>
        {
            // Only the groups ticked at click time are invoiced.
            var liste = secimler.Where(s => s.Kutu.IsChecked == true).Select(s => s.G).ToList();
            if (liste.Count == 0)
            {
                app.Bildir("uyari", "Fatura için en az bir grup seçin.");
                return;
            }
            // One invoice per group is created, all inside a single Islem call. If Dene returns
            // false, nothing is announced and the page does not navigate.
            if (!KayitIslemleri.Dene(app, () => app.Db.Islem(() =>
            {
                foreach (var g in liste)
                {
                    // Each call receives only that group's weighings, so each invoice covers
                    // exactly one customer and site pair, with status "taslak".
                    Ocb.SatisFaturasi(app, g.Tartimlar, null, "taslak");
                }
            })))
            {
                return;
            }
            // Announces both the invoice and weighing changes, since the weighings are now tied to
            // the invoices.
            KayitIslemleri.Duyur("fatura");
            KayitIslemleri.Duyur("tartim");
            app.Bildir("basari", liste.Count.ToString(Inv) + " taslak satış faturası oluşturuldu ve tartımlar faturaya bağlandı. Kontrol edip onaylayın.");
            // Opens the invoice list filtered to drafts so the new invoices can be checked and
            // approved.
            Gezgin.Liste("fatura", new { durum = "taslak" });
        });
        // Without write permission the button is still shown, but disabled.
        if (!app.Kimlik.Izin("fatura", "yaz"))
        {
            secili.IsEnabled = false;
        }
        govde.Children.Add(Ui.Kart(
            Ui.GenisTablo(Ui.Tablo(sutunlar, satirlar, alt: toplamlar), 1150),
            "Faturalanmamış satış tartımları", secili));
        govde.Children.Add(Ui.Ipucu("Kalemler ürün + fiyat birimi (ton / m³) + birim fiyat bazında toplanır; m³ satışta miktar tartımlardaki m³ toplamıdır (aynı yığın yoğunluğu stok ve sözleşme bakiyesine de yansır). Nakliye, şantiye ve nakliye birim fiyatına göre ayrı kalem olur. Fatura, irsaliye tarihinden itibaren " + kesim.ToString(Inv) + " gün içinde düzenlenmelidir (VUK 231)."));
    }

    // --- Hakediş ---
    private static void Hakedis(Uygulama app, SayfaBaglami b, Panel govde, string bas, string bit)
    {
        // Parsed like the customer filter: missing or non-numeric becomes 0, which shows the
        // per-hauler summary.
        var nakFiltre = Cevir.SayisalMi(Ocb.Metin(b.Al("nakliyeci"))) ? Cevir.Tam(Ocb.Metin(b.Al("nakliyeci"))) : 0L;
        // Trips qualify when complete, not yet in a settlement invoice, with a positive settlement
        // amount and a hauler set. There is no movement type condition, unlike the sales query.
        var kosul = new Kosul
        {
            ["durum"] = Ocb.Tamam, ["hakedis_fatura_id"] = null, ["hakedis_tutari >"] = 0, ["nakliyeci_id !="] = null,
            ["ikinci_tartim_zamani >="] = bas + " 00:00:00", ["ikinci_tartim_zamani <="] = bit + " 23:59:59",
        };
        if (nakFiltre != 0)
        {
            kosul["nakliyeci_id"] = nakFiltre;
        }
        var tartimlar = app.Listele("tartim", kosul, "ikinci_tartim_zamani ASC");

        var nakliyeciler = app.Listele("cari", new Kosul { ["tur"] = "nakliyeci" }, "unvan ASC");
        var nakSecim = Ui.Secim(null,
            nakliyeciler.Select(c => new SecimOgesi(c.Id.ToString(Inv), c.Metin("unvan"))),
            nakFiltre != 0 ? nakFiltre.ToString(Inv) : null, "Tüm nakliyeciler (özet)");
        nakSecim.Width = 280;

        govde.Children.Add(Ui.Kart(OcbArayuz.DonemCubugu(b, bas, bit, "Listele", p =>
        {
            p["sekme"] = "hakedis";
            p["nakliyeci"] = string.IsNullOrEmpty(nakSecim.SeciliDeger) ? null : nakSecim.SeciliDeger;
        }, nakSecim)));

        // The summary groups by hauler id in order of first appearance in the time-sorted list.
        if (nakFiltre == 0)
        {
            // Nakliyeci seçilmemişse nakliyeci bazında özet gösterilir.
            var ozet = tartimlar.GroupBy(t => t.Tam("nakliyeci_id")).Select(gr => new object?[]
            {
                app.GorunumAdi("cari", gr.Key),
                gr.Count().ToString(Inv),
                Tr.SayiBicim(gr.Sum(t => t.Ondalik("net_ton")), 1),
                Tr.ParaBicim(gr.Sum(t => t.Ondalik("hakedis_tutari"))),
                Ui.Buton("Seferleri aç", "ikincil", "liste", () =>
                {
                    // Unlike Git, this keeps the existing parameters and writes the current period
                    // back, so the detail view opens on the same date range.
                    b.Parametreler["sekme"] = "hakedis";
                    b.Parametreler["nakliyeci"] = gr.Key.ToString(Inv);
                    b.Parametreler["bas"] = bas;
                    b.Parametreler["bit"] = bit;
                    b.Yenile();
                }),
            }).ToList();
            govde.Children.Add(Ui.Kart(Ui.Tablo(new[]
            {
                new TabloSutunu("Nakliyeci", false, "2*"), new TabloSutunu("Sefer", true), new TabloSutunu("Ton", true),
                new TabloSutunu("Hakediş (KDV hariç)", true), new TabloSutunu(string.Empty),
            }, ozet, boşMetin: "Bu dönemde hakedişe girmemiş nakliye seferi yok."), "Hakediş bekleyen seferler"));
            // Returning here keeps the detail table and settlement button from being built without
            // a hauler.
            return;
        }

        // If no hauler record is found, the card title is empty and no withholding is applied.
        var nak = app.Bul("cari", nakFiltre);
        var secimler = new List<(CheckBox Kutu, Kayit T)>();
        var satirlar = tartimlar.Select(t =>
        {
            // Every trip starts ticked, so by default the settlement covers the whole listed
            // period.
            var kutu = new CheckBox { IsChecked = true, ToolTip = "Seç" };
            secimler.Add((kutu, t));
            return new object?[]
            {
                kutu,
                Ui.Baglanti(t.Metin("fis_no"), () => Gezgin.Ac("tartim", t.Id)),
                Tr.TarihBicim(t["ikinci_tartim_zamani"]), t.Metin("plaka"),
                !t.Bos("santiye_id") ? app.GorunumAdi("santiye", t.Tam("santiye_id")) : string.Empty,
                Tr.SayiBicim(t["net_ton"], 3), Tr.ParaBicim(t["nakliye_alis_birim"]), Tr.ParaBicim(t["hakedis_tutari"]),
            };
        }).ToList();
        // Example: brut 10000 with kdv_orani 20 gives kdv 2000. If the Tevkifat table gives 0.2
        // for the configured key, tevTutar is 400 and the amount to pay is 10000 + 2000 - 400 =
        // 11600.
        var brut = tartimlar.Sum(t => t.Ondalik("hakedis_tutari"));
        var kdvOran = Ocb.AyarOndalik(app, "kdv_orani", 20);
        var kdv = Ocb.Yuvarla(brut * kdvOran / 100, 2);
        var tevOran = Ocb.AyarMetin(app, "nakliye_tevkifat", "2_10");
        // Withholding applies only when the hauler's "nakliye_tevkifat_uygula" flag is nonzero; a
        // key missing from the table gives 0.
        var tev = nak != null && nak.Tam("nakliye_tevkifat_uygula") != 0 ? Ocb.Tevkifat.GetValueOrDefault(tevOran, 0m) : 0m;
        var tevTutar = Ocb.Yuvarla(kdv * tev, 2);
        govde.Children.Add(Ui.DengeliIzgara(new UIElement[]
        {
            Ui.Istatistik("Sefer", tartimlar.Count.ToString(Inv), "kamyon", "mavi"),
            Ui.Istatistik("Hakediş (KDV hariç)", Tr.ParaBicim(brut), "hesap", "turuncu"),
            Ui.Istatistik("KDV / tevkifat", Tr.ParaBicim(kdv) + " / " + Tr.ParaBicim(tevTutar), "yuzde", "mor",
                tev > 0 ? "Tevkifat " + tevOran.Replace('_', '/') : "Tevkifat yok"),
            Ui.Istatistik("Ödenecek", Tr.ParaBicim(brut + kdv - tevTutar), "para", "yesil"),
        }, minGenislik: 220));
        // Stays null when there are no rows or no write permission, so the card is drawn without
        // an action button.
        UIElement? secili = null;
        if (satirlar.Count > 0 && app.Kimlik.Izin("fatura", "yaz"))
        {
            secili = Ui.Buton("Seçili seferler için hakediş taslağı oluştur", "ana", "onay", () =>
            {
                var liste = secimler.Where(s => s.Kutu.IsChecked == true).Select(s => s.T).ToList();
                if (liste.Count == 0)
                {
                    app.Bildir("uyari", "Hakedişe girecek en az bir sefer seçin.");
                    return;
                }
                long fid = 0;
                // The created invoice id is captured from Islem's return value inside the lambda
                // and is used only after Dene succeeds.
                if (!KayitIslemleri.Dene(app, () => fid = app.Db.Islem(() => Ocb.HakedisFaturasi(app, nakFiltre, liste, null, "taslak"))))
                {
                    return;
                }
                KayitIslemleri.Duyur("fatura");
                KayitIslemleri.Duyur("tartim");
                app.Bildir("basari", liste.Count.ToString(Inv) + " seferlik nakliye hakedişi taslağı oluşturuldu.");
                // Opens the single new settlement invoice directly instead of a filtered list.
                Gezgin.Ac("fatura", fid);
            });
        }
        var sutunlar = new[]
        {
            new TabloSutunu(string.Empty, false, "34"),
            new TabloSutunu("Fiş"), new TabloSutunu("Tarih"), new TabloSutunu("Plaka"),
            new TabloSutunu("Şantiye", false, "2*"),
            new TabloSutunu("Ton", true), new TabloSutunu("Birim", true),
            new TabloSutunu("Tutar", true),
        };
        govde.Children.Add(Ui.Kart(
            Ui.Tablo(sutunlar, satirlar, boşMetin: "Hakedişe girmemiş sefer yok.", sira: true),
            (nak?.Metin("unvan") ?? string.Empty) + " — seferler", secili));
        govde.Children.Add(Ui.Ipucu("Birim fiyat şantiyenin \"nakliyeciye ödenen (₺/ton)\" değeridir; yoksa mesafe × ayardaki ₺/ton-km. Tevkifat oranı mükellef durumuna göre ayardan teyit edilmelidir."));
    }

    // --- e-Fatura aktarım verisi ---
    private static void EFaturaVerisi(Uygulama app)
    {
        // Maps internal unit names to UN/ECE unit codes; any unit not listed falls back to "C62"
        // in the row builder.
        var birim = new Dictionary<string, string>
        {
            ["ton"] = "TNE", ["m3"] = "MTQ", ["sefer"] = "C62", ["adet"] = "C62", ["lt"] = "LTR", ["kg"] = "KGM",
            ["hizmet"] = "C62",
        };
        var satirlar = new List<IReadOnlyList<object?>>();
        // Reads approved sales and return invoices whose e-document status is draft or ready for
        // transfer. Ordering by date, then id, keeps each invoice's rows together.
        foreach (var f in app.Listele("fatura", new Kosul { ["durum"] = "onaylandi", ["tur"] = new[] { "satis", "iade" }, ["e_belge_durum"] = new[] { "taslak", "aktarima_hazir" } }, "fatura_tarihi ASC, id ASC"))
        {
            // A missing customer record leaves every buyer cell null instead of stopping the
            // export.
            var cari = app.Bul("cari", f.Tam("cari_id"));
            // Faturaya bağlı tartımların irsaliye numaraları.
            var irsaliye = string.Join(" ",
                app.Db.Kolon("SELECT `irsaliye_no` FROM `tartim` WHERE `fatura_id` = ? ORDER BY `id`", f.Id)
                   .Select(Cevir.Metin).Where(x => x.Length > 0));
            // One output row per line item, with the invoice-level fields repeated on each row. An
            // invoice without line items adds no rows.
            foreach (var k in app.Kalemler("fatura", f.Id))
            {
                // Twenty-one cells in the same order as the headers. A tevkifat value of "yok" or
                // empty leaves the cell blank; otherwise underscores become slashes, e.g. "2_10"
                // gives "2/10".
                satirlar.Add(new object?[]
                {
                        f.Metin("no"), Tr.TarihBicim(f["fatura_tarihi"]),
                        f.Metin("belge_tipi") == "e_fatura" ? "e-Fatura" : f.Metin("belge_tipi") == "e_arsiv" ? "e-Arşiv" : "Kâğıt",
                        f.Metin("tur") == "iade" ? "IADE" : "SATIS",
                        cari?.Metin("vkn_tckn"), cari?.Metin("unvan"), cari?.Metin("vergi_dairesi"), cari?.Metin("adres"),
                        cari?.Metin("ilce"), cari?.Metin("il"), cari?.Metin("eposta"),
                        k.Metin("aciklama"), k.Ondalik("miktar"), birim.GetValueOrDefault(k.Metin("birim"), "C62"),
                        k.Ondalik("birim_fiyat"), Tr.SayiKisa(f["kdv_orani"], 4), k.Ondalik("tutar"),
                        f.Metin("tevkifat") is "yok" or "" ? string.Empty : f.Metin("tevkifat").Replace('_', '/'),
                        f.Ondalik("genel_toplam"), Tr.Kisalt(irsaliye, 400),
                        Tr.TarihBicim(f["vade_tarihi"]),
                });
            }
        }
        // With no rows, only an info message is shown and no file is produced.
        if (satirlar.Count == 0)
        {
            app.Bildir("bilgi", "Entegratöre aktarılacak onaylı fatura yok.");
            return;
        }
        // The file name ends with the value of Tr.Bugun().
        DisaAktar.Tablo(app, "e-fatura-hazir-veri-" + Tr.Bugun(), "e-Fatura hazır veri", new[]
        {
            "Fatura no", "Fatura tarihi", "Belge tipi", "Senaryo", "Alıcı VKN/TCKN", "Alıcı ünvan", "Vergi dairesi", "Adres",
            "İlçe", "İl", "E-posta", "Kalem açıklama", "Miktar", "Birim kodu", "Birim fiyat", "KDV oranı",
            "Kalem tutarı", "Tevkifat", "Fatura genel toplam", "İrsaliye / fiş", "Vade",
        }, satirlar);
    }

    /// <summary>
    /// Holds one customer and site bucket. Anahtar and the ids are set on creation; Gun and the
    /// sums are filled in the second pass over all groups.
    /// </summary>
    private sealed class Grup
    {
        public long CariId, SantiyeId;
        public string Anahtar = string.Empty;
        public int Gun;
        public decimal NetTon, M3, Mal, Nakliye, Kdv, Genel;
        public List<Kayit> Tartimlar = new();
    }
}
