/*
 * Builds the WPF pieces that record pages and the dashboard place on screen: risk and reason
 * badges, filter bars, a period bar, summary sections for account, vehicle, weighing and blasting
 * records, and dashboard tables. The period bar keeps no state of its own. Its button writes the
 * chosen dates into the page context's Parametreler and calls Yenile, and the page then reads them
 * back through Donem. Every money figure and every non-customer account summary depends on
 * Ocb.ParaGorur(app). Without it, CariOzeti shows only the risk status and PatlatmaTuketimi shows
 * "—" instead of costs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace OcakBasiPro
{
    public static class OcbArayuz
    {
        /// <summary>
        /// Fixes date text and counter output to culture-independent formatting, so "yyyy-MM-dd"
        /// parses and prints the same on any machine.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static Border RiskRozeti(string durum)
        { return Ui.Rozet(Ocb.RiskEtiketi(durum), Ocb.RiskRengi(durum), true); }

        public static UIElement NedenRozetleri(object nedenler)
        {
            WrapPanel p = new WrapPanel();
            // Gives each code its own badge. The label comes from Ocb.Supheli, and an unknown code
            // is shown raw. "fis_duzeltme" is purple and every other code is red.
            foreach (string kod in Ocb.Nedenler(nedenler))
            {
                string etiket;
                Border b = Ui.Rozet(Ocb.Supheli.TryGetValue(kod, out etiket) ? etiket : kod, kod == "fis_duzeltme" ? "mor" : "kirmizi", true);
                b.Margin = new Thickness(0, 2, 4, 2);
                p.Children.Add(b);
            }
            return p;
        }

        public static WrapPanel FiltreCubugu(params UIElement[] ogeler)
        {
            WrapPanel p = new WrapPanel();
            foreach (UIElement o in ogeler)
            {
                // Null items are skipped, so callers may pass optional elements as null without
                // checking first.
                if (o == null) continue;
                FrameworkElement fe = o as FrameworkElement;
                // Margin and vertical centring are applied only to FrameworkElement items, and any
                // margin they already had is overwritten. Other UIElements are added unchanged.
                if (fe != null) { fe.Margin = new Thickness(0, 4, 10, 4); fe.VerticalAlignment = VerticalAlignment.Center; }
                p.Children.Add(o);
            }
            return p;
        }

        public static TextBlock Etiket(string metin)
        {
            TextBlock t = Ui.Yazi(metin, false, 13, true, false);
            t.VerticalAlignment = VerticalAlignment.Center;
            return t;
        }

        // Dönem filtresi: alanlar yazım anında saklanmaz; Göster → parametreler → yenile.
        public static (string bas, string bit) Donem(SayfaBaglami b, string varsayilanBas)
        {
            // Reads "bas" and "bit" from the context. A value that is missing or unparsed falls
            // back to varsayilanBas or to Tr.Bugun().
            string bas = Alan.TarihCoz(Ocb.Metin(b.Al("bas"))) ?? varsayilanBas;
            string bit = Alan.TarihCoz(Ocb.Metin(b.Al("bit"))) ?? Tr.Bugun();
            // If the end sorts before the start, the two are swapped so the period is never
            // inverted. The ordinal comparison orders correctly only for zero-padded
            // year-month-day text, the same format that TarihT expects.
            if (string.CompareOrdinal(bit, bas) < 0) { string gecici = bit; bit = bas; bas = gecici; }
            return (bas, bit);
        }

        /// <summary>
        /// Throws on anything that is not exactly "yyyy-MM-dd", so DonemCubugu needs its bas and
        /// bit already in that shape, as Donem returns them.
        /// </summary>
        public static DateTime TarihT(string s)
        { return DateTime.ParseExact(s, "yyyy-MM-dd", Inv); }

        // Dönem çubuğu: [Dönem][tarih - tarih][Göster] [ara öğeler...]
        public static WrapPanel DonemCubugu(SayfaBaglami b, string bas, string bit, string dugme = "Göster", Action<Dictionary<string, string>> ek = null, params UIElement[] araOgeler)
        {
            // Both pickers start from the current period and are fixed at 150 wide so the bar
            // keeps a steady layout.
            TarihAlani basG = Ui.Tarih(null, TarihT(bas));
            basG.Width = 150;
            TarihAlani bitG = Ui.Tarih(null, TarihT(bit));
            bitG.Width = 150;
            TextBlock eksiT = Ui.Yazi("–", true, 13, false, false);
            Button uygula = Ui.Buton(dugme, "ikincil", "filtre", () =>
            {
                // A cleared picker writes back the period it started with, so emptying a field
                // never removes the parameter.
                b.Parametreler["bas"] = basG.Deger.HasValue ? basG.Deger.Value.ToString("yyyy-MM-dd", Inv) : bas;
                b.Parametreler["bit"] = bitG.Deger.HasValue ? bitG.Deger.Value.ToString("yyyy-MM-dd", Inv) : bit;
                // The ek callback runs after both dates are written and before Yenile. This lets
                // the caller add values from araOgeler to the same parameter set before the
                // refresh.
                if (ek != null) ek(b.Parametreler);
                b.Yenile();
            });
            // Order on the bar is the label, start date, dash, end date, the caller's extra items,
            // and the button last.
            List<UIElement> ogeler = new List<UIElement> { Etiket("Dönem"), basG, eksiT, bitG };
            ogeler.AddRange(araOgeler);
            ogeler.Add(uygula);
            return FiltreCubugu(ogeler.ToArray());
        }

        // --- Cari özeti (müşteri kayıt sayfasının üstü) ---

        public static UIElement CariOzeti(Kayit k, Uygulama app)
        {
            bool musteri = k.Metin("tur") == "musteri";
            // Non-customer accounts get a section only when ParaGorur is true; otherwise the
            // caller receives null.
            if (!musteri && !Ocb.ParaGorur(app)) return null;
            Ocb.Risk r = Ocb.CariRisk(app, k, 0, null);
            // Without money permission, only the status badge and the reason text are shown.
            if (!Ocb.ParaGorur(app))
            {
                // Tartımcı yalnız risk durumunu görür, tutar yok
                return Ui.Bolum("Kantar risk durumu", Ui.Yatay(8, Ui.Yazi("Risk durumu:", false, 13, false, false), RiskRozeti(r.Durum), Ui.Yazi(r.Neden, true, 13, false, true)));
            }
            // The balance card turns orange when the balance is positive. The check card's note
            // follows the cekleri_riske_kat flag. The limit and usage percentage appear only when
            // r.Kontrol is set.
            UIElement[] ogeler = new UIElement[]
            {
                Ui.Istatistik("Bakiye", Tr.ParaBicim(r.Bakiye, "₺"), "cuzdan", r.Bakiye > 0 ? "turuncu" : "yesil"),
                Ui.Istatistik("Faturalanmamış sevkiyat", Tr.ParaBicim(r.Faturasiz, "₺"), "terazi", "mavi", "KDV dahil"),
                Ui.Istatistik("Portföy çek / senet", Tr.ParaBicim(Ocb.CariCek(app, k.Id), "₺"), "belge", "mor", k.Tam("cekleri_riske_kat") != 0 ? "Riske dahil" : "Riske dahil değil"),
                Ui.Istatistik("Toplam risk", Tr.ParaBicim(r.Toplam, "₺"), "kalkan", r.Durum == "kirmizi" ? "kirmizi" : r.Durum == "sari" ? "sari" : "yesil", r.Kontrol ? "Limit " + Tr.ParaBicim(r.Limit, "₺") + (r.Kullanim.HasValue ? " · %" + Tr.SayiBicim(r.Kullanim.Value, 0) : "") : "Risk kontrolü kapalı")
            };
            Yigin icerik = Ui.Dikey(10, Ui.Izgara(ogeler, 2, 10, 0));
            // The warning appears only when a reason exists, and a red status uses the "hata"
            // style.
            if (r.Neden.Length > 0) icerik.Children.Add(Ui.Uyari(r.Neden, r.Durum == "kirmizi" ? "hata" : "uyari"));
            List<UIElement> eylemler = new List<UIElement> { Ui.Buton("Ekstre (PDF)", "ikincil", "pdf", () => Gezgin.Yazdir("cari", k.Id, "cari-ekstre")) };
            // A balance such as 0.004 counts as settled, so no reconciliation letter button is
            // offered for it.
            if (Math.Abs(r.Bakiye) >= 0.01M) eylemler.Add(Ui.Buton("Mutabakat mektubu", "hayalet", "belge", () => Gezgin.Yazdir("cari", k.Id, "mutabakat-mektubu")));
            string tel = Tr.TelefonUluslararasi(k.Metin("telefon"));
            // An empty phone number means no WhatsApp button is added.
            if (tel.Length > 0)
            {
                // A missing "firma_adi" setting ends the message with nothing after the final
                // period.
                string mesaj = "Sayın " + k.Metin("unvan") + ", " + Tr.TarihBicim(Tr.Bugun()) + " itibarıyla cari bakiyeniz " + Tr.ParaBicim(r.Bakiye, "₺") + (r.Faturasiz > 0 ? " (faturalanmamış sevkiyat " + Tr.ParaBicim(r.Faturasiz, "₺") + ")" : "") + ". " + (app.Ayar("firma_adi") ?? "");
                // The number goes into the link with its leading '+' removed, and the message is
                // escaped with Uri.EscapeDataString so spaces and punctuation survive in the
                // query.
                eylemler.Add(Ui.Buton("WhatsApp", "hayalet", "whatsapp", () => Ileti.Baglanti("https://wa.me/" + tel.TrimStart('+') + "?text=" + Uri.EscapeDataString(mesaj))));
            }
            icerik.Children.Add(new WrapPanel { Children = { Ui.Yatay(6, eylemler.ToArray()) } });
            return Ui.Bolum("Cari ve risk özeti", icerik);
        }

        // --- Araç özeti (kamyon/çekici kaydı): son seferler + dara geçmişi ---

        public static UIElement AracSeferleri(Kayit a, Uygulama app)
        {
            string tur = a.Metin("tur");
            // Only types beginning with "kamyon" (compared ordinally) or exactly "cekici_dorse"
            // get this section; any other type returns null.
            if (!tur.StartsWith("kamyon", StringComparison.Ordinal) && tur != "cekici_dorse") return null;
            // Fetches at most 10 records with durum Ocb.Tamam, newest second-weighing time first.
            List<Kayit> seferler = app.Listele("tartim", new Kosul { ["arac_id"] = a.Id, ["durum"] = Ocb.Tamam }, "ikinci_tartim_zamani DESC", 10);
            // The flag cell holds reason badges only for suspicious records and is null otherwise.
            var satirlar = seferler.Select<Kayit, object[]>(t => new object[]
            {
                Ui.Baglanti(t.Metin("fis_no"), () => Gezgin.Ac("tartim", t.Id)), Tr.TarihSaatBicim(t["ikinci_tartim_zamani"]),
                Tr.SayiBicim(t["dara_kg"], 0), Tr.SayiBicim(t["net_kg"], 0),
                t.Tam("supheli") != 0 ? NedenRozetleri(t["supheli_nedenleri"]) : null
            }).ToList();
            TabloGorunumu tablo = Ui.Tablo(new[] { new TabloSutunu("Fiş", false, "Auto"), new TabloSutunu("Zaman", false, "*"), new TabloSutunu("Dara (kg)", true, "Auto"), new TabloSutunu("Net (kg)", true, "Auto"), new TabloSutunu("Bayrak", false, "*") }, satirlar, secimDegisince: null, boşMetin: "Tartım yok.");
            // The tare average is appended only when son_dara_ort_kg is above zero.
            return Ui.Bolum("Son seferler ve dara geçmişi", Ui.Dikey(8, Ui.ZenginYazi("Azami yüklü ağırlık: ", (Tr.SayiBicim(Ocb.AzamiAgirlik(app, a), 0) + " kg", true), a.Tam("son_dara_ort_kg") > 0 ? " · son 10 dara ortalaması " + Tr.SayiBicim(a["son_dara_ort_kg"], 0) + " kg" : ""), tablo));
        }

        // --- Tartım özeti (fiş kaydı): risk şeridi + kilit/uyarı ---

        public static UIElement TartimOzeti(Kayit k, Uygulama app)
        {
            string durum = k.Metin("risk_durumu");
            // When net_kg is null the first card shows "İlk tartım" instead of a weight. The ton
            // and m³ note needs net_ton, and a null m3 is shown as 0.
            List<UIElement> ogeler = new List<UIElement>
            {
                Ui.Istatistik("Net", k["net_kg"] != null ? Tr.SayiBicim(k["net_kg"], 0) + " kg" : "İlk tartım", "terazi", "mavi", k["net_ton"] != null ? Tr.SayiBicim(k["net_ton"], 3) + " ton · " + Tr.SayiBicim(k["m3"] ?? 0, 2) + " m³" : null),
                Ui.Istatistik("Risk durumu", Ocb.RiskEtiketi(durum), "kalkan", Ocb.RiskRengi(durum), k.Tam("kilitli") != 0 ? "Basım kilitli" : null),
                Ui.Istatistik("Dara güvenliği", k.Tam("supheli") != 0 ? "Şüpheli" : "Temiz", "uyari", k.Tam("supheli") != 0 ? "kirmizi" : "yesil", k["dara_sapma_kg"] != null ? "Dara sapması " + Tr.SayiBicim(k["dara_sapma_kg"], 0) + " kg" : null)
            };
            // The grand total card needs all three conditions: money permission, hareket_tipi
            // "satis", and a non-null genel_toplam.
            if (Ocb.ParaGorur(app) && k.Metin("hareket_tipi") == "satis" && k["genel_toplam"] != null)
                ogeler.Add(Ui.Istatistik("Genel toplam", Tr.ParaBicim(k["genel_toplam"], "₺"), "para", "yesil", "Ocak başı: " + Tr.ParaBicim(k["ocak_basi_tutar"] ?? 0, "₺")));
            Yigin icerik = Ui.Dikey(10, Ui.Izgara(ogeler, 2, 10, 0));
            if (k.Tam("supheli") != 0) icerik.Children.Add(NedenRozetleri(k["supheli_nedenleri"]));
            // The lock warning includes kilit_nedeni and tells the reader how a manager can lift
            // the lock.
            if (k.Tam("kilitli") != 0)
                icerik.Children.Add(Ui.Uyari("Fiş ve irsaliye basımı kilitli: " + k.Metin("kilit_nedeni") + ". Yönetici, fişi düzenleyip \"Yönetici onayı\" işaretleyerek ve gerekçe yazarak kilidi açabilir.", "hata"));
            if (!k.Bos("uyarilar")) icerik.Children.Add(Ui.Uyari(k.Metin("uyarilar"), "uyari"));
            return Ui.Bolum("Tartım özeti", icerik);
        }

        // --- Patlatma atımı özeti (atım kaydı): patlayıcı tüketimi defterden ---

        public static UIElement PatlatmaTuketimi(Kayit p, Uygulama app)
        {
            bool para = Ocb.ParaGorur(app);
            // Entries whose net quantity is within 0.0001 of zero are dropped, so fully returned
            // explosives do not appear. Without money permission the cost column shows "—".
            var satirlar = Ocb.PatlatmaTuketim(app, p.Id).Where(x => Math.Abs(x.Value.Miktar) > 0.0001M).Select(x => new object[] { Ocb.PatlayiciAdi(x.Key), Tr.SayiKisa(x.Value.Miktar, 4) + " " + Ocb.PatlayiciBirimi(x.Key), para ? Tr.ParaBicim(x.Value.Maliyet, "₺") : "—" }).ToList();
            Yigin icerik = Ui.Dikey(8, Ui.Tablo(new[] { new TabloSutunu("Patlayıcı", false, "*"), new TabloSutunu("Net tüketim (çıkış − iade)", true, "Auto"), new TabloSutunu("Maliyet", true, "Auto") }, satirlar, boşMetin: "Bu atıma henüz patlayıcı çıkışı yapılmadı."));
            if (!p.Bos("uyarilar")) icerik.Children.Add(Ui.Uyari(p.Metin("uyarilar"), "uyari"));
            return Ui.Bolum("Defterden patlayıcı tüketimi", icerik);
        }

        // --- Pano parçaları ---

        public static UIElement PanoStok(Uygulama app)
        {
            // Covers active stocked products, ordered by ruhsat_id and then siralama.
            var satirlar = app.Listele("urun", new Kosul { ["aktif"] = 1, ["stoklu_mu"] = 1 }, "ruhsat_id ASC, siralama ASC").Select<Kayit, object[]>(u =>
            {
                decimal ton = Ocb.UrunStok(app, u.Id);
                decimal yogunluk = u.Ondalik("yigin_yogunlugu");
                decimal kritik = u.Ondalik("kritik_stok_ton");
                // Volume is tons divided by bulk density, shown only when the density is positive;
                // for example, 150 t at 1.5 gives 100. "Kritik" appears only when a threshold is
                // set and the stock is below it.
                return new object[] { Ui.Baglanti(u.Metin("ad"), () => Gezgin.Ac("urun", u.Id)), Tr.SayiBicim(ton, 1), yogunluk > 0 ? Tr.SayiBicim(ton / yogunluk, 0) : "—", kritik > 0 && ton < kritik ? Ui.Rozet("Kritik", "kirmizi", true) : Ui.Rozet("Yeterli", "yesil", true) };
            }).ToList();
            return Ui.Tablo(new[] { new TabloSutunu("Ürün", false, "2*"), new TabloSutunu("Stok (ton)", true, "Auto"), new TabloSutunu("m³", true, "Auto"), new TabloSutunu("Durum", false, "Auto") }, satirlar, boşMetin: "Stoklu ürün yok.");
        }

        public static UIElement PanoRisk(Uygulama app)
        {
            var satirlar = new List<object[]>();
            foreach (Kayit c in app.Listele("cari", new Kosul { ["aktif"] = 1, ["tur"] = "musteri" }, "unvan ASC"))
            {
                // Risk is computed once for every active customer. Green ones are skipped, so the
                // table lists only customers that need attention.
                Ocb.Risk r = Ocb.CariRisk(app, c, 0);
                if (r.Durum == "yesil") continue;
                satirlar.Add(new object[] { Ui.Baglanti(Tr.Kisalt(c.Metin("unvan"), 34), () => Gezgin.Ac("cari", c.Id)), Tr.ParaBicim(r.Toplam, "₺"), r.Kontrol ? Tr.ParaBicim(r.Limit, "₺") : "—", Ui.Yatay(6, RiskRozeti(r.Durum), Ui.Yazi(r.Neden, true, 11.5, false, false)) });
            }
            return Ui.Tablo(new[] { new TabloSutunu("Müşteri", false, "2*"), new TabloSutunu("Toplam risk", true, "Auto"), new TabloSutunu("Limit", true, "Auto"), new TabloSutunu("Durum", false, "2*") }, satirlar, boşMetin: "Riskli müşteri yok.");
        }

        public static UIElement PanoSaha(Uygulama app)
        {
            // The warning threshold comes from "bakim_on_uyari", with 25M passed as the third
            // argument.
            decimal esik = Ocb.AyarOndalik(app, "bakim_on_uyari", 25M);
            var yaklasan = new List<object[]>();
            // The period condition of at least 0.01 keeps only machines that have a maintenance
            // period, listed with the least remaining first.
            foreach (Kayit a in app.Listele("arac", new Kosul { ["aktif"] = 1, ["bakim_periyot >="] = 0.01M }, "bakima_kalan ASC"))
            {
                decimal kalan = a.Ondalik("bakima_kalan");
                // With a threshold of 25, remaining 30 is skipped, 10 is shown as "Yaklaştı", and
                // -5 as "Gecikti". The unit is "km" only when sayac_turu is "km"; otherwise it is
                // "saat".
                if (kalan > esik) continue;
                yaklasan.Add(new object[] { Ui.Baglanti(a.Bos("marka_model") ? a.Metin("kod") : a.Metin("marka_model"), () => Gezgin.Ac("arac", a.Id)), Tr.SayiKisa(kalan, 4) + " " + ((a.MetinVeyaNull("sayac_turu") ?? "saat") == "km" ? "km" : "saat"), kalan < 0 ? Ui.Rozet("Gecikti", "kirmizi", true) : Ui.Rozet("Yaklaştı", "sari", true) });
            }
            Yigin panel = Ui.Dikey(10, Ui.UstBaslik("Bakım"), Ui.Tablo(new[] { new TabloSutunu("Makine", false, "2*"), new TabloSutunu("Bakıma kalan", true, "Auto"), new TabloSutunu("", false, "Auto") }, yaklasan, boşMetin: "Bakımı yaklaşan makine yok."));
            int arizali = app.Say("makine_kayit", new Kosul { ["tur"] = "ariza", ["ariza_durumu"] = "acik" });
            // Counts deviation records under the date condition that the badge labels as 30 days.
            int sapma = app.Say("makine_kayit", new Kosul { ["sapma"] = 1, ["tarih >="] = ":-30gun" });
            panel.Children.Add(Ui.Yatay(6, Ui.Rozet(arizali.ToString(Inv) + " açık arıza", arizali > 0 ? "kirmizi" : "gri", true), Ui.Rozet(sapma.ToString(Inv) + " yakıt sapması (30 gün)", sapma > 0 ? "turuncu" : "gri", true)));
            var patlayici = new List<object>();
            foreach (KeyValuePair<string, (string ad, string birim, string grup)> p in Ocb.Patlayici)
            {
                // Stock is read with null as the second argument for each explosive type, and
                // near-zero stock is skipped.
                decimal net = Ocb.PatlayiciStok(app, null, p.Key);
                if (Math.Abs(net) <= 0.0001M) continue;
                // Separators go only between entries, never before the first one.
                if (patlayici.Count > 0) patlayici.Add(" · ");
                patlayici.Add(p.Value.ad + ": ");
                // The value is passed as a (text, true) tuple next to plain strings, in the same
                // shape CariOzeti's neighbour AracSeferleri uses for ZenginYazi.
                patlayici.Add((Tr.SayiKisa(net, 4) + " " + p.Value.birim, true));
            }
            panel.Children.Add(Ui.UstBaslik("Patlayıcı depo stoğu"));
            panel.Children.Add(patlayici.Count > 0 ? Ui.ZenginYazi(patlayici.ToArray()) : Ui.Yazi("Depoda patlayıcı yok.", false, 13, false, true));
            // Finds distinct blast numbers that are not "kapandi" and have a "cikis_atim" movement
            // timed before one day ago. The cutoff is bound through the ? parameter.
            List<object> acikAtimlar = app.Db.Kolon("SELECT DISTINCT p.`atim_no` FROM `patlatma` p JOIN `patlayici_hareket` h ON h.`patlatma_id` = p.`id` WHERE p.`durum` <> 'kapandi' AND h.`tur` = 'cikis_atim' AND h.`tarih_saat` < ?", Ocb.TarihSaat(Saat.Simdi.AddDays(-1)));
            // The blast numbers are converted with Cevir.Metin and comma-joined into a single
            // warning, which is added only when at least one exists.
            if (acikAtimlar.Count > 0) panel.Children.Add(Ui.Uyari("Patlayıcı çıkışından 24 saat geçti, atımı kapanmamış: " + string.Join(", ", acikAtimlar.Select<object, string>(Cevir.Metin)), "uyari"));
            return panel;
        }
    }
}
