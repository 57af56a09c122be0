// Stand-in for the host: placeholder, replaced by the document writer.
namespace CY.Belge;

public class BelgeYazici { }
