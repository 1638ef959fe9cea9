/*
 * Checks the application-header helpers on fixed byte images. FillInAppHeader must write the
 * post-header length and two CRCs into the buffer, and app_hdr_t must read them back from it;
 * CRC.Calculate must give fixed results for one input under two parameter sets.
 */
using System.Text;
using AppHeaderLibraryCS;
using Xunit;

namespace Ignition.Tests
{
    public class AppHeaderTests
    {
        [Fact]
        public void FillInAppHeaderWritesLengthAndCrcsOfWordSwappedData()
        {
            var image = new byte[528];
            // The only non-zero bytes sit from offset 524 to the end, and that span is the
            // four-byte post-header length asserted below.
            Encoding.ASCII.GetBytes("4321").CopyTo(image, 524);

            AppHeader.FillInAppHeader(image);

            var header = new AppHeader.app_hdr_t(image);
            Assert.Equal(4, AppHeader.GetAppPostHeaderLength(image));
            // Polynomial 0x04C11DB7 from zero over the words read big-endian: 512 zero bytes then
            // 00 00 00 04 (the length) before the header, "1234" after it.
            Assert.Equal(0x130476DCu, header.CRC__pre_header);
            Assert.Equal(0x619119D1u, header.CRC__post_header);

            // A last partial word counts as padded with zeros.
            var odd = new byte[530];
            Encoding.ASCII.GetBytes("432100").CopyTo(odd, 524);
            // A copy of odd with two more zero bytes. Only odd's length is asserted, and it stays
            // 6, the unpadded count, not a rounded-up 8.
            var padded = new byte[532];
            odd.CopyTo(padded, 0);
            AppHeader.FillInAppHeader(odd);
            AppHeader.FillInAppHeader(padded);
            Assert.Equal(6, AppHeader.GetAppPostHeaderLength(odd));
            Assert.Equal(new AppHeader.app_hdr_t(padded).CRC__post_header, new AppHeader.app_hdr_t(odd).CRC__post_header);
        }

        [Fact]
        public void CrcGivesTheCheckValuesOfPlainAndReflectedCrc32()
        {
            var data = Encoding.ASCII.GetBytes("123456789");
            var plain = new CRC.Parameters { polynomial = 0x04C11DB7, initialValue = 0xFFFFFFFF };
            // Same polynomial and start value as plain; only the final XOR and the input and
            // output reflection differ, so the two results tell the two code paths apart.
            var reflected = new CRC.Parameters
            {
                polynomial = 0x04C11DB7, initialValue = 0xFFFFFFFF, finalXOR = 0xFFFFFFFF,
                reflectInput = true, reflectOutput = true
            };

            Assert.Equal(0x0376E6E7u, CRC.Calculate(data, 9, plain));
            Assert.Equal(0xCBF43926u, CRC.Calculate(data, 9, reflected));
        }
    }
}
