/*
 * Contract for handing a decoder its properties as a raw byte array.
 */
namespace SevenZip
{
  internal interface ISetDecoderProperties
  {
    void SetDecoderProperties(byte[] properties);
  }
}
