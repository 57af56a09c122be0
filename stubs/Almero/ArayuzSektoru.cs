// Stand-in for the host: the base of a sector, its screen scenarios and the document registration.
using ALMERO.Veri;
using CY.Belge;
using CY.Veri;

namespace ALMERO.Arayuz;

public abstract class ArayuzSektoru
{
    public abstract string GirisBasligi { get; }
    public abstract string FirmaEtiketi { get; }
    public abstract string FirmaOrnegi { get; }
    public abstract string DemoFirmaAdi { get; }
    public abstract Marka Marka { get; }
    public abstract void Davranislar(Davranis d);
    public abstract IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app);
}

/// <summary>Bir ekran görüntüsü senaryosu: hedef "s:sayfa" ve sayfaya giden parametreler.</summary>
public record EkranSenaryosu(string Ad, string Hedef, object Parametreler);

public static class ArayuzUzantilari
{
    public static void BelgeYaz(this Davranis d, string belge, Action<BelgeYazici, Kayit, Uygulama> yaz) => d.Belgeler[belge] = yaz;
}
