/*
 * Unit tests of Common helpers, each calling one helper on fixed input and checking its result:
 * reading S19 text into a firmware image, moving an item within a wrapped collection, describing
 * combined enum flags, and matching a closed generic type to its open definition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using Common.Extensions;
using Xunit;

namespace Ignition.Tests
{
    public class CommonTests
    {
        [Fact]
        public void S19RecordsAreReadInto80ByteSlotsPastABlankLastLine()
        {
            // Two records and an empty last line go in; the image that comes out is 80 bytes and
            // starts with the S1 record's text, not the S0 line's.
            var image = S19File.ReadFirmwareUnsafe(new[] { "S00600004844521B", "S1130000285F245F2212226A000424290008237C2A", "" });

            Assert.Equal(80, image.Length);
            Assert.StartsWith("S1130000285F", System.Text.Encoding.ASCII.GetString(image));
        }

        [Fact]
        public void InsertingAnItemBesideAnotherMovesItThere()
        {
            var list = new WrappedCollection<object, string>(o => o.ToString(), s => s);
            list.AddRange(new[] { "a", "b", "c" });

            // From a, b, c, placing a at offset 1 from c gives b, c, a; offset 0 from c then puts
            // b where it already stands, so the order stays the same.
            list.Insert("c", 1, "a");
            Assert.Equal(new object[] { "b", "c", "a" }, list.Unwrapped);
            list.Insert("c", 0, "b");
            Assert.Equal(new object[] { "b", "c", "a" }, list.Unwrapped);
        }

        [Fact]
        public void EnumDescriptionOfCombinedFlagsIsTheirNames()
        {
            Assert.Equal("Read, Delete", Enumerables.GetEnumDescription(FileShare.Read | FileShare.Delete));
        }

        [Fact]
        public void ClosedGenericMatchesItsOpenDefinition()
        {
            Assert.True(typeof(Dictionary<string, int>).EqualsWithGenericParameterAncestor(typeof(Dictionary<,>)));
            Assert.False(typeof(Dictionary<string, int>).EqualsWithGenericParameterAncestor(typeof(List<>)));
        }
    }
}
