// Stand-in for DamienG.Security.Cryptography.Crc32, which NuGet does not serve here. It hands the
// work on to Crc32.NET, whose hash bytes print as the usual upper-case CRC-32.
namespace DamienG.Security.Cryptography
{
    public class Crc32 : Force.Crc32.Crc32Algorithm
    {
    }
}
