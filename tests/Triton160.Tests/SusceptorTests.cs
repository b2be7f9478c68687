/*
 * Tests the Susceptor zone lookups without the RT. Make builds five notches with display indexes
 * 10 to 14, section A with 2 notches and section B with 3. It adds zones S1 on A, S2 on B and S3
 * on Q, a section that is not defined. The results show that each section takes the next run of
 * notches in list order.
 */
using System.Collections.Generic;
using System.Linq;
using Torrozo.Core.Equipment.SusceptorDefine;
using Xunit;

namespace Triton160.Tests
{
    public class SusceptorTests
    {
        private static Susceptor Make()
        {
            return new Susceptor
            {
                Config = new SusceptorConfig
                {
                    Notches = Enumerable.Range(0, 5).Select(i => new Notch { Index = i, DisplayIndex = 10 + i }).ToList(),
                    Sections = new List<Section> { new Section { Name = "A", NotchCount = 2 }, new Section { Name = "B", NotchCount = 3 } },
                    Zones = new List<Zone>
                    {
                        new Zone { Name = "S1", Section = "A" },
                        new Zone { Name = "S2", Section = "B" },
                        new Zone { Name = "S3", Section = "Q" },
                    },
                },
            };
        }

        [Fact]
        public void Zones_GiveTheirNamesNotchesAndDisplayNumbersBySection()
        {
            var s = Make();

            Assert.Equal(new[] { "S1", "S2", "S3" }, s.GetZoneNameList());
            // Zone 0 is on section A, the first two notches, so its display numbers are 10 and 11.
            // Zone 1 is on section B, the next three notches, giving 12 to 14 and indexes 2 to 4.
            Assert.Equal(new[] { 10, 11 }, s.GetZoneDisplayNumber(0));
            Assert.Equal(new[] { 12, 13, 14 }, s.GetZoneDisplayNumber(1));
            Assert.Equal(new[] { 2, 3, 4 }, s.GetZoneNotch(1).Select(n => n.Index));
        }

        [Fact]
        public void UnknownZones_GiveNull()
        {
            var s = Make();

            // Index 3 is past the three zones, so the lookups return null. Zone 2 names section Q,
            // which does not exist, so it has no notches either. A Susceptor with no Config gives
            // null display numbers and an empty name list.
            Assert.Null(s.GetZoneDisplayNumber(3));
            Assert.Null(s.GetZoneNotch(3));
            Assert.Null(s.GetZoneNotch(2));
            Assert.Null(new Susceptor().GetZoneDisplayNumber(0));
            Assert.Empty(new Susceptor().GetZoneNameList());
        }

        [Fact]
        public void WaferTypeName_NamesTheThreeHardwareTypes()
        {
            Assert.Equal("蓝宝石", WaferTypeName.Dic[WaferType.Sapphire]);
            Assert.Equal("硅片", WaferTypeName.Dic[WaferType.SiliconChip]);
            Assert.Equal("碳化硅", WaferTypeName.Dic[WaferType.SiliconCarbid]);
            // The dictionary holds names for the three wafer types only, so looking up None
            // throws.
            Assert.Throws<KeyNotFoundException>(() => WaferTypeName.Dic[WaferType.None]);
        }
    }
}
