// Stands in for the package Grassfed.MurmurHash3 (not served): its MurmurHash3 class, whose
// ComputeHash gives the 128-bit (x64) MurmurHash3 of a buffer as 16 bytes. It hands on to
// HashDepot 2.0.3's MurmurHash3.Hash128 with seed 0.
namespace Grassfed.MurmurHash3
{
  public class MurmurHash3
  {
    public byte[] ComputeHash(byte[] buffer)
    {
      return HashDepot.MurmurHash3.Hash128(buffer, 0);
    }
  }
}
