// Stand-in for the utility library's conversion helpers and 8-bit transfer encoding.
using System;
using System.Text;

namespace Smdn {
  public static class ConvertUtils {
    public static Uri ToUri(string val)
    {
      return new Uri(val);
    }
  }

  public static class EnumUtils {
    public static TEnum ParseIgnoreCase<TEnum>(string val) where TEnum: struct
    {
      return (TEnum)Enum.Parse(typeof(TEnum), val, true);
    }
  }
}

namespace Smdn.Net {
  public static class NetworkTransferEncoding {
    // Latin-1 maps each byte to the character of the same code and back.
    public static readonly Encoding Transfer8Bit = Encoding.GetEncoding("iso-8859-1");
  }
}
