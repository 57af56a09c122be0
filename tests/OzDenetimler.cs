namespace OcakBasiPro.Testler;

/// <summary>Sektörün OcbTestler ile kaydettiği her öz denetim, demo veritabanında kendi test durumu olarak çalışır.</summary>
public class OzDenetimler
{
    public static TheoryData<string> Adlar()
    {
        var d = new ALMERO.Veri.Davranis();
        new OcakBasiProSektoru().Davranislar(d);
        var v = new TheoryData<string>();
        foreach (var ad in d.Testler.Keys) v.Add(ad);
        return v;
    }

    [Theory]
    [MemberData(nameof(Adlar))]
    public void OzDenetim(string ad)
    {
        var app = Ortam.Demo();
        app.Davranis.Testler[ad](app);
    }
}
