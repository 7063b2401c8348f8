using System;
using System.Net;
using System.Runtime.InteropServices;
using Obrotro.Portica.ICA;
using Xunit;

namespace PicaSvc2.Tests
{
    public class ICA_ENDPOINTTests
    {
        [Fact]
        public void RemoteAddressReadsByItsFamilyFromTheBlockTheDriverFills()
        {
            // The listeners hand the driver ICA_ENDPOINT_LENGTH bytes; RemoteAddress follows Index.
            Assert.Equal(ICA_CONST.ICA_ENDPOINT_LENGTH, Marshal.SizeOf(typeof(ICA_ENDPOINT)));
            IntPtr block = Marshal.AllocHGlobal(ICA_CONST.ICA_ENDPOINT_LENGTH);
            try
            {
                // Zero the whole block first, so every field not written below reads as 0.
                Marshal.Copy(new byte[ICA_CONST.ICA_ENDPOINT_LENGTH], 0, block, ICA_CONST.ICA_ENDPOINT_LENGTH);
                // Address[0] holds the family; for IPv4 and IPv6 alike the address bytes start at
                // Address[4].
                Marshal.Copy(new byte[] { NativeMethods.AF_INET, 0, 0x05, 0xD6, 192, 168, 7, 21 }, 0, IntPtr.Add(block, 4), 8);
                ICA_ENDPOINT endpoint = Marshal.PtrToStructure<ICA_ENDPOINT>(block);

                Assert.True(endpoint.ToIPAddress(out IPAddress ipv4));
                Assert.Equal(IPAddress.Parse("192.168.7.21"), ipv4);

                IPAddress expected = IPAddress.Parse("fe80::1:2:3:4");
                endpoint.RemoteAddress.Address[0] = NativeMethods.AF_INET6;
                expected.GetAddressBytes().CopyTo(endpoint.RemoteAddress.Address, 4);
                Assert.True(endpoint.ToIPAddress(out IPAddress ipv6));
                Assert.Equal(expected, ipv6);

                // An unknown family gives false and a null address.
                endpoint.RemoteAddress.Address[0] = 0;
                Assert.False(endpoint.ToIPAddress(out IPAddress none));
                Assert.Null(none);
            }
            finally
            {
                Marshal.FreeHGlobal(block);
            }
        }
    }
}
