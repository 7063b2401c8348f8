using System;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Extract overloads that report the extracted size through an out parameter.
    /// </summary>
    public static class IODataExtensions
    {
        public static void Extract(this IOData ioData, int offset, ref int value, out int extractedSize)
        {
            // extractedSize is zeroed first because the wrapped overload takes it by ref, so
            // callers need no initialized variable. The same holds for each overload below.
            extractedSize = 0;
            ioData.Extract(offset, ref value, ref extractedSize);
        }

        public static void Extract(this IOData ioData, int offset, ref long value, out int extractedSize)
        {
            extractedSize = 0;
            ioData.Extract(offset, ref value, ref extractedSize);
        }

        public static void Extract(this IOData ioData, int offset, ref String str, out int extractedSize)
        {
            extractedSize = 0;
            ioData.Extract(offset, ref str, ref extractedSize);
        }

        public static void Extract(this IOData ioData, int offset, ref byte[] data, out int extractedSize)
        {
            extractedSize = 0;
            ioData.Extract(offset, ref data, ref extractedSize);
        }
    }
}
