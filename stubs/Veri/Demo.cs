// Stand-in for the host: fake data for the demo loader (seeded, so every demo load is the same).
using System.Numerics;

namespace CY.Veri;

public static class Demo
{
    const int Tohum = 1923;
    static Random r = new(Tohum);

    /// <summary>Rastgele sırayı başa alır; uygulama her demo yüklemesinden önce çağırır.</summary>
    internal static void Sifirla() => r = new Random(Tohum);

    static readonly string[] Bankalar = ["00010", "00012", "00015", "00046", "00062", "00064", "00067"];
    static readonly string[] GsmOnEk = ["530", "532", "533", "535", "536", "537", "538", "539", "541", "542", "543", "544", "545", "505", "506", "507", "551", "552", "553", "554", "555"];
    static readonly string[] Mahalleler = ["Yeni", "Cumhuriyet", "Fatih", "Yıldırım", "Hürriyet", "Zafer", "Çamlıca", "Kocatepe"];
    static readonly string[] Caddeler = ["Atatürk Cad.", "İstiklal Cad.", "Gazi Cad.", "Fevzi Çakmak Cad.", "Okul Sok.", "Çınar Sok.", "Sanayi Cad.", "Ihlamur Sok."];

    static string Haneler(int adet, bool ilkSifirOlmaz = false) =>
        string.Concat(Enumerable.Range(0, adet).Select(i => (char)('0' + (i == 0 && ilkSifirOlmaz ? r.Next(1, 10) : r.Next(10)))));

    /// <summary>Vergi kimlik no: 9 hane + Gelir İdaresi algoritmasıyla kontrol hanesi.</summary>
    public static string Vkn()
    {
        var d = Haneler(9);
        var top = 0;
        for (var i = 0; i < 9; i++)
        {
            var v = (d[i] - '0' + 9 - i) % 10;
            if (v == 0) continue;
            var k = v * (1 << (9 - i)) % 9;
            top += k == 0 ? 9 : k;
        }
        return d + (10 - top % 10) % 10;
    }

    /// <summary>T.C. kimlik no: ilk hane 0 değil; 10. hane = (tekler×7 − çiftler) mod 10, 11. hane = ilk 10 hanenin toplamı mod 10.</summary>
    public static string Tckn()
    {
        var h = Haneler(9, ilkSifirOlmaz: true).Select(c => c - '0').ToList();
        int tek = h[0] + h[2] + h[4] + h[6] + h[8], cift = h[1] + h[3] + h[5] + h[7];
        h.Add(((tek * 7 - cift) % 10 + 10) % 10);
        h.Add(h.Sum() % 10);
        return string.Concat(h);
    }

    /// <summary>TR IBAN, boşluksuz 26 karakter: "TR" + ISO 13616 mod-97 kontrol hanesi + 5 hane banka + "0" + 16 hane hesap.</summary>
    public static string Iban()
    {
        var bban = Sec(Bankalar) + "0" + Haneler(16);
        var kalan = (int)(BigInteger.Parse(bban + "292700") % 97); // "TR00" → T=29, R=27, 00
        return "TR" + (98 - kalan).ToString("00") + bban;
    }

    /// <summary>Cep telefonu, "0532 123 45 67" biçiminde.</summary>
    public static string Telefon()
    {
        var h = Haneler(7);
        return $"0{Sec(GsmOnEk)} {h[..3]} {h[3..5]} {h[5..]}";
    }

    /// <summary>"Çamlıca Mah. Atatürk Cad. No: 27, Bursa".</summary>
    public static string Adres(string il) => $"{Sec(Mahalleler)} Mah. {Sec(Caddeler)} No: {r.Next(1, 120)}, {il}";

    /// <summary>min ile max arası tam sayı, ikisi de dahil.</summary>
    public static long Sayi(long min, long max) => r.NextInt64(min, max + 1);

    public static decimal Ondalik(decimal min, decimal max, int basamak) =>
        Math.Round(min + (max - min) * (decimal)r.NextDouble(), basamak, MidpointRounding.AwayFromZero);

    /// <summary>Yüzde <paramref name="yuzde"/> olasılıkla true.</summary>
    public static bool Olasilik(int yuzde) => r.Next(100) < yuzde;

    public static T Sec<T>(IReadOnlyList<T> liste) => liste[r.Next(liste.Count)];
}
