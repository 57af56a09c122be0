using System;
using CY.Veri;

namespace OcakBasiPro;

/// <summary>Demo tohum verisi.</summary>
public static partial class OcbDemo
{
    static string Gun(int n) => Ocb.Tarih(Saat.Bugun.AddDays(n));

    static int Isgunu(int n)
    {
        var s = Saat.Bugun.AddDays(n);
        // Only ISO day 7 (Sunday) moves back one day; the result is an offset, not a date.
        return Tr.IsoGun(s) == 7 ? n - 1 : n;
    }

    // Deterministik "UUID-benzeri" (128-bit, MD5 tabanli) — her calismada ayni.
    static string Uuid(string t)
    {
        // The "ocb-" prefix is part of the hashed input, so identifiers change if it changes.
        string hex = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(
            System.Text.Encoding.UTF8.GetBytes("ocb-" + t))).ToLowerInvariant();
        string p(int i) => hex.Substring(i * 4, 4);
        // Splits the 32 hex chars into 8-4-4-4-12 groups, so the result always has the
        // 36-character GUID layout.
        return p(0) + p(1) + "-" + p(2) + "-" + p(3) + "-" + p(4) + "-" + p(5) + p(6) + p(7);
    }

    static string Min(string a, string b) => string.CompareOrdinal(a, b) <= 0 ? a : b;

    /// <summary>TS spread semantigi: mevcut alanlar kalir, ek(varsayilan) alanlari tamamlar.</summary>
    static Kayit Ekle(Kayit v, Kayit ek)
    {
        // Keys already in v win; v is modified in place and returned.
        foreach (var (k, x) in ek) if (!v.ContainsKey(k)) v[k] = x;
        return v;
    }
}
