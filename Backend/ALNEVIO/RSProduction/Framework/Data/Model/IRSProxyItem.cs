using System;

namespace ALNEVIO.RSProduction.Framework.Data.Model
{
    /// <summary>
    /// An item of the data model; its further fields are read dynamically.
    /// </summary>
    public interface IRSProxyItem
    {
        Guid ID { get; }
        string Caption { get; }
    }

    /// <summary>
    /// A field of an entity type, as the localization service translates it.
    /// </summary>
    public interface IRSMetaField
    {
        Guid ID { get; }
        Guid ReferenceEndpointID { get; }
        string Caption { get; }
    }

    public static class RSEntityTypes
    {
        public static readonly Guid RSLanguage = new Guid("5e0b9d0a-7d32-4c5e-9a0e-3c1f4b6a2d11");
        public static readonly Guid RSPowerSource = new Guid("b3a1f6c2-58e4-4f0b-8d7a-2e9c6b1d4f30");
    }
}
