// Stand-in for the host: evaluates the computed-column expressions of the schema in decimal.
using System.Globalization;

namespace CY.Veri;

/// <summary>+ - * / ( ), sayılar, kolon adları (boş = 0) ve yuvarla(x, n).</summary>
internal sealed class Hesap(string ifade, Kayit k)
{
    int i;

    public static decimal Hesapla(string ifade, Kayit k)
    {
        var h = new Hesap(ifade, k);
        var v = h.Toplam();
        h.Bosluk();
        if (h.i < ifade.Length) throw new FormatException("Hesap ifadesi okunamadı: " + ifade);
        return v;
    }

    void Bosluk() { while (i < ifade.Length && ifade[i] == ' ') i++; }

    bool Al(char c)
    {
        Bosluk();
        if (i < ifade.Length && ifade[i] == c) { i++; return true; }
        return false;
    }

    decimal Toplam()
    {
        var v = Carpim();
        while (true)
            if (Al('+')) v += Carpim();
            else if (Al('-')) v -= Carpim();
            else return v;
    }

    decimal Carpim()
    {
        var v = Oge();
        while (true)
            if (Al('*')) v *= Oge();
            else if (Al('/')) { var b = Oge(); v = b == 0 ? 0 : v / b; }
            else return v;
    }

    decimal Oge()
    {
        if (Al('-')) return -Oge();
        if (Al('(')) { var v = Toplam(); Al(')'); return v; }
        Bosluk();
        var bas = i;
        if (char.IsDigit(ifade[i]))
        {
            while (i < ifade.Length && (char.IsDigit(ifade[i]) || ifade[i] == '.')) i++;
            return decimal.Parse(ifade[bas..i], CultureInfo.InvariantCulture);
        }
        while (i < ifade.Length && (char.IsLetterOrDigit(ifade[i]) || ifade[i] == '_')) i++;
        var ad = ifade[bas..i];
        if (ad == "yuvarla" && Al('('))
        {
            var x = Toplam();
            Al(',');
            var n = (int)Toplam();
            Al(')');
            return Math.Round(x, n, MidpointRounding.AwayFromZero);
        }
        return k.Ondalik(ad);
    }
}
