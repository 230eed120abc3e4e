using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Exceptions;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Plugins
{
	/// <summary>
	/// Storage analytics plugin containing all the analytics methods
	/// </summary>
	[DtpPlugin("{349842b8-0c8f-4bdd-aee7-5c4395a47786}", "Storage Alerter", Description = "Storage Alerter")]
	public partial class StorageAlerter : BaseAlerterPlugin
	{
		#region Alerter Methods

		/// <summary>
		/// Generates an alert when the storage device is predicted to have high write activity 
		/// (Greater than 1GB of writes in 24 hours (configurable)), 
		/// thus preventing read/write errors caused by device lifespan expiration. (REQ263231)
		/// </summary>
		/// <param name="assetId">The asset ID for which we are evaluating analytics</param>
		/// <param name="parameters">The parameters</param>
		/// <param name="dependencies">The dependencies</param>
		/// <param name="ct">A cancellation token</param>
		/// <returns>An alert, or null</returns>
		[AlertMethod]
		private List<AlertDatatypeItem<StorageHighWriteActivityAlert>> EvaluateHighWriteActivityAlert(ItemId assetId,
			HighWriteActivityAlertParameters parameters,
			HighWriteActivityAlertDependencies dependencies,
			CancellationToken ct)
		{
			// No samples at all is an error rather than an empty result.
			if (!dependencies.PhysicalDiskDynamicInfo.Any()) 
			{
				throw new InsufficientAnalyticsDependenciesException("PhysicalDiskDynamicInfo");
			}

			// Compares the newest counter with the oldest over all samples of a disk and converts
			// MB to GB by dividing by 1024. Example: 5120 − 3072 = 2048 MB = 2.0 GB, which alerts
			// at a threshold of 2. A disk with a single sample gives 0, so it alerts only when the
			// threshold is 0 or less.
			return dependencies.PhysicalDiskDynamicInfo
				.GroupBy(sample => sample.ItemId) // group by disk id
				.ToDictionary(group => group.Key, group => group.ToList().OrderByDescending(sample => sample.Timestamp)) // newest sample first
				.Where(kvp => (kvp.Value.First().Data.ByteWriteInMB - kvp.Value.Last().Data.ByteWriteInMB) / 1024.0 >= parameters.WriteThresholdInGb) // verify first and last timestamps for write activity between the timespan
				.Select(kvp =>
				{
					// Eppid is null when no static record matches the disk.
					return new AlertDatatypeItem<StorageHighWriteActivityAlert>(new StorageHighWriteActivityAlert()
					{
						Eppid = dependencies.PhysicalDiskStaticInfo
									.Where(ds => ds.ItemId == kvp.Key)
									.FirstOrDefault()?.Data.Eppid,
						CurrentByteWriteInMB = kvp.Value.First().Data.ByteWriteInMB,
						PreviousByteWriteInMB = kvp.Value.Last().Data.ByteWriteInMB,
						WriteThresholdInGb = parameters.WriteThresholdInGb,
					}, kvp.Key, DateTimeOffset.UtcNow);
				})
				.ToList();
		}
		#endregion
	}
}
