/*
 * Lets the thermal health alert dependency record be unpacked by deconstruction into its NVMe and
 * static SMART sample sequences, in that order.
 */
using System.Collections.Generic;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Plugins
{
    public partial class StorageAlerter : BaseAlerterPlugin
    {
        private partial record ThermalHealthStatusAlertDependencies
        {
            public void Deconstruct(out IEnumerable<CollectionSample<SmartNvmeInfo>> SmartNvmeInfo, out IEnumerable<CollectionSample<SmartStaticInfo>> SmartStaticInfo)
            {
                // The out parameters shadow the property names, so this. is needed to read the
                // properties; without it each parameter would be read before being assigned.
                SmartNvmeInfo = this.SmartNvmeInfo;
                SmartStaticInfo = this.SmartStaticInfo;
            }
        }
    }
}
