using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace OcakBasiPro;

/// <summary>
/// Terazi indikatöründen seri port ile okur: System.IO.Ports olmadan, Win32 üzerinden.
/// </summary>
/// <remarks>
/// Gelen veri STX / ETX / CR / LF karakterlerinde satırlara bölünür; her satırdan
/// ağırlık bir regex ile çekilir. Son birkaç okuma bölünüm içinde kalıyorsa
/// tartım kararlı sayılır.
/// </remarks>
public sealed class SeriIndikator
{
    // CreateFile erişim ve paylaşım sabitleri.
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint OpenExisting = 3;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        nint lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, nint hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetCommState(SafeFileHandle hFile, ref Dcb lpDcb);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetCommState(SafeFileHandle hFile, ref Dcb lpDcb);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetCommTimeouts(SafeFileHandle hFile, ref CommTimeouts lpCommTimeouts);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadFile(SafeFileHandle hFile, byte[] lpBuffer, uint nNumberOfBytesToRead,
        out uint lpNumberOfBytesRead, nint lpOverlapped);

    /// <summary>Bilgisayara takılı tüm seri portlar ("COM15" üzeri de dahil).</summary>
    public static List<string> Portlar()
    {
        List<string> bulunan = [];
        try
        {
            using Microsoft.Win32.RegistryKey? anahtar =
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            if (anahtar is not null)
            {
                foreach (string ad in anahtar.GetValueNames())
                {
                    // Each value under SERIALCOMM is a port name such as COM3; empty or non-string
                    // values are skipped.
                    if (anahtar.GetValue(ad) is string deger && deger.Length > 0) bulunan.Add(deger);
                }
            }
        }
        catch (Exception)
        {
        }
        // Ordering by length first puts COM2 before COM10, which a plain text sort would reverse.
        return bulunan
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p.Length)
            .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Seçilen porta bağlanır; okuma bitene kadar arka planda çalışır.</summary>
    public void Baglan(string port, int baud)
    {
        // Any earlier connection and its reader thread are torn down first so two threads never
        // read the same handle.
        Kes();

        // The \\.\ prefix lets names above COM9 open; share mode 0 gives this process exclusive
        // access to the port.
        SafeFileHandle tutamak = CreateFileW(@"\\.\" + port, GenericRead | GenericWrite, 0, 0,
            OpenExisting, 0, 0);
        if (tutamak.IsInvalid)
        {
            int kod = Marshal.GetLastWin32Error();
            tutamak.Dispose();
            throw new InvalidOperationException(port + " açılamadı: " + new Win32Exception(kod).Message);
        }

        // DcbLength must hold the struct size before GetCommState fills the rest.
        Dcb dcb = new() { DcbLength = (uint)Marshal.SizeOf<Dcb>() };
        if (!GetCommState(tutamak, ref dcb))
        {
            tutamak.Dispose();
            throw new InvalidOperationException(port + " bir seri port değil ya da ayarları okunamadı.");
        }
        dcb.BaudRate = (uint)baud;
        dcb.ByteSize = 8;
        dcb.Parity = 0;   // NOPARITY
        dcb.StopBits = 0; // ONESTOPBIT

        // Flags is assigned outright, so every other DCB bit from GetCommState, including flow
        // control, is cleared.
        dcb.Flags = (1u << 0) | (1u << 4); // fBinary | DTR etkin, akış kontrolü yok
        if (!SetCommState(tutamak, ref dcb))
        {
            tutamak.Dispose();
            throw new InvalidOperationException(port + " " + baud.ToString(CultureInfo.InvariantCulture) +
                                                " baud ile ayarlanamadı.");
        }

        // A read returns after 50 ms of silence between bytes or 250 ms in total, so the loop
        // rechecks _calis at least that often even when the scale sends nothing.
        CommTimeouts zaman = new() { ReadIntervalTimeout = 50, ReadTotalTimeoutConstant = 250 };
        SetCommTimeouts(tutamak, ref zaman);

        // The window is cleared so readings from a previous port cannot make the new one look
        // stable.
        lock (_kilit) _okumalar.Clear();
        _tutamak = tutamak;
        Port = port;
        SonHata = null;
        SonAgirlik = null;
        Kararli = false;
        SifirGoruldu = false;

        _calis = true;
        // Background thread so a blocked read never keeps the process alive on exit.
        _is = new Thread(Oku) { IsBackground = true, Name = "OcakBasiPro indikatör" };
        _is.Start();
        // Degisti is raised on whichever thread calls it, including the reader thread, so WPF
        // handlers must marshal to the UI thread themselves.
        Degisti?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Yeni tartım başlarken sıfır bayrağını temizler.</summary>
    public void TartimYapildi()
    {
        // Yeni bir tartım başlıyor: önceki tartımdan kalan sıfır bayrağını siliyoruz.
        SifirGoruldu = false;
        Degisti?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Bağlantıyı keser (terazi kapandıysa PC'yi asılı bırakmayalım).</summary>
    public void Kes()
    {
        _calis = false;
        SafeFileHandle? tutamak = _tutamak;
        _tutamak = null;
        tutamak?.Dispose();
        // The wait is capped at 500 ms so a stuck read cannot hang the caller; the thread may
        // outlive this call.
        _is?.Join(500);
        _is = null;
        Port = null;
        Kararli = false;
        Degisti?.Invoke(this, EventArgs.Empty);
    }

    private void Oku()
    {
        try
        {
            byte[] tampon = new byte[256];
            StringBuilder satir = new();
            while (_calis)
            {
                SafeFileHandle? tutamak = _tutamak;
                if (tutamak is null || tutamak.IsClosed) break;

                bool sonuc;
                uint okunan;
                // Closing the handle from Kes can surface here as ObjectDisposedException, which
                // simply ends the loop.
                try { sonuc = ReadFile(tutamak, tampon, (uint)tampon.Length, out okunan, 0); }
                catch (ObjectDisposedException) { break; }

                if (!sonuc)
                {
                    // _calis hâlâ doğruysa bağlantı beklenmedik şekilde koptu demektir;
                    // ekranda sebebiyle birlikte gösterilsin.
                    if (_calis)
                    {
                        SonHata = "İndikatör bağlantısı koptu (" +
                                  new Win32Exception(Marshal.GetLastWin32Error()).Message + ").";
                        _calis = false;
                        Degisti?.Invoke(this, EventArgs.Empty);
                    }
                    break;
                }

                for (int i = 0; i < (int)okunan; i++)
                {
                    char c = (char)tampon[i];
                    // Bytes are cast straight to char, so only single-byte ASCII text keeps its
                    // meaning; any of STX, LF, CR or ETX ends the current line and consecutive
                    // ones yield no empty lines.
                    if (c == 2 || c == '\n' || c == '\r' || c == 3) // STX / LF / CR / ETX
                    {
                        if (satir.ToString().Trim().Length > 0) SatirIsle(satir.ToString().Trim());
                        satir.Clear();
                    }
                    else if (satir.Length < 200)
                    {
                        satir.Append(c);
                    }
                    else
                    {
                        // A line that reaches 200 characters without a terminator is dropped so a
                        // stream with no separators cannot grow the buffer without bound.
                        satir.Clear();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            SonHata = "İndikatör okunamadı: " + ex.Message;
            _calis = false;
            Degisti?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Önce belirlenen desen denenir, geçersizse genel bir sayı aranır.</summary>
    public void SatirIsle(string satir)
    {
        Match eslesme;
        // An invalid user-supplied Desen throws ArgumentException; a general number pattern is
        // used instead so readings keep flowing.
        try { eslesme = Regex.Match(satir, Desen); }
        catch (ArgumentException) { eslesme = Regex.Match(satir, @"([-+]?\d+(?:[.,]\d+)?)"); }
        if (!eslesme.Success) return;

        // The first capture group is preferred so the pattern may include surrounding text such as
        // the unit; without a group the whole match is the number.
        string sayiMetni = eslesme.Groups.Count > 1 && eslesme.Groups[1].Success
            ? eslesme.Groups[1].Value
            : eslesme.Value;
        // The comma is turned into a dot so both "12,5" and "12.5" parse under the invariant
        // culture; a number that still fails to parse drops the whole line without touching the
        // window.
        if (!decimal.TryParse(sayiMetni.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal ham)) return;

        // Satırda ek bir kararlılık şartı aranıyorsa o da sağlanmalı;
        // desen geçersizse şart yok sayılır.
        bool teraziKarari = true;
        if (KararliDesen.Length > 0)
        {
            try { teraziKarari = Regex.IsMatch(satir, KararliDesen); }
            catch (ArgumentException) { teraziKarari = true; }
        }

        lock (_kilit)
        {
            _okumalar.Add(ham);
            // A window size of zero or less is treated as 1, so stability then rests on a single
            // reading and the stability pattern alone.
            int pencere = Math.Max(1, OkumaSayisi);
            while (_okumalar.Count > pencere) _okumalar.RemoveAt(0);
            // Stable only once the window is full, its spread is within one step and the line's
            // own stability pattern matched; e.g. step 20 with readings 1000, 1010, 1020 gives a
            // spread of 20, which counts as stable.
            Kararli = _okumalar.Count >= pencere &&
                      _okumalar.Max() - _okumalar.Min() <= Bolunu &&
                      teraziKarari;
        }

        // A step of zero or less would divide by zero, so rounding falls back to whole units.
        decimal birim = Bolunu > 0 ? Bolunu : 1;

        // Okunan sayıyı bölünümün en yakın katına yuvarlıyoruz.
        SonAgirlik = Math.Round(ham / birim, 0, MidpointRounding.AwayFromZero) * birim;

        // Eşiğin altındaki bir okuma terazinin sıfıra döndüğünü gösterir.
        if (Math.Abs(ham) <= SifirEsik) SifirGoruldu = true;

        Degisti?.Invoke(this, EventArgs.Empty);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CommTimeouts
    {
        public uint ReadIntervalTimeout;
        public uint ReadTotalTimeoutMultiplier;
        public uint ReadTotalTimeoutConstant;
        public uint WriteTotalTimeoutMultiplier;
        public uint WriteTotalTimeoutConstant;
    }

    // DCB yapısı: port hızı, komut karakterleri vb. (bkz. MSDN).
    [StructLayout(LayoutKind.Sequential)]
    private struct Dcb
    {
        /// <summary>
        /// Field order and sizes follow the Win32 DCB layout; the bit fields are all packed into
        /// Flags.
        /// </summary>
        public uint DcbLength;
        public uint BaudRate;
        public uint Flags;
        public ushort Reserved;
        public ushort XonLim;
        public ushort XoffLim;
        public byte ByteSize;
        public byte Parity;
        public byte StopBits;
        public sbyte XonChar;
        public sbyte XoffChar;
        public sbyte ErrorChar;
        public sbyte EofChar;
        public sbyte EvtChar;
        public ushort Reserved1;
    }

    public static SeriIndikator Ortak { get; } = new();
    private SafeFileHandle? _tutamak;
    private Thread? _is;
    private volatile bool _calis;
    private readonly object _kilit = new();
    private readonly List<decimal> _okumalar = new();
    /// <summary>
    /// Satırdan ağırlık değerini çeken regex (varsa ilk yakalayıcı grup kullanılır).
    /// Terazi farklı biçim yollarsa program yeniden derlenmeden ayarlanabilsin diye
    /// dışarıdan değiştirilebilir.
    /// </summary>
    public string Desen { get; set; } = @"([-+]?\d+(?:[.,]\d+)?)\s*kg";

    /// <summary>Satırın kararlı sayılması için ek şart (örn. teraziden gelen
    /// "KARARLI" bayrağı). Boşsa hep true sayılır.</summary>
    public string KararliDesen { get; set; } = string.Empty;

    /// <summary>Sallantı elemek için son kaç okumaya bakılacağı.</summary>
    public int OkumaSayisi { get; set; } = 5;

    /// <summary>Terazinin ekranda gösterdiği en küçük birim.</summary>
    public decimal Bolunu { get; set; } = 20m;

    /// <summary>Bu değerin altındaki bir okuma "kap üzerinde değil" diye sayılır.</summary>
    public decimal SifirEsik { get; set; } = 100m;

    public SeriIndikator()
    {
    }

    /// <summary>Terazinin gönderdiği ağırlık (bölünüme yuvarlanmış).</summary>
    public decimal? SonAgirlik { get; private set; }

    /// <summary>Son okuma penceresi sallantısız mı.</summary>
    public bool Kararli { get; private set; }

    public event EventHandler? Degisti;
    /// <summary>Son bir hata varsa formda gösterilir.</summary>
    public string? SonHata { get; private set; }

    /// <summary>Son tartımdan beri terazi sıfıra döndü mü? Her yeni tartım
    /// başlayınca temizlenir.</summary>
    public bool SifirGoruldu { get; private set; }

    /// <summary>Şu an bağlı olan port adı (yoksa null).</summary>
    public string? Port { get; private set; }
    public bool Bagli => _calis && _tutamak is { IsInvalid: false, IsClosed: false };
}
