/*
 * Compares hash values for equality through one method that takes another IHash.
 */
namespace CyreTro.MediaServer.Server
{
    public interface IHash
    {
        bool IsEqualsTo(IHash aValue);
    }
}
