// Stand-in for the host: loose conversions of stored and entered values (invariant culture).
using System.Globalization;

namespace CY.Veri;

public static class Cevir
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static long Tam(object? x) => TamVeyaNull(x) ?? 0;

    public static long? TamVeyaNull(object? x) => x switch
    {
        null => null,
        long l => l,
        int i => i,
        bool b => b ? 1 : 0,
        decimal d => (long)Math.Round(d, MidpointRounding.AwayFromZero),
        double d => (long)Math.Round(d, MidpointRounding.AwayFromZero),
        IConvertible c when x is not string => Convert.ToInt64(c, Inv),
        _ => decimal.TryParse(Metin(x).Trim(), NumberStyles.Float, Inv, out var d)
            ? (long)Math.Round(d, MidpointRounding.AwayFromZero) : null
    };

    public static decimal Ondalik(object? x) => x switch
    {
        null => 0m,
        decimal d => d,
        long l => l,
        int i => i,
        double d => (decimal)d,
        bool b => b ? 1 : 0,
        IConvertible c when x is not string => Convert.ToDecimal(c, Inv),
        _ => decimal.TryParse(Metin(x).Trim(), NumberStyles.Float, Inv, out var d) ? d : 0m
    };

    public static string Metin(object? x) => x switch
    {
        null => string.Empty,
        string s => s,
        IFormattable f => f.ToString(null, Inv),
        _ => x.ToString() ?? string.Empty
    };

    public static bool SayisalMi(object? x) => x switch
    {
        null => false,
        long or int or decimal or double or float or short or byte => true,
        string s => decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out _),
        _ => false
    };

    public static bool NullVeyaBos(object? x) => x is null || x is string s && s.Length == 0;

    public static bool Bos(object? x) => x is null || x is string s && string.IsNullOrWhiteSpace(s);

    public static DateTime? Tarih(object? x)
    {
        if (x is DateTime t) return t;
        var m = Metin(x).Trim();
        return DateTime.TryParseExact(m, ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd"], Inv, DateTimeStyles.None, out var d) ? d : null;
    }
}
