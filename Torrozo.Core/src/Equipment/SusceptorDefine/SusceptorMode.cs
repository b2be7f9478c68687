/*
 * Describes one susceptor's run state and the layout of its notches, and maps a zone index to the
 * notches of that zone's section. A zone index picks a name from Config.Zones in list order. The
 * first Zone with that name gives a section name, and GetSectionNotch turns that name into a slice
 * of Config.Notches. The slice starts at the sum of NotchCount over the sections before it, so
 * Config.Notches must be stored section by section and Config.Sections must be in A, B, C, D
 * order. WaferTypeName gives a display name for each of three wafer types.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Torrozo.Core.Equipment.SusceptorDefine
{
    /// <summary>
    /// With DataContract, DataContractSerializer writes only members marked DataMember, and every
    /// property here carries it. That serializer does not run the constructor, so the defaults set
    /// there apply only to objects built in code.
    /// </summary>
    [DataContract]
    public class Susceptor
    {
        /// <summary>
        /// Guid.Empty marks an empty slot, and both IsEmpty and IsUnProcessed test it.
        /// </summary>
        [DataMember]
        public Guid Id { set; get; }

        /// <summary>
        /// wafer 状态列表
        /// </summary>
        [DataMember]
        public WaferStatus[] WaferStatusArray { get; set; }

        /// <summary>
        /// wafer 类型列表
        /// </summary>
        [DataMember]
        public WaferType[] WaferTypeArray { get; set; }

        /// <summary>
        /// 盘子类型
        /// </summary>
        [DataMember]
        public string Type { set; get; }

        /// <summary>
        ///  盘子配置信息
        /// </summary>
        [DataMember]
        public SusceptorConfig Config { set; get; }

        /// <summary>
        /// 盘子状态
        /// </summary>
        [DataMember]
        public SusceptorStatus Status { set; get; }

        /// <summary>
        /// 工艺名称
        /// </summary>
        [DataMember]
        public string RecipeName { set; get; }

        /// <summary>
        /// 用户自定义ID
        /// </summary>
        [DataMember]
        public string UserDefinedId { set; get; }

        /// <summary>
        /// 描述信息
        /// </summary>
        [DataMember]
        public string Description { set; get; }

        /// <summary>
        /// process 模块
        /// </summary>
        [DataMember]
        public string ModuleProcessedIn { set; get; }

        /// <summary>
        /// staging 模块
        /// </summary>
        [DataMember]
        public string ModuleBufferedIn { set; get; }

        /// <summary>
        /// 盘子创建时间
        /// </summary>
        [DataMember]
        public DateTime CreateTime { set; get; }

        [DataMember]
        public DateTime ProcessStartTime { set; get; }

        [DataMember]
        public DateTime ProcessEndTime { set; get; }

        [DataMember]
        public string TargetRecipe { set; get; }

        public Susceptor()
        {
            // Both arrays start with 150 entries, each the enum's default value, and keep that
            // length unless replaced.
            WaferStatusArray = new WaferStatus[150];
            WaferTypeArray = new WaferType[150];
            // Local time at construction.
            CreateTime = DateTime.Now;
            TargetRecipe = string.Empty;
        }

        /// <summary>
        /// 是否为空盘子
        /// </summary>
        /// <returns></returns>
        public bool IsEmpty()
        {
            return Id == Guid.Empty;
        }

        /// <summary>
        /// 是否为已锁定未处理盘子
        /// </summary>
        /// <returns></returns>
        public bool IsUnProcessed()
        {
            // True only for a non-empty susceptor whose Status is Unprocessed.
            return Id != Guid.Empty && Status == SusceptorStatus.Unprocessed;
        }

        /// <summary>
        /// Returns the DisplayIndex of each notch in the zone's section, in Config.Notches order.
        /// It returns null when the index is past the zone list or no section matches. With no
        /// Config the zone list is empty, so every index returns null.
        /// </summary>
        public int[] GetZoneDisplayNumber(int zone)
        {
            if (zone >= GetZoneNameList().Length)
                return null;
            Section s = GetZoneSection(zone);
            if (s == null)
                return null;
            return GetSectionDisplayNumber(s.Name);
        }

        /// <summary>
        /// Same lookup as GetZoneDisplayNumber, but it returns the Notch objects themselves, or
        /// null when the zone has no matching section.
        /// </summary>
        public Notch[] GetZoneNotch(int zone)
        {
            Section s = GetZoneSection(zone);
            if (s == null)
                return null;
            return GetSectionNotch(GetZoneSection(zone).Name);
        }

        /// <summary>
        /// 获取对应区域的区域分块信息
        /// </summary>
        /// <param name="zone"></param>
        /// <returns></returns>
        private Section GetZoneSection(int zone)
        {
            if (Config == null)
                return null;
            string[] ZoneName = GetZoneNameList();
            if (zone >= ZoneName.Length)
                return null;
            // The names come from Config.Zones itself, so z is always found, and with duplicate
            // names the first match wins.
            Zone z = Config.Zones.Find(x => x.Name == ZoneName[zone]);
            // Find gives null when no section has the zone's Section name, and both callers then
            // return null.
            return Config.Sections.Find(x => x.Name == z.Section);
        }

        /// <summary>
        /// 获取Zone名 ["S1", "S2", ... "S12"]
        /// </summary>
        /// <returns></returns>
        public string[] GetZoneNameList()
        {
            // The position in this array is the zone index that the other methods take. The array
            // is empty when Config is null.
            List<string> zoneNames = new List<string>();
            if (Config != null)
            {
                foreach (Zone z in Config.Zones)
                    zoneNames.Add(z.Name);
            }
            return zoneNames.ToArray();
        }

        /// <summary>
        /// 获取盘子某个零件盘Section对应的notch分块信息
        /// </summary>
        /// <param name="section">sector: A,B,C,D</param>
        /// <returns></returns>
        private Notch[] GetSectionNotch(string section)
        {
            // The position in this fixed list, not a search of Config.Sections, chooses both the
            // offset and Config.Sections[i]. A name outside A to D gives -1, and
            // Config.Sections[-1] then throws ArgumentOutOfRangeException.
            List<string> sections = new List<string>() { "A","B","C","D" };
            int i = sections.FindIndex(x => x == section);
            //计算该Section的notch起始序号
            int start = 0;
            for (int c = 0; c < i; c++)
                start += Config.Sections[c].NotchCount;
            // Example with counts A 48, B 48, C 49, D 49: for "C", i is 2, start is 48 + 48 = 96,
            // and GetRange(96, 49) returns notches 96 to 144. GetRange throws if Config.Notches
            // holds fewer than start + count items.
            return Config.Notches.GetRange(start, Config.Sections[i].NotchCount).ToArray();
        }

        /// <summary>
        /// 获取零件盘某个零件盘Section对应的notch 象限显示序号（兼容带突边）
        /// </summary>
        /// <param name="section"></param>
        /// <returns></returns>
        private int[] GetSectionDisplayNumber(string section)
        {
            Notch[] notches = GetSectionNotch(section);
            int[] displayNumbers = new int[notches.Length];
            for (int i = 0; i < displayNumbers.Length; i++)
                displayNumbers[i] = notches[i].DisplayIndex;
            return displayNumbers;
        }
    }

    /// <summary>
    /// XmlAttribute makes XmlSerializer read and write the scalar properties as attributes. The
    /// lists marked XmlElement appear as repeated Notch, Section and Zone elements with no wrapping
    /// element.
    /// </summary>
    [Serializable, DataContract]
    public class SusceptorConfig
    {

        [DataMember, XmlAttribute]
        public string Type { set; get; }

        /// <summary>
        /// 代表盘子的硬设计使用的尺寸(8英寸支持100 * 130 两个区域的wafer 2个六寸WAFER)
        /// </summary>
        [DataMember, XmlAttribute]
        public double Diameter { set; get; }

        /// <summary>
        /// 零件盘notch位置X坐标
        /// </summary>
        [DataMember, XmlAttribute]
        public double NotchDiameter { set; get; }

        /// <summary>
        ///零件盘notch位置X坐标 
        /// </summary>
        [DataMember, XmlElement("Notch")]
        public List<Notch> Notches { set; get; }

        /// <summary>
        ///  零件盘对应sector的notch数量
        /// </summary>
        [DataMember, XmlElement("Section")]
        public List<Section> Sections { set; get; }

        /// <summary>
        ///每个对应零件盘A/B区的zone信息 
        /// </summary>
        [DataMember, XmlElement("Zone")]
        public List<Zone> Zones { set; get; }
    }

    /// <summary>
    /// The lookup in Susceptor places a notch in a section by its position in Config.Notches and
    /// does not read SectionName. GetSectionDisplayNumber returns DisplayIndex, not Index.
    /// </summary>
    [Serializable, DataContract]
    public class Notch
    {
        /// <summary>
        /// notch下标
        /// </summary>
        [DataMember, XmlAttribute]
        public int Index { set; get; }

        /// <summary>
        /// notch象限显示编号
        /// </summary>
        [DataMember, XmlAttribute]
        public int DisplayIndex { set; get; }

        /// <summary>
        ///X坐标
        /// </summary>
        [DataMember, XmlAttribute]
        public double X { set; get; }

        /// <summary>
        /// Y坐标
        /// </summary>
        [DataMember, XmlAttribute]
        public double Y { set; get; }

        /// <summary>
        /// 所属的Section名,例如sector: A,B,C,D
        /// </summary>
        [DataMember, XmlAttribute]
        public string SectionName { set; get; }
    }

    /// <summary>
    /// Susceptor matches Name against Zone.Section and uses NotchCount both to size and to offset
    /// each section's slice of Config.Notches.
    /// </summary>
    [Serializable, DataContract]
    public class Section
    {
        /// <summary>
        /// sector名称, sector: A,B,C,D, 应该不需要A,B,C,D 1,2,3,4这样配置, SECTION就是指以上A,B,C,D四个扇区
        /// </summary>
        [DataMember, XmlAttribute]
        public string Name { set; get; }

        /// <summary>
        /// sector对应notch数量, sector: A,B 48, C,D 49
        /// </summary>
        [DataMember, XmlAttribute]
        public int NotchCount { set; get; }

        /// <summary>
        /// 尺寸大小,单位cm
        /// </summary>
        [DataMember, XmlAttribute]
        public double Diameter { set; get; }
    }

    /// <summary>
    /// Name is what GetZoneNameList returns, and Section must equal some Section.Name for the zone
    /// lookups to return data.
    /// </summary>
    [Serializable, DataContract]
    public class Zone
    {
        /// <summary>
        /// zone名称, zone: S1，S2
        /// </summary>
        [DataMember, XmlAttribute]
        public string Name { set; get; }

        /// <summary>
        /// zone对应哪个sector,  zone S1, S2 -> A
        /// </summary>
        [DataMember, XmlAttribute]
        public string Section { set; get; }

        /// <summary>
        ///  每个zone尺寸大小,单位cm
        /// </summary>
        [DataMember, XmlAttribute]
        public double Diameter { set; get; }
    }


    /// <summary>
    /// 硬件WaferType类型枚举值与中文对应的字典
    /// </summary>
    public static class WaferTypeName
    {
        /// <summary>
        /// 硬件枚举值与中文对应的字典
        /// </summary>
        public static Dictionary<WaferType, string> Dic;
        /// <summary>
        /// Runs once before the first use of Dic. A wafer type not added here has no entry, so
        /// indexing Dic with it throws KeyNotFoundException.
        /// </summary>
        static WaferTypeName()
        {
            Dic = new Dictionary<WaferType, string>();
            Dic[WaferType.Sapphire] = "蓝宝石";
            Dic[WaferType.SiliconChip] = "硅片";
            Dic[WaferType.SiliconCarbid] = "碳化硅";
        }
    }
}
