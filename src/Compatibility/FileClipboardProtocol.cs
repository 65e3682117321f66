/*
 * Builds and parses message 16 for file clipboard data. The data sits in field 2 and is tagged
 * with format 64 in field 5. Both directions accept only 1 to 196608 bytes, and reading also
 * requires field 1 to be 0.
 */
using System;
using System.IO;

namespace SoldeLin.Compatibility;

public static class FileClipboardProtocol {
  public const uint Format = 64;
  public const int Maximum = 196608;

  public static byte[] Read(Wire.Reader value) {
    value.Unique(2, 2); value.Unique(5, 0);
    if (value.Number(5) != Format || value.Number(1) != 0)
      throw new InvalidDataException("File clipboard format");
    byte[] data = value.Bytes(2);
    if (data.Length < 1 || data.Length > Maximum)
      throw new InvalidDataException("File clipboard size");
    return data;
  }
  public static byte[] Write(byte[] data) {
    if (data == null || data.Length < 1 || data.Length > Maximum)
      throw new ArgumentException("File clipboard size");
    return new Wire.Writer().Message(16, new Wire.Writer()
      .Bytes(2, data).Number(5, Format)).ToArray();
  }
}
